/*
 * Corrects an LxImage's pixel buffer in place by subtracting a scaled background and then dividing
 * by a flat field. Each correction is held by an ImageCorrectionComponent, whose per-pixel double
 * array is written to a file and reloaded from that file when it is missing. ImageCorrection loads
 * its components' data once, before its first correction, then checks that at least one array
 * exists and that every present array matches the image size. It applies the background pass, then
 * the flat-field pass, and records a copy without data arrays on the image's capture mode.
 * Uniformity supplies the exposure time and average intensity used to scale the background, and
 * ImageHistogram finds the bin index at a given percentile of its counts.
 */
using System;
using Newtonsoft.Json;

namespace BranoTro.Common
{
    // Static image correction:
    // To correct an input image I0, the equation below is used
    // Ic=[I-Background]/FlatField
    // Ic: corrected image
    // I: original image
    // Background: background image taken at the same exposure setting, mean intensity is also recorded at the same time
    // FlatField: flat field image taken at the same exposure setting, mean intensity is also recorded at the same time
    // The division does not make sense in every pixel, but it works so far....

    public class ImageCorrection
    {
        public ImagingModeName? ImagingModeName { get; set; }
        public ImageCorrectionComponent BackgroundCorrection { get; set; } // Background
        public ImageCorrectionComponent FlatFieldCorrection { get; set; } // Flat field
        /// <summary>
        /// Set by the first RestoreData so later corrections skip reloading; Copy keeps it only
        /// when arrays are copied too, so a copy without data reloads from file.
        /// </summary>
        private bool _componentDataRestored = false;

        public ImageCorrection()
        {
            ImagingModeName = null;
            BackgroundCorrection = null;
            FlatFieldCorrection = null;
            _componentDataRestored = false;
        }

        /// <summary>
        /// Writes each non-null component to the base name plus a suffix, e.g. "run1" gives
        /// "run1_Background.Dat". Returns true only if every present component saved, and false
        /// when neither is set because success starts false.
        /// </summary>
        public bool SaveImageCorrectionData(string filename_without_ext)
        {
            bool success = false;
            try
            {
                if (BackgroundCorrection != null)
                {
                    string filename = filename_without_ext + "_Background.Dat";
                    success = BackgroundCorrection.SaveComponentData(filename);
                }
                if (FlatFieldCorrection != null)
                {
                    string filename = filename_without_ext + "_FlatField.Dat";
                    // Folds in the background result, so a failed background save still makes the
                    // whole call fail.
                    success = FlatFieldCorrection.SaveComponentData(filename) && (BackgroundCorrection == null || success);
                }
            }
            catch { success = false; }
            return success;
        }

        /// <summary>
        /// With copy_correction_data false, the components come back without arrays but keep their
        /// file names, so the copy reloads them on its next correction.
        /// </summary>
        public ImageCorrection Copy(bool copy_correction_data = false)
        {
            ImageCorrection img_c = new ImageCorrection();
            img_c.ImagingModeName = ImagingModeName;
            if (BackgroundCorrection != null)
                img_c.BackgroundCorrection = BackgroundCorrection.Copy(copy_correction_data);
            if (FlatFieldCorrection != null)
                img_c.FlatFieldCorrection = FlatFieldCorrection.Copy(copy_correction_data);
            img_c._componentDataRestored = copy_correction_data && _componentDataRestored;
            return img_c;
        }

        /// <summary>
        /// Replacing a component after the first correction does not reset _componentDataRestored,
        /// so the new component is not reloaded from its file and must already hold its array.
        /// </summary>
        public void SetBackgroundCorrection(ImageCorrectionComponent bkgd)
        {
            BackgroundCorrection = bkgd;
        }
        public void SetFlatFieldCorrection(ImageCorrectionComponent ff)
        {
            FlatFieldCorrection = ff;
        }

