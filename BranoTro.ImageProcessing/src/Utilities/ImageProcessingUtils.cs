/*
 * Crops a single-channel Mat to a rectangle. It converts the Mat to a grayscale Emgu image whose
 * element type matches the Mat's depth, sets the region of interest, and copies that region out as
 * a new Mat.
 */
using Emgu.CV.Structure;
using Emgu.CV;
using System;
using System.Drawing;

namespace BranoTro.ImageProcessing.Utilities
{
    public class ImageProcessingUtils
    {
		public static Mat CropImage(Mat image, Rectangle crop_region)
		{
            if(image.Depth== Emgu.CV.CvEnum.DepthType.Cv8U) // 8-bit
            {
                var img = image.ToImage<Gray, byte>(false);
                img.ROI = crop_region;
                // Copy takes only the ROI area, so the returned Mat has the crop size rather than
                // the source size.
                return (img.Copy() as Image<Gray, byte>).Mat;
            }
            if (image.Depth == Emgu.CV.CvEnum.DepthType.Cv16U) // 16 - bit
            {
                var img = image.ToImage<Gray, UInt16>(false);
                img.ROI = crop_region;
                return (img.Copy() as Image<Gray, UInt16>).Mat;
            }
            if (image.Depth == Emgu.CV.CvEnum.DepthType.Cv32F) // 32-bit float
            {
                var img = image.ToImage<Gray, float>(false);
                img.ROI = crop_region;
                return (img.Copy() as Image<Gray, float>).Mat;
            }
            if (image.Depth == Emgu.CV.CvEnum.DepthType.Cv64F) // 64-bit float
            {
                var img = image.ToImage<Gray, double>(false);
                img.ROI = crop_region;
                return (img.Copy() as Image<Gray, double>).Mat;
            }
            // Any depth other than the four handled above, such as Cv8S or Cv16S, yields null, so
            // callers must check the result.
            return null;
        }
	}
}
