namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace BranoTro.Tests
{
    /// <summary>
    /// Under Mono on Linux, System.Drawing's libgdiplus and OpenCV's libOpenCvSharpExtern both bring a libjpeg, and
    /// the one loaded first owns the jpeg symbols for the whole process. The code under test writes and reads its
    /// JPEG result images through OpenCV, so OpenCV is loaded before any test can load libgdiplus.
    /// </summary>
    internal static class NativeLoadOrder
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void LoadOpenCvFirst()
        {
            new OpenCvSharp.Mat(1, 1, OpenCvSharp.MatType.CV_8UC1).Dispose();
        }
    }
}
