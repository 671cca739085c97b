// Stand-in for the Prism library, written from this project's callers.
using System;

namespace Prism.Ioc
{
    /// <summary>
    /// Resolves types from the container.
    /// </summary>
    public interface IContainerProvider
    {
        T Resolve<T>();

        /// <summary>
        /// Resolves T, using each given instance for the constructor arguments of its type.
        /// </summary>
        T Resolve<T>(params (Type Type, object Instance)[] parameters);
    }

    /// <summary>
    /// Registers types and instances in the container.
    /// </summary>
    public interface IContainerRegistry
    {
        void RegisterInstance<T>(T instance);

        void RegisterSingleton<TFrom, TTo>() where TTo : TFrom;

        void RegisterSingleton<T>();
    }
}
