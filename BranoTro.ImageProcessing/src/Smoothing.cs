using Emgu.CV;
using Emgu.CV.CvEnum;
using BranoTro.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BranoTro.ImageProcessing
{
    public class Smoothing
    {
        #region public functions.

        /// <summary>
        /// The median value of a set of images
        /// </summary>
        /// <param name="images">  The images.</param>
        /// <returns>
        /// The median image.
        /// </returns>
        public static LxImage Median(List<LxImage> images)
        {
            // Every image is assumed to share the first image's size and pixel depth; that first
            // image sets the output format.
            if (images == null || images.Count == 0)
            { return null; }
            if (images[0].IsColorImage)
            { throw new Exception("Median color images is not supported."); }

            LxImage result = images[0].Copy(false);            
            int[] arr = new int[images.Count];//int is used here; because, cannot sort short. Even if we assume the value is ushort not short, the result (median value computation) is same as short - assuming all values are positive. For each pixel, all images will be sorted.
            int nPixels = images[0].ImageWidth * images[0].ImageHeight;
            // For an even number of images this takes the upper of the two middle values, not
            // their mean. Example: 4 images give index 2.
            int middle = arr.Length / 2;

            for (int iPixel = 0; iPixel < nPixels; iPixel++)
            {
                for (int iImage = 0; iImage < images.Count; iImage++)
                {
                    if (result.PixelByteDepth == 1)
                    {                        
                        arr[iImage] = ((byte[])images[iImage].ImageData)[iPixel];
                    }
                    else
                    {
                        arr[iImage] = ((ushort[])images[iImage].ImageData)[iPixel];
                    }
                }
                // The sort runs once per pixel, so the cost grows as pixels × n log n.
                Array.Sort(arr);
                if (result.PixelByteDepth == 1)
                {
                    ((byte[])result.ImageData)[iPixel] = (byte)arr[middle];
                }
                else
                {
                    ((ushort[])result.ImageData)[iPixel] = (ushort)arr[middle];
                }                
            }
            return result;
        }

        /// <summary>
        /// Returns the maximum value in a set of images
        /// </summary>
        /// <param name="images">  The images.</param>
        /// <returns>
        /// The max image.
        /// </returns>
        public static LxImage Max(List<LxImage> images)
        {
            if (images == null || images.Count == 0)
            { return null; }
            if (images[0].IsColorImage)
            { throw new Exception("Max color images is not supported."); }

            LxImage result = images[0].Copy(false);            
            // Values are widened to int so byte and ushort pixels share one buffer.
            int[] arr = new int[images.Count];
            int nPixels = images[0].ImageWidth * images[0].ImageHeight;            

            for (int iPixel = 0; iPixel < nPixels; iPixel++)
            {
                for (int iImage = 0; iImage < images.Count; iImage++)
                {
                    if (result.PixelByteDepth == 1)
                    {                        
                        arr[iImage] = ((byte[])images[iImage].ImageData)[iPixel];
                    }
                    else
                    {
                        arr[iImage] = ((ushort[])images[iImage].ImageData)[iPixel];
                    }
                }
                if (result.PixelByteDepth == 1)
                {
                    ((byte[])result.ImageData)[iPixel] = (byte)arr.Max();
                }
                else
                {
                    ((ushort[])result.ImageData)[iPixel] = (ushort)arr.Max();
                }                
            }
            return result;
        }

        /// <summary>
        /// Returns the average value from a set of images
        /// </summary>
        /// <param name="images">  The images.</param>
        /// <returns>
        /// The average image.
        /// </returns>
        public static LxImage Average(List<LxImage> images)
        {
            if (images == null || images.Count == 0)
            { return null; }
            if (images[0].IsColorImage)
            { throw new Exception("Averge color images is not supported."); }
            LxImage result = images[0].Copy(false);            
            int nPixels = images[0].ImageWidth * images[0].ImageHeight;
            for (int iPixel = 0; iPixel < nPixels; iPixel++)
            {
                // An int sum holds at most about 32767 ushort images at 65535 before it overflows.
                int sum = 0;
                for (int iImage = 0; iImage < images.Count; iImage++)
                {
                    if (result.PixelByteDepth == 1)
                    {                        
                        sum += ((byte[])images[iImage].ImageData)[iPixel];
                    }
                    else
                    {                        
                        sum += ((ushort[])images[iImage].ImageData)[iPixel];
                    }
                }
                if (result.PixelByteDepth == 1)
                {                    
                    ((byte[])result.ImageData)[iPixel] = (byte)(sum / images.Count);
                }
                else
                {                    
                    ((ushort[])result.ImageData)[iPixel] = (ushort)(sum / images.Count);
                }
            }
            return result;
        }

        /// <summary>
        /// Smooth the specified image with the specified kernel.
        /// </summary>
        /// <param name="image">        The image.</param>
        /// <param name="method">       The method.</param>
        /// <param name="kernel_size">  Size of the kernel.</param>
        /// <returns>
        /// The smoothed image.
        /// </returns>
        public static LxImage Smooth(LxImage image, SmoothMethod method, int kernel_size)
        {
            if (image == null)
            { return null; }
            if (image.ImageWidth < kernel_size || image.ImageHeight < kernel_size)
            { throw new Exception("Kernel Size cannot be greater than the image."); }
            if (image.IsColorImage)
            { throw new Exception("Smooth color images is not supported."); }
            if (kernel_size % 2 == 0)
            { throw new Exception("Kernel Size must be an odd number."); }

            double[] kernel = new double[kernel_size * kernel_size];
            // K is the kernel half-width; for example a kernel size of 5 gives K = 2.
            int K = kernel_size / 2;
            // The copy carries the data, so border pixels closer than K to an edge are never
            // filtered and keep their input values.
            LxImage result = image.Copy(true);
            if(method == SmoothMethod.Gaussian)
            {                
                //Create a Gaussian Kernel
                double sigmaSqr = K;//Set it to K by default.
                double accumulatedSum = 0;
                int i = 0;
                for (int ix = -K; ix <= K; ++ix)
                {
                    for (int iy = -K; iy <= K; ++iy)
                    {
                        // This constant cancels out in the normalization below, so only the
                        // exponential shape matters.
                        double C = 2 * Math.PI * Math.Pow(sigmaSqr, 2);
                        double E = Math.Exp(-(Math.Pow(ix, 2) + Math.Pow(iy, 2)) / (2 * Math.Pow(sigmaSqr, 2)));
                        kernel[i] = (1/C) * E;
                        accumulatedSum += kernel[i];
                        ++i;
                    }
                }
                //normalize
                i = 0;
                for (int ix = -K; ix <= K; ++ix)
                {
                    for (int iy = -K; iy <= K; ++iy)
                    {
                        // Normalizing makes the weights sum to 1, which keeps the overall
                        // brightness unchanged.
                        kernel[i] /= accumulatedSum;
                        ++i;
                    }
                }
            }
            else if(method == SmoothMethod.Average)
            {
                int iKernel = 0;
                for (int ix = 0; ix < kernel_size; ++ix)
                {
                    for (int iy = 0; iy < kernel_size; ++iy)
                    {
                        kernel[iKernel] = (1.0 / (kernel_size * kernel_size));
                        ++iKernel;
                    }
                }
            }
            
            // The loop bounds keep the whole window inside the image, so no index ever goes out of
            // range.
            int xStart = K;
            int yStart = K;
            int xStop = result.ImageWidth - K - 1;
            int yStop = result.ImageHeight - K - 1;

            int[] pixelValues = new int[kernel_size * kernel_size];//int is used here; because, cannot sort short. There will not be any conversion error. See Median above.
            // With an odd size squared, the count is odd, so this index is the exact median.
            // Example: a size of 3 gives 9 values and index 4.
            int medianPosition = kernel_size * kernel_size / 2;//For odd number of elements, use this.

            if (image.PixelByteDepth == 1)
            {
                // Results are written into the copy while windows read the input buffer, so every
                // window sees the original values.
                byte[] pData = (byte[])result.ImageData;
                byte[] pSrc = (byte[])image.ImageData;
                for (int y = yStart; y <= yStop; ++y)
                {
                    int skipIndex = y * result.ImageWidth + xStart;
                    for (int x = xStart; x <= xStop; ++x)
                    {
                        double sumKxPx = 0;
                        //Do Convolution for spatial domain images.
                        int iKernel = 0;
                        if(method == SmoothMethod.Median)
                        {
                            for (int iyK = -K; iyK <= K; ++iyK)
                            {
                                int iPosition = x - K + (y + iyK) * result.ImageWidth;
                                for (int ixK = -K; ixK <= K; ++ixK)
                                {
                                    pixelValues[iKernel] = pSrc[iPosition];
                                    ++iPosition; ++iKernel;
                                }
                            }
                            Array.Sort(pixelValues);
                            pData[skipIndex] = (byte)pixelValues[medianPosition];
                        }
                        else
                        {
                            for (int iyK = -K; iyK <= K; ++iyK)
                            {
                                int iPosition = x - K + (y + iyK) * result.ImageWidth;
                                for (int ixK = -K; ixK <= K; ++ixK)
                                {
                                    sumKxPx += kernel[iKernel] * pSrc[iPosition];
                                    ++iPosition; ++iKernel;
                                }
                            }
                            // The cast truncates rather than rounds. Because the weights sum to 1,
                            // the value stays within the byte range.
                            pData[skipIndex] = (byte)sumKxPx;
                        }
                        ++skipIndex;
                    }
                }
            }
            else
            {
                ushort[] pData = (ushort[])result.ImageData;
                ushort[] pSrc = (ushort[])image.ImageData;
                for (int y = yStart; y <= yStop; ++y)
                {
                    int skipIndex = y * result.ImageWidth + xStart;
                    for (int x = xStart; x <= xStop; ++x)
                    {
                        double sumKxPx = 0;
                        int iKernel = 0;
                        if(method == SmoothMethod.Median)
                        {
                            for (int iyK = -K; iyK <= K; ++iyK)
                            {
                                int iPosition = x - K + (y + iyK) * result.ImageWidth;
                                for (int ixK = -K; ixK <= K; ++ixK)
                                {
                                    pixelValues[iKernel] = pSrc[iPosition];
                                    ++iPosition; ++iKernel;
                                }
                            }
                            Array.Sort(pixelValues);
                            pData[skipIndex] = (ushort)pixelValues[medianPosition];
                        }
                        else
                        {
                            for (int iyK = -K; iyK <= K; ++iyK)
                            {
                                int iPosition = x - K + (y + iyK) * result.ImageWidth;
                                for (int ixK = -K; ixK <= K; ++ixK)
                                {
                                    sumKxPx += kernel[iKernel] * pSrc[iPosition];
                                    ++iPosition; ++iKernel;
                                }
                            }
                            pData[skipIndex] = (ushort)sumKxPx;
                        }
                        ++skipIndex;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the outliers: a pixel that differs from the median of its neighbourhood
        /// by at least the threshold is replaced with that median.
        /// </summary>
        /// <param name="image">             The image.</param>
        /// <param name="kernel_size">       Size of the kernel.</param>
        /// <param name="threshold">         The threshold.</param>
        /// <param name="is_outlier_bright"> True if is outlier bright.</param>
        /// <returns>
        /// The image after removal of outliers.
        /// </returns>
        public static LxImage RemoveOutliers(LxImage image, int kernel_size, int threshold, bool is_outlier_bright)
        {
            if (image == null)
            { return null; }
            if (image.ImageWidth < kernel_size || image.ImageHeight < kernel_size)
            { throw new Exception("Kernel Size cannot be greater than the image."); }
            if (image.IsColorImage)
            { throw new Exception("Remove Outliers color images is not supported."); }
            if (kernel_size % 2 == 0)
            { throw new Exception("Kernel Size must be an odd number."); }

            // Filtering happens in place, so later windows include pixels that were
            // already replaced.
            LxImage result = image.Copy(true);
            int K = kernel_size / 2;
            int xStart = K;
            int yStart = K;
            int xStop = result.ImageWidth - K - 1;
            int yStop = result.ImageHeight - K - 1;

            // Any method other than Median uses the kernel built above. A method that is neither
            // Gaussian nor Average finds an all-zero kernel and writes 0 to interior pixels.
            int[] pixelValues = new int[kernel_size * kernel_size];
            int medianPosition = kernel_size * kernel_size / 2;//For odd number of elements, use this.

            if (image.PixelByteDepth == 1)
            {
                byte[] pData = (byte[])result.ImageData;
                for (int y = yStart; y <= yStop; ++y)
                {
                    int skipIndex = y * result.ImageWidth + xStart;
                    for (int x = xStart; x <= xStop; ++x)
                    {
                        int iKernel = 0;
                        for (int iyK = -K; iyK <= K; ++iyK)
                        {
                            int iPosition = x - K + (y + iyK) * result.ImageWidth;
                            for (int ixK = -K; ixK <= K; ++ixK)
                            {
                                pixelValues[iKernel] = pData[iPosition];
                                ++iPosition; ++iKernel;
                            }
                        }
                        Array.Sort(pixelValues);
                        // The comparisons below are done in int, so medianValue + threshold cannot
                        // wrap around the byte range. A median minus a threshold can drop below
                        // zero, and then no dark pixel qualifies.
                        byte medianValue = (byte)pixelValues[medianPosition];
                        if (is_outlier_bright)
                        {
                            // A threshold of 0 or less replaces every pixel at or above the
                            // median, which makes this a partial median filter.
                            pData[skipIndex] = (pData[skipIndex] >= medianValue + threshold) ? (byte)pixelValues[medianPosition] : pData[skipIndex];//If the pixel is too bright, replace with median value.
                        }
                        else
                        {
                            pData[skipIndex] = (pData[skipIndex] <= medianValue - threshold) ? (byte)pixelValues[medianPosition] : pData[skipIndex];//If the pixel is too dark, replace with median value.
                        }
                        ++skipIndex;
                    }
                }
            }
            else
            {
                ushort[] pData = (ushort[])result.ImageData;
                for (int y = yStart; y <= yStop; ++y)
                {
                    int skipIndex = y * result.ImageWidth + xStart;
                    for (int x = xStart; x <= xStop; ++x)
                    {
                        int iKernel = 0;
                        for (int iyK = -K; iyK <= K; ++iyK)
                        {
                            int iPosition = x - K + (y + iyK) * result.ImageWidth;
                            for (int ixK = -K; ixK <= K; ++ixK)
                            {
                                pixelValues[iKernel] = pData[iPosition];
                                ++iPosition; ++iKernel;
                            }
                        }
                        Array.Sort(pixelValues);
                        ushort medianValue = (ushort)pixelValues[medianPosition];
                        if (is_outlier_bright)
                        {
                            pData[skipIndex] = (pData[skipIndex] >= medianValue + threshold) ? (ushort)pixelValues[medianPosition] : pData[skipIndex];//If the pixel is too bright, replace with median value.
                        }
                        else
                        {
                            pData[skipIndex] = (pData[skipIndex] <= medianValue - threshold) ? (ushort)pixelValues[medianPosition] : pData[skipIndex];//If the pixel is too dark, replace with median value.
                        }
                        ++skipIndex;
                    }
                }
            }
            return result;
        }

        /// <summary> Calculate the Gabor(a texture) filtered image. </summary>
        /// <param name="image">        The image. </param>
        /// <param name="kernel_size">  Size of the kernel. </param>
        /// <param name="sigma">        The sigma. </param>
        /// <param name="theta">        The theta. </param>
        /// <param name="lambda">       The lambda. </param>
        /// <param name="gamma">        The gamma. </param>
        /// <param name="psi">          The psi. </param>
        /// <returns> A Gabor filtered texture image. </returns>
        public static Mat Texture(Mat image, int kernel_size, double sigma, double theta, double lambda, double gamma, double psi)
        {
            if (image == null)
            { return null; }
            if (image.NumberOfChannels > 1)
            { throw new Exception("Texture Image of Color Images is not supported."); }

            // The output keeps the input's depth and channel count, so Filter2D produces results
            // at the source depth.
            Mat result = new Mat(image.Rows, image.Cols, image.Depth, image.NumberOfChannels);
            Mat kernel = CvInvoke.GetGaborKernel(new Size(kernel_size, kernel_size), sigma, theta, lambda, gamma, psi, DepthType.Cv32F);
            // Anchor (-1, -1) centres the kernel. A constant border pads with zeros, which darkens
            // responses near the edges.
            CvInvoke.Filter2D(image, result, kernel, new Point(-1, -1), 0, BorderType.Constant);
            return result;
        }

        /// <summary> Algorithm for image segmentation (also comparable to the live wire tool) - Texture/color similarity and spatial proximity. </summary>
        /// <param name="image">    The image. </param>
        /// <param name="param1">   The first parameter. </param>
        /// <param name="param2">   The second parameter. </param>
        /// <returns> A Mat image that's the result of the algorithm. </returns>
        public static Mat PyrMeanShiftImageFiltering(Mat image, int param1, int param2)
        {
            if (image == null)
            { return null; }
            if (image.NumberOfChannels > 1)
            { throw new Exception("Mean Shift Filtering of Color Images is not supported."); }

            Mat image2 = new Mat();
            Mat result = new Mat();

            var M = new Emgu.CV.Util.VectorOfMat();
            var termcrit = new Emgu.CV.Structure.MCvTermCriteria();
            termcrit.Epsilon = 1;
            termcrit.MaxIter = 10;
            // Only the iteration count limits the shift; Epsilon is ignored under this type.
            termcrit.Type = TermCritType.Iter;
            // PyrMeanShiftFiltering needs an 8-bit 3-channel image, so the gray image is copied
            // into the B, G and R channels.
            for (int iChannel = 0; iChannel < 3; ++iChannel)//replicate the gray scale image thrice to make it a color image BGR
            { M.Push(image); }
            CvInvoke.Merge(M, image2);

            // param1 is the spatial window radius and param2 the colour window radius.
            CvInvoke.PyrMeanShiftFiltering(image2, result, param1, param2, 1,//maximum level=1 (pyramid)
                termcrit);
            // With all three channels equal, converting back to gray recovers one channel as the
            // single-channel result.
            CvInvoke.CvtColor(result, result, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);
            return result;
        }
        #endregion
    }
}
