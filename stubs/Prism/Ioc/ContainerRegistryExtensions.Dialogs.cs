// Stand-in for Prism 8 dialog registration (Prism.Ioc RegisterDialog extensions), written from
// this repo's callers.
using Prism.Mvvm;
using Unity;

namespace Prism.Ioc
{
    public static partial class ContainerRegistryExtensions
    {
        /// <summary>
        /// Registers a dialog view under its class name; its view model is found by convention.
        /// </summary>
        public static void RegisterDialog<TView>(this IContainerRegistry registry)
        {
            registry.GetContainer().RegisterType(typeof(object), typeof(TView), typeof(TView).Name);
        }

        /// <summary>
        /// Registers a dialog view under its class name, paired with the given view model.
        /// </summary>
        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry)
        {
            registry.GetContainer().RegisterType(typeof(object), typeof(TView), typeof(TView).Name);
            ViewModelLocator.Register(typeof(TView), typeof(TViewModel));
        }
    }
}
