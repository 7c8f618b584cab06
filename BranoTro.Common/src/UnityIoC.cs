using Unity;

namespace BranoTro.Common
{
    /// <summary>
    /// Holds the application's Unity container, set by each application in RegisterTypes, so
    /// library code can resolve the shared services without constructor injection.
    /// </summary>
    public static class UnityIoC
    {
        /// <summary>
        /// Null until the application has registered its types.
        /// </summary>
        public static IUnityContainer AppContainer { get; set; }
    }
}
