/*
 * Counts bright objects in a grayscale image by thresholding and finding outer contours, keeping
 * those larger than a minimum area that touch an optional region of interest. FindObjects
 * thresholds and counts; IsInROI decides membership from the contour's points.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using BranoTro.Common;

namespace BranoTro.ImageProcessing
{
    public class Segmentation
    {
        #region public methods
        /// <summary>
        /// Pixels strictly above threshold become foreground. Returns false with both counts zero
        /// for a null or colour image. Otherwise returns true with the number of kept objects and
        /// the sum of their areas, each area truncated to an integer.
        /// </summary>
        public static bool FindObjects(LxImage image, Box2D roi,
            int threshold, double min_obj_area,
            out int num_objs, out int total_area)
        {
            num_objs = 0;
            total_area = 0;

            if (image == null || image.IsColorImage)
            {
                return false;
            }
            Mat lxMat = LxImage.LxImageToCvImage(image);
            Mat thresh_lxMat = new Mat();
            Mat thresh_lxMat2 = new Mat();
            Mat hierachy = new Mat();
            VectorOfVectorOfPoint contours = new VectorOfVectorOfPoint();

            CvInvoke.Threshold(lxMat, thresh_lxMat, threshold, 255, ThresholdType.Binary);
            // FindContours needs 8-bit single-channel input; the foreground value 255 survives the
            // conversion.
            thresh_lxMat.ConvertTo(thresh_lxMat2, DepthType.Cv8U);
            // External retrieval ignores holes and nested contours; no approximation keeps every
            // boundary point for the ROI test.
            CvInvoke.FindContours(thresh_lxMat2, contours, hierachy, RetrType.External, ChainApproxMethod.ChainApproxNone);

            for (int i = 0; i < contours.Size; i++)
            {
                // This is the contour polygon's area, not a pixel count, so an isolated pixel has
                // area 0 and is counted only if min_obj_area is negative.
                double area = CvInvoke.ContourArea(contours[i], false);
                if (area > min_obj_area)
                {
                    if (IsInROI(roi, contours[i]))
                    {
                        num_objs++;
                        total_area += (int)area;
                    }
                }
            }
            return true;
        }
        #endregion

        #region private methods
        /// <summary>
        /// A null ROI accepts every object; otherwise one contour point inside the ROI is enough,
        /// so an object partly outside is counted with its whole area.
        /// </summary>
        private static bool IsInROI(Box2D roi, VectorOfPoint obj_contour)
        {
            if (roi == null)
            {
                return true;
            }
            else
            {
                for (int i = 0; i < obj_contour.Size; i++)
                {
                    if (roi.Contain(obj_contour[i]))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion
    } // class Segmentation
}
