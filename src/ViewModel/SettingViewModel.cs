/*
 * Abstract base for setting view models. It stores a header and a SetLevelEnums value, both fixed
 * at construction. LanguageChanged is an empty hook that subclasses may override.
 */
using Thorlabs.MCM301.Plugin.Model;
using Prism.Events;
using System.Runtime.CompilerServices;
using System.Windows;
using Prism.Mvvm;

namespace Thorlabs.MCM301.Plugin.ViewModel
{
    internal abstract class SettingViewModel : BindableBase
    {
        private string header;
        /// <summary>
        /// Header has no setter and raises no change notification, so bindings see only its initial
        /// value.
        /// </summary>
        public string Header
        {
            get
            {
                return header;
            }
        }

        public SetLevelEnums SetLevel { get; }
        public virtual void LanguageChanged()
        {
        }

        public SettingViewModel(string header, SetLevelEnums setLevel)
        {
            this.header = header;
            this.SetLevel = setLevel;
        }
    }
}
