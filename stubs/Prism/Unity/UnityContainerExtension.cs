// Stand-in for Prism 8 Prism.Unity.UnityContainerExtension, written from this repo's callers:
// Prism's registry and provider over the Unity 5 container.
using System;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;

namespace Prism.Unity
{
    internal class UnityContainerExtension : IContainerExtension<IUnityContainer>
    {
        public IUnityContainer Instance { get; } = new UnityContainer();

        public IContainerRegistry RegisterSingleton(Type from, Type to)
        {
            Instance.RegisterSingleton(from, to);
            return this;
        }

        public IContainerRegistry RegisterSingleton(Type type, Func<object> factoryMethod)
        {
            Instance.RegisterFactory(type, c => factoryMethod(), new ContainerControlledLifetimeManager());
            return this;
        }

        public object Resolve(Type type)
        {
            return Instance.Resolve(type);
        }
    }
}
