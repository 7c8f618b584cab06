using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using log4net;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    /// <summary>
    /// A camera frame: 8-bit (byte[]) or 16-bit (ushort[]) pixels in ImageData, row by row; colour
    /// images hold NumberOfColorChannels interleaved samples per pixel in B, G, R order (the
    /// memory order of a 24-bit Bitmap). The pixels are not serialized: ImageFilename names the
    /// file they are saved to and read back from.
    /// </summary>
    [System.Serializable]
    public class CameraImage
    {
        private static readonly ILog LCLog = LogManager.GetLogger("General");

        public string ImageFilename { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        /// <summary>
        /// 1 for byte[] data, 2 for ushort[] data.
        /// </summary>
        public int PixelByteDepth { get; set; } = 1;
        public bool IsColorImage { get; set; }
        /// <summary>
        /// Samples per pixel: 1 for a mono image; for colour the channel count set (3 unless set otherwise).
        /// </summary>
        public int NumberOfColorChannels
        {
            get { return IsColorImage ? _numberOfColorChannels : 1; }
            set { if (value > 1) _numberOfColorChannels = value; }
        }
        private int _numberOfColorChannels = 3;
        public double ExposureTime { get; set; }
        public DateTimeOffset CaptureTime { get; set; }
        public ImageCaptureResult Result { get; set; } = ImageCaptureResult.Unknown;
        public string CameraModel { get; set; }
        /// <summary>
        /// PNG compression level 0..9 used when saving; 0 writes the file uncompressed.
        /// </summary>
        public int ImageFileCompressionFactor { get; set; }
        [JsonIgnore]
        public object ImageData { get; set; }

        /// <summary>
        /// Largest pixel code for the depth: 255 or 65535.
        /// </summary>
        [JsonIgnore]
        public int MaxIntensity { get { return PixelByteDepth == 1 ? 255 : 65535; } }

        public CameraImage() { }

        /// <summary>
        /// Loads the image from a file (simulation images, saved images).
        /// </summary>
        public CameraImage(string filename)
        {
            ImageFilename = filename;
            CaptureTime = DateTimeOffset.Now;
            Result = ImageCaptureResult.FromFile;
            if (!RetrieveImageData(null, filename)) Result = ImageCaptureResult.UnknownError;
        }

        /// <summary>
        /// Allocates a zeroed buffer for the current depth: size elements, or with a negative size
        /// the full width*height (times the channel count for colour). A size of 0 gives an empty buffer.
        /// </summary>
        public void CreateImageData(int size = -1)
        {
            if (size < 0) size = ImageWidth * ImageHeight * (IsColorImage ? NumberOfColorChannels : 1);
            if (PixelByteDepth == 1) ImageData = new byte[size];
            else ImageData = new ushort[size];
        }

        public bool IsSameFormat(CameraImage image)
        {
            if (image == null) return false;
            return ImageWidth == image.ImageWidth && ImageHeight == image.ImageHeight
                && PixelByteDepth == image.PixelByteDepth && IsColorImage == image.IsColorImage;
        }

        public void SetImageFileName(string parentFolderName, string filename)
        {
            ImageFilename = filename;
        }

        #region Pixel statistics
        /// <summary>
        /// One value per image row (top to bottom) inside roi (whole image when null): the mean of
        /// the row's pixels, or their sum when average is false.
        /// </summary>
        public double[] GetVerticalProfile(Box2D roi = null, bool average = true)
        {
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return new double[0];
            double[] profile = new double[y2 - y1];
            for (int y = y1; y < y2; y++)
            {
                double sum = 0;
                for (int x = x1; x < x2; x++) sum += Pixel(x, y);
                profile[y - y1] = average ? sum / (x2 - x1) : sum;
            }
            return profile;
        }

        /// <summary>
        /// One value per image column (left to right) inside roi: the mean of the column's pixels,
        /// or their sum when average is false.
        /// </summary>
        public double[] GetHorizontalProfile(Box2D roi = null, bool average = true)
        {
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return new double[0];
            double[] profile = new double[x2 - x1];
            for (int x = x1; x < x2; x++)
            {
                double sum = 0;
                for (int y = y1; y < y2; y++) sum += Pixel(x, y);
                profile[x - x1] = average ? sum / (y2 - y1) : sum;
            }
            return profile;
        }

        /// <summary>
        /// The pixels of one column, starting at pos and going down length rows (cut at the image edge).
        /// </summary>
        public double[] GetVerticalLineProfile(Point2D pos, int length)
        {
            int x = (int)pos.X;
            int y0 = (int)pos.Y;
            if (ImageData == null || x < 0 || x >= ImageWidth || y0 < 0 || y0 >= ImageHeight || length < 1) return new double[0];
            int n = Math.Min(length, ImageHeight - y0);
            double[] profile = new double[n];
            for (int i = 0; i < n; i++) profile[i] = Pixel(x, y0 + i);
            return profile;
        }

        public double GetMean(Box2D roi = null)
        {
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return 0;
            double sum = 0;
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++) sum += Pixel(x, y);
            return sum / ((double)(x2 - x1) * (y2 - y1));
        }

        /// <summary>
        /// Population variance of the pixels inside roi.
        /// </summary>
        public double GetVariance(Box2D roi = null)
        {
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return 0;
            double mean = GetMean(roi);
            double sum = 0;
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++) { double d = Pixel(x, y) - mean; sum += d * d; }
            return sum / ((double)(x2 - x1) * (y2 - y1));
        }

        /// <summary>
        /// Position (pixels) of the brightest pixel; the first one in row order on ties.
        /// </summary>
        public Point2D GetMaxSpotPosition(Box2D roi = null)
        {
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return null;
            double max = double.MinValue;
            Point2D pos = null;
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++)
                {
                    double v = Pixel(x, y);
                    if (v > max) { max = v; pos = new Point2D(x, y); }
                }
            return pos;
        }

        /// <summary>
        /// Histogram of the mono pixels inside roi, one bin per pixel code.
        /// </summary>
        public ImageHistogram GetHistorgram(Box2D roi = null)
        {
            ImageHistogram histogram = new ImageHistogram(MaxIntensity + 1);
            int x1, y1, x2, y2;
            if (!GetBounds(roi, out x1, out y1, out x2, out y2)) return histogram;
            for (int y = y1; y < y2; y++)
                for (int x = x1; x < x2; x++) histogram.Histogram[(int)Pixel(x, y)]++;
            histogram.TotalSum = (x2 - x1) * (y2 - y1);
            return histogram;
        }

        /// <summary>
        /// Ratio of the intensity at the low percentile to the intensity at the high percentile
        /// (fractions 0..1) inside roi: 1 for a perfectly even image, towards 0 for a patchy one.
        /// </summary>
        public double GetUniformity(Box2D roi, double minPercent, double maxPercent)
        {
            ImageHistogram histogram = GetHistorgram(roi);
            if (histogram.TotalSum == 0) return 0;
            int low = histogram.GetIndexAtPercentile(minPercent * 100);
            int high = histogram.GetIndexAtPercentile(maxPercent * 100);
            if (high <= 0) return 0;
            return (double)low / high;
        }

        /// <summary>
        /// Splits roi into x_points by y_points blocks and returns their means, row of blocks by row.
        /// </summary>
        public double[] ConvertToArrayAndSubsampleWithAverage(Box2D roi, int x_points, int y_points)
        {
            int x1, y1, x2, y2;
            if (x_points < 1 || y_points < 1 || !GetBounds(roi, out x1, out y1, out x2, out y2)) return new double[0];
            double[] result = new double[x_points * y_points];
            double bw = (double)(x2 - x1) / x_points;
            double bh = (double)(y2 - y1) / y_points;
            for (int j = 0; j < y_points; j++)
            {
                int by1 = y1 + (int)(j * bh), by2 = Math.Max(by1 + 1, y1 + (int)((j + 1) * bh));
                for (int i = 0; i < x_points; i++)
                {
                    int bx1 = x1 + (int)(i * bw), bx2 = Math.Max(bx1 + 1, x1 + (int)((i + 1) * bw));
                    double sum = 0;
                    int n = 0;
                    for (int y = by1; y < Math.Min(by2, y2); y++)
                        for (int x = bx1; x < Math.Min(bx2, x2); x++) { sum += Pixel(x, y); n++; }
                    result[j * x_points + i] = n > 0 ? sum / n : 0;
                }
            }
            return result;
        }
        #endregion

        #region Bitmap and files
        /// <summary>
        /// A 24-bit Bitmap of the image; 16-bit pixels are shown by their high byte.
        /// </summary>
        public Bitmap ToBitmap()
        {
            if (ImageData == null || ImageWidth < 1 || ImageHeight < 1) return null;
            Bitmap bitmap = new Bitmap(ImageWidth, ImageHeight, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, ImageWidth, ImageHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                byte[] row = new byte[data.Stride];
                int channels = IsColorImage ? NumberOfColorChannels : 1;
                for (int y = 0; y < ImageHeight; y++)
                {
                    for (int x = 0; x < ImageWidth; x++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int index = (y * ImageWidth + x) * channels + (IsColorImage ? c : 0);
                            row[x * 3 + c] = PixelByteDepth == 1 ? ((byte[])ImageData)[index] : (byte)(((ushort[])ImageData)[index] >> 8);
                        }
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        /// <summary>
        /// Saves to ImageFilename.
        /// </summary>
        public bool SaveImageData()
        {
            return SaveImageData(null, ImageFilename);
        }

        public bool SaveImageData(string filename)
        {
            return SaveImageData(null, filename);
        }

        /// <summary>
        /// Saves the pixels to parentFolderName/filename (filename may be relative to the folder)
        /// and records filename as ImageFilename. The extension picks the format: .raw/.dat write
        /// the bare pixel buffer, anything else (png, tif, jpg, bmp) goes through OpenCV; jpg and
        /// bmp keep 8 bits. Returns false on any failure.
        /// </summary>
        public bool SaveImageData(string parentFolderName, string filename, ImageSavingScheme scheme = null)
        {
            if (ImageData == null || string.IsNullOrEmpty(filename)) return false;
            try
            {
                string path = string.IsNullOrEmpty(parentFolderName) ? filename : Path.Combine(parentFolderName, filename);
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                ImageFilename = filename;

                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".raw" || ext == ".dat")
                {
                    File.WriteAllBytes(path, ToBytes());
                    return true;
                }

                bool eightBitOnly = ext == ".jpg" || ext == ".jpeg" || ext == ".bmp";
                using (OpenCvSharp.Mat mat = ToMat(eightBitOnly))
                {
                    var prms = ext == ".png" ? new[] { new OpenCvSharp.ImageEncodingParam(OpenCvSharp.ImwriteFlags.PngCompression, Math.Max(0, Math.Min(9, ImageFileCompressionFactor))) } : new OpenCvSharp.ImageEncodingParam[0];
                    return OpenCvSharp.Cv2.ImWrite(path, mat, prms);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("SaveImageData failed: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the pixels back from parentFolderName/filename. A .raw/.dat file must match the
        /// current width, height and depth; other formats set them from the file.
        /// </summary>
        public bool RetrieveImageData(string parentFolderName, string filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            try
            {
                string path = string.IsNullOrEmpty(parentFolderName) ? filename : Path.Combine(parentFolderName, filename);
                if (!File.Exists(path)) return false;

                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".raw" || ext == ".dat")
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    int n = ImageWidth * ImageHeight * (IsColorImage ? NumberOfColorChannels : 1);
                    if (n <= 0 || bytes.Length != n * PixelByteDepth) return false;
                    if (PixelByteDepth == 1) ImageData = bytes;
                    else
                    {
                        ushort[] data = new ushort[n];
                        Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
                        ImageData = data;
                    }
                    return true;
                }

                using (OpenCvSharp.Mat mat = OpenCvSharp.Cv2.ImRead(path, OpenCvSharp.ImreadModes.Unchanged))
                {
                    if (mat == null || mat.Empty()) return false;
                    return FromMat(mat);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("RetrieveImageData failed: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Deletes parentFolderName/filename; true when the file is gone afterwards.
        /// </summary>
        public bool DeleteImageData(string parentFolderName, string filename)
        {
            try
            {
                string path = string.IsNullOrEmpty(parentFolderName) ? filename : Path.Combine(parentFolderName, filename);
                if (File.Exists(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                LCLog.Error("DeleteImageData failed: " + ex.Message, ex);
                return false;
            }
        }
        #endregion

        #region Helpers
        private bool GetBounds(Box2D roi, out int x1, out int y1, out int x2, out int y2)
        {
            x1 = 0; y1 = 0; x2 = ImageWidth; y2 = ImageHeight;
            if (roi != null)
            {
                x1 = Math.Max(0, (int)roi.Origin.X);
                y1 = Math.Max(0, (int)roi.Origin.Y);
                x2 = Math.Min(ImageWidth, (int)(roi.Origin.X + roi.XSize));
                y2 = Math.Min(ImageHeight, (int)(roi.Origin.Y + roi.YSize));
            }
            return ImageData != null && x2 > x1 && y2 > y1;
        }

        /// <summary>
        /// Mono value at (x, y); for colour, the mean of the channels.
        /// </summary>
        private double Pixel(int x, int y)
        {
            if (ImageData is int[] values) return values[x + y * ImageWidth];
            if (!IsColorImage)
            {
                int index = x + y * ImageWidth;
                return PixelByteDepth == 1 ? ((byte[])ImageData)[index] : ((ushort[])ImageData)[index];
            }
            double sum = 0;
            int start = (x + y * ImageWidth) * NumberOfColorChannels;
            for (int c = 0; c < NumberOfColorChannels; c++)
                sum += PixelByteDepth == 1 ? ((byte[])ImageData)[start + c] : ((ushort[])ImageData)[start + c];
            return sum / NumberOfColorChannels;
        }

        private byte[] ToBytes()
        {
            if (PixelByteDepth == 1) return (byte[])((byte[])ImageData).Clone();
            ushort[] data = (ushort[])ImageData;
            byte[] bytes = new byte[data.Length * 2];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private OpenCvSharp.Mat ToMat(bool eightBit)
        {
            int channels = IsColorImage ? NumberOfColorChannels : 1;
            byte[] bytes;
            OpenCvSharp.MatType type;
            if (PixelByteDepth == 1 || eightBit)
            {
                bytes = PixelByteDepth == 1 ? (byte[])ImageData : ((ushort[])ImageData).Select(v => (byte)(v >> 8)).ToArray();
                type = OpenCvSharp.MatType.CV_8UC(channels);
            }
            else
            {
                bytes = ToBytes();
                type = OpenCvSharp.MatType.CV_16UC(channels);
            }
            OpenCvSharp.Mat mat = new OpenCvSharp.Mat(ImageHeight, ImageWidth, type);
            Marshal.Copy(bytes, 0, mat.Data, Math.Min(bytes.Length, ImageHeight * ImageWidth * channels * (type.Depth == OpenCvSharp.MatType.CV_16U ? 2 : 1)));
            return mat;
        }

        private bool FromMat(OpenCvSharp.Mat mat)
        {
            int depth;
            if (mat.Depth() == OpenCvSharp.MatType.CV_8U) depth = 1;
            else if (mat.Depth() == OpenCvSharp.MatType.CV_16U) depth = 2;
            else return false;

            OpenCvSharp.Mat src = mat.IsContinuous() ? mat : mat.Clone();
            int channels = src.Channels();
            if (channels == 4)
            {
                src = src.CvtColor(OpenCvSharp.ColorConversionCodes.BGRA2BGR);
                channels = 3;
            }
            ImageWidth = src.Cols;
            ImageHeight = src.Rows;
            PixelByteDepth = depth;
            IsColorImage = channels > 1;
            if (IsColorImage) NumberOfColorChannels = channels;

            int n = ImageWidth * ImageHeight * channels;
            byte[] bytes = new byte[n * depth];
            Marshal.Copy(src.Data, bytes, 0, bytes.Length);
            if (depth == 1) ImageData = bytes;
            else
            {
                ushort[] data = new ushort[n];
                Buffer.BlockCopy(bytes, 0, data, 0, bytes.Length);
                ImageData = data;
            }
            return true;
        }
        #endregion
    }
}
