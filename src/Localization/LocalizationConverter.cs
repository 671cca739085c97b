using System;
using System.Globalization;
using System.Windows.Data;

namespace Thorlabs.MCM301.Plugin.Localization
{
    /// <summary>
    /// Turns a PluginLocalziationKey into its text in the current language. One-way only.
    /// </summary>
    public class LocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return PluginLocalizationService.GetInstance().GetLocalizationString((PluginLocalziationKey)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
