using System.Windows.Media;

namespace Thorlabs.MCM301.Shared.Helper
{
    public static class BrushHelper
    {
        /// <summary>
        /// "#AARRGGBB" (or any colour string WPF reads) to a frozen solid brush.
        /// </summary>
        public static Brush ConvertToBrush(this string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            return brush;
        }
    }
}
