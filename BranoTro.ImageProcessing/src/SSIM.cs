/*
 * Computes a map of local structural similarity (SSIM) scores between two grayscale images of the
 * same format. A normalised Gaussian window is built from the kernel sizes. Convolution.Convolve2D
 * with the given strides then produces local means of each image and of their product and squares.
 * Each position's score combines these with the constants C1 and C2. The result holds one score
 * per convolved output pixel, row-major, with that output's width and height.
 */
using System;
using BranoTro.Common;

namespace BranoTro.ImageProcessing
{
    public class SSIM
    {
        public int SSIMImageWidth { get; private set; }
        public int SSIMImageHeight { get; private set; }
        public double[] SSIMScores { get; private set; }

        /// <summary>
        /// Returns null when either image is missing, when their formats differ or when either is
        /// colour. Throws when the kernel is larger than the image or has an even side. K1 and K2
        /// scale the constants that keep the ratio defined when means or variances are near zero.
        /// </summary>
        public static SSIM GenerateSSIMScores(LxImage image1, LxImage image2, 
                                              int x_kernel_sze, int y_kernel_sze, 
                                              int x_stride, int y_stride,
                                              double K1 = 0.01, double K2 = 0.03)
        {
            if (image1 == null || image2 == null) return null;
            if (!image1.IsSameFormat(image2)) return null;
            if (image1.IsColorImage || image2.IsColorImage) return null;

            // check kernel size.
            if (image1.ImageWidth < x_kernel_sze || image1.ImageHeight < y_kernel_sze)
                throw (new Exception("Kernel Size cannot be greater than the image."));

            if (x_kernel_sze % 2 == 0 || y_kernel_sze % 2 == 0)
                throw (new Exception("Kernel Size must be an odd number."));

            // create gauss filter kernel.
            double[] GaussKernel = new double[x_kernel_sze * y_kernel_sze];
            // Half-widths of the window; an odd side 2n+1 gives offsets -n to n.
            int pixelNumberX = x_kernel_sze >> 1;
            int pixelNumberY = y_kernel_sze >> 1;

            // Sigma follows from the kernel side: a side of 7 gives 0.3 × (3 − 1) + 0.8 = 1.4, and
            // a side of 3 gives 0.8.
            double SigmaX = 0.3 * ((x_kernel_sze - 1) * 0.5 - 1) + 0.8;
            double SigmaY = 0.3 * ((y_kernel_sze - 1) * 0.5 - 1) + 0.8;

            // Now fill gauss Kernel.
            double gaussNormal = 0;
            int count = 0;
            double TwoPISigmaX, TwoPISigmaY;

            for (int iY = -pixelNumberY; iY <= pixelNumberY; iY++)
            {
                for (int iX = -pixelNumberX; iX <= pixelNumberX; iX++)
                {
                    TwoPISigmaX = 2 * Math.PI * SigmaX * SigmaY;
                    double exp = Math.Exp(-((Math.Pow(iX, 2) / (2 * Math.Pow(SigmaX, 2))) + (Math.Pow(iY, 2) / (2 * Math.Pow(SigmaY, 2)))));
                    // The 2π·σx·σy factor cancels in the normalisation below, which makes the
                    // weights sum to 1 so each convolution gives a weighted local mean.
                    GaussKernel[count] = 1 / (TwoPISigmaX) * exp;
                    gaussNormal = gaussNormal + GaussKernel[count];
                    count++;
                }
            }
            count = 0;
            for (int iY = -pixelNumberY; iY <= pixelNumberY; iY++)
            {
                for (int iX = -pixelNumberX; iX <= pixelNumberX; iX++)
                {
                    GaussKernel[count] /= gaussNormal;
                    count++;
                }
            }

            // The intensity range L sets C1 = (K1·L)² and C2 = (K2·L)²; for 8-bit with the default
            // K values these are 6.5025 and 58.5225. Any other depth leaves L, and so both
            // constants, at 0.
            double intensityRange = 0;
            if (image1.PixelByteDepth == 1)
                intensityRange = 255;
            else if (image1.PixelByteDepth == 2)
                intensityRange = 65535;

            double C1 = Math.Pow(K1 * intensityRange, 2);
            double C2 = Math.Pow(K2 * intensityRange, 2);

            // calculate SSIM.
            LxImage imageArray1 = Convolution.Convolve2D(image1, GaussKernel, x_kernel_sze, y_kernel_sze, x_stride, y_stride);
            LxImage imageArray2 = Convolution.Convolve2D(image2, GaussKernel, x_kernel_sze, y_kernel_sze, x_stride, y_stride);

            LxIntImage imageAxB = Convolution.Convolve2D(LxIntImage.Multiply(image1, image2), GaussKernel, x_kernel_sze, y_kernel_sze, x_stride, y_stride);
            LxIntImage imageASQ = Convolution.Convolve2D(LxIntImage.Square(image1), GaussKernel, x_kernel_sze, y_kernel_sze, x_stride, y_stride);
            LxIntImage imageBSQ = Convolution.Convolve2D(LxIntImage.Square(image2), GaussKernel, x_kernel_sze, y_kernel_sze, x_stride, y_stride);

            int len = imageArray1.ImageWidth * imageArray1.ImageHeight;
            SSIM ssim = new SSIM();
            ssim.SSIMScores = new double[len];
            ssim.SSIMImageWidth = imageArray1.ImageWidth;
            ssim.SSIMImageHeight = imageArray1.ImageHeight;

            // get raw data.
            byte[] array1 = (byte[])imageArray1.ImageData;
            byte[] array2 = (byte[])imageArray2.ImageData;
            int[] AxB = imageAxB.ImageData;
            int[] ASQ = imageASQ.ImageData;
            int[] BSQ = imageBSQ.ImageData;

            for (int i = 0; i < len; i++)
            {
                // Score = (2μ1μ2 + C1)(2σ12 + C2) / ((μ1² + μ2² + C1)(σ1² + σ2² + C2)). Each
                // variance or covariance is the windowed mean of the square or product minus the
                // product of the means.
                double numeratorLeft = 2 * array1[i] * array2[i] + C1;
                double numeratorRight = 2 * (AxB[i] - array1[i] * array2[i]) + C2;

                double denomenatorLeft = (array1[i] * array1[i]) + (array2[i] * array2[i]) + C1;
                double denomenatorRight = (ASQ[i] - array1[i] * array1[i]) + (BSQ[i] - array2[i] * array2[i]) + C2;

                ssim.SSIMScores[i] = (numeratorLeft * numeratorRight) / (float)(denomenatorLeft * denomenatorRight);
            }

            return ssim;
        }

    }
}
