/*
 * Builds per-pixel correction maps from flat-field and background images, and checks whether an
 * image is fit to serve as a flat field. Each map divides every pixel by the mean of its image, so
 * values near 1 mark average pixels. Each map also records the capture time and uniformity
 * statistics of its source image. The validity check compares an image with a Gaussian-smoothed
 * copy of itself and rejects it when deviating pixels form any larger region.
 */
using System;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using BranoTro.Common;

namespace BranoTro.ImageProcessing
{
    public class EstablishImageCorrection
    {
        /// <summary>
        /// Gaussian smoothing of size 11 is on by default, while uniformity is always measured on
        /// the unsmoothed image.
        /// </summary>
        public static ImageCorrectionComponent ImageToFlatField(LxImage flatfield_image, bool smooth_images = true)

        {
            if (flatfield_image == null)
            {
                return null;
            }

            ImageCorrectionComponent flatfdComponent = new ImageCorrectionComponent(flatfield_image.ImageWidth,
                flatfield_image.ImageHeight, true);
            flatfdComponent.CaptureTime = flatfield_image.CaptureTime;
            flatfdComponent.ComponentUniformity = CalcutateUniformity(flatfield_image);

            /*
             * Get mean of flatfield image:
             */
            LxImage smoothed_image = flatfield_image;
            if (smooth_images)
            {
                smoothed_image = Smoothing.Smooth(flatfield_image, SmoothMethod.Gausian, 11);
            }

            double meanFlatfield = smoothed_image.GetMean();
            // The pixel data is read as ushort, so the image must hold 16-bit samples.
            ushort[] ffArr = (ushort[])smoothed_image.ImageData;

            int srcSize = flatfdComponent.ImageWidth * flatfdComponent.ImageHeight;

            for (int i = 0; i < srcSize; i++)
            {
                // Pixels are floored at 1 before division so that a dark pixel never gives a zero
                // gain. Example: with mean 2000, pixel 2200 gives 1.1 and pixel 0 gives 1/2000 =
                // 0.0005.
                flatfdComponent.ComponentImageData[i] = Math.Max((ushort)1, ffArr[i]) / meanFlatfield;
            }

            return flatfdComponent;


        }


        /// <summary>
        /// Uses the same normalisation as the flat field but with no smoothing and no floor, so
        /// zero pixels map to 0.
        /// </summary>
        public static ImageCorrectionComponent ImageToBackground(LxImage background_image)
        {
            if (background_image == null)
            {
                return null;
            }

            ImageCorrectionComponent backgroundComponent = new ImageCorrectionComponent(background_image.ImageWidth,
                background_image.ImageHeight, true);

            backgroundComponent.CaptureTime = background_image.CaptureTime;
            backgroundComponent.ComponentUniformity = CalcutateUniformity(background_image);

            double meanBackground = background_image.GetMean();
            ushort[] bgArr = (ushort[])background_image.ImageData;

            int srcSize = backgroundComponent.ImageWidth * backgroundComponent.ImageHeight;

            for (int i = 0; i < srcSize; i++)
            {
                backgroundComponent.ComponentImageData[i] = bgArr[i] / meanBackground;
            }

            return backgroundComponent;
        }

        /// <summary>
        /// Returns true only when no region of pixels deviating by more than 5% from a smoothed
        /// copy has a contour area above 25.
        /// </summary>
        public static bool IsImageValidForFlatField(LxImage image)
        {
            if (image == null)
            {
                return false;
            }

            LxImage smoothed_image = Smoothing.Smooth(image, SmoothMethod.Gausian, 11);

            int picDataSize = image.ImageWidth * image.ImageHeight;
            LxImage badPixelImage = new LxImage(image.ImageWidth, image.ImageHeight, 1, false);
            byte[] bpImage = (byte[])badPixelImage.ImageData;
            // The mask starts all zero, so only flagged pixels become 255 and form contours.
            System.Array.Clear(bpImage, 0, picDataSize);
            double range = 0.05;
            if (image.PixelByteDepth == 1)
            {

                byte[] oriArr = (byte[])image.ImageData;
                byte[] smoArr = (byte[])smoothed_image.ImageData;
                for (int i = 0; i < picDataSize; ++i)
                {
                    // Example: original 1060 over smoothed 1000 gives 1.06, which lies outside
                    // 0.95 to 1.05, so the pixel is flagged. A smoothed 0 gives an infinite ratio,
                    // which is flagged, unless the original is also 0. In that case the NaN fails
                    // both tests and the pixel stays clear.
                    double ratio = (double)oriArr[i] / (double)smoArr[i];
                    if (ratio > 1 + range || ratio < 1 - range)
                    {
                        bpImage[i] = 255;
                    }
                }
            }
            else
            {

                ushort[] oriArr = (ushort[])image.ImageData;
                ushort[] smoArr = (ushort[])smoothed_image.ImageData;
                for (int i = 0; i < picDataSize; ++i)
                {
                    double ratio = (double)oriArr[i] / (double)smoArr[i];
                    if (ratio > 1 + range || ratio < 1 - range)
                    {
                        bpImage[i] = 255;
                    }
                }
            }
            Emgu.CV.Mat cvBPImage = LxImage.LxImageToCvImage(badPixelImage);

            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            Emgu.CV.Mat hierarchy = new Mat();

            // External retrieval keeps only outer contours, so each connected flagged region
            // counts once, even if it has holes.
            CvInvoke.FindContours(cvBPImage, contours, hierarchy, Emgu.CV.CvEnum.RetrType.External, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);

            int cNum = 0;
            int ThresArea = 25;
            for (int i = 0; i < contours.Size; ++i)
            {
                double area = CvInvoke.ContourArea(contours[i]);
                // Isolated bad pixels and specks with contour area of 25 or less are tolerated.
                if (area > ThresArea)
                {
                    cNum++;
                }
            }

            return (cNum == 0);
        }

        public static Uniformity CalcutateUniformity(LxImage image)
        {
            if (image == null)
            {
                return null;
            }

            Uniformity u = new Uniformity();
            u.AverageIntensity = image.GetMean();
            u.MaxPos = image.GetMaxSpotPosition();
            u.MinMaxRatio = image.GetUniformity(null, 0.0005, 0.9995);
            u.ExposureTime = image.ExposureTime;
            // Sensitivity is mean intensity per unit exposure time; a zero or negative exposure
            // gives 0, which avoids a division by zero or a negative result.
            if (image.ExposureTime > 0)
            {
                u.Sensitivity = u.AverageIntensity / image.ExposureTime;
            }
            else
            {
                u.Sensitivity = 0;
            }

            return u;
        }
    }
}
