/*
 * Draws small images and runs whose content is known exactly, passes them to the image-processing
 * routines and to the run analyses, and checks that the results match what was drawn. The
 * image-processing routines covered are circle and bubble finding, montage stitching, smoothing,
 * convolution and cross-talk removal. The run analyses covered are profile, levitation and
 * fractionation, plus the saving and reopening of results. Every 8-bit image comes from NewImage,
 * with Disc, InDisc or a scene lambda as its pixel function. MakeProfileRun and MakeFlowRun fill
 * an ExperimentData with tiles, transforms and cartridge geometry whose millimetre sizes match
 * their pixel sizes through PixelMm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.DataModel;
using BranoTro.Common.Strings.Properties;
using BranoTro.Experiment;
using BranoTro.ImageProcessing;
using Xunit;

namespace BranoTro.Tests
{
    /// <summary>
    /// BranoTro.ImageProcessing image processing and BranoTro.Analysis run analysis on synthetic images made here.
    /// </summary>
    public class ImageProcessingAnalysisTests
    {
        /// <summary>
        /// Millimetres per pixel on both axes for every imaging mode built here, so 1 mm is 100
        /// pixels in all the arithmetic below.
        /// </summary>
        private const double PixelMm = 0.01;

        /// <summary>
        /// Each call returns a new ImagingModeEx object, so images built separately never share one
        /// mode instance.
        /// </summary>
        private static ImagingModeEx Brightfield() =>
            new ImagingModeEx { Name = ImagingModeName.Brightfield, IsFluorescence = false, PixelResolution = new Point2D(PixelMm, PixelMm) };

        /// <summary>
        /// Calls pixel(x, y) once per pixel, row by row, so a pixel function drawing from a seeded
        /// Random produces the same image on every run.
        /// </summary>
        private static LxImage NewImage(int width, int height, Func<int, int, int> pixel)
        {
            // The byte[] cast below relies on this 1; the 16-bit images further down pass 2 and
            // cast to ushort[].
            LxImage image = new LxImage(width, height, 1, false);
            byte[] data = (byte[])image.ImageData;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    data[x + y * width] = (byte)Math.Max(0, Math.Min(255, pixel(x, y)));
            // Stamped after the data, so builders that need another mode or channel overwrite
            // these fields afterwards, as several below do.
            image.CaptureMode = Brightfield();
            image.ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanIndex = 1, NumberOfScansPerChannel = 1, CartridgeScanIndex = 1 };
            return image;
        }

        /// <summary>
        /// Compares squared distances, so no square root is taken, and a point exactly on the rim
        /// counts as inside.
        /// </summary>
        private static bool InDisc(int x, int y, double cx, double cy, double r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

        /// <summary>
        /// A disc of radius r on a background, its rim blurred over about 8 pixels as the optics blur a fiducial.
        /// </summary>
        private static int Disc(int x, int y, double cx, double cy, double r, int inside, int outside)
        {
            double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            // t is 1 from 4 pixels inside the rim inward, 0 from 4 pixels outside outward, and 0.5
            // on the rim, which gives the 8-pixel ramp; for example r = 60 and d = 58 give t =
            // 0.75.
            double t = Math.Max(0, Math.Min(1, (r - d) / 8 + 0.5));
            // With inside 200 and outside 30, a pixel on the rim (t = 0.5) gets 30 + 170 × 0.5 =
            // 115.
            return (int)Math.Round(outside + (inside - outside) * t);
        }

        [Fact]
        public void Circle_FindsBrightDiscAtItsCentreAndRadius()
        {
            // A bright disc of 200 on a background of 30, centred at (210, 185) with radius 60;
            // the image middle (200, 200) lies outside the asserted centre ranges.
            LxImage image = NewImage(400, 400, (x, y) => Disc(x, y, 210, 185, 60, 200, 30));

            // 1.2 mm diameter at 0.01 mm per pixel is a 60-pixel radius; 0.2 mm tolerance searches radii 40 to 80.
            Circle circle = Circle.FindCircle(image, 1.2, 0.2);

            Assert.True(circle.IsCircleFound);
            // The found centre must lie within 3 pixels of the drawn centre on each axis.
            Assert.InRange(circle.CenterPosition.X, 207, 213);
            Assert.InRange(circle.CenterPosition.Y, 182, 188);
            // Half the bounding-box width is taken as the radius; 56 to 64 allows 4 pixels either
            // way, half the blurred rim.
            Assert.InRange(circle.BoundingBox.XSize / 2, 56, 64);
        }

        [Fact]
        public void Circle_TemplateMatchingConfirmsTheHoughCentre()
        {
            // A radius of 40 pixels is 0.8 mm across at 0.01 mm per pixel, the diameter passed
            // below.
            LxImage image = NewImage(300, 300, (x, y) => Disc(x, y, 140, 150, 40, 220, 20));

            // The named arguments add a template match after the circle search; its score is
            // checked below.
            Circle circle = Circle.FindCircle(image, 0.8, 0.15, perform_template_matching: true, report_mismatch: true);

            Assert.True(circle.IsCircleFound);
            // A score above 0.9 requires the template at the found centre to match the drawn disc
            // closely.
            Assert.True(circle.TemplateMatchingScore > 0.9);
            Assert.InRange(circle.CenterPosition.X, 137, 143);
            Assert.InRange(circle.CenterPosition.Y, 147, 153);
        }

        [Fact]
        public void Bubble_FindsTheDarkSmoothDiscInATexturedChannel()
        {
            // A fixed seed makes the texture, and so the outcome, repeat exactly; the texture
            // ranges from 60 to 179 because Next excludes its upper bound of 120, against 5 inside
            // the disc.
            Random random = new Random(7);
            // Channel content is fine texture; a bubble is a dark smooth region (a dark artifact) with no texture.
            LxImage image = NewImage(480, 240, (x, y) => InDisc(x, y, 300, 120, 50) ? 5 : 60 + random.Next(0, 120));

            List<Bubble> bubbles = Bubble.FindBubbles(new List<LxImage> { image }, 0, 0.5);

            // Assert.Single fails if there is no entry or more than one.
            Bubble bubble = Assert.Single(bubbles);
            Assert.True(bubble.IsBubbleFound);
            // The centre is taken as the box origin plus half the box size; the disc was drawn
            // centred at (300, 120).
            double cx = bubble.BubbleLocation.Origin.X + bubble.BubbleLocation.XSize / 2;
            double cy = bubble.BubbleLocation.Origin.Y + bubble.BubbleLocation.YSize / 2;
            Assert.InRange(cx, 290, 310);
            Assert.InRange(cy, 110, 130);
            // The drawn disc is 100 pixels tall (radius 50), so 80 to 110 allows a box somewhat
            // smaller or slightly larger.
            Assert.InRange(bubble.BubbleLocation.YSize, 80, 110);
        }

        [Fact]
        public void Bubble_NoneInAFullyTexturedChannel()
        {
            Random random = new Random(11);
            // The same texture range with no dark disc; only the seed differs from the previous
            // fact.
            LxImage image = NewImage(480, 240, (x, y) => 60 + random.Next(0, 120));

            // Single() requires the call to return exactly one entry for the one image even when
            // no bubble is found; IsBubbleFound then tells the outcome.
            Bubble bubble = Bubble.FindBubbles(new List<LxImage> { image }, 0, 0.5).Single();

            Assert.False(bubble.IsBubbleFound);
        }

        /// <summary>
        /// Three 200 x 120 tiles cut from one 500-wide scene at x = 0, 150 and 300 (50 columns overlap).
        /// </summary>
        private static (List<LxImage> tiles, List<ImageTransform> transforms, Func<int, int, int> scene) MakeMontageTiles(int[] tileShiftY)
        {
            // Horizontal bands (so vertical profiles correlate) plus a column ramp (so tile positions show).
            Func<int, int, int> scene = (x, y) => 20 + (x / 5) % 100 + ((y / 8) % 2 == 0 ? 100 : 0);
            // Tile origins in scene columns; with 200-wide tiles, neighbouring tiles share columns
            // 150-199 or 300-349, and the last tile ends at column 499.
            int[] tileX = { 0, 150, 300 };
            List<LxImage> tiles = new List<LxImage>();
            List<ImageTransform> transforms = new List<ImageTransform>();
            for (int i = 0; i < 3; i++)
            {
                // oy moves tile i down the scene by tileShiftY[i] rows, so tile row y shows scene
                // row y + oy.
                int ox = tileX[i], oy = tileShiftY[i];
                // Scene values run from 20 to 20 + 99 + 100 = 219, so NewImage never clamps them;
                // tile 1 pixel (10, y) is scene pixel (160, y + oy).
                LxImage tile = NewImage(200, 120, (x, y) => scene(x + ox, y + oy));
                // Replaces the channel info set by NewImage, marking the tile as montage scan i +
                // 1 of 3 in channel 1.
                tile.ChannelInfo = new ChannelInfo
                {
                    Channel = 1, ChannelScanType = ScanType.MONTAGE, ChannelScanIndex = i + 1, NumberOfScansPerChannel = 3, CartridgeScanIndex = 1,
                };
                tiles.Add(tile);
                // One transform per tile, each starting as the identity Transform2D over the full
                // 200 × 120 tile.
                transforms.Add(new MontageImageTransform(1, i + 1, 3, null, new Transform2D(), new Box2D(new Point2D(0, 0), 200, 120))
                {
                    // Merge sizes match the 50-column overlap on inner edges and are 0 on the
                    // outer edges of the first and last tiles.
                    LeftMergeSize = i == 0 ? 0 : 50,
                    RightMergeSize = i == 2 ? 0 : 50,
                });
            }
            // scene is returned so callers can compare montage pixels with the values they were
            // drawn from.
            return (tiles, transforms, scene);
        }

        [Fact]
        public void Montage_StitchesKnownTilesToTheSceneSizeAndOffsets()
        {
            // With no vertical shifts, the tiles differ only in their column offsets.
            var (tiles, transforms, scene) = MakeMontageTiles(new[] { 0, 0, 0 });

            List<LxImage> montages = Montage.MontageChannelImagesForEachImagingMode(tiles, 5.0, 1.2, 1.0, "K18", transforms, 1, out List<ImageTransform> updated);

            LxImage montage = Assert.Single(montages);
            // 500 is three 200-column tiles less two 50-column overlaps, the width of the scene.
            Assert.Equal(500, montage.ImageWidth);
            Assert.Equal(120, montage.ImageHeight);
            // The stitched image counts as a single scan of its channel.
            Assert.Equal(1, montage.ChannelInfo.NumberOfScansPerChannel);
            // Columns 10 and 90 lie only in the first tile, 240 only in the second (its unshared
            // columns are 200-299), and 390 and 480 only in the third; each sampled pixel must be
            // within 2 grey levels of the scene.
            byte[] data = (byte[])montage.ImageData;
            // Columns well inside each tile (away from the blended seams) are the scene's own columns.
            foreach (int x in new[] { 10, 90, 240, 390, 480 })
                foreach (int y in new[] { 5, 60, 110 })
                    Assert.InRange(data[x + y * 500], scene(x, y) - 2, scene(x, y) + 2);
        }

        [Fact]
        public void Montage_CorrectsAScanCapturedLowerThanItsNeighbour()
        {
            // The second and third tiles were captured 4 rows further down the channel than the first.
            var (tiles, transforms, scene) = MakeMontageTiles(new[] { 0, 4, 4 });

            // Only the updated transforms are checked here; the returned montage is ignored.
            Montage.MontageChannelImagesForEachImagingMode(tiles, 5.0, 1.2, 1.0, "K18", transforms, 1, out List<ImageTransform> updated);

            // One transform comes back for each input tile.
            Assert.Equal(3, updated.Count);
            // Mapping the origin back through each transform reads out that transform's vertical
            // offset.
            Point2D origin = new Point2D(0, 0);
            // The first tile is the reference; the later ones move their content down by the 4 rows measured at the seam.
            Assert.Equal(0, updated[0].InverseTransformPoint(origin).Y, 3);
            // Only the magnitude is asserted, so the sign convention is left open. The third tile
            // sits level with the second yet must still carry 4, so offsets are measured against
            // the first tile, not against the left neighbour.
            Assert.Equal(4, Math.Abs(updated[1].InverseTransformPoint(origin).Y), 3);
            Assert.Equal(4, Math.Abs(updated[2].InverseTransformPoint(origin).Y), 3);
        }
        /// <summary>
        /// A 201-point density profile (index 0 is split value +50, the last -50) with a band at +25
        /// holding topShare of the material and a band at -25 holding the rest.
        /// </summary>
        private static Point2D[] TwoBandProfile(double topShare)
        {
            // 201 points put split value 0 at index 100, with each index step worth 0.5 split
            // units (100 units over 200 steps).
            Point2D[] profile = new Point2D[201];
            for (int i = 0; i < profile.Length; i++)
            {
                // A Gaussian with sigma 8 indices, centred on index 50, which the summary's
                // mapping puts at +25. Index 50 is 6 sigma from the array start, so almost none of
                // the band is cut off.
                double top = topShare * Math.Exp(-(i - 50) * (i - 50) / (2.0 * 8 * 8));
                // The same width centred on index 150, split value -25. With equal widths each
                // band's area is proportional to its share, so 0.7 gives 70 % and 30 %.
                double bottom = (1 - topShare) * Math.Exp(-(i - 150) * (i - 150) / (2.0 * 8 * 8));
                // X holds the array index, not the split value; the factor of 1000 only sets the
                // height.
                profile[i] = new Point2D(i, 1000 * (top + bottom));
            }
            return profile;
        }

        [Fact]
        public void ProfileResult_GivesTheFractionsAndPeaksItsProfileEncodes()
        {
            // 70 % of the material in the top band and 30 % in the bottom band.
            ProfileResult result = new ProfileResult(TwoBandProfile(0.7), ImagingModeName.Brightfield, "Dye", null, 0, null);

            // Fractions come back as percentages, 70 ± 1 here.
            Assert.InRange(result.TopFraction, 69, 71);
            Assert.InRange(result.BottomFraction, 29, 31);
            // The peaks must come out at +25 and -25 in split units to one decimal, so the result
            // maps indices 50 and 150 onto the +50 to -50 span.
            Assert.Equal(25, result.TopPeakLocation.X, 1);
            Assert.Equal(-25, result.BottomPeakLocation.X, 1);
        }

        [Fact]
        public void RunReview_AgentConcentrationOutsideTheShippedRangeIsRefused()
        {
            ExperimentData ed = new ExperimentData();
            ed.Samples.Add(new ExperimentSampleData { Channel = 1, Enabled = true, Name = "A", AgentConcentration = 40 });

            // The overload without a value checks the samples' own concentrations, and 40 lies
            // inside the range.
            Assert.True(RunReview.IsAgentConcentrationRangeValid(ed, out Range valid));
            // Given 150 explicitly, the check fails, and the out range reports the accepted span
            // of 0 to 100.
            Assert.False(RunReview.IsAgentConcentrationRangeValid(ed, 150, out valid));
            Assert.Equal(0, valid.Start);
            Assert.Equal(100, valid.End);
        }

        [Fact]
        public void ExperimentAnalysisResults_SavesAndOpensBack()
        {
            // A unique temporary folder per run, removed in the finally block even when an
            // assertion fails, so runs never read each other's saved results.
            string folder = Path.Combine(Path.GetTempPath(), "imgproc_" + Guid.NewGuid().ToString("N"));
            try
            {
                ExperimentData ed = new ExperimentData { ExperimentName = "Run 1", ExperimentFullPathFolderName = folder };
                // Pixel (7, 5) holds 7 × 4 + 5 = 33, the value compared after reopening.
                LxImage image = NewImage(60, 40, (x, y) => (x * 4 + y) % 256);
                image.ChannelInfo = new ChannelInfo { Channel = 2, CartridgeScanIndex = 3, DyeName = "Dye" };
                ProfileResult profile = new ProfileResult(TwoBandProfile(0.6), ImagingModeName.Brightfield, "Dye", null, 0, null);
                AnalysisResult result = new AnalysisResult(AnalysisType.Profile, ed);
                // One profile sample result for channel 2 at concentration 40, holding the profile
                // and its image.
                result.SampleResults.Add(new FluorescenceProfileSampleResult(AnalysisType.Profile, null, "Sample A", 2, 40, 0,
                    new List<ProfileResult> { profile }, new List<LxImage> { image }, ""));

                // Saving and opening use the same ExperimentData, so Open looks in the folder
                // named by ExperimentFullPathFolderName.
                ExperimentAnalysisResults.SaveResult(result, ed);
                ExperimentAnalysisResults opened = ExperimentAnalysisResults.Open(ed, 0, 1, null, out string typeInError);

                // typeInError stays null when every saved result type opened.
                Assert.Null(typeInError);
                Assert.True(opened.HasResultFor(AnalysisType.Profile));
                Assert.True(opened.HasResultFor(AnalysisType.Profile));
                // HasResultFor is false for an analysis type that was never saved.
                Assert.False(opened.HasResultFor(AnalysisType.Fractionation));
                // The profile result is written as ProfileAnalysis/Profile.json under the run
                // folder, with the enum stored by its name; on failure the first 400 characters
                // are shown.
                string json = File.ReadAllText(Path.Combine(folder, "ProfileAnalysis", "Profile.json"));
                Assert.True(json.Contains("\"AnalysisType\": \"Profile\""), json.Substring(0, 400));

                AnalysisResult back = opened.Results.Single();
                Assert.Equal("Run 1", back.ExperimentName);
                var sample = Assert.IsType<FluorescenceProfileSampleResult>(back.SampleResults.Single());
                Assert.Equal("Sample A", sample.SampleName);
                Assert.Equal(40, sample.AgentConcentration);
                // The image is read back from the saved result; the tolerance of 3 at (7, 5)
                // allows a storage format that changes pixels slightly.
                LxImage reloaded = sample.ResultImages.Single();
                Assert.Equal(60, reloaded.ImageWidth);
                Assert.InRange(((byte[])reloaded.ImageData)[7 + 5 * 60], ((byte[])image.ImageData)[7 + 5 * 60] - 3, ((byte[])image.ImageData)[7 + 5 * 60] + 3);
            }
            finally
            {
                // The recursive delete removes the result subfolders as well.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
        /// <summary>
        /// One full-channel scan (cartridge scan 2) of lane 1 in two 200 x 600 tiles overlapping by 50 columns, in the
        /// metadata (illumination) mode and in one fluorescence mode whose rows carry the given band intensities.
        /// </summary>
        private static ExperimentData MakeProfileRun(string folder, double topBand, double bottomBand)
        {
            // One separation channel 3.5 by 6.0 mm, which is 350 × 600 pixels at 0.01 mm per
            // pixel: the size two 200-column tiles overlapping by 50 make.
            CartridgeConfig cartridge = new CartridgeConfig();
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig
            {
                Channel = 1, SplitterLength = 1.0, SeparationChannel = new Box3D(new Point3D(0, 0, 0), 3.5, 6.0, 0.1),
            });
            ExperimentData ed = new ExperimentData { ExperimentName = "Profile run", ExperimentFullPathFolderName = folder };
            // The sample edits below come after this call, on the sample it leaves at index 0.
            ed.SetCartridgeConfiguration(cartridge);
            ed.Samples[0].Name = "Sample A";
            ed.Samples[0].AgentConcentration = 40;

            // Illumination runs from 60 to 179, with a column ramp and 8-row bands like the
            // montage scene, so its tiles carry structure across the overlap.
            Func<int, int, int> illumination = (x, y) => 60 + (x / 5) % 60 + ((y / 8) % 2 == 0 ? 60 : 0);
            // A background of 10 everywhere, with topBand added on rows 180-220 and bottomBand on
            // rows 380-420. That is 41 rows each, on either side of row 300, the middle of the
            // 600-row channel, and neither band varies across columns.
            Func<int, int, int> fluorescence = (x, y) => 10 + (Math.Abs(y - 200) <= 20 ? (int)topBand : 0) + (Math.Abs(y - 400) <= 20 ? (int)bottomBand : 0);
            var modes = new[]
            {
                (mode: new ImagingModeEx { Name = ImagingModeName.Metadata, IsFluorescence = false, PixelResolution = new Point2D(PixelMm, PixelMm) }, scene: illumination),
                (mode: new ImagingModeEx { Name = ImagingModeName.DartClassic, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) }, scene: fluorescence),
            };
            // Two scans, the second starting at scene column 150, so scene columns 150-199 appear
            // in both.
            for (int scan = 1; scan <= 2; scan++)
            {
                int ox = (scan - 1) * 150;
                foreach (var m in modes)
                {
                    // Each mode gets its own tile per scan, both cut from the same scene columns.
                    LxImage tile = NewImage(200, 600, (x, y) => m.scene(x + ox, y));
                    tile.CaptureMode = m.mode;
                    tile.ChannelInfo = new ChannelInfo
                    {
                        Channel = 1, ChannelScanType = ScanType.FullChannel, ChannelScanIndex = scan, NumberOfScansPerChannel = 2, CartridgeScanIndex = 2, DyeName = m.mode.IsFluorescence ? "Dye" : null,
                    };
                    // Raw images are added scan by scan, the metadata tile before the fluorescence
                    // tile.
                    ed.RawChannelImages.Add(tile);
                }
                // One transform per scan, shared by both modes' tiles of that scan.
                ed.ImageTransforms.Add(new MontageImageTransform(1, scan, 2, null, new Transform2D(), new Box2D(new Point2D(0, 0), 200, 600))
                {
                    LeftMergeSize = scan == 1 ? 0 : 50,
                    RightMergeSize = scan == 2 ? 0 : 50,
                });
            }
            return ed;
        }

        [Fact]
        public void FluorescenceProfile_AnalyzeRunReturnsTheBandsItsImagesEncode()
        {
            // Bands of 120 and 40 over the background of 10.
            ExperimentData ed = MakeProfileRun(Path.GetTempPath(), 120, 40);

            AnalysisResult result = new FluorescenceProfileAnalysis().AnalyzeRun(ed);

            Assert.Equal(AnalysisType.Profile, result.AnalysisType);
            var sample = Assert.IsType<FluorescenceProfileSampleResult>(result.SampleResults.Single());
            Assert.Equal("Sample A", sample.SampleName);
            SplitlineMetrics metrics = sample.PresentationData.Single().SplitlinesAndMetrics.Single();
            // Exactly one split-line entry comes back, and it belongs to the fluorescence mode
            // rather than the metadata mode.
            Assert.Equal(ImagingModeName.DartClassic, metrics.ImagingModeName);
            // Bands of 120 and 40 over a flat background of 10, equally wide, on either side of the channel middle.
            Assert.Equal("75%", metrics.Metrics.Single(m => m.Item1 == BranoTroStrings.TopPercentLabel).Item2);
            // 75 % is 120 / (120 + 40), the share the bands give once the flat 10 is left out of
            // both.
            Assert.Equal("25%", metrics.Metrics.Single(m => m.Item1 == BranoTroStrings.BottomPercentLabel).Item2);
        }

        [Fact]
        public void FluorescenceProfile_RunWithoutFullChannelScansIsRefused()
        {
            ExperimentData ed = MakeProfileRun(Path.GetTempPath(), 120, 40);
            // Every tile's scan type becomes SampleFlow, so no FullChannel scan remains for the
            // analysis.
            ed.RawChannelImages.ForEach(x => x.ChannelInfo.ChannelScanType = ScanType.SampleFlow);

            // The refusal surfaces as a NullReferenceException carrying the no-profile-data error
            // text.
            var error = Assert.Throws<NullReferenceException>(() => new FluorescenceProfileAnalysis().AnalyzeRun(ed));
            Assert.Equal(BranoTroStrings.ERROR_NoProfileAnalysisData, error.Message);
        }
        /// <summary>
        /// A sample-flow movie of lane 1 (scan type and imaging mode as the analysis wants them): twelve 16-bit frames 2 s apart, a textured channel in which a band of dark
        /// cells at rows 230-270 (2.3-2.7 mm, above the channel middle) flows past, covering a third of the columns in each frame.
        /// </summary>
        private static ExperimentData MakeFlowRun(ScanType flowScanType, ImagingModeName flowMode)
        {
            // The input volume of 25 is the figure the levitation fact's window comment divides
            // when it estimates the trailing meniscus.
            CartridgeConfig cartridge = new CartridgeConfig { SampleInputVolume = 25 };
            cartridge.FlowParamsPerPump.Speed = 30;
            // A channel 3.0 by 8.0 mm, or 300 × 800 pixels, matching the frames below; its middle
            // row is 400.
            cartridge.SeparationChannels.Add(new CartridgeConfig.SeparationChannelConfig
            {
                Channel = 1, SplitterLength = 1.0, SeparationChannel = new Box3D(new Point3D(0, 0, 0), 3.0, 8.0, 0.1),
            });
            ExperimentData ed = new ExperimentData { ExperimentName = "Flow run", ExperimentFullPathFolderName = Path.GetTempPath() };
            ed.SetCartridgeConfiguration(cartridge);
            ed.Samples[0].Name = "Sample L";
            ed.Samples[0].AgentConcentration = 40;

            // One mode object shared by every frame, non-fluorescent whatever mode name the caller
            // passes.
            ImagingModeEx mode = new ImagingModeEx { Name = flowMode, IsFluorescence = false, PixelResolution = new Point2D(PixelMm, PixelMm) };
            Random random = new Random(3);
            DateTimeOffset start = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
            for (int frame = 1; frame <= 12; frame++)
            {
                // The 2 gives 16-bit pixels, read through a ushort[] cast.
                LxImage image = new LxImage(300, 800, 2, false);
                ushort[] data = (ushort[])image.ImageData;
                for (int y = 0; y < 800; y++)
                    for (int x = 0; x < 300; x++)
                    {
                        // Cells occupy rows 230-270 and the columns where (x - 40·frame) mod 60 is
                        // below 20. That is 20 of every 60 columns, moving 40 columns per frame.
                        // Adding 60 before the second % makes C#'s negative remainders positive:
                        // for x = 0 in frame 1, -40 % 60 is -40, which becomes 20.
                        bool cell = y >= 230 && y <= 270 && ((x - 40 * frame) % 60 + 60) % 60 < 20;
                        // Scaled by 64, cells read 640 and the background 64 × (110 to 129) = 7040
                        // to 8256, well inside the ushort range.
                        data[x + y * 300] = (ushort)(64 * (cell ? 10 : 120 + random.Next(-10, 10)));
                    }
                image.CaptureMode = mode;
                // Frame k is captured 2k seconds after the start, so frames are 2 s apart.
                image.CaptureTime = start.AddSeconds(2 * frame);
                // Each frame is its own cartridge scan, with its index equal to the frame number,
                // of a single-scan channel.
                image.ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanType = flowScanType, ChannelScanIndex = 1, NumberOfScansPerChannel = 1, CartridgeScanIndex = frame };
                ed.RawChannelImages.Add(image);
                // The processed list holds a copy of each frame, not the same image object.
                ed.ProcessedChannelImages.Add(image.Copy(true));
            }
            // A single identity transform covering the whole 300 × 800 frame.
            ed.ImageTransforms.Add(new MontageImageTransform(1, 1, 1, null, new Transform2D(), new Box2D(new Point2D(0, 0), 300, 800)));
            return ed;
        }

        [Fact]
        public void Levitation_AnalyzeRunPutsTheCellBandAboveTheSplitLine()
        {
            AnalysisResult result = new LevitationAnalysis().AnalyzeRun(MakeFlowRun(ScanType.SampleFlow, ImagingModeName.Normal));

            Assert.Equal(AnalysisType.Levitation, result.AnalysisType);
            var sample = Assert.IsType<LevitationSampleResult>(result.SampleResults.Single());
            // An empty warning means the analysis reported no problem.
            Assert.Equal("", sample.WarningMessage);
            // The window runs from the first frame 5 s in (frame 4) to the frame before the estimated trailing
            // meniscus (25 / 1 - 5 s = 20 s, frame 10); its first third (frames 4 and 5) makes the profile images.
            Assert.Equal(new[] { 4, 5 }, sample.SampleFlowData.Select(x => x.CartridgeScanIndex).ToArray());
            // Metrics are read at the split line the result itself chose.
            var metrics = sample.SampleFlowData[0].SplitlinesAndMetrics.First(x => x.SplitlineValue == sample.SplitlineValue).Metrics;
            int top = int.Parse(metrics.Single(m => m.Item1 == BranoTroStrings.TopFractionLabel).Item2.TrimEnd('%'));
            int bottom = int.Parse(metrics.Single(m => m.Item1 == BranoTroStrings.BottomFractionLabel).Item2.TrimEnd('%'));
            // The cell band lies in rows 230-270, the top side here, so its share must be between
            // 70 and 90.
            Assert.InRange(top, 70, 90);
            // Two separately rounded percentages may add up to 99 or 101.
            Assert.InRange(top + bottom, 99, 101);
        }
        [Fact]
        public void Fractionation_AnalyzeRunPutsTheCellBandAboveTheSplitLine()
        {
            ExperimentData ed = MakeFlowRun(ScanType.FlowScan_5th, ImagingModeName.Brightfield);
            // The 1st and 2nd full-channel scans (processed), in which the levitation menisci are sought.
            Random random = new Random(5);
            // Two textured frames with no cell band, added only to the processed list and typed as
            // ExperimentScan_2nd.
            for (int scan = 1; scan <= 2; scan++)
            {
                LxImage image = new LxImage(300, 800, 2, false);
                ushort[] data = (ushort[])image.ImageData;
                for (int i = 0; i < data.Length; i++)
                    data[i] = (ushort)(64 * (120 + random.Next(-10, 10)));
                // Shares the capture mode object of the flow frames.
                image.CaptureMode = ed.RawChannelImages[0].CaptureMode;
                image.ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanType = ScanType.ExperimentScan_2nd, ChannelScanIndex = 1, NumberOfScansPerChannel = 1, CartridgeScanIndex = scan };
                ed.ProcessedChannelImages.Add(image);
            }

            AnalysisResult result = new FractionationAnalysis().AnalyzeRun(ed);

            Assert.Equal(AnalysisType.Fractionation, result.AnalysisType);
            var sample = Assert.IsType<FractionationSampleResult>(result.SampleResults.Single());
            Assert.Equal("", sample.WarningMessage);
            // GetFractions returns the top and bottom shares as percentages at the given split
            // line and true when they could be computed.
            Assert.True(sample.GetFractions(sample.SplitlineValue, out double top, out double bottom, out double separation));
            Assert.InRange(top, 65, 85);
            // Here the two shares must add to 100 within 0.001, unlike the rounded strings of the
            // levitation result.
            Assert.Equal(100, top + bottom, 3);
        }

        [Fact]
        public void Smooth_AveragesEachWindowOfTheInputImage()
        {
            // A 5 × 5 image that is 0 except for 90 at the centre.
            LxImage image = NewImage(5, 5, (x, y) => x == 2 && y == 2 ? 90 : 0);

            // Only the nine inner pixels are checked, so border handling is left open.
            byte[] data = (byte[])Smoothing.Smooth(image, SmoothMethod.Average, 3).ImageData;

            // Every 3 x 3 window around the bright pixel holds it once: 90 / 9 = 10.
            for (int y = 1; y <= 3; y++)
                for (int x = 1; x <= 3; x++)
                    Assert.Equal(10, data[x + y * 5]);
        }

        [Fact]
        public void Convolve2D_SaturatesEightBitSumsOutsideTheByteRange()
        {
            // Pixel (1, 1) is 200, pixel (0, 0) is 250, and all others are 0.
            LxImage image = NewImage(3, 3, (x, y) => x == 1 && y == 1 ? 200 : (x == 0 && y == 0 ? 250 : 0));
            double[] sharpen = { 0, 0, 0, 0, 2, 0, 0, 0, 0 };
            double[] edge = { -1, 0, 0, 0, 0, 0, 0, 0, 0 };

            // Doubling either non-zero pixel (250 → 500, 200 → 400) exceeds a byte; the result
            // must clamp to 255 instead of wrapping, where 500 would become 244.
            Assert.Equal(255, ((byte[])Convolution.Convolve2D(image, sharpen, 3, 3, 1, 1).ImageData)[0]);
            // All inputs are 0 or above, so the -1 tap can only give 0 or less; reading 0 means
            // negatives clamp instead of wrapping, where -250 would become 6.
            Assert.Equal(0, ((byte[])Convolution.Convolve2D(image, edge, 3, 3, 1, 1).ImageData)[0]);
        }

        [Fact]
        public void Median_OfManySamplesSpreadBillionsApart()
        {
            // 1001 values: 0 to 999 plus one outlier of 5e9.
            double[] nums = Enumerable.Range(0, 1001).Select(i => i == 1000 ? 5e9 : (double)i).ToArray();

            // The middle (501st) sorted value is 500, while the mean is about 5 million, so only a
            // true median passes.
            Assert.Equal(500, BranoTro.SignalProcessing.Statistics.Median(nums));
        }

        [Fact]
        public void FindPeakOrValley_FitsThreeSamplesForARangeOfOne()
        {
            // Samples of a parabola peaking at 10.3; the largest sample is at index 10, 0.3 away,
            // against 0.7 for index 11.
            double[] y = Enumerable.Range(0, 21).Select(i => 100 - (i - 10.3) * (i - 10.3)).ToArray();

            // A parabola through indices 9, 10 and 11 of an exact parabola has its vertex exactly
            // at 10.3, so X must match to three decimals.
            Assert.Equal(10.3, BranoTro.SignalProcessing.PeakAndValley.FindPeakOrValley(null, y, true, 1).X, 3);
        }

        [Fact]
        public void CrossTalk_TooFewTargetImagesToEstimateLeavesTheImages()
        {
            ImagingModeEx green = new ImagingModeEx { Name = ImagingModeName.GreenFluorescence, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) };
            ImagingModeEx red = new ImagingModeEx { Name = ImagingModeName.RedFluorescence, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) };
            List<LxImage> images = new List<LxImage>();
            for (int scan = 1; scan <= 2; scan++)
                foreach (ImagingModeEx mode in new[] { green, red })
                {
                    // 16-bit images, zero except element 5 set to 1000, in green and red for two
                    // scans: four images, two of them targets.
                    LxImage image = new LxImage(64, 32, 2, false);
                    ((ushort[])image.ImageData)[5] = 1000;
                    image.CaptureMode = mode;
                    image.ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanIndex = scan, NumberOfScansPerChannel = 2, CartridgeScanIndex = 1 };
                    images.Add(image);
                }

            // The first and last target images are not used for the estimate, so two give no sections to fit.
            CrossTalk.EstimateAndRemoveCrossTalk(images, ImagingModeName.GreenFluorescence, 0.01, 0.5, out Tuple<double, double> values);

            Assert.Null(values);
            // images[1] is the red image of scan 1; its marked pixel still holding 1000 shows that
            // nothing was subtracted.
            Assert.Equal(1000, ((ushort[])images[1].ImageData)[5]);
        }

        [Fact]
        public void CrossTalk_IsRemovedFromEachOtherChannelWithTheTargetOfItsScan()
        {
            ImagingModeEx green = new ImagingModeEx { Name = ImagingModeName.GreenFluorescence, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) };
            ImagingModeEx red = new ImagingModeEx { Name = ImagingModeName.RedFluorescence, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) };
            ImagingModeEx dart = new ImagingModeEx { Name = ImagingModeName.DartClassic, IsFluorescence = true, PixelResolution = new Point2D(PixelMm, PixelMm) };
            List<LxImage> images = new List<LxImage>();
            // Three scans times three modes gives nine images, ordered by scan, then green, red,
            // dart.
            for (int scan = 1; scan <= 3; scan++)
                foreach (ImagingModeEx mode in new[] { green, red, dart })
                {
                    LxImage image = new LxImage(160, 64, 2, false);
                    ushort[] data = (ushort[])image.ImageData;
                    for (int y = 0; y < 64; y++)
                        for (int x = 0; x < 160; x++)
                        {
                            // The target is scan × (100 + x, plus 1000 on rows 25-39), so scans
                            // differ by scale; the largest is 3 × (100 + 159 + 1000) = 3777.
                            int target = scan * (100 + x + (Math.Abs(y - 32) < 8 ? 1000 : 0));
                            // Non-green images hold 2 × target + 10, up to 7564, still within the
                            // ushort range.
                            data[x + y * 160] = (ushort)(mode == green ? target : 2 * target + 10);
                        }
                    image.CaptureMode = mode;
                    image.ChannelInfo = new ChannelInfo { Channel = 1, ChannelScanIndex = scan, NumberOfScansPerChannel = 3, CartridgeScanIndex = 1 };
                    images.Add(image);
                }

            // Each red and each dart image leaks twice its own scan's green plus 10.
            CrossTalk.EstimateAndRemoveCrossTalk(images, ImagingModeName.GreenFluorescence, 0.01, 0.5, out Tuple<double, double> values);

            // The leak factor of 2 comes back as Item1, to three decimals.
            Assert.Equal(2, values.Item1, 3);
            // No non-green pixel may exceed 1 afterwards, so each image's 2 × target + 10 was
            // taken off using its own scan's green.
            Assert.All(images.Where(x => x.CaptureMode != green), x => Assert.True(((ushort[])x.ImageData).Max() <= 1));
        }

        [Fact]
        public void SmoothBackground_ExclusionRangeCloseToTheImageEnds()
        {
            // Background values from 100 to 106 in a repeating diagonal pattern.
            LxImage background = NewImage(40, 100, (x, y) => 100 + (x + y) % 7);

            // 0.1 to 0.9 mm at 0.01 mm per row: rows 10 to 90, each 10 rows from an image end.
            LxImage smoothed = AnalysisUtils.SmoothBackground(background, 5, 20, false, 5, new Range(0.1, 0.9));

            // The smoothed image keeps the input size even with the exclusion range 10 rows from
            // each end.
            Assert.Equal(100, smoothed.ImageHeight);
            Assert.Equal(40, smoothed.ImageWidth);
        }
    }
}
