/*
 * Applies grayscale erosion: each interior pixel of the result becomes the minimum of the
 * kernel_size by kernel_size square around it in the input. GrayscaleErosion checks the input,
 * takes one copy to read from and one to write to, and runs the same loop over either byte or
 * ushort pixel data depending on the pixel byte depth.
 */
using BranoTro.Common;
using System;
using System.Linq;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// This class includes methods to perform morphological image process.
    /// </summary>
    public class Morphology
    {
        #region Public Properties and Methods

        /// <summary>
        /// This method performs erosion for grayscale image.
        /// </summary>
        /// <param name="image">Matrix image object to perform algorithm.</param>
        /// <param name="kernel_size">Kernel size to perform the algorithm.</param>
        /// <returns>Returns matrix image of erosion.</returns>
        public static LxImage GrayscaleErosion(LxImage image, int kernel_size)
        {
            // A null image yields null. Colour images, a kernel larger than either side and an
            // even kernel all throw, since an even size has no centre pixel.
            if (image == null) { return null; }
            if (image.IsColorImage) { throw new Exception("Minimum of Color Images is not supported."); }
            if (image.ImageWidth < kernel_size || image.ImageHeight < kernel_size) { throw new Exception("Kernel Size cannot be greater than the image."); }
            if (kernel_size % 2 == 0) { throw new Exception("Kernel Size must be an odd number."); }

            // Reading from image_in while writing to image_ret keeps each minimum based on input
            // values, not on pixels already eroded in this pass.
            LxImage image_in = image.Copy(true);
            LxImage image_ret = image.Copy(true);

            // Only pixels at least halfKernalSize from every edge are visited; border pixels keep
            // the values image_ret was copied with. Example: a 5 by 5 image with kernel 3 gives
            // left = top = 1 and right = bottom = 3, so 9 pixels are eroded.
            int halfKernalSize = kernel_size / 2;
            int left = halfKernalSize;
            int top = halfKernalSize;
            int right = image_in.ImageWidth - halfKernalSize - 1;
            int bottom = image_in.ImageHeight - halfKernalSize - 1;

            // One buffer of kernel_size squared values is refilled for every pixel, and window.Min
            // then scans all of it.
            int[] window = new int[kernel_size * kernel_size];

            // A depth of 1 is read as byte data; any other depth is treated as ushort data.
            if (image.PixelByteDepth == 1)
            {
                byte[] in_image = (byte[])image_in.ImageData;
                byte[] out_image = (byte[])image_ret.ImageData;

                for (int r = top; r <= bottom; r++)
                {
                    int retImageIndex = r * image_ret.ImageWidth + left;

                    for (int c = left; c <= right; c++)
                    {
                        int wi = 0;
                        for (int x = -halfKernalSize; x <= halfKernalSize; x++)
                        {
                            // Here x steps through rows and y through columns: the index starts at
                            // the window's left column in row r + x and advances one column per
                            // inner step.
                            int inImageIndex = c - halfKernalSize + (r + x) * image_in.ImageWidth;

                            for (int y = -halfKernalSize; y <= halfKernalSize; y++)
                            {
                                window[wi] = in_image[inImageIndex];
                                inImageIndex++;
                                wi++;
                            }
                        }

                        // The minimum of byte values always fits in a byte, so this cast loses
                        // nothing; the same holds for the ushort cast below.
                        out_image[retImageIndex] = (byte)window.Min();
                        retImageIndex++;
                    }
                }
            }
            else
            {
                ushort[] in_image = (ushort[])image_in.ImageData;
                ushort[] out_image = (ushort[])image_ret.ImageData;

                for (int r = top; r <= bottom; r++)
                {
                    int retImageIndex = r * image_in.ImageWidth + left;

                    for (int c = left; c <= right; c++)
                    {
                        int wi = 0;
                        for (int x = -halfKernalSize; x <= halfKernalSize; x++)
                        {
                            int inImageIndex = c - halfKernalSize + (r + x) * image_in.ImageWidth;

                            for (int y = -halfKernalSize; y <= halfKernalSize; y++)
                            {
                                window[wi] = in_image[inImageIndex];
                                inImageIndex++;
                                wi++;
                            }
                        }

                        out_image[retImageIndex] = (ushort)window.Min();
                        retImageIndex++;
                    }
                }
            }

            return image_ret;
        }

        #endregion Public Properties and Methods
    }
}
