/*
 * Slides a kernel over an image without padding and with separate x and y strides, writing one
 * weighted sum per window position into a new, smaller image. The window centre starts half a
 * kernel in from the top-left corner and steps by the stride until the window would leave the
 * image, so the border strips produce no output. Both overloads run the same loops: the LxImage
 * one handles 8-bit and 16-bit pixel arrays and clamps each sum to that range, while the
 * LxIntImage one keeps int data and only truncates.
 */
using BranoTro.Common;
using System;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// SCF-200 Update
    /// </summary>
    public class Convolution
    {
        /// <summary>
        /// Performs 2D Convolution on the given image.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="kernel"></param>
        /// <param name="x_kernel_size"></param>
        /// <param name="y_kernel_size"></param>
        /// <param name="x_stride"></param>
        /// <param name="y_stride"></param>
        /// <returns></returns>
        public static LxImage Convolve2D(LxImage image, double[] kernel, int x_kernel_size, int y_kernel_size, int x_stride, int y_stride)
        {
            // A null image yields null; no other argument is checked.
            if (image == null)
            {
                return null;
            }

            // a and b are half-widths; each window spans 2a+1 by 2b+1 pixels and reads that many
            // kernel entries, so the kernel array needs at least that length.
            int a = x_kernel_size / 2;
            int b = y_kernel_size / 2;

            LxImage convolved_image = image.Copy(false);
            // Output size counts valid window positions: width 10, kernel 3 and stride 2 give
            // floor(7/2)+1 = 4 columns, matching the centres 1, 3, 5 and 7 visited below.
            convolved_image.ImageWidth = (int)Math.Floor((float)(image.ImageWidth - x_kernel_size) / (float)(x_stride)) + 1;
            convolved_image.ImageHeight = (int)Math.Floor((float)(image.ImageHeight - y_kernel_size) / (float)(y_stride)) + 1;

            // end_x and end_y are the last centres whose window still lies inside the image.
            int start_x = a, start_y = b, end_x = image.ImageWidth - a - 1, end_y = image.ImageHeight - b - 1;
            // Output pixels are written in row-major order through this single running index.
            int img_index = 0;

            // b -> start y, end_y -> end y stride y_stride
            // a -> start x, end_x -> end x stride x_stride
            
            // For each pixel in the output image.
            if (image.PixelByteDepth == 1)
            {
                // A byte depth of 1 selects byte arrays; any other depth is read as ushort, so
                // ImageData must hold that array type or the cast throws.
                convolved_image.ImageData = new byte[convolved_image.ImageHeight * convolved_image.ImageWidth];
                byte[] old_data = (byte[])image.ImageData;
                byte[] new_data = (byte[])convolved_image.ImageData;

                for (int i = start_y; i <= end_y; i += y_stride)
                {
                    for (int j = start_x; j <= end_x; j += x_stride)
                    {
                        double p = 0;
                        int pixel_index = 0;

                        for (int k = -b; k <= b; k++)
                        {
                            // Row-major index of the leftmost pixel in window row k; the inner
                            // loop walks it one pixel to the right per kernel column.
                            int img_index_inner = j - a + (i + k) * image.ImageWidth;

                            for (int l = -a; l <= a; l++)
                            {
                                // The kernel is read row by row from the window's top-left without
                                // flipping, so kernel[0] weights the pixel at offset (-a, -b) from
                                // the centre.
                                p += kernel[pixel_index] * (old_data[img_index_inner]);
                                img_index_inner++;
                                pixel_index++;
                            }
                        }
                        // The cast truncates the fraction, and the sum is clamped to the byte
                        // range before the cast.
                        new_data[img_index] = (byte)Math.Max(0.0, Math.Min(255.0, p));
                        // Sequential writing relies on the loops visiting exactly as many centres
                        // as the output width and height count.
                        img_index++;
                    }
                }
            }
            else
            {
                // Same loops as the 8-bit branch, over 16-bit data.
                convolved_image.ImageData = new ushort[convolved_image.ImageHeight * convolved_image.ImageWidth];
                ushort[] old_data = (ushort[])image.ImageData;
                ushort[] new_data = (ushort[])convolved_image.ImageData;

                for (int i = start_y; i <= end_y; i += y_stride)
                {
                    for (int j = start_x; j <= end_x; j += x_stride)
                    {
                        double p = 0;
                        int pixel_index = 0;

                        for (int k = -b; k <= b; k++)
                        {
                            int img_index_inner = j - a + (i + k) * image.ImageWidth;

                            for (int l = -a; l <= a; l++)
                            {
                                p += kernel[pixel_index] * (old_data[img_index_inner]);
                                img_index_inner++;
                                pixel_index++;
                            }
                        }
                        // The sum is truncated and clamped to the ushort range.
                        new_data[img_index] = (ushort)Math.Max(0.0, Math.Min(65535.0, p));
                        img_index++;
                    }
                }
            }

            // A new image object is returned; the input's pixel array is only read.
            return convolved_image;
        }

        /// <summary>
        /// Performs 2D Convolution on the given image.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="kernel"></param>
        /// <param name="x_kernel_size"></param>
        /// <param name="y_kernel_size"></param>
        /// <param name="x_stride"></param>
        /// <param name="y_stride"></param>
        /// <returns></returns>
        public static LxIntImage Convolve2D(LxIntImage image, double[] kernel, int x_kernel_size, int y_kernel_size, int x_stride, int y_stride)
        {
            if (image == null)
            {
                return null;
            }

            int a = x_kernel_size / 2;
            int b = y_kernel_size / 2;

            LxIntImage convolved_image = image.Copy(false);
            convolved_image.ImageWidth = (int)Math.Floor((float)(image.ImageWidth - x_kernel_size) / (float)(x_stride)) + 1;
            convolved_image.ImageHeight = (int)Math.Floor((float)(image.ImageHeight - y_kernel_size) / (float)(y_stride)) + 1;

            int start_x = a, start_y = b, end_x = image.ImageWidth - a - 1, end_y = image.ImageHeight - b - 1;
            int img_index = 0;

            // For each pixel in the output image.
            convolved_image.ImageData = new int[convolved_image.ImageHeight * convolved_image.ImageWidth];
            // The int overload needs no depth check because its data is always an int array.
            int[] old_data = image.ImageData;
            int[] new_data = convolved_image.ImageData;

            for (int i = start_y; i <= end_y; i += y_stride)
            {
                for (int j = start_x; j <= end_x; j += x_stride)
                {
                    double p = 0;
                    int pixel_index = 0;

                    for (int k = -b; k <= b; k++)
                    {
                        int img_index_inner = j - a + (i + k) * image.ImageWidth;

                        for (int l = -a; l <= a; l++)
                        {
                            p += kernel[pixel_index] * (old_data[img_index_inner]);
                            img_index_inner++;
                            pixel_index++;
                        }
                    }
                    // Unlike the LxImage overload, no clamping is done; the cast truncates toward
                    // zero, so -3.7 becomes -3 and 2.9 becomes 2.
                    new_data[img_index] = (int)p;
                    img_index++;
                }
            }

            return convolved_image;
        }
    }
}
