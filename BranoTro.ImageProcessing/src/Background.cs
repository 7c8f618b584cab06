using Emgu.CV;
using Emgu.CV.CvEnum;
using BranoTro.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// SCF-200 Update
    /// </summary>
    public static class Background
    {
        /// <summary>
        /// Extracts the background from an image. Will raise exception if unsuccessful.
        /// </summary>
        /// <param name="image">The image. Should NOT be used again since it will be changed.</param>
        /// <param name="method">The method used for extracting the background.</param>
        /// <param name="parameter">The parameter(s) to be used in conjunction with the method.</param>
        /// <returns>The background image.</returns>
        /// <exception cref="System.Exception"></exception>
        public static LxImage Extract(LxImage image, BackgroundExtractionMethod method, object parameter)
        {
            LxImage background = null;

            // Only RollingBall is handled. The parameter is unboxed directly as int, so a boxed
            // value of any other type throws InvalidCastException.
            if (method == BackgroundExtractionMethod.RollingBall)
            {
                RollingBall roll_bkgd_obj = new RollingBall((int)parameter);
                background = roll_bkgd_obj.GetBackground(image);
            }
            else
                throw new Exception("Method " + method.ToString() + " is not supported.");

            return background;
        }

        /// <summary>
        /// Extracts the background from a list of images. Will raise exception if unsuccessful.
        /// </summary>
        /// <param name="images">The list of images in the buffer. Should NOT be used again since it will be changed.</param>
        /// <param name="method">The method used for extracting the background.</param>
        /// <param name="parameter">The parameter(s) to be used in conjunction with the method.</param>
        /// <returns>The background image.</returns>
        /// <exception cref="System.Exception"></exception>
        public static LxImage Extract(List<LxImage> images, BackgroundExtractionMethod method, object parameter1, object parameter2)
        {
            LxImage background = null;

            if (method == BackgroundExtractionMethod.MaxAndMedian)
            {
                // parameter1 must be a Range or null, and parameter2 a boxed double. Other types
                // throw on the cast.
                background = GetBackgroundUsingMaxAndMedian(images, (Range)parameter1, (double)parameter2);
            }
            else
                throw new Exception("Method " + method.ToString() + " is not supported.");

            return background;
        }

        /// <summary>
        /// Gets the background from the cartridge buffer.
        /// </summary>
        /// <returns>The background of the images in the buffer.</returns>
        private static LxImage GetBackgroundUsingMaxAndMedian(List<LxImage> images, Range exclusion_background_range_mm, double max_bkgd_corr_factor)
        {
            // A null or empty list gives null rather than an exception.
            if (images == null || !images.Any())
            {
                return null;
            }

            Mat bkgd32 = new Mat();
            LxImage bkgd = images[0].Copy(false);

            LxImage max_img = Smoothing.Max(images);
            Mat max32 = LxImage.LxImageToCvImage(max_img, DepthType.Cv16U);
            Mat max32_sqrt = LxImage.LxImageToCvImage(max_img?.SquareRoot(), DepthType.Cv16U);
            // The median uses at most the last five images. For 12 images that is indices 7 to 11.
            int num_images = images.Count < 5 ? images.Count : 5;
            LxImage median_img = Smoothing.Median(images.GetRange(images.Count - num_images, num_images));
            Mat med32 = LxImage.LxImageToCvImage(median_img, DepthType.Cv16U);

            // Both operands are 16-bit unsigned, so pixels where the median exceeds the max
            // saturate to 0 instead of going negative.
            CvInvoke.Subtract(max32, med32, bkgd32);
            // The correction factor is mean(max - median) / mean(sqrt(max)), capped at
            // max_bkgd_corr_factor. For example, means of 40 and 20 give 2.0, unless the cap is
            // lower.
            double bkgd_corr = Math.Min(max_bkgd_corr_factor, CvInvoke.Mean(bkgd32).V0 / CvInvoke.Mean(max32_sqrt).V0);

            // The conversion to 32-bit float comes before scaling, so the product bkgd_corr *
            // sqrt(max) keeps its fraction.
            max32_sqrt.ConvertTo(max32_sqrt, DepthType.Cv32F, 1, 0);
            Mat corr32_img = bkgd_corr * max32_sqrt;
            Mat amplified_img = new Mat();

            max32.ConvertTo(max32, DepthType.Cv32F, 1.0, 0);
            CvInvoke.Subtract(max32, corr32_img, amplified_img);
            // Back to 16-bit unsigned, so pixels where the correction exceeded the max saturate to
            // 0.
            amplified_img.ConvertTo(amplified_img, DepthType.Cv16U, 1, 0);

            bkgd.ImageData = LxImage.CvImageToLxImage(amplified_img).ImageData;

            if (exclusion_background_range_mm != null)
            {
                int merge_edge_width = 20;
                // Millimetres become rows through the Y resolution, truncated. For example, 2 mm
                // at 0.01 mm per pixel gives about row 200.
                int e_start_pixel = (int)(exclusion_background_range_mm.Start / images[0].CaptureMode.PixelResolution.Y);
                int e_end_pixel = (int)(exclusion_background_range_mm.End / images[0].CaptureMode.PixelResolution.Y);

                // The weights are 0 above n0, ramp from 0 to 1 over 20 rows, stay at 1 until n2,
                // then ramp back to 0 before n3. With n0 = 200, row 210 gets 0.5.
                int n0 = e_start_pixel,
                    n1 = n0 + merge_edge_width,
                    n2 = e_end_pixel - merge_edge_width,
                    n3 = e_end_pixel;

                double[] merge_weight = new double[bkgd.ImageHeight];

                // merge_weight is indexed directly by these rows, so n0 to n3 have to lie within
                // the image height.
                for (int i = 0; i < n0; i++)
                    merge_weight[i] = 0;

                for (int i = n0; i < n1; i++)
                    merge_weight[i] = (float)(i - n0) / (n1 - n0);

                for (int i = n1; i < n2; i++)
                    merge_weight[i] = 1;

                for (int i = n2; i < n3; i++)
                    merge_weight[i] = 1.0f - (float)(i - n2) / (n3 - n2);

                for (int i = n3; i < bkgd.ImageHeight; i++)
                    merge_weight[i] = 0;

                bkgd = LxImage.MergeImageVertically(median_img, bkgd, merge_weight);
            }

            return bkgd;
        }
    }
}
