namespace Thorlabs.PluginInterfaces
{
    /// <summary>
    /// What the host holds of a loaded plug-in for one device.
    /// </summary>
    public interface IPlugin
    {
        IPluginUI GetPluginUI();

        /// <summary>
        /// The plug-in's own device controller; its callers cast it to their type.
        /// </summary>
        object GetControler();
    }

    public interface IPluginUI
    {
        /// <summary>
        /// A new view for the device's panel.
        /// </summary>
        object GetMainView();
    }
}
