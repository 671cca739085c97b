using Thorlabs.MCM301.Plugin.Model;
using Thorlabs.MCM301.Plugin.View;
using Thorlabs.PluginInterfaces;

namespace Thorlabs.MCM301.Plugin
{
    /// <summary>
    /// The plug-in the host holds for one connected controller; creating it opens the controller.
    /// </summary>
    public class MCM301Plugin : IPlugin, IPluginUI
    {
        private readonly MCM301PluginController controller;

        public MCM301Plugin(string serialNumber)
        {
            controller = new MCM301PluginController(serialNumber);
        }

        public IPluginUI GetPluginUI() => this;

        public object GetControler() => controller;

        public object GetMainView() => new ControlView();
    }
}
