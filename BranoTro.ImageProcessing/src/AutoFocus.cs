/*
 * Scores a stack of images taken at different focus positions, picks the sharpest one and refines
 * the peak position with a quadratic fit over its neighbours. It also measures modulation contrast
 * on line-pattern targets and removes fluorescence cross-talk between channels. Each focus path
 * converts an image to an Emgu CV Mat and crops it to a region of interest trimmed to the first
 * image's bounds. The crop is converted to gray and scored with one of the private measures.
 * Scores are paired with the capture focus position when the first image carries one, otherwise
 * with the image index, and each pair goes to the data log between start and End markers.
 * CrossTalk fits a linear model between a target channel and the other fluorescence channels of
 * the same scan and subtracts it pixel by pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Util;
using BranoTro.Common;
using Emgu.CV.Structure;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using BranoTro.SignalProcessing;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Stateless helpers; the two log4net loggers are the only shared state, one for diagnostic
    /// messages and one for raw position and score data.
    /// </summary>
    public static class AutoFocus
    {
        static log4net.ILog LCLog = log4net.LogManager.GetLogger("DataAnlys");
        static log4net.ILog LCDataLog = log4net.LogManager.GetLogger("Data");
        /// <summary>
        /// Returns the index of the highest-scoring image, the refined focus position and its
        /// score. A null roi means the full size of the first image. Throws ArgumentException on a
        /// null or empty list, AutoFocusException when no score exceeds zero, and a plain Exception
        /// for an unhandled algorithm value.
        /// </summary>
        public static AutoFocusResult GetBestFocusImage(List<LxImage> images, Box2D roi, string focus_stack_id, FocusAlgorithm focusAlgorithm = FocusAlgorithm.Variance)
        {
            if (images == null || images.Count == 0)
            {
                // Empty list
                throw new ArgumentException("Cannot calculate focus on an empty image list.");
            }
            LCLog.Debug("GetBestFocusImage by algorithm " + focusAlgorithm + " on ROI " + Box2D.ToLogString(roi) + "...");

            if (roi == null)
            {
                // If ROI is null, then assume default ROI is entire image
                roi = new Box2D(new Point2D(0,0), images[0].ImageWidth, images[0].ImageHeight);
            }
            Rectangle rect = roi.ToRectangle(); // Convert Box2D representation to rectangle representation
            // Analysis Results
            int bestImageIndex = -1;
            // Starts at zero, so only a strictly positive score can select an image, and ties keep
            // the earlier image.
            double bestScore = 0;
            List<double> focusScores = new List<double>();
            List<double> focusPositions = new List<double>();
            double bestFittedPos = double.MinValue;
            // Decided from the first image only; when true, every image is expected to have
            // ChannelInfo.CapturePosition, since its Focus is read without a further check.
            bool isCapturePose = images[0].ChannelInfo != null && images[0].ChannelInfo.CapturePosition != null;
            // The log tag is the data session id with the caller's stack id appended in
            // parentheses when given, e.g. session S1 and stack A give S1_(A).
            string Focus_strack_id = Logger.GetDataSessionID();
            if (!String.IsNullOrEmpty(focus_stack_id))
            {
                Focus_strack_id += "_(" + focus_stack_id + ")";
            }
            LCLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1}",focusAlgorithm,Focus_strack_id));
            LCDataLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1} start...", focusAlgorithm,Focus_strack_id));
            for (int i = 0; i < images.Count; i++)
            {
                // The trimmed rectangle is reused for every later image, so all images are assumed
                // to have the first image's size.
                if (i == 0)
                {
                    // Technically should only need to do this check for one image, so do it here for minimal unnecessary slowdown
                    TrimRoi(ref rect, images[i].ImageWidth, images[i].ImageHeight);
                }

                Mat m_img = LxImage.LxImageToCvImage(images[i]);

                // Images that fail to convert are skipped and add no score.
                if (m_img == null || m_img.IsEmpty)
                    continue;

                // Trim image according to ROI
                Mat cvRoi = new Mat(m_img, rect);
                // The clone keeps the crop apart from the source image; for colour images CvtColor
                // replaces its content with the single-channel conversion, and the blur inside the
                // gradient measures then works on this copy.
                Mat gray = cvRoi.Clone();
                if (images[i].IsColorImage)
                    CvInvoke.CvtColor(cvRoi, gray, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray); // Because can't do variance/laplacian/sobel on color images


                double focus_score = 0;

                // Variance, Laplacian and Sobel scores grow with contrast and edge strength, while
                // Mean is only the average intensity.
                if(focusAlgorithm==FocusAlgorithm.Variance)
                    focus_score = Variance(gray);
                else if (focusAlgorithm == FocusAlgorithm.Laplacian)
                    focus_score = Laplacian(gray);
                else if (focusAlgorithm == FocusAlgorithm.SobelX)
                    focus_score = SobelX(gray);
                else if (focusAlgorithm == FocusAlgorithm.SobelY)
                    focus_score = SobelY(gray);
                else if (focusAlgorithm == FocusAlgorithm.Mean)
                    focus_score = Mean(gray);
                else
                    throw new Exception("Focus Algorithm not defined or support.");

                focusScores.Add(focus_score);
                if (isCapturePose)
                {
                    focusPositions.Add(images[i].ChannelInfo.CapturePosition.Focus);
                }
                else
                {
                    focusPositions.Add(i);
                }
                // Position with four decimals and score with three, tab-separated, one line per
                // scored image.
                LCDataLog.Debug(focusPositions.Last().ToString("0.0000") +"\t"+ focusScores.Last().ToString("0.000"));
                if (focus_score > bestScore) // Save image if it has best sharpness so far
                {
                    bestScore = focus_score;
                    bestImageIndex = i;
                }
            }

            // Reached when every image failed conversion or no score was above zero.
            if (bestImageIndex == -1)
            {
                // No sharpest image was found - the focus score might have all been 0.
                LCLog.Error("Error finding focused image.");
                throw new AutoFocusException("Error finding focused image.");
            }

            // Estimate position of best focus using quadratic curve fit if there are enough points
            bestFittedPos = focusPositions[bestImageIndex];
            // With at least three scores and an interior peak, a parabola is fitted through up to
            // three neighbours on each side, e.g. 10 scores with the peak at index 1 use indices 0
            // to 4. A peak at either end keeps the sampled position and score, since the maximum
            // is not bracketed.
            if (focusScores.Count >= 3)
            {

                List<double> subscores = new List<double>();
                List<double> subpositions = new List<double>();
                if (bestImageIndex != 0 && bestImageIndex != focusScores.Count - 1)
                {
                    int idx1 = Math.Max(0, bestImageIndex - 3);
                    int idx2 = Math.Min(focusScores.Count - 1, bestImageIndex + 3);
                    for (int i = idx1; i <= idx2; i++)
                    {
                        subscores.Add(focusScores[i]);
                        subpositions.Add(focusPositions[i]);
                    }
                    Point2D parabolaMatchResults= CurveFitting.FitQuadraticAndGetXValOfMax(subpositions.ToArray(), subscores.ToArray());
                    // The fitted vertex replaces the sampled position and score only when the
                    // PeakAndValley check accepts its X against the peak index; otherwise the
                    // sampled values stand.
                    if (PeakAndValley.IsFitPosNextToPeakPos(focusPositions.ToArray(), bestImageIndex, parabolaMatchResults.X))
                    {
                        bestFittedPos = parabolaMatchResults.X;
                        bestScore = parabolaMatchResults.Y; // renew bestScore according to fitted result
                    }
                }
            }
            var bestFocusResult= string.Format("Best Focus: BestScore={0}  BestIndex={1}  BestIndexPosition={2}  BestFittedPos={3}  Range=({4}, {5})",
                bestScore, bestImageIndex, focusPositions[bestImageIndex], bestFittedPos, focusPositions[0], focusPositions[focusPositions.Count - 1]);
            LCLog.Debug(bestFocusResult);
            LCDataLog.Debug(bestFocusResult);
            LCDataLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1} End", focusAlgorithm, Focus_strack_id));
            return new AutoFocusResult(bestImageIndex, bestFittedPos, bestScore, focusAlgorithm);
        }


        // (modify from GetBestFocusImage)
        public static bool GetAutofocusScores(List<LxImage> images, Box2D roi, string focus_stack_id, FocusAlgorithm focusAlgorithm, out Dictionary<double, double> scores)
        {
            // Scores every convertible image like GetBestFocusImage, but returns the raw scores
            // keyed by capture focus position without choosing a best image or fitting. It returns
            // true whenever it finishes and throws on the same inputs. Every image must carry
            // ChannelInfo.CapturePosition.
            if (images == null || images.Count == 0)
            {
                // Empty list
                throw new ArgumentException("Cannot calculate focus on an empty image list.");
            }
            string Focus_strack_id = Logger.GetDataSessionID();
            if (!String.IsNullOrEmpty(focus_stack_id))
            {
                Focus_strack_id += "_(" + focus_stack_id + ")";
            }
            LCLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1}", focusAlgorithm, Focus_strack_id));
            LCDataLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1} start...", focusAlgorithm, Focus_strack_id));
            if (roi == null)
            {
                // If ROI is null, then assume default ROI is entire image
                roi = new Box2D(new Point2D(0, 0), images[0].ImageWidth, images[0].ImageHeight);
            }
            Rectangle rect = roi.ToRectangle(); // Convert Box2D representation to rectangle representation
            // Analysis Results
            scores = new Dictionary<double, double>();
            for (int i = 0; i < images.Count; i++)
            {
                if (i == 0)
                {
                    // Technically should only need to do this check for one image, so do it here for minimal unnecessary slowdown
                    TrimRoi(ref rect, images[i].ImageWidth, images[i].ImageHeight);
                }

                Mat m_img = LxImage.LxImageToCvImage(images[i]);
                if (m_img == null || m_img.IsEmpty)
                    continue;

                // Trim image according to ROI
                Mat cvRoi = new Mat(m_img, rect);
                Mat gray = cvRoi.Clone();
                if (images[i].IsColorImage)
                    CvInvoke.CvtColor(cvRoi, gray, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray); // Because can't do variance/laplacian/sobel on color images


                double focus_score = 0;

                if (focusAlgorithm == FocusAlgorithm.Variance)
                    focus_score = Variance(gray);
                else if (focusAlgorithm == FocusAlgorithm.Laplacian)
                    focus_score = Laplacian(gray);
                else if (focusAlgorithm == FocusAlgorithm.SobelX)
                    focus_score = SobelX(gray);
                else if (focusAlgorithm == FocusAlgorithm.SobelY)
                    focus_score = SobelY(gray);
                else if (focusAlgorithm == FocusAlgorithm.Mean)
                    focus_score = Mean(gray);
                else
                    throw new Exception("Focus Algorithm not defined or support.");

                // Indexer assignment rather than Add, so a repeated focus position replaces the
                // earlier score instead of throwing.
                scores[images[i].ChannelInfo.CapturePosition.Focus] = focus_score;
                LCDataLog.Debug(images[i].ChannelInfo.CapturePosition.Focus.ToString("0.0000") + "\t" + focus_score.ToString("0.000"));
            }
            LCDataLog.Debug(string.Format("Log Data Session FocusAlgorithm-{0}-{1} End", focusAlgorithm, Focus_strack_id));
            return true;
        }

        /// <summary>
        /// Implement Variance Method from Focus Measure: Direct Search Using Inharmonious Ratio
        /// </summary>
        /// <param name="img"></param>
        /// <returns></returns>
        private static double Variance(Mat img)
        {
            // MeanStdDev gives the population standard deviation of the first channel; squaring it
            // yields the intensity variance, e.g. pixels 10 and 30 give stddev 10 and score 100.
            var mean = new MCvScalar();
            var stddev = new MCvScalar();
            CvInvoke.MeanStdDev(img, ref mean, ref stddev);
            return stddev.V0 * stddev.V0;
        }

        private static double Laplacian(Mat img)
        {
            Mat result = new Mat();
            // A 5x5 Gaussian with sigma 2 damps pixel noise before differentiation; the result is
            // written back into the passed Mat, which here is the caller's gray copy.
            CvInvoke.GaussianBlur(img, img, new Size(5, 5), 2, 0);

            // Second derivative with a 5x5 aperture into 64-bit floats, so negative responses and
            // large sums are kept. Squaring and summing gives the total edge energy of the crop.
            CvInvoke.Laplacian(img, result, Emgu.CV.CvEnum.DepthType.Cv64F, 5, 1, 0);
            CvInvoke.Multiply(result, result, result);

            return CvInvoke.Sum(result).V0;
        }

        private static double SobelY(Mat img)
        {
            Mat result = new Mat();
            CvInvoke.GaussianBlur(img, img, new Size(5, 5), 2, 0);

            // y derivative only (dx=0, dy=1), so it responds to horizontal edges; the squared sum
            // grows with their sharpness.
            CvInvoke.Sobel(img, result, Emgu.CV.CvEnum.DepthType.Cv64F, 0, 1, 5, 1, 0);
            CvInvoke.Multiply(result, result, result);

            return CvInvoke.Sum(result).V0;
        }

        private static double SobelX(Mat img)
        {
            Mat result = new Mat();
            CvInvoke.GaussianBlur(img, img, new Size(5, 5), 2, 0);

            // x derivative only (dx=1, dy=0), so it responds to vertical edges.
            CvInvoke.Sobel(img, result, Emgu.CV.CvEnum.DepthType.Cv64F, 1, 0, 5, 1, 0);
            CvInvoke.Multiply(result, result, result);

            return CvInvoke.Sum(result).V0;
        }

        private static double Mean(Mat img)
        {
            // Just get image average pixel value
            var mean = new MCvScalar();
            // Uses only the mean from MeanStdDev and ignores the deviation, so this score follows
            // brightness rather than sharpness.
            var stddev = new MCvScalar();
            CvInvoke.MeanStdDev(img, ref mean, ref stddev);
            return mean.V0;
        }

        private static void TrimRoi(ref Rectangle roi, int imgWidth, int imgHeight)
        {
            // Clips the rectangle in place to the image. A negative Left or Top shrinks the size
            // by the overhang and moves that edge to zero. Right and Bottom are kept at most one
            // less than the image size, e.g. X=10 and Width=100 on a 100-pixel image give Width 89
            // and Right 99. A rectangle with no overlap ends with a width or height below 1 and
            // throws.
            if (imgHeight <= 0 || imgWidth <= 0)
                throw new ArgumentException("Invalid value for image width/height when validating region of interest.");

            if (roi.Left < 0)
            {
                roi.Width += roi.Left;
                roi.X = 0;
            }
            if (roi.Top < 0)
            {
                roi.Height += roi.Top;
                roi.Y = 0;
            }
            if (roi.Right >= imgWidth)
            {
                roi.Width -= roi.Right - imgWidth + 1;
            }
            if (roi.Bottom >= imgHeight)
            {
                roi.Height -= roi.Bottom - imgHeight + 1;
            }
            if (roi.Width < 1 || roi.Height < 1) // Can't have negative ROI for autofocus
                throw new ArgumentException("Region of interest for autofocus can't have negative size after crop.");
        }

        /// <summary>
        /// Fits a sine of the given frequency, in cycles per sample, to the line profile across the
        /// ruling and returns the Michelson contrast of the fitted curve. A vertical ruling is
        /// sampled with a horizontal profile and vice versa. The R-squared value is only logged and
        /// does not change the result.
        /// </summary>
        public static double CalculateMtf(LxImage img, Box2D roi, Double frequency, bool isVerticalRonchiRuling = true)
        {
            double[] horizontalValues;
            if (isVerticalRonchiRuling)
            {
                horizontalValues = img.GetHorizontalProfile(roi, true);
            }
            else
            {
                horizontalValues = img.GetVerticalProfile(roi, true);
            }

            // A flat profile logs an error and returns 0, which also keeps RSquared from dividing
            // by a zero total sum of squares.
            if (horizontalValues.Max() - horizontalValues.Min() == 0)
            {
                LCLog.Error("MTF calculation failed: no sinusoidal variation in given image & ROI.");
                return 0;
            }

            double[] x = new double[horizontalValues.Length]; // x refers to time value, which will be 1 given the Lambda of phantom is 2pi for each cell
            for (int i = 0; i < x.Length; i++)
            {
                // Samples are numbered from 1, and the fitted curve below is evaluated at these
                // same positions.
                x[i] = i + 1;
            }

            // Fit the sine wave on the line
            SineFitResult fitResult = FitSinusoid(horizontalValues, x, frequency);

            // Generate values with fit parameters
            double[] fittedValues = new double[x.Length];

            for (int i = 0; i < horizontalValues.Length; i++)
            {
                fittedValues[i] = fitResult.Amplitude * Math.Sin(fitResult.AngularFrequency * x[i] + fitResult.Phase) + fitResult.VerticalOffset;
            }


            double rSquared = RSquared(horizontalValues, fittedValues);
            LCLog.Debug(string.Format("R-squared value of sine fit: {0}", rSquared));

            // Contrast of the fitted samples, e.g. amplitude 20 around offset 100 gives extremes
            // near 120 and 80 and a result of 40/200 = 0.2.
            return (fittedValues.Max() - fittedValues.Min()) / (fittedValues.Max() + fittedValues.Min());


        }

        /// <summary>
        /// Measures min/max modulation on each image and picks the image with the highest ratio. It
        /// refines that position with the same bounded parabola fit as GetBestFocusImage and
        /// reports the full width at half maximum of the modulation curve. Outputs start as
        /// MinValue, NaN and NaN, and the method returns true or throws.
        /// </summary>
        public static bool CalculateMTFResults(List<LxImage> images, Box2D roi, double linePairsPerPixel, bool isVertical,string focus_stack_id, out double modulationRatio, out double mrPosition, out double mrFWHM)
        {
            // Starting at double.MinValue lets a zero or negative ratio still be chosen, unlike
            // the zero start in GetBestFocusImage.
            modulationRatio = double.MinValue;
            mrPosition = double.NaN;
            mrFWHM = double.NaN;
            if (images.Count == 0)
                throw new ArgumentException("Cannot calculate focus on an empty image list.");

            if (roi == null) // If ROI is null, then assume default ROI is entire image
                roi = new Box2D(new Point2D(0, 0), images[0].ImageWidth, images[0].ImageHeight);

            // Analysis Results
            int bestImageIndex = -1;
            List<double> modulationRatios = new List<double>();
            List<double> modulationRatios_Positions = new List<double>();
            // Same rule as in GetBestFocusImage: the first image decides between focus positions
            // and image indices.
            bool isCapturePose = images[0].ChannelInfo != null && images[0].ChannelInfo.CapturePosition != null;
            string Focus_strack_id = Logger.GetDataSessionID();
            if (!String.IsNullOrEmpty(focus_stack_id))
            {
                Focus_strack_id += "_(" + focus_stack_id + ")";
            }
            LCLog.Debug("Log Data Session CalculateMTFResults-" + Focus_strack_id);
            LCDataLog.Debug("Log Data Session CalculateMTFResults-" + Focus_strack_id +" start...");
            for (int i = 0; i < images.Count; i++)
            {
                double mtf = CalculateMinMaxMtf(images[i], roi, linePairsPerPixel, isVertical);
                modulationRatios.Add(mtf);
                if (isCapturePose)
                {
                    modulationRatios_Positions.Add(images[i].ChannelInfo.CapturePosition.Focus);
                }
                else
                {
                    modulationRatios_Positions.Add(i);
                }
                LCDataLog.Debug(modulationRatios_Positions.Last().ToString("0.0000") + "\t" + modulationRatios.Last().ToString("0.000"));
                if (mtf > modulationRatio)
                {
                    modulationRatio = mtf;
                    bestImageIndex = i;
                }
            }

            if (bestImageIndex == -1)
            {
                // No sharpest image was found - the focus score might have all been 0.
                LCLog.Error("Error finding focused image.");
                throw new AutoFocusException("Error finding focused image.");
            }
            // Estimate position of best focus using quadratic curve fit (if there are enough points)
            mrPosition = modulationRatios_Positions[bestImageIndex];
            if (modulationRatios.Count >= 3)
            {

                List<double> subscores = new List<double>();
                List<double> subpositions = new List<double>();
                if (bestImageIndex != 0 && bestImageIndex != modulationRatios.Count - 1)
                {

                    int idx1 = Math.Max(0, bestImageIndex - 3);
                    int idx2 = Math.Min(modulationRatios.Count - 1, bestImageIndex + 3);
                    for (int i = idx1; i <= idx2; i++)
                    {
                        subscores.Add(modulationRatios[i]); ;
                        subpositions.Add(modulationRatios_Positions[i]);
                    }
                    // fit quadratic
					BranoTro.Common.Point2D parabolaMatchResults= CurveFitting.FitQuadraticAndGetXValOfMax(subpositions.ToArray(), subscores.ToArray());

                    if (PeakAndValley.IsFitPosNextToPeakPos(modulationRatios_Positions.ToArray(), bestImageIndex, parabolaMatchResults.X))
                    {
                        mrPosition = parabolaMatchResults.X;
                        modulationRatio = parabolaMatchResults.Y;
                    }
                }
            }
            // FWHM is measured on the raw ratios around the first occurrence of their maximum,
            // independent of the fitted vertex, with positions in the same units as mrPosition.
            var peakIdx = Array.IndexOf(modulationRatios.ToArray(), modulationRatios.Max());//index of peak modulation value
            mrFWHM = BranoTro.SignalProcessing.PeakAndValley.FindFullWidthHalfMaximumOfPeak(modulationRatios_Positions.ToArray(), modulationRatios.ToArray(), peakIdx);
            var bestFocusResult = string.Format("Best Focus: BestScore={0}  BestIndex={1}  BestIndexPosition={2}  BestFittedPos={3} FullWidthHalfMaximum={4} Range=({5}, {6})",
               modulationRatio, bestImageIndex, modulationRatios_Positions[bestImageIndex], mrPosition,mrFWHM, modulationRatios_Positions[0], modulationRatios_Positions[modulationRatios_Positions.Count - 1]);
            LCLog.Debug(bestFocusResult);
            LCDataLog.Debug(bestFocusResult);
            LCDataLog.Debug("Log Data Session CalculateMTFResults-" + Focus_strack_id + " End");
            return true;

        }


        /// <summary>
        /// Linear least squares for y = a·sin(ωt) + b·cos(ωt) + c with ω = 2π·frequency held fixed,
        /// solved through the normal equations (XᵀX)⁻¹Xᵀy. Only amplitude, phase and offset are
        /// estimated, not the frequency.
        /// </summary>
        private static SineFitResult FitSinusoid(double[] y, double[] t, Double frequency)
        {
            // Should estimate the phase, vertical offset, amplitude, and lambda of the sinusoidal wave.
            MathNet.Numerics.LinearAlgebra.Double.DenseVector yMat = DenseVector.OfArray(y);
            MathNet.Numerics.LinearAlgebra.Double.DenseMatrix xMat = DenseMatrix.Create(t.Length, 3, delegate (int r, int c)
            {
                double _t = 2 * Math.PI * frequency * t[r];
                switch (c)
                {
                    case 0:
                        return Math.Sin(_t);
                    case 1:
                        return Math.Cos(_t);
                    case 2:
                        return 1;
                    default:
                        throw new Exception();
                }
            });
            DenseVector betaMat = (DenseVector)((xMat.Transpose() * xMat).Inverse() * xMat.Transpose() * yMat);
            // Rewrites a·sin + b·cos as A·sin(ωt+φ) with φ = atan2(b, a); dividing a by cos φ
            // gives A = √(a²+b²), e.g. a=3 and b=4 give φ≈0.927, cos φ=0.6 and A=5.
            double phase = Math.Atan2(betaMat[1], betaMat[0]);
            double amplitude = betaMat[0] / Math.Cos(phase);
            double verticalOffset = betaMat[2];

            return new SineFitResult
            {
                Amplitude = amplitude,
                AngularFrequency = 2 * Math.PI * frequency,
                Phase = phase,
                VerticalOffset = verticalOffset
            };

        }

        /// <summary>
        /// Compute R-squared value of a fit
        /// </summary>
        /// <param name="data"></param>
        /// <param name="fit"></param>
        /// <returns></returns>
        private static double RSquared(Double[] data, Double[] fit)
        {
            // Coefficient of determination 1 − SSres/SStot over paired samples: 1 is a perfect
            // fit, and it falls below 0 when the fit is worse than the data mean. Constant data
            // makes SStot zero, which the caller rules out first.
            if (data.Length != fit.Length)
                throw new ArgumentException("Arguments cannot be of different sizes.");

            double ssRes = 0;
            double ssTot = 0;
            double mean = data.Mean();
            for (int i = 0; i < data.Length; i++)
            {
                ssRes += Math.Pow(data[i] - fit[i], 2);
                ssTot += Math.Pow(data[i] - mean, 2);
            }
            return 1 - (ssRes / ssTot);
        }

        public static Box2D GetRoiAroundTarget(Box2D target, Point2D detectedImagingOffset, double pixelResolution, Box2D parameterROI)
        {
            // Converts the target box from physical units to pixels by dividing by pixelResolution
            // and places it relative to the detected imaging offset. X is added while Y is
            // subtracted, so target Y runs opposite to image rows. E.g. offset (500, 400), origin
            // (1.0, 0.5) and resolution 0.01 give pixel origin (600, 350). Null is returned when
            // Clip returns false.
            Box2D roi = new Box2D(
                new Point2D(detectedImagingOffset.X + target.Origin.X / pixelResolution, detectedImagingOffset.Y - target.Origin.Y / pixelResolution),
                target.XSize / pixelResolution,
                target.YSize / pixelResolution);
            if (!roi.Clip(parameterROI))
                roi = null;
            return roi;
        }

        private static Box2D keyPointToBox2D(MKeyPoint keyPoint, int clearance)
        {
            // Builds a square centred on the key point with side Size, then adds clearance to both
            // sizes without moving the origin, so the margin lies only on the far side of each
            // axis.
            var box = new Box2D();
            box.Origin = new Point2D();
            box.Origin.X = keyPoint.Point.X - keyPoint.Size / 2f;
            box.Origin.Y = keyPoint.Point.Y - keyPoint.Size / 2f;
            box.XSize = keyPoint.Size + clearance;
            box.YSize = keyPoint.Size + clearance;
            return box;
        }

        #region calc MTF30, MTF-50


        private static double CalculateMinMaxMtf(LxImage img, Box2D roi, double linePairsPerPixel, bool isOrientationVertical)
        {
            // Estimates modulation without fitting. The profile is cut into consecutive windows,
            // each window contributes its min and max, and the averaged extremes give
            // (max−min)/(max+min).
            double[] values;
            if (isOrientationVertical)
            {
                values = img.GetHorizontalProfile(roi, true);
            }
            else
            {
                values = img.GetVerticalProfile(roi, true);
            }

            // Windows span 1.5 line-pair periods, so each holds at least a full cycle. E.g. 0.1
            // line pairs per pixel is a 10-pixel period, giving 15-sample windows; a 100-sample
            // profile yields 6 windows, and the last 10 samples are dropped. linePairsPerPixel
            // must be small enough for samples to be at least 1.
            int samples = (int)((1.0 / linePairsPerPixel) * 1.5);
            var minList = new List<double>();
            var maxList = new List<double>();
            var section = new double[samples];
            for (int i = 0; i <= values.Length - samples; i += samples)
            {
                Array.Copy(values, i, section, 0, samples);
                minList.Add(section.Min());
                maxList.Add(section.Max());
            }
            var max = SignalProcessing.Statistics.Mean(maxList.ToArray());
            var min = SignalProcessing.Statistics.Mean(minList.ToArray());
            return (max - min) / (max + min);
        }


        #endregion MTF30, MTF-50
    }
    /// <summary>
    /// Stateless; only the General logger is shared.
    /// </summary>
    public class CrossTalk
    {
        static log4net.ILog LCLog = log4net.LogManager.GetLogger("General");
        /// <summary>
        /// Estimates how much of a target channel leaks into the other fluorescence channels and
        /// subtracts it. Target images are those whose capture mode name equals
        /// imaging_mode_with_crstlk, and all other fluorescence images are treated as affected.
        /// crstlk_values stays null when either group is empty or too few sections pass the fit
        /// checks, and in those cases the images are left as they were.
        /// </summary>
        public static List<LxImage> EstimateAndRemoveCrossTalk(List<LxImage> images, ImagingModeName? imaging_mode_with_crstlk, double min_crstlk_factor, double min_r, out Tuple<double,double> crstlk_values)
        {
            crstlk_values = null;
            // Target and crosstalk images are paired by their ChannelScanIndex, so each image of
            // every other fluorescence channel meets the target image of its own scan.
            var target = images.FindAll(x => x.CaptureMode.Name== imaging_mode_with_crstlk).OrderBy(x => x.ChannelInfo.ChannelScanIndex).ToList();
            var crosstalk = images.FindAll(x => x.CaptureMode.IsFluorescence && x.CaptureMode.Name!= imaging_mode_with_crstlk ).OrderBy(x => x.ChannelInfo.ChannelScanIndex).ToList();
            if (target == null || !target.Any() || crosstalk == null || !crosstalk.Any())
            {
                return images;
            }
            // Passed as both sample counts when each section is reduced to an averaged grid.
            var points = 9; // number of evenly spaced points inside the section
            int total_section = 0;
            var crstlk_k = new List<double> { };
            var crstlk_offset = new List<double> { };
            // Starts at 1 and stops before the last index, so the first and last target images are
            // not used for estimation. With fewer than three targets nothing is fitted and the
            // list comes back unchanged.
            for (int i = 1; i < target.Count - 1; i++)
            {
                // y_crosstalk = k y_target + o
                // select each section, from vertical profile calculate its y(max) and FWHM
                // peak detect y=f(x)
                // Calculate xmax of y=f(x)
                // get y_target ytarget=g(xmax)
                // get y_crosstalk ycrosstalk=h(xmax)
                // get linear model y_crosstalk=k*ytarget+o

                int height = target[i].ImageHeight;
                int width = target[i].ImageWidth;
                // Each target scan must have a crosstalk image with the same ChannelScanIndex,
                // since the match is used without a null check.
                var crosstalkOfScan = crosstalk.Find(x => x.ChannelInfo.ChannelScanIndex == target[i].ChannelInfo.ChannelScanIndex);
                // Sections sit side by side without overlap. Width 2048 gives width 128 and
                // ceil(1920/128) = 15 sections over columns 0 to 1919, so the last section-width
                // of columns is not sampled. Widths above 4096 cap the section at 256.
                int section_width = Math.Min(width / 16,256); //each section width
                int step = section_width;
                int section_left = 0;
                int sections = (int)Math.Ceiling((width - section_width) / (float)step);
                // The total across all used scans sets the acceptance bar: at least ceil(20%) of
                // sections must pass, e.g. 45 sections need 9 accepted fits.
                total_section += sections;
                for (int roi_index = 1; roi_index <= sections; )
                {
                    var middle_section = new Box2D(new Point2D(section_left, 0), Math.Min(section_width, width - section_left), height);
                    // The target's row profile locates the brightest band in this section, and its
                    // FWHM range limits the compared region to rows around that peak.
                    double[] profile = target[i].GetVerticalProfile(middle_section, false);
                    var maxIndex = Array.IndexOf(profile, profile.Max());
                    var fwhm = PeakAndValley.FindFullWidthHalfMaximumRangeOfPeak(null, profile, maxIndex);

                    var start = (int)fwhm.Start;
                    var end = (int)fwhm.End;
                    var middle_fhwm_section = new Box2D(new Point2D(section_left, start), Math.Min(section_width, width - section_left), end - start);
                    // Equally Space Points Across FWHM
                    var t_section= target[i].ConvertToArrayAndSubsampleWithAverage(middle_fhwm_section, points, points);
                    // Both images are reduced over the same rectangle, so their samples pair point
                    // for point for the correlation and the fit.
                    var c_section= crosstalkOfScan.ConvertToArrayAndSubsampleWithAverage(middle_fhwm_section, points, points);
                 
                    //point-to-point cross correlation
                    Correlation.CrossCorrelation(t_section, c_section, 0, out double r);
                    LCLog.Debug(string.Format("Channel Scan Index: {0}, Section: {1}, R: {2}", target[i].ChannelInfo.ChannelScanIndex, roi_index, r));
                    // The counters advance before the checks, so a rejected section still moves
                    // the window on to the next columns.
                    roi_index++;
                    section_left += step;
                    if (r < min_r)
                        continue;
                    // Degree-1 fit of crosstalk against target: fitted[0] is the offset o and
                    // fitted[1] the slope k. Slopes below min_crstlk_factor are discarded.
                    var fitted = CurveFitting.FitPolynomialWithGivenDegree(t_section, c_section, 1);
                    LCLog.Debug(string.Format("Channel Scan Index: {0}, Section: {1}, K: {2},  O: {3}", target[i].ChannelInfo.ChannelScanIndex, roi_index, fitted[1], fitted[0]));
                    if (fitted[1]< min_crstlk_factor)
                        continue;
                    crstlk_k.Add(fitted[1]);
                    crstlk_offset.Add(fitted[0]);

                }
            }
            // suppose 20% of sections can be successfully fitted
            if (crstlk_k.Count > 0 && crstlk_k.Count >= Math.Ceiling(total_section * 0.2))
            {
                // choose median
                var median_k = SignalProcessing.Statistics.Median(crstlk_k.ToArray());
                // Medians of the accepted slopes and offsets are taken separately, which limits
                // the pull of outlying sections; the pair is returned through crstlk_values.
                var median_offset = SignalProcessing.Statistics.Median(crstlk_offset.ToArray());
                crstlk_values = new Tuple<double, double>(median_k, median_offset);
                LCLog.Debug(string.Format("Median K: {0},  Median O: {1}", median_k, median_offset));

                for (int i = 0; i < crosstalk.Count; i++)
                {
                    // The correction covers every crosstalk image, including those from the first
                    // and last scans left out of estimation, using the target with the matching
                    // scan index. Both must hold ushort pixel data of the same size.
                    var t_data = (ushort[])target.Find(x => x.ChannelInfo.ChannelScanIndex == crosstalk[i].ChannelInfo.ChannelScanIndex).ImageData;
                    var c_data = (ushort[])crosstalk[i].ImageData;
                    var count = crosstalk[i].ImageWidth * crosstalk[i].ImageHeight;
                    for (int j = 0; j < count; j++)
                    {
                        // Subtracts the predicted leakage k·t+o and clamps to the 16-bit range,
                        // e.g. k=0.1, o=5, target 1000 and crosstalk 300 give 195, while a
                        // crosstalk pixel of 50 would go negative and become 0.
                        var d = c_data[j] - (median_k * t_data[j] + median_offset);
                        if (d < 0)
                            c_data[j] = 0;
                        else if (d > 65535)
                            c_data[j] = 65535;
                        else
                            c_data[j] = (ushort)d;
                    }
                    // replace the list data
                    var index = Array.IndexOf(images.ToArray(), crosstalk[i]);
                    // Writes the corrected array back to the list entry found by Array.IndexOf,
                    // and the same list object is returned.
                    images[index].ImageData = c_data;
                }
            }
            return images;
        }
    }
}
