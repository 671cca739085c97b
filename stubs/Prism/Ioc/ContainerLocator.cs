// Stand-in for the Prism library, written from this project's callers.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// The application's container, built on first use from the factory last set.
    /// </summary>
    public static class ContainerLocator
    {
        private static Lazy<IContainerProvider> container;

        public static IContainerProvider Container => container?.Value;

        /// <summary>
        /// Sets the factory; a later call replaces the container (tests set a fresh one).
        /// </summary>
        public static void SetContainerProvider(Func<IContainerProvider> factory)
        {
            container = new Lazy<IContainerProvider>(factory);
        }
    }
}
