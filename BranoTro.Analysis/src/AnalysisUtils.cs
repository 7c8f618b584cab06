/*
 * Static helpers for lane images and their vertical density profiles. SmoothBackground and
 * SmoothDensityProfileCurve both turn millimetre ranges into rows by dividing by the capture
 * mode's vertical pixel resolution. Both then blend processed and original data with per-row
 * weights that ramp linearly at the edges of that range. The peak and fraction helpers share a
 * split-line coordinate, which GetSplitLineCoord defines as 50 at the first profile index and -50
 * at the last. GetFractions splits the profile's area at a split-line value, and
 * GetPeaksAndPeaksFWHM reports the strongest prominent peak on each side with its width in that
 * coordinate. Each Point2D overload copies the Y values into an array and delegates to the
 * double[] version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using BranoTro.SignalProcessing;
using log4net;
using Emgu.CV;

namespace BranoTro.Analysis
{
    public class AnalysisUtils
    {
        public static LxImage SmoothBackground(LxImage bkgd_image, int outlier_kernel_size, int outlier_threshold, bool is_outlier_bright,
            int minimum_kernel_size, Range excl_background_yrange)
        {
            var smoothed_bkgd_image = bkgd_image.Copy(false);

            if (excl_background_yrange != null)
            {
                // Width in rows of each linear ramp between original and smoothed data. If
                // start_row_to_smooth is below 20, the first ramp is clipped to start at row 0;
                // likewise the last ramp is clipped at the bottom of the image.
                int num_smoothing_rows = 20;

                //only smooth the region between exclusion background, to avoid smooting out the control lines at the top and bottom of the huberts curve

                //convert the exclusion_background_range_mm into rows
                var start_row_to_smooth = (int)(excl_background_yrange.Start / bkgd_image.CaptureMode.PixelResolution.Y);
                // Truncating division, so rows are floored. For example, 5.0 mm at 0.05 mm per row
                // gives row 100.
                var end_row_to_smooth = (int)(excl_background_yrange.End / bkgd_image.CaptureMode.PixelResolution.Y);

                //half for top half
                var top_portion_image = bkgd_image.ImageFromROI(0, 0, bkgd_image.ImageWidth, start_row_to_smooth);
                // Only the rows above start_row and the rows from end_row down are filtered, each
                // as its own sub-image. Outlier removal runs before grayscale erosion.
                top_portion_image = Smoothing.RemoveOutliers(top_portion_image, outlier_kernel_size, outlier_threshold, is_outlier_bright);
                top_portion_image = Morphology.GrayscaleErosion(top_portion_image, minimum_kernel_size);

                //half for bottom half
                var bottom_portion_image = bkgd_image.ImageFromROI(0, end_row_to_smooth, bkgd_image.ImageWidth, bkgd_image.ImageHeight - end_row_to_smooth);
                bottom_portion_image = Smoothing.RemoveOutliers(bottom_portion_image, outlier_kernel_size, outlier_threshold, is_outlier_bright);
                bottom_portion_image = Morphology.GrayscaleErosion(bottom_portion_image, minimum_kernel_size);

                //merge the top and bottom half
                smoothed_bkgd_image.CopyImageData(0, 0, top_portion_image, 0, 0,
                    top_portion_image.ImageWidth, top_portion_image.ImageHeight);

                // The filtered bottom block is pasted back at end_row, where it was cut from. Rows
                // between start_row and end_row keep what the Copy call produced.
                smoothed_bkgd_image.CopyImageData(0, end_row_to_smooth, bottom_portion_image, 0, 0,
                    bottom_portion_image.ImageWidth, bottom_portion_image.ImageHeight);

                //create an array for the weights
                var start_smoothing_transition = Math.Max(0, start_row_to_smooth - num_smoothing_rows);
                var end_smoothing_transition = start_row_to_smooth;

                var start_smoothing_transition1 = end_row_to_smooth;
                var end_smoothing_transition1 = Math.Min(bkgd_image.ImageHeight, end_row_to_smooth + num_smoothing_rows);

                double[] weights = new double[bkgd_image.ImageHeight];
                for (int i = 0; i < start_smoothing_transition; i++)
                {
                    weights[i] = 0;
                }
                for (int i = start_smoothing_transition; i < end_smoothing_transition; i++)
                {
                    // Worked weights for start_row 100, end_row 400 and height 500: rows 0 to 79
                    // get 0, rows 80 to 99 ramp 0 to 0.95, rows 100 to 399 get 1, rows 400 to 419
                    // ramp 1 to 0.05, and rows 420 onward get 0.
                    weights[i] = (float)(i - start_smoothing_transition) / (float)(end_smoothing_transition - start_smoothing_transition);
                }
                for (int i = end_smoothing_transition; i < start_smoothing_transition1; i++)
                {
                    weights[i] = 1;
                }
                for (int i = start_smoothing_transition1; i < end_smoothing_transition1; i++)
                {
                    weights[i] = 1 - (float)(i - start_smoothing_transition1) / (float)(end_smoothing_transition1 - start_smoothing_transition1);
                }
                for (int i = end_smoothing_transition1; i < bkgd_image.ImageHeight; i++)
                {
                    weights[i] = 0;
                }

                // The per-row weights decide how bkgd_image and the filtered copy are mixed, so
                // the two regions meet through 20-row ramps instead of a hard edge.
                smoothed_bkgd_image = LxImage.MergeImageVertically(bkgd_image, smoothed_bkgd_image, weights);
            }
            else
            {
                // With no exclusion range, the whole image is filtered the same way and no
                // blending takes place.
                smoothed_bkgd_image = Smoothing.RemoveOutliers(bkgd_image, outlier_kernel_size, outlier_threshold, is_outlier_bright);
                smoothed_bkgd_image = Morphology.GrayscaleErosion(smoothed_bkgd_image, minimum_kernel_size);
            }

            return smoothed_bkgd_image;
        }

        public static void DebugDisplayImage(Mat image, LxImage lximage, string displayName)
        {
        }
        
        /// <summary>
        /// return differential image between background image and image, using roi definition
        /// </summary>
        /// <param name="background_image"></param>
        /// <param name="image"></param>
        /// <param name="roi"></param>
        /// <returns></returns>
        public static LxImage GetSubtractedImage(LxImage background_image, LxImage image, Box2D roi)
        {
            // Returns null, not an exception, for a missing input or a colour image.
            if (image == null || background_image == null) return null;
            if (image.IsColorImage) return null;

            if (roi == null)
                roi = new Box2D(new Point2D(0, 0), image.ImageWidth, image.ImageHeight);

            // Both images are cropped with the same ROI so that they line up pixel for pixel
            // before the subtraction. The ROI is truncated to int, and a null ROI stands for the
            // full frame of image.
            image = image.ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);
            background_image = background_image.ImageFromROI((int)roi.Origin.X, (int)roi.Origin.Y, (int)roi.XSize, (int)roi.YSize);

            LxImage signalCorrectedImage = LxIntImage.Subtract(background_image, image);

            return signalCorrectedImage;
        }

        public static List<ImagingModeEx> ExtractImagingModes(List<LxImage> images)
        {
            var modes = new List<ImagingModeEx>();

            foreach (var lxi in images)
            {
                // Modes are matched by Name only. The first image's mode object is kept for each
                // name and later ones are skipped, and the first-seen order is preserved.
                if (modes.FirstOrDefault(x => x.Name == lxi.CaptureMode.Name) ==
                    null)
                {
                    modes.Add(lxi.CaptureMode);
                }
            }

            return modes;
        }

        public static List<int?> ExtractCartridgeScanIndex(List<LxImage> images)
        {
            var set = new List<int?>();

            foreach (var lxi in images)
            {
                // Each non-null scan index is added once, in first-seen order.
                if (set.FirstOrDefault(x => x == lxi.ChannelInfo.CartridgeScanIndex) == null)
                {
                    set.Add(lxi.ChannelInfo.CartridgeScanIndex);
                }
            }

            return set;
        }

        public static bool GetFractions(double splitlineValue, double[] densityProfile, Range sepRange, out double topFraction, out double bottomFraction, out double separationFactor)
        {
            topFraction = 0;
            bottomFraction = 0;
            separationFactor = 0;

            int densityProfileLength = densityProfile.Length;

            // Converts the split-line value to an index that counts from the top of the profile.
            // For example, value 10 on a 200-point profile gives (50 - 10) / 100 × 200 = 80. A
            // value of 50 gives index 0, and higher values move the line toward the start.
            var splitline_position = (int)((50 - splitlineValue) / 100.0 * densityProfileLength);

            Range range1 = new Range(0, splitline_position - 1);
            // The split index itself is left out of both areas, so with index 80 the top covers 0
            // to 79 and the bottom covers 81 to 199.
            Range range2 = new Range(splitline_position + 1, densityProfileLength - 1);

            double a1 = CurveMetrics.GetCurveArea(densityProfile, range1);
            double a2 = CurveMetrics.GetCurveArea(densityProfile, range2);
            double total_area = a1 + a2;

            // When the total area is zero or negative, every output stays 0, yet the method still
            // returns true.
            if (total_area > 0)
            {
                topFraction = (a1 / total_area * 100);
                bottomFraction = (a2 / total_area * 100);

                double separationFactorOuterBoundary = splitlineValue + (sepRange.End - 0);
                double separationFactorInnerBoundary = splitlineValue + (sepRange.Start - 0);

                double sp_index_outer_boundary = (int)((50 - separationFactorOuterBoundary) / 100.0 * densityProfileLength);
                // The band is set relative to the split line by sepRange. For example, with split
                // value 10, sepRange from -5 to 5 and length 200, the outer boundary value 15
                // gives index 70 and the inner value 5 gives index 90, so a3 is the area of rows
                // 70 to 90.
                double sp_index_inner_boundary = (int)((50 - separationFactorInnerBoundary) / 100.0 * densityProfileLength);

                Range sep_factor_range = new Range(sp_index_outer_boundary, sp_index_inner_boundary);

                double a3 = CurveMetrics.GetCurveArea(densityProfile, sep_factor_range);

                double sep_factor_top = 0;
                if ((a3 + a1) > 0)
                {
                    // Each side's factor shrinks as the band area a3 grows relative to that side's
                    // area. For example, a3 = 10 and a1 = 90 give (1 - 10/100) × 100 = 90.
                    sep_factor_top = (1 - a3 / (a3 + a1)) * 100;
                }

                double sep_factor_bottom = 0;
                if ((a3 + a2) > 0)
                {
                    sep_factor_bottom = (1 - a3 / (a3 + a2)) * 100;
                }

                //Separation factor is the lowest which indicates the lowest separation
                separationFactor = Math.Min(sep_factor_top, sep_factor_bottom);
            }

            return true;
        }
        public static string GetImageName(string exp_folder, string sampleName, int channel, string type, string ext, LxImage image)
        {
            // Creates exp_folder/Images on disk as a side effect. The returned path is relative to
            // exp_folder and starts with "Images".
            var images_folder = "Images";
            string folder = Path.Combine(exp_folder, images_folder);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // An empty or null dye name becomes "BF".
            string dyeName = String.IsNullOrEmpty(image.ChannelInfo.DyeName) ? "BF" : image.ChannelInfo.DyeName;
            
            string scanIndex = image.ChannelInfo.CartridgeScanIndex.ToString("00");
            // For example, sample "A", type "Raw", dye "BF", channel 3, scan index 2 and ext "png"
            // format as "A_Raw_BF_Lane3_S02.png" before MakeStringPathSafe is applied. The "00"
            // format pads the scan index to at least two digits.
            return Path.Combine(images_folder,BranoTroEnvironment.MakeStringPathSafe(
                string.Format("{0}_{1}_{2}_Lane{3}_S{4}.{5}",sampleName, type, dyeName, channel, scanIndex, ext)));
        }

        public static bool GetFractions(double splitlineValue, Point2D[] densityProfile, Range sepRange, out double topFraction, out double bottomFraction, out double separationFactor)
        {
            double[] profile = new double[densityProfile.Length];
            for (int i = 0; i < densityProfile.Length; i++)
            {
                // Only Y is used. The profile is assumed to be ordered by row, and X is ignored.
                profile[i] = densityProfile[i].Y;
            }
            return GetFractions(splitlineValue, profile, sepRange, out topFraction, out bottomFraction, out separationFactor);
        }

        public static bool GetPeaks(double[] ydensityProfile, double splitline_position, double prominentPeakFactor, out Point2D topPeakLocation, out Point2D btmPeakLocation)
        {
            topPeakLocation = null;
            btmPeakLocation = null;

            // splitline_position is an index here, not a split-line value. GetPeaksAndPeaksFWHM
            // does the conversion before calling this method.
            List<Point2D> detectedPeakLocations = PeakAndValley.FindPeaks(null, ydensityProfile);

            if (detectedPeakLocations == null) return true;

            // Peaks at the first and last index are dropped. Every outcome returns true, and an
            // output stays null when nothing qualifies.
            detectedPeakLocations = detectedPeakLocations.FindAll(peak => peak.X > 0 && peak.X < ydensityProfile.Length - 1);

            if (!detectedPeakLocations.Any()) return true;

            //--- Determine prominant peaks the same way as earlier non-chart based algorithm
            double maxHeight = detectedPeakLocations.Max(peak => peak.Y);
            // Peaks are judged against the tallest peak. For example, a maximum of 90 with factor
            // 1.5 gives a threshold of 60 for IsPeakProminent.
            double prominant_peak_height_thresh = maxHeight / prominentPeakFactor;
            detectedPeakLocations = detectedPeakLocations.FindAll(peak => PeakAndValley.IsPeakProminent(peak, ydensityProfile, prominant_peak_height_thresh));

            if (detectedPeakLocations.Any())
            {
                // Peaks within one index of the split line belong to neither side. On each side,
                // the tallest remaining peak is chosen.
                topPeakLocation = detectedPeakLocations.FindAll(peak => peak.X < splitline_position - 1).Any() ?
                    detectedPeakLocations.FindAll(peak => peak.X < splitline_position - 1).OrderBy(peak => peak.Y).Last() : null;
                btmPeakLocation = detectedPeakLocations.FindAll(peak => peak.X > splitline_position + 1).Any() ?
                    detectedPeakLocations.FindAll(peak => peak.X > splitline_position + 1).OrderBy(peak => peak.Y).Last() : null;
            }

            return true;
        }

        public static bool ConvertPeakFWHMToSplitLineCoord(double[] ydensityProfile, Point2D peak, int peakFWHMPixels, out double peakSpreadSplitLineCoord)
        {
            // Get coordinates for the left and right half points and then convert them to split line coord
            int leftHalfPointIndex = ((int)peak.X - (peakFWHMPixels / 2));
            // Integer division halves the width, so an odd width loses a pixel. For example, width
            // 21 spans peak ±10.
            int rightHalfPointIndex = ((int)peak.X) + (peakFWHMPixels / 2);

            double leftHalfPointSplitLineCoord;
            AnalysisUtils.GetSplitLineCoord(leftHalfPointIndex, ydensityProfile.Length, out leftHalfPointSplitLineCoord);

            double rightHalfPointSplitLineCoord;
            AnalysisUtils.GetSplitLineCoord(rightHalfPointIndex, ydensityProfile.Length, out rightHalfPointSplitLineCoord);

            // For example, on a 201-point profile with the peak at 100 and width 20, the half
            // points 90 and 110 map to 5 and -5, giving a spread of 10. If either half point falls
            // outside the profile, GetSplitLineCoord yields NaN and the spread is NaN.
            peakSpreadSplitLineCoord = Math.Abs(rightHalfPointSplitLineCoord - leftHalfPointSplitLineCoord);

            return true;
        }

        public static bool GetPeaksAndPeaksFWHM(double splitlineValue, double[] ydensityProfile, double prominentPeakFactor
            , out Point2D topPeakLocationSplitLineCoord, out Point2D btmPeakLocationSplitLineCoord
            , out double topPeakFWHMSplitLineCoord, out double btmPeakFWHMSplitLineCoord)
        {
            topPeakLocationSplitLineCoord = null;
            btmPeakLocationSplitLineCoord = null;
            topPeakFWHMSplitLineCoord = double.NaN;
            btmPeakFWHMSplitLineCoord = double.NaN;

            int densityProfileLength = ydensityProfile.Length;

            // This is the same value-to-index conversion as in GetFractions, so both methods place
            // the split line at the same row.
            var splitline_position = (int)((50 - splitlineValue) / 100.0 * densityProfileLength);
            Point2D topPeakLocation, btmPeakLocation;
            GetPeaks(ydensityProfile, splitline_position, prominentPeakFactor, out topPeakLocation, out btmPeakLocation);

            if (topPeakLocation != null)
            {
                // Get the peak FWHM in index space
                int topPeakFWHMIndexSpace = (int)PeakAndValley.FindFullWidthHalfMaximumOfPeak(null, ydensityProfile, (int)topPeakLocation.X);

                // Convert it to split line coord
                ConvertPeakFWHMToSplitLineCoord(ydensityProfile, topPeakLocation, topPeakFWHMIndexSpace, out topPeakFWHMSplitLineCoord);

                // Also convert the top peak location to split line coord
                double topPeakLocationSplitLineCoordValue;
                AnalysisUtils.GetSplitLineCoord((int)topPeakLocation.X, ydensityProfile.Length, out topPeakLocationSplitLineCoordValue);

                topPeakLocationSplitLineCoord = new Point2D();
                // Only X is set, and it holds the split-line coordinate. The peak height from
                // topPeakLocation is not carried over.
                topPeakLocationSplitLineCoord.X = topPeakLocationSplitLineCoordValue;
                
            }

            if (btmPeakLocation != null)
            {
                // Get the peak FWHM in index space
                int btmPeakFWHMIndexSpace = (int)PeakAndValley.FindFullWidthHalfMaximumOfPeak(null, ydensityProfile, (int)btmPeakLocation.X);
                
                // Convert it to split line coord
                ConvertPeakFWHMToSplitLineCoord(ydensityProfile, btmPeakLocation, btmPeakFWHMIndexSpace, out btmPeakFWHMSplitLineCoord);

                // Also convert the bottom peak location to split line coord
                double btmPeakLocationSplitLineCoordValue;
                AnalysisUtils.GetSplitLineCoord((int)btmPeakLocation.X, ydensityProfile.Length, out btmPeakLocationSplitLineCoordValue);

                btmPeakLocationSplitLineCoord = new Point2D();
                // Same as the top peak: a side with no qualifying peak keeps a null location and a
                // NaN width.
                btmPeakLocationSplitLineCoord.X = btmPeakLocationSplitLineCoordValue;
            }

            return true;
        }

        public static bool GetSplitLineCoord(int index, double profile_length, out double splitlineCoord)
        {
            splitlineCoord = double.NaN;
            
            // Returns false with NaN for an index outside the profile.
            if (index < 0 || index > profile_length - 1)
                return false;

            // The index maps linearly from 50 at index 0 to -50 at the last index. For example,
            // index 50 on a 101-point profile gives 50 - 5000 / 100 = 0.
            splitlineCoord = 50 - (index * 100) / (profile_length - 1);

            return true;
        }

        public static bool GetPeaksAndPeaksFWHM(double splitlineValue, Point2D[] densityProfile, double prominentPeakFactor
            , out Point2D topPeakLocationSplitLineCoord, out Point2D btmPeakLocationSplitLineCoord
            , out double topPeakFWHMSplitLineCoord, out double btmPeakFWHMSplitLineCoord)
        {
            double[] profile = new double[densityProfile.Length];
            for (int i = 0; i < densityProfile.Length; i++)
            {
                profile[i] = densityProfile[i].Y;
            }
            return GetPeaksAndPeaksFWHM(splitlineValue, profile, prominentPeakFactor, out topPeakLocationSplitLineCoord
                , out btmPeakLocationSplitLineCoord, out topPeakFWHMSplitLineCoord, out btmPeakFWHMSplitLineCoord);
        }

        public static Point2D[] SmoothDensityProfileCurve(LxImage bkgd_image, Point2D[] profile, Range exclusion_background_range_mm, double curve_smoothing_window_mm, double prominent_peak_factor, double original_data_weight, out List<int> interpolation_positions)
        {
            double[] profile_values = new double[profile.Length];
            for (int i = 0; i < profile.Length; i++)
            {
                profile_values[i] = profile[i].Y;
            }
            double[] smooth_profile_values = SmoothDensityProfileCurve(bkgd_image, profile_values, exclusion_background_range_mm, curve_smoothing_window_mm, prominent_peak_factor, original_data_weight, out interpolation_positions);

            if (smooth_profile_values != null)
            {
                var sm_profile = new Point2D[smooth_profile_values.Length];

                for (int i = 0; i < smooth_profile_values.Length; i++)
                {
                    sm_profile[i] = new Point2D();
                    // X values come from the input profile, and only Y is replaced with the
                    // smoothed value.
                    sm_profile[i].X = profile[i].X;
                    sm_profile[i].Y = smooth_profile_values[i];
                }
                return sm_profile;
            }

            return null;
        }
        
        
        public static double[] SmoothDensityProfileCurve(LxImage bkgd_image, double[] profile, Range exclusion_background_range_mm, double curve_smoothing_window_mm, double prominent_peak_factor, double original_data_weight, out List<int> interpolation_positions)
        {
            //data preparation
            var smoothed_profile = new double[profile.Length];
            var image_smoothed_profile = new double[profile.Length];

            //exclusion_background_range_mm is the huberts background due to floor non uniformity, the data within this range is noisy and not uniform.  
            //data collected from this area will not shows the true background profile (e.g. when adding elasticity penalty to the tips, the sample band demonsrtated a non zero background)
            //unevenly source and dyes are added just before the marker to avoid the exclusion background
            //the profile is seggregated here to only collect the data outside of the range

            //calculate the background regions
            var start_row = (int)(exclusion_background_range_mm.Start / bkgd_image.CaptureMode.PixelResolution.Y);
            // profile is indexed by absolute image row, so it must reach at least end_row and
            // every row used by the peaks found below.
            var end_row = (int)(exclusion_background_range_mm.End / bkgd_image.CaptureMode.PixelResolution.Y);

            //calculate smoothing window
            var smoothingWindow = (int)(curve_smoothing_window_mm / bkgd_image.CaptureMode.PixelResolution.Y);

            //find the peaks on either side of background image
            Box2D roi = new Box2D(new Point2D(0, start_row), bkgd_image.ImageWidth, end_row - start_row);
            // The background profile of the excluded band is taken relative to start_row. Peak X
            // values are offsets that are later shifted by start_row.
            var densityArray = bkgd_image.GetVerticalProfile(roi, false);
            var peaks = PeakAndValley.FindPeaks(null, densityArray);

            roi = new Box2D(new Point2D(0, 0), bkgd_image.ImageWidth, start_row);
            var densityArrayTop = bkgd_image.GetVerticalProfile(roi, false);

            roi = new Box2D(new Point2D(0, end_row), bkgd_image.ImageWidth, bkgd_image.ImageHeight - end_row);
            var densityArrayBottom = bkgd_image.GetVerticalProfile(roi, false);

            double max_thresh_for_peaks = Math.Max(densityArrayTop.Max(), densityArrayBottom.Max());
            double min_in_range = densityArray.Min();

            //calculate thresholds for peaks
            double min_thresh_for_peaks = (min_in_range + max_thresh_for_peaks) * 2d / 5d;

            // Filter out peaks with heigh less than min threshold or more than max thresold
            peaks = peaks.Where(x => x.Y >= min_thresh_for_peaks && x.Y <= max_thresh_for_peaks).ToList();

            //sample boundary peaks
            List<Point2D> boundary_densityPeaks = new List<Point2D>();

            //The prominant peak factor setting is so that on samples that do not have a diffuse band but have some variation in density between
            //e.g. 90 and 60, we want to display the peak in the 90s and not all the 60s which are also prominantly above the min height 

            double maxheight = double.MinValue;

            foreach (var peak in peaks)
            {
                if ((peak.Y - densityArray.Min()) > maxheight)
                {
                    maxheight = peak.Y - densityArray.Min();
                }
            }

            //--- This might be too strict in some samples that have PI soft blur.  But there are known better alternative forms that should help
            double prominant_peak_height_thresh = maxheight / prominent_peak_factor;

            foreach (var peak in peaks)
            {
                if (PeakAndValley.IsPeakProminent(peak, densityArray, prominant_peak_height_thresh))
                {
                    boundary_densityPeaks.Add(peak);
                }

            }

            //add start and end points
            boundary_densityPeaks.Insert(0, new Point2D(0, densityArray[0]));
            // The two ends of the band are always anchors, so the fit has at least two points even
            // when no peak qualifies.
            boundary_densityPeaks.Add(new Point2D(densityArray.Length - 1, densityArray[densityArray.Length - 1]));

            //normalise the peaks positions to the background difference
            double[] y_peak_profile = new double[boundary_densityPeaks.Count];
            double[] x_peak_profile = new double[boundary_densityPeaks.Count];

            interpolation_positions = new List<int>();

            for (int i = 0; i < boundary_densityPeaks.Count; i++)
            {
                double bkgd_scale = Math.Min(densityArrayTop.Max(), densityArrayBottom.Max()) / boundary_densityPeaks[i].Y;
                // Each anchor's profile value is scaled by how dim the background is there
                // compared with the lower of the two outside maxima. For example, with maxima 80
                // and 70 and an anchor background of 56, the scale is 1.25, so a profile value of
                // 40 becomes 50.
                y_peak_profile[i] = profile[(int)(start_row + boundary_densityPeaks[i].X)] * bkgd_scale;
                x_peak_profile[i] = start_row + boundary_densityPeaks[i].X;
                interpolation_positions.Add(start_row + (int)boundary_densityPeaks[i].X);
            }

            //fit polynomial curve
            int degree = boundary_densityPeaks.Count <= 3 ? 1 : 2;
            var best_fit_curve = CurveFitting.FitPolynomialWithGivenDegree(x_peak_profile, y_peak_profile, degree);

            //calc smoothed profile curves
            for (int y = 0; y < profile.Length; y++)
            {
                // Rows outside the band keep the original profile. Rows inside take the fitted
                // curve evaluated at the absolute row.
                if (y < start_row || y > end_row)
                    smoothed_profile[y] = profile[y];
                else
                {
                    smoothed_profile[y] = best_fit_curve[0] + best_fit_curve[1] * y;

                    if(degree == 2)
                        smoothed_profile[y] += best_fit_curve[2] * y * y;
                }
            }

            //create an array for the weights
            var start_smoothing_transition = start_row;
            var end_smoothing_transition = start_row + smoothingWindow;

            var start_smoothing_transition1 = end_row - smoothingWindow;
            var end_smoothing_transition1 = end_row;

            double[] weights = new double[profile.Length];
            for (int i = 0; i < start_smoothing_transition; i++)
            {
                weights[i] = 0;
            }
            for (int i = start_smoothing_transition; i < end_smoothing_transition; i++)
            {
                weights[i] = (float)(i - start_smoothing_transition) / (float)(end_smoothing_transition - start_smoothing_transition);
            }
            for (int i = end_smoothing_transition; i < start_smoothing_transition1; i++)
            {
                // Worked weights for start 100, end 400, window 20 and original_data_weight 0.3:
                // rows 100 to 119 ramp 0 to 0.95, rows 120 to 379 get 0.7, rows 380 to 399 ramp 1
                // to 0.05, and end_row onward gets 0.
                weights[i] = 1 - original_data_weight;
            }
            for (int i = start_smoothing_transition1; i < end_smoothing_transition1; i++)
            {
                weights[i] = 1 - (float)(i - start_smoothing_transition1) / (float)(end_smoothing_transition1 - start_smoothing_transition1);
            }
            for (int i = end_smoothing_transition1; i < profile.Length; i++)
            {
                weights[i] = 0;
            }

            //merge the original and filter data the signal data baesd on the smoothing window
            for (int y = 0; y < profile.Length; y++)
            {
                // Blends fit and original by row weight. Negative results are clamped to 0.
                image_smoothed_profile[y] = Math.Max(0, smoothed_profile[y] * weights[y] + profile[y] * (1 - weights[y]));                
            }

            return image_smoothed_profile;
        }
    }
}
