using System;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    /// <summary>
    /// An LxImage holding signed int pixels (mono), for arithmetic whose results leave the
    /// 8/16-bit range: differences, products, squares (density images, SSIM terms).
    /// </summary>
    public class LxIntImage : LxImage
    {
        /// <summary>
        /// PixelByteDepth of an int image.
        /// </summary>
        public const int IntPixelByteDepth = 4;

        [JsonIgnore]
        public new int[] ImageData
        {
            get { return (int[])base.ImageData; }
            set { base.ImageData = value; }
        }

        public LxIntImage() { }

        public LxIntImage(int width, int height)
        {
            ImageWidth = width;
            ImageHeight = height;
            PixelByteDepth = IntPixelByteDepth;
            IsColorImage = false;
            ImageData = new int[width * height];
        }

        /// <summary>
        /// Copies the metadata, and the pixels with copy_data (otherwise a zeroed buffer of the
        /// same size). The capture mode's correction data is copied only with copy_capture_mode_list.
        /// </summary>
        public new LxIntImage Copy(bool copy_data = false, bool copy_capture_mode_list = true)
        {
            LxIntImage copy = Serialization.FromJson<LxIntImage>(Serialization.ToJson(this));
            if (copy.ChannelInfo != null && ChannelInfo != null) copy.ChannelInfo.NextScanTime = ChannelInfo.NextScanTime;
            copy.CaptureMode = CaptureMode?.Copy(copy_capture_mode_list);
            int n = ImageWidth * ImageHeight;
            if (copy_data && ImageData != null) copy.ImageData = (int[])ImageData.Clone();
            else copy.ImageData = new int[Math.Max(0, n)];
            return copy;
        }

        /// <summary>
        /// Back to a 16-bit LxImage, values clamped to 0..65535.
        /// </summary>
        public LxImage ConvertToLxImage()
        {
            LxImage image = new LxImage(ImageWidth, ImageHeight, 2, false);
            CopyHeaderTo(this, image);
            ushort[] dst = (ushort[])((CameraImage)image).ImageData;
            int[] src = ImageData;
            for (int i = 0; i < dst.Length && i < src.Length; i++)
                dst[i] = (ushort)Math.Max(0, Math.Min(65535, src[i]));
            return image;
        }

        public static LxIntImage LxImageToLxIntImage(LxImage image)
        {
            if (image == null || image.IsColorImage) return null;
            LxIntImage result = new LxIntImage(image.ImageWidth, image.ImageHeight);
            CopyHeaderTo(image, result);
            int[] dst = result.ImageData;
            for (int i = 0; i < dst.Length; i++) dst[i] = Value(image, i);
            return result;
        }

        /// <summary>
        /// image1 - image2 per pixel, negative values kept. Null when either is missing, colour, or the sizes differ.
        /// </summary>
        public static LxIntImage Subtract(LxImage image1, LxImage image2)
        {
            return Combine(image1, image2, (a, b) => a - b);
        }

        /// <summary>
        /// image1 * image2 per pixel.
        /// </summary>
        public static LxIntImage Multiply(LxImage image1, LxImage image2)
        {
            return Combine(image1, image2, (a, b) => a * b);
        }

        /// <summary>
        /// image * image per pixel.
        /// </summary>
        public static LxIntImage Square(LxImage image)
        {
            return Combine(image, image, (a, b) => a * b);
        }

        private static LxIntImage Combine(LxImage image1, LxImage image2, Func<int, int, int> op)
        {
            if (image1 == null || image2 == null) return null;
            if (image1.IsColorImage || image2.IsColorImage) return null;
            if (image1.ImageWidth != image2.ImageWidth || image1.ImageHeight != image2.ImageHeight) return null;
            if (((CameraImage)image1).ImageData == null || ((CameraImage)image2).ImageData == null) return null;

            LxIntImage result = new LxIntImage(image1.ImageWidth, image1.ImageHeight);
            CopyHeaderTo(image1, result);
            int[] dst = result.ImageData;
            for (int i = 0; i < dst.Length; i++) dst[i] = op(Value(image1, i), Value(image2, i));
            return result;
        }

        private static int Value(LxImage image, int index)
        {
            object data = ((CameraImage)image).ImageData;
            if (data is int[] ints) return ints[index];
            if (data is ushort[] words) return words[index];
            return ((byte[])data)[index];
        }

        private static void CopyHeaderTo(LxImage src, LxImage dst)
        {
            dst.ImageFilename = src.ImageFilename;
            dst.CaptureTime = src.CaptureTime;
            dst.ExposureTime = src.ExposureTime;
            dst.CameraModel = src.CameraModel;
            dst.Result = src.Result;
            dst.ChannelInfo = src.ChannelInfo?.Copy();
            dst.CaptureMode = src.CaptureMode?.Copy(false);
        }
    }

    /// <summary>
    /// Where one output row takes its value from: W1 of row Index1 plus W2 of row Index2
    /// (only when InRange; other rows are left as they are).
    /// </summary>
    public class LinearInterpolationMapping
    {
        public bool InRange { get; set; }
        public int Index1 { get; set; }
        public int Index2 { get; set; }
        public double W1 { get; set; }
        public double W2 { get; set; }

        /// <summary>
        /// Fills each destination row i (from start_row) with the weighted mix of source rows
        /// Index1 and Index2 given by mapping[i]. Rows with no in-range mapping are not written.
        /// </summary>
        public static void InterpolateImageDataRow(int[] src, int[] dest, int width, LinearInterpolationMapping[] mapping, int start_row)
        {
            if (src == null || dest == null || mapping == null || width < 1) return;
            int rows = Math.Min(src.Length, dest.Length) / width;
            for (int i = 0; i < mapping.Length; i++)
            {
                int row = start_row + i;
                LinearInterpolationMapping m = mapping[i];
                if (m == null || !m.InRange || row < 0 || row >= rows) continue;
                if (m.Index1 < 0 || m.Index1 >= rows || m.Index2 < 0 || m.Index2 >= rows) continue;
                int d = row * width, s1 = m.Index1 * width, s2 = m.Index2 * width;
                for (int x = 0; x < width; x++)
                    dest[d + x] = (int)Math.Round(m.W1 * src[s1 + x] + m.W2 * src[s2 + x]);
            }
        }
    }
}
