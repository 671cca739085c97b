// Stand-in for the Prism library, written from this project's callers.
using Prism.Ioc;

namespace Prism.Modularity
{
    /// <summary>
    /// A plug-in module: the host calls RegisterTypes, then OnInitialized.
    /// </summary>
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}
