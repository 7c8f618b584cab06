using BranoTro.Common;
using BranoTro.Common.DataModel;
using System;

namespace BranoTro.ImageProcessing
{
    public class TemplateMatching
    {
        #region public functions.

        /// <summary> Template match the LaserExPose image with a set of LaserExPose templates. </summary>
        /// <param name="image">             The image. </param>
        /// <param name="imageTemplates">    The templates. </param>
        /// <param name="matchingScore">     [out] The matching score. </param>
        /// <param name="minMatchingScore">  (Optional) The minimum matching score. </param>
        /// <returns> A LaserExPose point that is the point of maximum cross correlation. </returns>
        public static Point2D MatchTemplate(LxImage image,
            ImageTemplate imageTemplates,
            out double matchingScore,
            double minMatchingScore = 0.8)
        {
            matchingScore = 0;
            if (image == null)
            { return null; }

            double xRatio = 1, yRatio = 1;
            if (image.CaptureMode != null &&
                image.CaptureMode.PixelResolution != null && image.CaptureMode.PixelResolution.X > 0)
            {
                // Ratio of template pixel size to image pixel size; it is used to scale each
                // template so its pixels span the same physical distance as the image's. When the
                // image has no usable resolution the ratio stays 1 and the template is used
                // unscaled.
                xRatio = imageTemplates.PixelResolution.X / image.CaptureMode.PixelResolution.X;
            }

            if (image.CaptureMode != null && 
                image.CaptureMode.PixelResolution != null && image.CaptureMode.PixelResolution.Y > 0)
            {
                yRatio = imageTemplates.PixelResolution.Y / image.CaptureMode.PixelResolution.Y;
            }

            Transform2D t = new Transform2D();
            // One scaling transform serves every template, since all templates in the set share
            // one pixel resolution.
            Transform2DOperation op = new Transform2DScaling(new Point2D(xRatio, yRatio));
            t.AddOperation(op);
            ImageTransform imgTransform = new ImageTransform(image.ChannelInfo.Channel, image.ChannelInfo.ChannelScanIndex,
                image.ChannelInfo.NumberOfScansPerChannel, image.ChannelInfo.CapturePosition,
                t, null);


            Emgu.CV.Mat imageMatrix = LxImage.LxImageToCvImage(image);
            double maxMatch = double.MinValue;
            Point2D matchLocation = new Point2D();
            for (int iTemplate = 0; iTemplate < imageTemplates.TemplateImages.Count; iTemplate++)
            {
                // The copy keeps the stored template untouched when TransformImage rescales it.
                LxImage templateImage = new LxImage(imageTemplates.TemplateImages[iTemplate]); //deep copy

                templateImage = imgTransform.TransformImage(templateImage, 1);

                Emgu.CV.Mat templMatrix = LxImage.LxImageToCvImage(templateImage);

                double minVal = 0, maxVal = 0;
                System.Drawing.Point maxLoc = new System.Drawing.Point();
                System.Drawing.Point minLoc = new System.Drawing.Point();

                Emgu.CV.Mat matchResult = new Emgu.CV.Mat();
                Emgu.CV.CvInvoke.MatchTemplate(imageMatrix, templMatrix, matchResult,
                    Emgu.CV.CvEnum.TemplateMatchingType.CcoeffNormed);
                // The out parameters are min value, max value, min location, max location, so maxLoc
                // receives the best location and maxVal the best score. With CcoeffNormed the score
                // lies in [-1, 1], and a higher value means a better match.
                Emgu.CV.CvInvoke.MinMaxLoc(matchResult, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                if (maxVal > maxMatch)
                {
                    // The reference position is scaled by the same ratios as the template, so the
                    // offset stays in image pixels. Example: a reference point at (10, 20) with
                    // ratios (2, 0.5) becomes (20, 10).
                    Point2D referencePosition = new Point2D(
                        imageTemplates.ReferencePositions[iTemplate].X * xRatio,
                        imageTemplates.ReferencePositions[iTemplate].Y * yRatio);

                    maxMatch = maxVal;                   
                    // MinMaxLoc gives the template's top-left corner; adding the reference
                    // position turns it into the location of the reference point inside the image.
                    matchLocation.X = maxLoc.X + referencePosition.X;
                    matchLocation.Y = maxLoc.Y + referencePosition.Y;
                }
            }
            matchingScore = maxMatch;
            // The best score is reported even when it is below the minimum, but in that case no
            // location is returned.
            if (maxMatch < minMatchingScore)
            {
                matchLocation = null;
            }
            return matchLocation;
        }

        /// <summary>
        /// Template Matching the image with a given template.
        /// </summary>
        /// <param name="image">          The image.</param>
        /// <param name="templateImage">  The template image.</param>
        /// <param name="matchingScore">  [out] The matching score.</param>
        /// <returns>
        /// The coordinates of the match position of the template image in image.
        /// </returns>
        public static Point2D MatchTemplate(LxImage image, LxImage templateImage, out double matchingScore)
        {
            matchingScore = 0;
            // MatchTemplate needs a template no larger than the image in either direction, so a
            // larger template returns null with a score of 0.
            if (templateImage.ImageHeight > image.ImageHeight || templateImage.ImageWidth > image.ImageWidth)
            {
                return null;
            }
            Emgu.CV.Mat imageMatrix = LxImage.LxImageToCvImage(image);
            Emgu.CV.Mat templMatrix = LxImage.LxImageToCvImage(templateImage);

            double minVal = 0, maxVal = 0;
            System.Drawing.Point maxLoc = new System.Drawing.Point();
            System.Drawing.Point minLoc = new System.Drawing.Point();

            Emgu.CV.Mat matchResult = new Emgu.CV.Mat();
            Emgu.CV.CvInvoke.MatchTemplate(imageMatrix, templMatrix, matchResult,
                Emgu.CV.CvEnum.TemplateMatchingType.CcoeffNormed);
            Emgu.CV.CvInvoke.MinMaxLoc(matchResult, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

            matchingScore = maxVal;
            // This is the top-left corner of the best match, with no reference offset added.
            return new Point2D(maxLoc.X, maxLoc.Y);
        }

        /// <summary>
        /// Create a Circle Template
        /// </summary>
        /// <param name="inner_radius">     The inner radius.</param>
        /// <param name="outer_radius">     The outer radius.</param>
        /// <param name="border">           The border (around the circle).</param>
        /// <param name="useShadow">        True to make the background dark (a shadow around the bright disc).</param>
        /// <returns>
        /// The circle template image.
        /// </returns>
        public static LxImage CircleTemplate(double inner_radius, double outer_radius, double border, bool useShadow)
        {
            // The template is square, with side 2 × (outer_radius + border). Example: radii 5 and
            // 10 with a border of 2 give a width of 24.
            int width = (int)Math.Round(outer_radius * 2 + border * 2);
            LxImage templateImage = new LxImage(width, width, 1, false);
            // The ring centre sits at outer_radius + border on both axes.
            double centerRadius = outer_radius + border;
            byte[] data = (byte[])templateImage.ImageData;
            int currPixelIndex = 0;
            for (int iHeight = 0; iHeight < width; iHeight++)
            {
                for (int iWidth = 0; iWidth < width; iWidth++)
                {
                    double distance = Math.Sqrt((iWidth - centerRadius) * (iWidth - centerRadius) +
                        (iHeight - centerRadius) * (iHeight - centerRadius));
                    if (distance > outer_radius)
                    { data[currPixelIndex] = 0; }
                    else if (distance < inner_radius)
                    {
                        data[currPixelIndex] = 255;
                    }
                    else
                    {
                        // Between the two radii the value falls linearly from 255 at the inner
                        // radius to 0 at the outer radius. Example: inner 5, outer 10, distance
                        // 7.5 gives 127.
                        data[currPixelIndex] = (byte)(255 * (outer_radius - distance) / (outer_radius - inner_radius));
                    }

                    // Inverting the values gives a dark ring on a light background.
                    if (!useShadow)
                    { data[currPixelIndex] = (byte)(255 - data[currPixelIndex]); }

                    ++currPixelIndex;
                }
            }
            return templateImage;
        }
        #endregion
    }
}