        // Load locally stored correction component data locally when there's a request to correct the image. This is done in order not to over-exhaust system resources for keeping ImageCorrection components constantly in memory.
        public bool CorrectImage(LxImage image)
        {
            // Must run before CanCorrect, which rejects components whose arrays have not been
            // loaded yet.
            RestoreData();
            if (!CanCorrect(image)) return false;

            double[] flat_field = FlatFieldCorrection?.ComponentImageData;
            double[] bkgd = BackgroundCorrection?.ComponentImageData;
            // The component arrays have this same length because CanCorrect has already matched
            // their width and height to the image.
            int length = image.ImageWidth * image.ImageHeight;
            if (flat_field == null && bkgd == null) return false;

            // Scales the stored background to this image's exposure. Example: AverageIntensity 20,
            // image exposure 100, background exposure 50 gives 40, so a pixel of 100 with bkgd[i]
            // 0.5 becomes 80. Without a Uniformity the scale stays 0 and nothing is subtracted.
            double bkgd_scale = 0;
            if (BackgroundCorrection?.ComponentUniformity != null)
                bkgd_scale = (BackgroundCorrection.ComponentUniformity.AverageIntensity * image.ExposureTime) / BackgroundCorrection.ComponentUniformity.ExposureTime;

            // Depth 1 means a byte buffer, and any other depth is cast to a UInt16 buffer.
            if (image.PixelByteDepth == 1)
            {
                byte[] tgt_data = (byte[])image.ImageData;
                if (bkgd != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int pixel_i = (int)tgt_data[i];
                        if (bkgd != null) pixel_i -= (int)(bkgd[i] * bkgd_scale);
                        // Clamped at zero so the cast back to byte cannot wrap a negative value
                        // around.
                        if (pixel_i < 0) pixel_i = 0;
                        tgt_data[i] = (byte)pixel_i;
                    }
                }
                if (flat_field != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int pixel_i = (int)tgt_data[i];
                        // Adding 0.5 before truncating rounds to the nearest value: 100 / 0.9 =
                        // 111.1 gives 111. Results above 255 are clipped.
                        pixel_i = (int)((double)pixel_i / flat_field[i] + 0.5);
                        if (pixel_i > 255) pixel_i = 255;
                        tgt_data[i] = (byte)pixel_i;
                    }
                }
            }
            else
            {
                // Same two passes as the byte branch, clamped to 0..65535 instead.
                UInt16[] tgt_data = (UInt16[])image.ImageData;
                if (bkgd != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int pixel_i = (int)tgt_data[i];
                        if (bkgd != null) pixel_i -= (int)(bkgd[i] * bkgd_scale);
                        if (pixel_i < 0) pixel_i = 0;
                        tgt_data[i] = (UInt16)pixel_i;
                    }
                }
                if (flat_field != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        int pixel_i = (int)tgt_data[i];
                        pixel_i = (int)((double)pixel_i / flat_field[i] + 0.5);
                        if (pixel_i > 65535) pixel_i = 65535;
                        tgt_data[i] = (UInt16)pixel_i;
                    }
                }

            }
            // Records which correction was applied without attaching the large arrays to the
            // image.
            if (image.CaptureMode != null)
                image.CaptureMode.Correction = Copy(false);

            return true;
        }

        /// <summary>
        /// Runs CorrectImage with the flat field temporarily removed. Calling RestoreData first
        /// loads both components while the flat field is still attached, so the inner call's
        /// RestoreData does nothing.
        /// </summary>
        public bool CorrectImageBackgroundOnly(LxImage image)
        {
            RestoreData();
            ImageCorrectionComponent flat_field = FlatFieldCorrection;
            FlatFieldCorrection = null;
            bool success = false;
            try
            {
                success = CorrectImage(image);
            }
            catch { success = false; }
            // Taken while the flat field is still null, so the recorded correction names only the
            // background; it overwrites the copy CorrectImage stored.
            if (image.CaptureMode != null)
                image.CaptureMode.Correction = Copy(false);
            // Reached even when CorrectImage throws, because the exception is caught above, so the
            // flat field is always put back.
            FlatFieldCorrection = flat_field;
            return success;
        }

        private bool CanCorrect(LxImage image)
        {
            if (image == null) return false;
            if (FlatFieldCorrection?.ComponentImageData == null && BackgroundCorrection?.ComponentImageData == null) return false;
            if (FlatFieldCorrection?.ComponentImageData != null && (FlatFieldCorrection.ImageWidth != image.ImageWidth || FlatFieldCorrection.ImageHeight != image.ImageHeight)) return false;
            if (BackgroundCorrection?.ComponentImageData != null && (BackgroundCorrection.ImageWidth != image.ImageWidth || BackgroundCorrection.ImageHeight != image.ImageHeight)) return false;
            return true;
        }

        /// <summary>
        /// Runs once per instance; after the flag is set, components whose arrays are later cleared
        /// are not reloaded here.
        /// </summary>
        private void RestoreData()
        {
            if (_componentDataRestored) return;
            if (FlatFieldCorrection != null) FlatFieldCorrection.RestoreComponentData();
            if (BackgroundCorrection != null) BackgroundCorrection.RestoreComponentData();
            _componentDataRestored = true;
        }
    }
    /// <summary>
    /// Counts per bin. TotalSum is not updated by this class; the caller keeps it equal to the sum
    /// of Histogram for percentile lookups.
    /// </summary>
    [System.Serializable]
    public class ImageHistogram
    {
        public int TotalSum { get; set; }
        [JsonProperty] public int Length { get; private set; }
        [JsonProperty] public int[] Histogram { get; private set; }

        /// <summary>
        /// Leaves Histogram null and Length 0.
        /// </summary>
        private ImageHistogram() 
        {
            TotalSum = 0;
            Length = 0;
            Histogram = null;
        }
        public ImageHistogram( int length)
        {
            TotalSum = 0;
            Length = length;
            Histogram = new int[length];
            Array.Clear(Histogram, 0, Length);
        }

        /// <summary>
        /// Cumulates counts from whichever end is nearer. Example: TotalSum 1000 and percentile 95
        /// give a target of 50 counted downward from the top bin. Percentile 10 gives a target of
        /// 100 counted upward. Exactly 100 gives a target of 0, so the top bin is returned at once.
        /// </summary>
        public int GetIndexAtPercentile(double percentile)
        {
            if (percentile <= 0) return 0;
            if (percentile > 100) return Length - 1;

            int sum = 0;
            if (percentile > 50)
            {
                int target = (int)Math.Round(((100 - percentile) * TotalSum / 100));
                // Stops before bin 0, so an unmet target falls through to return 0.
                for (int i = Length - 1; i > 0; i--)
                {
                    sum += Histogram[i];
                    if (sum >= target) return i;
                }
            }
            else
            {
                int target = (int)Math.Round((percentile * TotalSum / 100));
                for (int i = 0; i < Length; i++)
                {
                    sum += Histogram[i];
                    if (sum >= target) return i;
                }
            }
            return 0;
        }
    }
    /// <summary>
    /// The array is JSON-ignored while its file name is serialized, so a deserialized component has
    /// no data until RestoreComponentData reads the file.
    /// </summary>
    [System.Serializable]
    public class ImageCorrectionComponent
    {
        public ImagingModeName? ImagingModeName { get; set; }
        public Uniformity ComponentUniformity { get; set; }
        public int ImageWidth { get; set; }
        public int ImageHeight { get; set; }
        public DateTimeOffset CaptureTime { get; set; }
        /// <summary>
        /// Set only by SaveComponentData or copied by Copy.
        /// </summary>
        [JsonProperty] private string ImageDataFilename { get; set; }
        [JsonIgnore] public double[] ComponentImageData { get => _componentImageData; }
        [JsonIgnore] private double[] _componentImageData = null;

        public ImageCorrectionComponent()
        {
            _componentImageData = null;
            ImagingModeName = null;
            ImageDataFilename = null;
            ImageWidth = 0;
            ImageHeight = 0;
        }
        // If create_array is true, prepare arrays similar to the image size using width and height
       public ImageCorrectionComponent(int width, int height, bool create_array = true)
        {
            // Leaves ComponentUniformity null.
            ImagingModeName = null;
            ImageDataFilename = null;
            ImageDataFilename = null;
            ImageWidth = width;
            ImageHeight = height;
            // Allocates only for positive dimensions with create_array set; Copy(false) relies on
            // this to produce a copy without data.
            if (ImageWidth > 0 && ImageHeight > 0 && create_array)
                _componentImageData = new double[ImageWidth * ImageHeight];
            else _componentImageData = null;
            // The default value makes NeedNewComponent treat the component as stale until
            // CaptureTime is set.
            CaptureTime = new DateTimeOffset();
        }

        /// <summary>
        /// ComponentUniformity is assigned by reference, so the copy shares the same Uniformity
        /// object with the source.
        /// </summary>
        public ImageCorrectionComponent Copy(bool copy_correction_data = false)
        {
            ImageCorrectionComponent ret = new ImageCorrectionComponent(ImageWidth, ImageHeight, copy_correction_data);
            // The target array exists because the constructor allocated it when
            // copy_correction_data was true.
            if (copy_correction_data && ComponentImageData != null) Array.Copy(_componentImageData, ret.ComponentImageData, ImageWidth * ImageHeight);
            ret.ImagingModeName = ImagingModeName;
            ret.ComponentUniformity = ComponentUniformity;
            ret.ImageDataFilename = ImageDataFilename;
            ret.CaptureTime = CaptureTime;
            return ret;
        }
        public bool SaveComponentData(string filename)
        {
            bool success = true;
            try
            {
                // Recorded before writing, so a failed write still changes the file that
                // RestoreComponentData will read.
                ImageDataFilename = filename;
                success = Utility.SaveDoubleArrayToFile(filename, ComponentImageData);
            }
            catch { success = false; }

            return success;
        }
        public void RestoreComponentData()
        {
            try
            {
                // Reads only when no array is held and a file name is known; a failed read leaves
                // the array null.
                if (_componentImageData == null && !string.IsNullOrEmpty(ImageDataFilename)) _componentImageData = Utility.ReadDoubleArrayFromFile(ImageDataFilename);
            }
            catch { _componentImageData = null; }
        }
        /// <summary>
        /// Returns true when the capture is older than valid_period days, or when the data cannot
        /// be loaded. Example: valid_period 7 and a capture 8 days old give true without touching
        /// the file.
        /// </summary>
        public bool NeedNewComponent(double valid_period)
        {
            DateTimeOffset ct = DateTimeOffset.Now;
            if ((ct - CaptureTime).TotalDays > valid_period) return true;
            if (_componentImageData == null) RestoreComponentData();
            return _componentImageData == null;
        }
    }
    /// <summary>
    /// Measurements recorded with a correction component; CorrectImage reads ExposureTime and
    /// AverageIntensity from it to scale the background.
    /// </summary>
    [System.Serializable]
    public class Uniformity
    {
        public const double NominalFluorescence1Sensitivity = 10.0;
        public const double NominalFluorescence2Sensitivity = 2.0;

        [JsonProperty]
        public double ExposureTime { get; set; }
        [JsonProperty]
        public double MinMaxRatio { get; set; }
        [JsonProperty]
        public double Sensitivity { get; set; }
        [JsonProperty]
        public double AverageIntensity { get; set; }
        [JsonProperty]
        public Point2D MaxPos { get; set; }
        public Uniformity()
        {
            ExposureTime = 0.0;
            MinMaxRatio = 0;
            Sensitivity = 0;
            AverageIntensity = 0;
            MaxPos = new Point2D(0, 0);
        }
        public Uniformity(double exposureTime, double minMaxRatio, double sensitivity, double averageIntensity, Point2D maxPos)
        {
            ExposureTime = exposureTime;
            MinMaxRatio = minMaxRatio;
            Sensitivity = sensitivity;
            AverageIntensity = averageIntensity;
            MaxPos = maxPos;
        }
    }
}
