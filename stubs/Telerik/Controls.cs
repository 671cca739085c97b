// Stand-in for the Telerik WPF controls, written from this project's callers.
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A TabControl; it keeps the TabControl look.
    /// </summary>
    public class RadTabControl : TabControl
    {
    }

    /// <summary>
    /// A TabItem; it keeps the TabItem look.
    /// </summary>
    public class RadTabItem : TabItem
    {
    }

    /// <summary>
    /// A Button; it keeps the Button look.
    /// </summary>
    public class RadButton : Button
    {
    }

    /// <summary>
    /// A Slider; it keeps the Slider look.
    /// </summary>
    public class RadSlider : Slider
    {
    }
}
