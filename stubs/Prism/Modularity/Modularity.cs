// Stand-in for Prism 8 Prism.Modularity (IModule, IModuleCatalog, InitializationMode), written
// from this repo's callers.
using System;
using System.Collections.Generic;
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }

    public enum InitializationMode
    {
        WhenAvailable
    }

    public interface IModuleCatalog
    {
        IModuleCatalog AddModule<T>(InitializationMode mode = InitializationMode.WhenAvailable) where T : IModule;
    }

    /// <summary>
    /// The modules added by the application, in the order added.
    /// </summary>
    internal class ModuleCatalog : IModuleCatalog
    {
        private readonly List<Type> _modules = new List<Type>();

        public IModuleCatalog AddModule<T>(InitializationMode mode = InitializationMode.WhenAvailable) where T : IModule
        {
            _modules.Add(typeof(T));
            return this;
        }

        /// <summary>
        /// Creates each module through the container and runs its RegisterTypes and then its
        /// OnInitialized, one module after the other, in the order added.
        /// </summary>
        internal void InitializeModules(IContainerExtension container)
        {
            foreach (Type moduleType in _modules)
            {
                var instance = (IModule)container.Resolve(moduleType);
                instance.RegisterTypes(container);
                instance.OnInitialized(container);
            }
        }
    }
}
