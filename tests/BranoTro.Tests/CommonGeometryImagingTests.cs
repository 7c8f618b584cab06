/*
 * Exercises the shared geometry and imaging helpers through their results: closed ranges, composed
 * 2D transforms and rigid fits in 2D and 3D, box and segment intersection, background correction,
 * ROI cropping, subsampling, auto-contrast, row merging, conversion to and from a Cv matrix, and
 * calibration fits. Each test feeds inputs small enough to work by hand, so the asserted numbers
 * also serve as worked examples of each routine. TwoPixels builds the images for the correction
 * test, and Ramp builds a gradient whose values show which source pixels a crop or subsample kept.
 * The only disk use is a temporary folder that the correction test deletes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using Xunit;

namespace BranoTro.Tests
{
    public class CommonGeometryImagingTests
    {
        [Fact]
        public void RangeContainIncludesBothEnds()
        {
            // Both ends count as inside, so the check is a closed interval; values 0.001 past
            // either end fall outside.
            var range = new BranoTro.Common.Range(10.0, 12.0);
            Assert.True(range.Contain(10.0));
            Assert.True(range.Contain(12.0));
            Assert.False(range.Contain(9.999));
            Assert.False(range.Contain(12.001));
        }

        [Fact]
        public void RangeOverlapCountsTouchingEndsAndRejectsGapsAndNull()
        {
            // Sharing only the end point 4.0 counts as overlap, as does a range lying inside; a
            // gap of 0.5 does not, and a null range gives false rather than throwing.
            var range = new BranoTro.Common.Range(0, 4.0);
            Assert.True(range.Overlap(new BranoTro.Common.Range(4.0, 5.0)));
            Assert.True(range.Overlap(new BranoTro.Common.Range(1.0, 2.0)));
            Assert.False(range.Overlap(new BranoTro.Common.Range(4.5, 5.0)));
            Assert.False(range.Overlap(null));
        }

        [Fact]
        public void Transform2DAppliesStepsInOrderAndInverts()
        {
            // Operations apply in the order they were added: (1,1) is scaled to (2,3) and then
            // translated to (12,-2). Reversing the order would give (22,-12). The inverse undoes
            // them in reverse order and returns (1,1).
            var t = new Transform2D();
            t.AddOperation(new Transform2DScaling(new Point2D(2.0, 3.0)));
            t.AddOperation(new Transform2DTranslation(new Point2D(10.0, -5.0)));

            Point2D p = t.TransformPoint(new Point2D(1.0, 1.0));
            Assert.Equal(12.0, p.X, 9);
            Assert.Equal(-2.0, p.Y, 9);

            Point2D back = t.InverseTransformPoint(p);
            Assert.Equal(1.0, back.X, 9);
            Assert.Equal(1.0, back.Y, 9);
        }

        [Fact]
        public void EstimateRigidTransform2DRecoversKnownMotion()
        {
            // dest = rotate 90° about the origin, then shift by (5, 7).
            var src = new[] { new Point2D(0, 0), new Point2D(1, 0), new Point2D(0, 2) };
            // Each destination is the source turned counter-clockwise, so (x,y) becomes (-y,x),
            // plus (5,7). For example, (0,2) becomes (-2,0) and then (3,7).
            var dest = new[] { new Point2D(5, 7), new Point2D(5, 8), new Point2D(3, 7) };

            Transform2D t = Transform2D.EstimateRigidTransform2D(src, dest);

            // (2,1) is not one of the fitted points. It turns to (-1,2) and shifts to (4,9), so
            // the fit must have recovered both the rotation and the translation.
            Point2D q = t.TransformPoint(new Point2D(2, 1));
            Assert.Equal(4.0, q.X, 6);
            Assert.Equal(9.0, q.Y, 6);
        }

        [Fact]
        public void CrossShapedBoxesOverlapAndAVerticalSegmentMeetsItsCrossing()
        {
            // Each box is an origin plus x and y sizes. Wide spans x 0..10 and y 4..6, and tall
            // spans x 4..6 and y 0..10. Clip trims tall in place to the shared y band 4..6, which
            // the following asserts read back. The box starting at x 11 lies past wide's right
            // edge at 10.
            var wide = new Box2D(new Point2D(0, 4), 10, 2);
            var tall = new Box2D(new Point2D(4, 0), 2, 10);
            Assert.True(wide.Overlap(tall));
            Assert.True(tall.Clip(wide));
            Assert.Equal(4.0, tall.Origin.Y);
            Assert.Equal(2.0, tall.YSize);
            Assert.False(wide.Overlap(new Box2D(new Point2D(11, 0), 2, 10)));

            // The vertical segment has no finite slope. The sloped segment crosses x 9.5 near y
            // 1.99, which lies inside both segments. X is compared without a tolerance, so it must
            // come out exactly 9.5.
            var vertical = new Line2D(new Point2D(9.5, 0.9), new Point2D(9.5, 3.5));
            Point2D hit = vertical.Intersect(new Line2D(new Point2D(6.6, 1.4), new Point2D(14.5, 3)));
            Assert.NotNull(hit);
            Assert.Equal(9.5, hit.X);
        }

        [Fact]
        public void EstimateRigidTransform2DFollowsAClockwiseTurnAndAPointOnTheCentroid()
        {
            // dest = rotate 90° clockwise about the origin, then shift by (5, 7).
            var src = new[] { new Point2D(0, 0), new Point2D(1, 0), new Point2D(0, 2) };
            // The clockwise turn maps (x,y) to (y,-x) before the (5,7) shift. So (2,1) becomes
            // (1,-2) and then (6,5), which checks the sign of the recovered rotation.
            var dest = new[] { new Point2D(5, 7), new Point2D(5, 6), new Point2D(7, 7) };
            Point2D q = Transform2D.EstimateRigidTransform2D(src, dest).TransformPoint(new Point2D(2, 1));
            Assert.Equal(6.0, q.X, 6);
            Assert.Equal(5.0, q.Y, 6);

            // Evenly spaced points: the middle one lies on the centroid. dest = shift by (3, 4).
            src = new[] { new Point2D(0, 0), new Point2D(1, 0), new Point2D(2, 0) };
            // The points are collinear, and the middle one equals their centroid (1,0), so its
            // offset from the centroid is zero. The expected result is the plain shift: (2,0) goes
            // to (5,4).
            dest = new[] { new Point2D(3, 4), new Point2D(4, 4), new Point2D(5, 4) };
            q = Transform2D.EstimateRigidTransform2D(src, dest).TransformPoint(new Point2D(2, 0));
            Assert.Equal(5.0, q.X, 6);
            Assert.Equal(4.0, q.Y, 6);
        }

        [Fact]
        public void EstimateRigidTransform3DMapsSourceOntoDestForEitherTurn()
        {
            // Points in the plane y = 0 (their normal points along -Y); dest = turn about +Y by
            // either sign, then move into the plane y = 3, as the core fit feeds it.
            var src = new[] { new Point3D(0, 0, 0), new Point3D(10, 0, 0), new Point3D(0, 0, 20), new Point3D(7, 0, 9) };
            // For each sign, the destination is a turn about +Y (x' = x cos + z sin, z' = -x sin +
            // z cos), then y is set to 3 and x and z are moved by 5 and -2.
            foreach (double angle in new[] { 0.3, -0.3 })
            {
                var dest = new Point3D[src.Length];
                for (int i = 0; i < src.Length; i++)
                    dest[i] = new Point3D(src[i].X * Math.Cos(angle) + src[i].Z * Math.Sin(angle) + 5, 3, -src[i].X * Math.Sin(angle) + src[i].Z * Math.Cos(angle) - 2);

                Transform3D t = Transform3D.EstimateRigidTransform3DBySourceReferencePlane(src, dest);

                // The largest distance between the transformed sources and their destinations must
                // stay under 1e-6 for both turn directions.
                Assert.True(t.CalculateTransformMaxError(src, dest) < 1e-6, "turn " + angle);
            }
        }

        [Fact]
        public void CopiedCorrectionSubtractsTheBackground()
        {
            // The background is a two-pixel component with values 1 and 2, an average intensity of
            // 10 and an exposure of 100.
            var background = new ImageCorrectionComponent(2, 1);
            background.ComponentImageData[0] = 1;
            background.ComponentImageData[1] = 2;
            background.ComponentUniformity = new Uniformity { AverageIntensity = 10, ExposureTime = 100 };
            string folder = Path.Combine(Path.GetTempPath(), "CommonGeometryImagingTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The saved file is what the data-less copy later in this test reloads from.
                Assert.True(background.SaveComponentData(Path.Combine(folder, "bg.dat")));

                // A copy of the component with its data; scale 10 * 100 / 100.
                LxImage image = TwoPixels(50, 60);
                // The scale is 10, so the background 1,2 becomes 10,20, and the pixels 50,60
                // become 40,40.
                Assert.True(new ImageCorrection { BackgroundCorrection = background.Copy(true) }.CorrectImage(image));
                Assert.Equal(new byte[] { 40, 40 }, (byte[])((CameraImage)image).ImageData);

                // A copy without data, taken after the original has loaded, reloads from the file.
                var correction = new ImageCorrection { BackgroundCorrection = background };
                // This first correction runs on a throwaway image so that the original has loaded
                // before Copy(false) is taken below.
                Assert.True(correction.CorrectImage(TwoPixels(50, 60)));
                image = TwoPixels(50, 60);
                Assert.True(correction.Copy(false).CorrectImage(image));
                Assert.Equal(new byte[] { 40, 40 }, (byte[])((CameraImage)image).ImageData);
            }
            finally
            {
                // The folder is removed even when an assertion above fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ImageFromRoiCopiesTheRectangleAndRefusesOutOfBounds()
        {
            // Ramp(8, 6) gives pixel x + 8y, so the rectangle at (2,1) of size 3x2 reads 10,11,12
            // on row 1 and 18,19,20 on row 2.
            LxImage image = Ramp(8, 6);

            LxImage roi = image.ImageFromROI(2, 1, 3, 2);

            Assert.Equal(3, roi.ImageWidth);
            Assert.Equal(2, roi.ImageHeight);
            Assert.Equal(new byte[] { 10, 11, 12, 18, 19, 20 }, (byte[])((CameraImage)roi).ImageData);
            // A rectangle from x 6 with width 3 needs column 8, which is beyond the last column 7,
            // so the result is null rather than a clipped crop.
            Assert.Null(image.ImageFromROI(6, 0, 3, 2));
        }

        [Fact]
        public void SubsampleKeepsTopLeftOfEachBlockAndScalesPixelResolution()
        {
            // With factor 2, the 5x4 image becomes 2x2 and the odd last column x 4 is dropped. The
            // kept pixels (0,0), (2,0), (0,2) and (2,2) hold 0, 2, 16 and 18.
            LxImage image = Ramp(5, 4);
            image.CaptureMode = new ImagingModeEx { PixelResolution = new Point2D(0.5, 0.5) };

            LxImage small = image.Subsample(2);

            Assert.Equal(2, small.ImageWidth);
            Assert.Equal(2, small.ImageHeight);
            Assert.Equal(new byte[] { 0, 2, 16, 18 }, (byte[])((CameraImage)small).ImageData);
            Assert.Equal(1.0, small.CaptureMode.PixelResolution.X);
            // The source keeps 0.5 while the result has 1.0, so the subsample does not change the
            // original's capture mode.
            Assert.Equal(0.5, image.CaptureMode.PixelResolution.X);
        }

        [Fact]
        public void AutoContrastStretchesHistogramLimitsToDisplayRange()
        {
            // 50 pixels at 100 and 50 at 200: the 1% limits fall just outside, at 99 and 201.
            LxImage image = new LxImage(10, 10, 1, false);
            byte[] data = (byte[])((CameraImage)image).ImageData;
            // The first 50 pixels are 100 and the rest are 200, so result[0] and result[99] show
            // one value of each group.
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(i < 50 ? 100 : 200);

            LxImage contrasted = image.AutoContrast(out BranoTro.Common.Range range, 0.01, 0.99);

            byte[] result = (byte[])((CameraImage)contrasted).ImageData;
            // 20 + (100-99)*210/102 = 22.06 and 20 + (200-99)*210/102 = 227.9 (display 20..230).
            Assert.Equal(22, result[0]);
            // The exact values 22.06 and 227.9 are asserted as 22 and 227, so the output is
            // truncated rather than rounded.
            Assert.Equal(227, result[99]);
            // The returned range is the input window that the stretch maps onto 0..255, divided by
            // 255. Input 99 - 20*102/210 ≈ 89.3 lands on 0, and 99 + 235*102/210 ≈ 213.1 lands on
            // 255.
            Assert.Equal(Math.Max(0, 99 - 20.0 * 102 / 210) / 255, range.Start, 9);
            Assert.Equal(Math.Min(255, 99 + 235.0 * 102 / 210) / 255, range.End, 9);
        }

        [Fact]
        public void AutoContrastLimitsComeFromTheRoiPixelsOnly()
        {
            // The same 50/50 split as above inside a 10x10 ROI of a 100x100 black image.
            LxImage image = new LxImage(100, 100, 1, false);
            // The data is row-major with a stride of 100, so the ROI pixel (x, y) sits at index 20
            // + x + (30 + y) * 100.
            byte[] data = (byte[])((CameraImage)image).ImageData;
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 10; x++)
                    data[20 + x + (30 + y) * 100] = (byte)(y < 5 ? 100 : 200);

            image.AutoContrast(out BranoTro.Common.Range range, 0.01, 0.99, new Box2D(new Point2D(20, 30), 10, 10));

            // These limits are the same as in the whole-image test. If the 9,900 black pixels
            // outside the box were counted, the low 1% limit would be 0 rather than 99.
            Assert.Equal(Math.Max(0, 99 - 20.0 * 102 / 210) / 255, range.Start, 9);
            Assert.Equal(Math.Min(255, 99 + 235.0 * 102 / 210) / 255, range.End, 9);
        }

        [Fact]
        public void MergeWithExclusionPastItsStartStaysInTheRow16Bit()
        {
            LxImage src = new LxImage(10, 2, 2, false);
            ushort[] s = (ushort[])((CameraImage)src).ImageData;
            for (int i = 0; i < s.Length; i++) s[i] = (ushort)(100 + i);
            LxImage dst = new LxImage(10, 2, 2, false);

            // 2-pixel merge, exclusion of 2 source pixels from x = 1 replaced by 2 pixels of 7.
            Assert.True(dst.CopyAndMergeOrExtendImageData(0, 0, src, 0, 0, 10, 2, 2, 0, 0, 1, 2, 2, 7));

            ushort[] d = (ushort[])((CameraImage)dst).ImageData;
            // Only the second row is checked. There, x 0 stays 0 and x 1 holds 55, half of the
            // source 110. The fill 7 takes x 2..3, and from x 4 the source values 114..119 are
            // copied unchanged.
            Assert.Equal(new ushort[] { 0, 55, 7, 7, 114, 115, 116, 117, 118, 119 }, d.Skip(10).ToArray());
        }

        [Fact]
        public void LxImageRoundTripsThroughCvMat()
        {
            // The values reach 11000, which does not fit in 8 bits, so an exact round trip shows
            // that the 2-byte depth survives.
            LxImage image = new LxImage(4, 3, 2, false);
            ushort[] data = (ushort[])((CameraImage)image).ImageData;
            for (int i = 0; i < data.Length; i++) data[i] = (ushort)(i * 1000);

            var mat = LxImage.LxImageToCvImage(image);
            LxImage back = LxImage.CvImageToLxImage(mat);

            Assert.Equal(4, back.ImageWidth);
            Assert.Equal(3, back.ImageHeight);
            Assert.Equal(2, back.PixelByteDepth);
            Assert.Equal(data, (ushort[])((CameraImage)back).ImageData);
        }

        [Fact]
        public void LinearAndPoly2CalibrationsFitTheirPairs()
        {
            // The three pairs lie on y = 1 + 2x, so Convert(3) gives 7.
            var linear = new LinearConversion("C", new List<double> { 0, 1 });
            linear.AddCalibrationPoint(new CalibrationPair { Measured = 0, Expected = 1 });
            linear.AddCalibrationPoint(new CalibrationPair { Measured = 1, Expected = 3 });
            linear.AddCalibrationPoint(new CalibrationPair { Measured = 2, Expected = 5 });
            Assert.True(linear.Calibrate());
            Assert.Equal(7.0, linear.Convert(3), 9);

            // y = 1 + 0.5 x^2
            var poly = new Poly2Conversion("C", new List<double> { 0, 0, 0 });
            foreach (double x in new[] { 0.0, 1.0, 2.0, 4.0 })
                poly.AddCalibrationPoint(new CalibrationPair { Measured = x, Expected = 1 + 0.5 * x * x });
            Assert.True(poly.Calibrate());
            // 1 + 0.5 * 9 = 5.5.
            Assert.Equal(5.5, poly.Convert(3), 9);

            // With no calibration pairs, Calibrate reports failure.
            Assert.False(new LinearConversion().Calibrate());
        }

        private static LxImage TwoPixels(byte first, byte second)
        {
            // Its exposure of 100 equals the background's, so in the correction the exposure ratio
            // is 1.
            LxImage image = new LxImage(2, 1, 1, false);
            image.ExposureTime = 100;
            ((byte[])((CameraImage)image).ImageData)[0] = first;
            ((byte[])((CameraImage)image).ImageData)[1] = second;
            return image;
        }

        // 8-bit mono image whose pixel at (x, y) is x + 8*y.
        private static LxImage Ramp(int width, int height)
        {
            LxImage image = new LxImage(width, height, 1, false);
            byte[] data = (byte[])((CameraImage)image).ImageData;
            // Values use a fixed stride of 8 rather than the width, so the rows of Ramp(5, 4)
            // start at 0, 8, 16 and 24.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    data[x + y * width] = (byte)(x + y * 8);
            return image;
        }
    }
}
