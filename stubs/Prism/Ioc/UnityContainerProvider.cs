// Stand-in for the Prism library, written from this project's callers.
using System;
using System.Linq;
using Unity;
using Unity.Resolution;

namespace Prism.Ioc
{
    /// <summary>
    /// The container: hands every call on to a new Unity container, in which it registers itself
    /// as IContainerProvider and IContainerRegistry.
    /// </summary>
    public class UnityContainerProvider : IContainerProvider, IContainerRegistry
    {
        private readonly IUnityContainer container = new UnityContainer();

        public UnityContainerProvider()
        {
            container.RegisterInstance<IContainerProvider>(this);
            container.RegisterInstance<IContainerRegistry>(this);
        }

        public T Resolve<T>() => container.Resolve<T>();

        public T Resolve<T>(params (Type Type, object Instance)[] parameters)
        {
            return container.Resolve<T>(parameters.Select(p => (ResolverOverride)new DependencyOverride(p.Type, p.Instance)).ToArray());
        }

        public void RegisterInstance<T>(T instance) => container.RegisterInstance(instance);

        public void RegisterSingleton<TFrom, TTo>() where TTo : TFrom => container.RegisterSingleton<TFrom, TTo>();

        public void RegisterSingleton<T>() => container.RegisterSingleton<T>();
    }
}
