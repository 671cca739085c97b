using System;
using System.Collections.Generic;
using System.IO;
using Thorlabs.MCM301.Shared.Localization;

namespace Thorlabs.MCM301.Plugin.Localization
{
    /// <summary>
    /// Gives the plug-in's texts in the current language. The string tables are the embedded
    /// UTF-8 files Localization/en-US.txt and Localization/zh-CN.txt, one key=value a line,
    /// read once. English is the default. Nothing here touches WPF types.
    /// </summary>
    public class PluginLocalizationService
    {
        private static readonly PluginLocalizationService instance = new PluginLocalizationService();

        /// <summary>
        /// Raised after ChangeLanguage switched to a known language.
        /// </summary>
        public static event EventHandler<LanguageChangedEventArgs> LanguageChangedEvent;

        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();

        private string currentLanguage = "en-US";

        private PluginLocalizationService()
        {
            tables["en-US"] = LoadTable("en-US");
            tables["zh-CN"] = LoadTable("zh-CN");

            // Lets the attached Path/Kind properties of the shared library show these texts.
            LocalizationClassTemplate<PluginLocalziationKey>.Translate = key => GetLocalizationString(key);
        }

        public static PluginLocalizationService GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// The text of the key in the current language, or the key's name if the table lacks it.
        /// </summary>
        public string GetLocalizationString<TKey>(TKey key)
        {
            string name = key.ToString();
            return tables[currentLanguage].TryGetValue(name, out string text) ? text : name;
        }

        /// <summary>
        /// Switches to "en-US" or "zh-CN", re-applies the texts of the attached properties and
        /// raises LanguageChangedEvent. Any other name is ignored.
        /// </summary>
        public void ChangeLanguage(string languageName)
        {
            if (languageName == null || !tables.ContainsKey(languageName))
            {
                return;
            }
            currentLanguage = languageName;
            LocalizationClassTemplate<PluginLocalziationKey>.Refresh();
            LanguageChangedEvent?.Invoke(this, new LanguageChangedEventArgs(languageName));
        }

        private static Dictionary<string, string> LoadTable(string languageName)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            string resourceName = "Thorlabs.MCM301.Plugin.Localization." + languageName + ".txt";
            using (Stream stream = typeof(PluginLocalizationService).Assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // The text is everything after the first '='; lines without one are skipped.
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        table[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
            return table;
        }
    }
}
