/*
 * An empty bindable view model with no properties or commands of its own.
 */
using Thorlabs.MCM301.Plugin.Model;

namespace Thorlabs.MCM301.Plugin.ViewModel
{
    public class TopViewModel : Prism.Mvvm.BindableBase
    {
        public TopViewModel() { }
    }
}
