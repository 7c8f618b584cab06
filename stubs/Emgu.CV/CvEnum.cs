// Stand-in for Emgu.CV enumerations (Emgu.CV.CvEnum), handing the work to OpenCvSharp4; written from this repo's callers.
// Values are OpenCV's own, so each member casts straight to its OpenCvSharp counterpart.
namespace Emgu.CV.CvEnum
{
    public enum DepthType { Cv8U = 0, Cv16U = 2, Cv16S = 3, Cv32F = 5, Cv64F = 6 }

    public enum BorderType { Constant = 0, Replicate = 1, Reflect = 2, Reflect101 = 4, Default = 4 }

    public enum ChainApproxMethod { ChainApproxNone = 1, ChainApproxSimple = 2 }

    public enum ColorConversion { Bgr2Gray = 6 }

    public enum ElementShape { Rectangle = 0 }

    public enum HoughModes { Gradient = 3 }

    public enum LineType { FourConnected = 4, EightConnected = 8 }

    public enum MorphOp { Open = 2, Close = 3 }

    public enum NormType { MinMax = 32 }

    public enum RetrType { External = 0, List = 1 }

    public enum TemplateMatchingType { CcoeffNormed = 5 }

    public enum TermCritType { Iter = 1 }

    [System.Flags]
    public enum ThresholdType { Binary = 0, Otsu = 8, Triangle = 16 }
}
