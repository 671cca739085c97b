using System;

namespace Thorlabs.MCM301.Shared.Localization
{
    /// <summary>
    /// Tells the name of the language just switched to, e.g. "en-US" or "zh-CN".
    /// </summary>
    public class LanguageChangedEventArgs : EventArgs
    {
        public string LanguageName { get; }

        public LanguageChangedEventArgs(string languageName)
        {
            LanguageName = languageName;
        }
    }
}
