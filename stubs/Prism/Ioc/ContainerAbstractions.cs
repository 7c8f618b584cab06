// Stand-in for Prism 8 Prism.Ioc (IContainerProvider, IContainerRegistry, IContainerExtension and
// their extension methods), written from this repo's callers. No WPF type is touched here.
using System;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterSingleton(Type from, Type to);

        IContainerRegistry RegisterSingleton(Type type, Func<object> factoryMethod);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    internal interface IContainerExtension<TContainer> : IContainerExtension
    {
        TContainer Instance { get; }
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider)
        {
            return (T)provider.Resolve(typeof(T));
        }
    }

    public static partial class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterSingleton(this IContainerRegistry registry, Type type)
        {
            return registry.RegisterSingleton(type, type);
        }

        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry registry)
        {
            return registry.RegisterSingleton(typeof(T), typeof(T));
        }

        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry registry) where TTo : TFrom
        {
            return registry.RegisterSingleton(typeof(TFrom), typeof(TTo));
        }

        /// <summary>
        /// Registers a view by its class name so region navigation can create it from that name.
        /// </summary>
        public static void RegisterForNavigation<TView>(this IContainerRegistry registry)
        {
            registry.GetContainer().RegisterType(typeof(object), typeof(TView), typeof(TView).Name);
        }
    }

    public static class PrismIocExtensions
    {
        /// <summary>
        /// The Unity container behind a registry created by the Unity PrismApplication.
        /// </summary>
        public static IUnityContainer GetContainer(this IContainerRegistry registry)
        {
            return ((IContainerExtension<IUnityContainer>)registry).Instance;
        }
    }

    /// <summary>
    /// The application's container, set by PrismApplication; view-model auto-wiring, regions and
    /// dialogs resolve through it.
    /// </summary>
    internal static class ContainerLocator
    {
        public static IUnityContainer Container { get; set; }
    }
}
