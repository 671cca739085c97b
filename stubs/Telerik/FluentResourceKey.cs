// Stand-in for the Telerik WPF controls, written from this project's callers.
using System.Windows;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Resource keys of the theme. The default IconBrush is in Themes/Generic.xaml; a host may
    /// put its own under the same key in Application.Resources.
    /// </summary>
    public static class FluentResourceKey
    {
        public static readonly ComponentResourceKey IconBrush = new ComponentResourceKey(typeof(FluentResourceKey), nameof(IconBrush));
    }
}
