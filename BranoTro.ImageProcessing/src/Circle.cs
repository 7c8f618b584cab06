using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using BranoTro.Common;
using System;
using System.Drawing;

namespace BranoTro.ImageProcessing
{
    /// <summary>
    /// Result of FindCircle. The score and deviation stay NaN unless template matching ran.
    /// </summary>
    public class Circle 
    {
        /// <summary>
        /// SCF-200 Update
        /// Method to find a circle in a given image, based on the circle diameter and tolerance specified.
        /// </summary>
        /// <param name="image">Image to find circle in.</param>
        /// <param name="circleD_mm">Circle diameter in millimeters</param>
        /// <param name="tolerance_mm">Tolerance in millimeters</param>
        /// <returns>The circle found or null if unsuccessful.</returns>
        public static Circle FindCircle(LxImage image, double circleD_mm, double tolerance_mm, bool perform_template_matching = false, bool report_mismatch = false, double min_matching_score = 0.9, double max_devitation_percent_circleD = 0.15)
        {
            // Without a CaptureMode, 0.0017 mm per pixel is assumed. Only the X resolution is used
            // for every conversion.
            Point2D resolution = image.CaptureMode != null ? image.CaptureMode.PixelResolution : new Point2D(0.0017, 0.0017);

            // For example, a 1.7 mm diameter at 0.0017 mm per pixel is 1000 pixels, so r = 500. A
            // 0.17 mm tolerance gives a Hough radius search of 400 to 600.
            double D_pixels = circleD_mm / resolution.X;
            double r_pixels = D_pixels / 2;
            double tol_pixels = tolerance_mm / resolution.X;

            Circle circle = new Circle();
            Mat hierarchy = new Mat();
            Mat uncropped_circle_img = new Mat();
            Mat backup = new Mat();
            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            // Working on uncropped cartridge left ion channel image.
            Mat uncropped_img, inchannel_blurred_img;
            Range auto_contrast_hue_range;
            uncropped_img = LxImage.LxImageToCvImage(image.AutoContrast(out auto_contrast_hue_range));

            inchannel_blurred_img = new Mat();
            // A bilateral filter with diameter 15 smooths noise while keeping edges sharp before
            // the Hough transform.
            CvInvoke.BilateralFilter(uncropped_img, inchannel_blurred_img, 15, 75, 75, BorderType.Reflect101);

            // Perform HOUGH circle transform.
            CircleF[] circle_list = CvInvoke.HoughCircles(
                inchannel_blurred_img, 
                HoughModes.Gradient, 
                1, 
                uncropped_img.Cols, 
                50, 
                25, 
                (int)(r_pixels - tol_pixels), 
                (int)(r_pixels + tol_pixels)
                );

            circle.IsCircleFound = circle_list.Length > 0;
            if (circle.IsCircleFound)
            {
                // The Hough centre is truncated to whole pixels.
                circle.CenterPosition = new Point2D((int)circle_list[0].Center.X, (int)circle_list[0].Center.Y);
                double found_radius_pixels = circle_list[0].Radius;

                if (perform_template_matching)
                {
                    double matching_score = 0;
                    // Template radii span ±20% of the found radius in 20% steps. Radius 500 gives
                    // 400, 500 and 600.
                    double min_radius_pixels = found_radius_pixels * 0.8;
                    double max_radius_pixels = found_radius_pixels * 1.2;
                    double step_pixels = found_radius_pixels * 0.2;
                    LxImage template = TemplateMatching.CircleTemplate(min_radius_pixels, max_radius_pixels, step_pixels, useShadow: true);
                    Point2D matched_position = TemplateMatching.MatchTemplate(image, template, out matching_score);
                    // Half the template size is added so the matched position can be compared with
                    // the Hough centre.
                    matched_position.X += template.ImageWidth / 2;
                    matched_position.Y += template.ImageHeight / 2;

                    circle.TemplateMatchingScore = matching_score;
                    circle.TemplateAndCircleDevitation = matched_position.MaxAxisDistance(circle.CenterPosition); //Max devitaion between two methods.

                    // For example, D = 1000 pixels and 0.15 allow up to 150 pixels of deviation.
                    double max_devitation = D_pixels * max_devitation_percent_circleD;
                    // The template centre replaces the Hough centre only when both tests pass.
                    // Otherwise the Hough centre stays, and IsCircleFound is cleared only if
                    // report_mismatch is set.
                    if (circle.TemplateMatchingScore > min_matching_score && circle.TemplateAndCircleDevitation < max_devitation)
                    {
                        circle.CenterPosition = matched_position;
                    }
                    else
                    {
                        if (report_mismatch)
                        {
                            circle.IsCircleFound = false;
                        }
                    }
                }

                // The box always uses the Hough radius, even when the centre came from template
                // matching.
                circle.BoundingBox = new Box2D(new Point2D(circle.CenterPosition.X - found_radius_pixels, circle.CenterPosition.Y - found_radius_pixels), (int)(found_radius_pixels * 2), (int)(found_radius_pixels * 2));
            }
            else
            {
                // In this branch IsCircleFound stays false, although CenterPosition is set when a contour exists.
                // BoundingBox is left unset.
                circle.IsCircleFound = false;

                // If Chip templates can not be found using HoughCirles, Method has to be done by different kernel operation.
                CvInvoke.Threshold(
                    uncropped_img,   // source
                    uncropped_circle_img,   // destination
                    0,                  // low threshold
                    255,                // high threshold
                    ThresholdType.Triangle  // threshold type
                    );

                CvInvoke.FindContours(uncropped_circle_img, contours, backup, RetrType.External, ChainApproxMethod.ChainApproxNone);

                // maxIndex stays 0 unless some contour has positive area.
                double maxArea = 0;
                int maxIndex = 0;
                for (int i = 0; i < contours.Size; i++)
                {
                    double currentArea = CvInvoke.ContourArea(contours[i], false);
                    if (currentArea > maxArea)
                    {
                        maxArea = currentArea;
                        maxIndex = i;
                    }
                }

                if (contours.Size > 0)
                {
                    Moments mmnts = CvInvoke.Moments(contours[maxIndex]);
                    // The centroid of the largest contour is taken from its moments: M10/M00 and
                    // M01/M00.
                    double rX = mmnts.M10 / mmnts.M00;
                    double rY = mmnts.M01 / mmnts.M00;
                    circle.CenterPosition = new Point2D((int)rX, (int)rY);
                }
            }

            return circle;
        }


        /// <summary>
        /// SCF-200
        /// Matching score (0 to 1). 0 for poor match and 1 for perfect match.
        /// </summary>
        public double TemplateMatchingScore { get; set; } = double.NaN;

        /// <summary>
        /// SCF-200
        /// The Deviation Distance (in pixel) between template matching estimation and circle transform estimation
        /// </summary>
        public double TemplateAndCircleDevitation { get; set; } = double.NaN;

        /// <summary>
        ///  SCF-200
        /// Position of circle's center.
        /// </summary>
        public Point2D CenterPosition { get; set; }

        /// <summary>
        /// Whether Hough Circle Transform find a Circle
        /// </summary>
        public bool IsCircleFound { get; set; }

        /// <summary>
        /// Bounding box of the circle.
        /// </summary>
        public Box2D BoundingBox { get; set; }

    }
}
