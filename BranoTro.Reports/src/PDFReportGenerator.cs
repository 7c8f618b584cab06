/*
 * Builds single-page A4 landscape PDF reports for an experiment and can export the per-channel
 * images drawn into them. Each public Prepare method runs on a background task and creates a fresh
 * document in _doc with a header template. It then adds one page and splits it into a 160-point
 * summary column on the left and an image region over the rest of the width. The summary column is
 * a one-column grid of label and value rows. The image region holds either a caller-supplied image
 * or a stack of per-channel boxes, and each fused channel bitmap drawn there is also kept in
 * _channelImages. SavePDF writes whatever _doc holds, so a Prepare task must complete first, and
 * SaveImageFiles writes the collected bitmaps as JPEG files.
 */
using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Experiment;
using Spire.Pdf;
using Spire.Pdf.Grid;
using Spire.Pdf.Graphics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

namespace BranoTro.Reports
{
    public partial class PDFReportGenerator
    {
        /// <summary>
        /// Format string for the protocol's completed time in the summary. It is static, so it
        /// applies to every generator instance. "g" is the .NET general short date/time pattern of
        /// the current culture.
        /// </summary>
        public static string ShortDateTimeFormat { get; set; } = "g";

        /// <summary>
        /// Document built by the most recent Prepare call. Each call replaces it, and SavePDF reads
        /// it.
        /// </summary>
        private PdfDocument _doc;
        /// <summary>
        /// Width in points of the left summary column. The image region starts at this x and takes
        /// the remaining client width.
        /// </summary>
        private const float _runSummaryWidth = 160f;

        private PdfGridCellStyle _labelStyle;
        private PdfGridCellStyle _valueStyle;
        private PdfGridCellStyle _titleStyle;
        /// <summary>
        /// Holds a file name without extension and the fused bitmap for each channel image drawn by
        /// DrawExperimentImageRegion; SaveImageFiles writes them out.
        /// </summary>
        private List<(string, Bitmap)> _channelImages = new List<(string, Bitmap)>();

        private PdfTrueTypeFont _fontLabel = new PdfTrueTypeFont(new Font("Roboto", 8f, FontStyle.Regular), true);
        private PdfTrueTypeFont _fontValue = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Bold), true);
        private PdfTrueTypeFont _fontTitle = new PdfTrueTypeFont(new Font("Century Gothic", 20f, FontStyle.Bold), true);

        private PdfSolidBrush _brush = new PdfSolidBrush(Color.Black);
        private PdfSolidBrush _brushLabel = new PdfSolidBrush(new PdfRGBColor(32, 32, 32));

        /// <summary>
        /// Character-level wrapping lets long values with no spaces, such as barcodes, break inside
        /// the narrow summary column instead of running past it.
        /// </summary>
        private PdfStringFormat _wrapAlignment = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Middle) { WordWrap = PdfWordWrapType.Character };
        /// <summary>
        /// Its Y value is reused as the padding of the title cell.
        /// </summary>
        private PointF _padding = new PointF(10f, 10f);

        public PDFReportGenerator()
        {
            // Label cells use small regular text in dark gray with no padding.
            _labelStyle = new PdfGridCellStyle { Font = _fontLabel, TextBrush = _brushLabel };
            _labelStyle.CellPadding = new PdfPaddings(0, 0, 0, 0);
            // Transparent pens hide every grid border, so the summary reads as plain text rather
            // than a table.
            _labelStyle.Borders = new PdfBorders()
            {
                All = new PdfPen(PdfBrushes.Transparent)
            };

            _valueStyle = new PdfGridCellStyle { Font = _fontValue, TextBrush = _brush, StringFormat = _wrapAlignment };
            // Only value and title cells carry padding, 10 points here and _padding.Y for the
            // title, which spaces each label and value pair from the next label.
            _valueStyle.CellPadding = new PdfPaddings(0, 0, 0, 10f);
            _valueStyle.Borders = new PdfBorders()
            {
                All = new PdfPen(PdfBrushes.Transparent)
            };

            _titleStyle = new PdfGridCellStyle { Font = _fontTitle, TextBrush = _brush, StringFormat = _wrapAlignment };
            _titleStyle.CellPadding = new PdfPaddings(0, 0, 0, _padding.Y);
            _titleStyle.Borders = new PdfBorders()
            {
                All = new PdfPen(PdfBrushes.Transparent)
            };
        }


        /// <summary>
        /// Writes _doc to exportPath on a background thread. A Prepare task has to have completed
        /// first; with no document the task faults with a NullReferenceException carrying a
        /// localized message. Errors from the save itself also surface through the returned task.
        /// </summary>
        public Task SavePDF(string exportPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (_doc == null)
                    {
                        throw new NullReferenceException(Common.Strings.Properties.BranoTroStrings.ERROR_ReportNull);
                    }
                    _doc.SaveToFile(exportPath);
                }
                catch
                {
                    throw;
                }
            });
        }
        /// <summary>
        /// Synchronously saves each collected bitmap as exportPath/&lt;name&gt;.jpg in JPEG format.
        /// The folder is not created here. A failed write stops the loop and propagates, and files
        /// already written stay on disk.
        /// </summary>
        public void SaveImageFiles(string exportPath)
        {
            try
            {
                foreach (var p in _channelImages)
                {
                    string fileName = p.Item1 + ".jpg";
                    p.Item2.Save(Path.Combine(exportPath, fileName), System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Fractionation report: the summary column gets the run-summary title and the right region
        /// goes to DrawAnalysisExperimentImageRegion with the analysis result. A null experiment or
        /// result faults the task; finalImageSet is passed on without a check here.
        /// </summary>
        public Task PrepareFractionationReportPDF(ExperimentData ed, AnalysisResult analysisResult, ExperimentImageSet finalImageSet)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (ed == null || analysisResult == null)
                    {
                        throw new NullReferenceException(Common.Strings.Properties.BranoTroStrings.ERROR_ExperimentNull);
                    }

                    // Must run before Pages.Add so that the new page picks up the header and
                    // margin templates.
                    CreatePDFReportDocument(ed, Common.Strings.Properties.BranoTroStrings.FractionationAnalysisTitle);
                    var page = _doc.Pages.Add();
                    // Both regions span the full client height. For example, with a client width
                    // of 822, the image region starts at x 160 and is 662 wide.
                    var pageBounds = page.GetClientSize();

                    RectangleF boundsRunSummary = new RectangleF(0, 0, _runSummaryWidth, pageBounds.Height);
                    RectangleF boundsImage = new RectangleF(_runSummaryWidth, 0, pageBounds.Width - _runSummaryWidth, pageBounds.Height);

                    DrawExperimentSummaryRegion(page, boundsRunSummary, ed, Common.Strings.Properties.BranoTroStrings.RunSummaryLabel);
                    DrawAnalysisExperimentImageRegion(page, boundsImage, ed, analysisResult, finalImageSet);
                }
                catch
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Summary report: the document header shows the experiment name and the right region shows
        /// the per-channel boxes. Unlike the fractionation report, a null image set is rejected
        /// here.
        /// </summary>
        public Task PrepareSummaryReportPDF(ExperimentData ed, ExperimentImageSet finalImageSet)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (ed == null || finalImageSet == null)
                    {
                        throw new NullReferenceException(Common.Strings.Properties.BranoTroStrings.ERROR_ExperimentNull);
                    }

                    CreatePDFReportDocument(ed, ed.ExperimentName);
                    var page = _doc.Pages.Add();
                    var pageBounds = page.GetClientSize();

                    RectangleF boundsRunSummary = new RectangleF(0, 0, _runSummaryWidth, pageBounds.Height);
                    RectangleF boundsImage = new RectangleF(_runSummaryWidth, 0, pageBounds.Width - _runSummaryWidth, pageBounds.Height);
                    // Cartridge runs get the run-summary title, and every other experiment type
                    // gets the protocol-summary title.
                    DrawExperimentSummaryRegion(page, boundsRunSummary, ed, ed.ExperimentType == BranoTro.Experiment.ExperimentType.CardrigeRun ? Common.Strings.Properties.BranoTroStrings.RunSummaryLabel : Common.Strings.Properties.BranoTroStrings.ProtocolSummaryLabel);
                    DrawExperimentImageRegion(page, boundsImage, ed, finalImageSet);
                }
                catch
                {
                    throw;
                }
            });
        }


        /// <summary>
        /// Generic report built around a caller-supplied image, with headerText as the document
        /// header. The summary title is always the run-summary label, and DrawImageRegion scales
        /// the image to fit the right region.
        /// </summary>
        public Task PreparePDF(Image image, ExperimentData ed, string headerText)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (ed == null)
                    {
                        throw new NullReferenceException(Common.Strings.Properties.BranoTroStrings.ERROR_ExperimentNull);
                    }
                    if (image == null)
                    {
                        throw new NullReferenceException(Common.Strings.Properties.BranoTroStrings.ERROR_ImageNull);
                    }

                    CreatePDFReportDocument(ed, headerText);
                    var page = _doc.Pages.Add();
                    var pageBounds = page.GetClientSize();

                    RectangleF boundsRunSummary = new RectangleF(0, 0, _runSummaryWidth, pageBounds.Height);
                    RectangleF boundsImage = new RectangleF(_runSummaryWidth, 0, pageBounds.Width - _runSummaryWidth, pageBounds.Height);

                    DrawExperimentSummaryRegion(page, boundsRunSummary, ed, Common.Strings.Properties.BranoTroStrings.RunSummaryLabel);
                    DrawImageRegion(_doc, page, boundsImage, PdfImage.FromImage(image));
                }
                catch
                {
                    throw;
                }
            });
        }

        /// <summary>
        /// Replaces any earlier document and its pages. The page margins are zero, and the template
        /// elements act as margins instead: a 50-point header band on top and blank 10-point bands
        /// on the other three sides.
        /// </summary>
        private void CreatePDFReportDocument(ExperimentData ed, string headerText)
        {
            _doc = new PdfDocument();
            _doc.PageSettings.Size = PdfPageSize.A4;
            _doc.PageSettings.Orientation = PdfPageOrientation.Landscape;
            _doc.PageSettings.Margins = new PdfMargins(0);

            PdfMargins margins = new PdfMargins(10f, 50f, 10f, 10f);
            _doc.Template.Top = CreateHeaderTemplate(_doc, margins, headerText);
            _doc.Template.Bottom = new PdfPageTemplateElement(_doc.PageSettings.Size.Width, margins.Bottom);
            _doc.Template.Left = new PdfPageTemplateElement(margins.Left, _doc.PageSettings.Size.Height);
            _doc.Template.Right = new PdfPageTemplateElement(margins.Right, _doc.PageSettings.Size.Height);
        }
        /// <summary>
        /// Draws the summary starting 10 points inside the region, in one column as wide as the
        /// region minus both side margins (160 - 20 = 140). The first row is the title, and every
        /// AddSummaryRow call adds a label row followed by a value row. Cartridge runs list name,
        /// barcode, protocol and temperature, levitation, sample collection, instrument, user and
        /// timings. Other types list protocol, calibration result, instrument, user and timings.
        /// </summary>
        private void DrawExperimentSummaryRegion(PdfPageBase page, RectangleF region, ExperimentData ed, string label)
        {
            var margin = new PointF(10, 10);
            var currentTop = region.Y + margin.Y;
            var currentLeft = region.X + margin.X;

            var grid = new PdfGrid();
            grid.Columns.Add();
            grid.Columns[0].Width = region.Width - 2 * margin.X;
            // With cross-page layout off, the grid stays on this single page.
            grid.AllowCrossPages = false;

            var row = grid.Rows.Add();
            row.Cells[0].Value = label;
            row.Cells[0].Style = _titleStyle;

            int maxStringLength = 450;
            if (ed.ExperimentType == BranoTro.Experiment.ExperimentType.CardrigeRun)
            {
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ExperimentNameLabel, ed.ExperimentName);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CartridgeLabel, ed.Barcode);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ProtocolAndTemperatureLabel, ed.Protocol?.Name + " / " + ed.RunTemperatureName);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.LevitationTimeReportLabel, ed.LevitationActualAndDesignDurations);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.SampleCollectionLabel, ed.SampleCollectionMethodStr);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.InstrumentNameAndCoreSNLabel, ed.InstrumentInfo?.InstrumentName + " / " + ed.CoreSN);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.StartedByLabel, ed.User);

                // The completed-time row is always present and is left blank when the protocol or
                // its completed time is missing.
                if (ed.Protocol?.CompletedTime != null)
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CompletedTimeLabel, ed.Protocol?.CompletedTime != null ? ed.Protocol.CompletedTime.Value.ToString(ShortDateTimeFormat) : null);
                }
                else
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CompletedTimeLabel, string.Empty);
                }

                // The resumed-step row appears only when a resume step ID is set and a step with
                // that ID exists in the protocol.
                if (!string.IsNullOrWhiteSpace(ed.ResumeStepID))
                {
                    var resumedStep = ed.Protocol.Steps.FirstOrDefault(x => x.StepID == ed.ResumeStepID);
                    if (resumedStep != null)
                    {
                        AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ResumedStepLabel, resumedStep.Name);
                    }
                }

                if (ed.UpdatedByUser != null)
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.UpdatedByReportLabel, ed.UpdatedByUser);
                }
                if (ed.UpdatedTime.HasValue)
                {
                    // The updated time uses the fixed "g" pattern rather than ShortDateTimeFormat.
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.UpdatedTimeReportLabel, ed.UpdatedTime.Value.ToString("g"));
                }

                // Cartridge runs cap the notes at 450 characters, or at 250 once the updated-by
                // row has been added. Other types use 850 and 650 below.
                maxStringLength = 450;
                if (ed.UpdatedByUser != null) { maxStringLength = 250; }

                // Empty or whitespace-only notes print as "-", so TruncateString only ever
                // receives non-blank text.
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ExperimentNotesLabel, string.IsNullOrWhiteSpace(ed.Notes) ? "-" : TruncateString(ed.Notes, maxStringLength));
            }
            else
            {
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ProtocolLabel, ed.Protocol?.Name);
                // The calibration text comes from ExperimentResultString, which is given both the
                // result and the deviation flag.
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CalibrationResultLabel, ExperimentData.ExperimentResultString(ed.ExperimentResult, ed.DeviationFound));
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.InstrumentNameAndCoreSNLabel, ed.InstrumentInfo?.InstrumentName + " / " + ed.CoreSN);
                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.StartedByLabel, ed.User);

                if (ed.Protocol?.CompletedTime != null)
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CompletedTimeLabel, ed.Protocol?.CompletedTime != null ? ed.Protocol.CompletedTime.Value.ToString(ShortDateTimeFormat) : null);
                }
                else
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.CompletedTimeLabel, string.Empty);
                }

                if (ed.UpdatedByUser != null)
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.UpdatedByReportLabel, ed.UpdatedByUser);
                }
                if (ed.UpdatedTime.HasValue)
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.UpdatedTimeReportLabel, ed.UpdatedTime.Value.ToString("g"));
                }

                maxStringLength = 850;
                if (ed.UpdatedByUser != null) { maxStringLength = 650; }

                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.ExperimentNotesLabel, string.IsNullOrWhiteSpace(ed.Notes) ? "-" : TruncateString(ed.Notes, maxStringLength));
            }

            // The grid is drawn at the region's top-left corner after the margins. Its height
            // follows from its rows, not from the region height.
            grid.Draw(page, new PointF(currentLeft, currentTop));
        }
        /// <summary>
        /// Shortens text at a word boundary. Text is returned unchanged unless it is longer than
        /// maxLength + 3. Otherwise the code finds the first character at or after maxLength that
        /// is not a letter or digit, cuts there and appends "...". Example: with maxLength 250 and
        /// a 300-character text whose first space after 250 is at index 256, the result is 256
        /// characters plus "...". If no such character exists, the whole string is kept with "..."
        /// added. A 253-character text with maxLength 250 is returned as is.
        /// </summary>
        private string TruncateString(string str, int maxLength)
        {
            if (str.Length > maxLength + 3)
            {
                var cutOffIndex = str.Length;
                for (int i = maxLength; i < str.Length; i++)
                {
                    if (!char.IsLetterOrDigit(str[i]))
                    {
                        cutOffIndex = i;
                        break;
                    }
                }
                return str.Substring(0, cutOffIndex) + "...";
            }

            return str;
        }
        /// <summary>
        /// Each entry takes two grid rows, with the label above its value, and each row gets its
        /// own style.
        /// </summary>
        private void AddSummaryRow(PdfGrid grid, PdfGridCellStyle labelStyle, PdfGridCellStyle valueStyle, string label, string value)
        {
            var row = grid.Rows.Add();
            row.Cells[0].Value = label;
            row.Cells[0].Style = labelStyle;

            row = grid.Rows.Add();
            row.Cells[0].Value = value;
            row.Cells[0].Style = valueStyle;
        }
        /// <summary>
        /// Fits the image inside the region minus a 10-point margin on every side, keeping the
        /// image's aspect ratio. regionSize is reused to hold the size the image is drawn at.
        /// </summary>
        private void DrawImageRegion(PdfDocument doc, PdfPageBase page, RectangleF region, PdfImage image)
        {
            var horMargin = 10;
            var vertMargin = 10;

            var regionLocation = new PointF(region.Left + horMargin, region.Top + vertMargin);
            var regionSize = new SizeF(region.Width - horMargin * 2, region.Height - vertMargin * 2);
            var imageLocation = new PointF(regionLocation.X, regionLocation.Y);

            // Images that are wider than the region, relative to its height, fill the full width,
            // and their height follows from the aspect ratio. All other images fill the full
            // height and are centred horizontally. Either way, the image stays inside the region.
            // For example, an image 2000 wide and 1000 high in a 600-wide region is drawn 300 high.
            if (1.0f * image.Width * regionSize.Height > 1.0f * image.Height * regionSize.Width)
            {
                var imageHeight = regionSize.Width * (1.0f * image.Height / image.Width);
                imageLocation = new PointF(regionLocation.X, regionLocation.Y);
                regionSize = new SizeF(regionSize.Width, imageHeight);
            }
            else
            {
                // Example: a 1000 by 1000 image in a 642 by 515 area is drawn 515 wide, offset
                // (642 - 515) / 2 = 63.5 from the left.
                var imageWidth = regionSize.Height * (1.0f * image.Width / image.Height);
                imageLocation = new PointF(regionLocation.X + (regionSize.Width - imageWidth) / 2, regionLocation.Y);
                regionSize = new SizeF(imageWidth, regionSize.Height);
            }
            page.Canvas.DrawImage(image, imageLocation, regionSize);
        }
        /// <summary>
        /// Stacks one box per distinct channel, top to bottom, across the region width minus
        /// margins. A disabled channel gets a gray outline and the not-used label. An enabled
        /// channel with no matching image gets a black fill and the no-data label. An enabled
        /// channel with an image gets its fused bitmap, white labels, and an entry in
        /// _channelImages. A null image set draws nothing.
        /// </summary>
        private void DrawExperimentImageRegion(PdfPageBase page, RectangleF region, ExperimentData ed, ExperimentImageSet finalImageSet)
        {
            if (finalImageSet == null)
            {
                return;
            }

            // One font serves for every label drawn in the boxes.
            PdfTrueTypeFont fontInfoLabelTitle = new PdfTrueTypeFont(new Font("Roboto", 8f, FontStyle.Regular), true);

            var margin = new PointF(10, 10);
            var currentTop = region.Y + margin.Y;
            var currentLeft = region.X + margin.X;

            float spacing = 15f;
            // Distinct channel numbers, in the order they first appear among the samples. Their
            // count sets the box height.
            List<int> channels = ed.Samples.Select(x => x.Channel).Distinct().ToList();

            // GetSelectedModeImages gives (first image, mode 1, mode 2, mode 3) with an empty LxImage for a missing mode; a missing mode is null here.
            var finalSelectedImageSets = finalImageSet.GetSelectedModeImages(ImagingModeName.Brightfield, ImagingModeName.GreenFluorescence, ImagingModeName.RedFluorescence).Select(x => (BF: x.Item2?.ChannelInfo != null ? x.Item2 : null, FLGreen: x.Item3?.ChannelInfo != null ? x.Item3 : null, FLRed: x.Item4?.ChannelInfo != null ? x.Item4 : null));
            // The available height, minus the top and bottom margins and the gaps, is split
            // evenly. Example: height 535 with three channels gives (535 - 20 - 2 * 15) / 3 ≈
            // 161.7. With no channels the loop below does not run.
            float channelHeight = (region.Height - margin.Y * 2 - ((channels.Count - 1) * spacing)) / channels.Count;
            for (int i = 0; i < channels.Count; i++)
            {
                int channel = channels[i];
                ExperimentSampleData sampleData = ed.Samples.FirstOrDefault(x => x.Channel == channel);

                if (sampleData == null)
                {
                    continue;
                }

                RectangleF bounds = new RectangleF(currentLeft, currentTop, region.Width - margin.X * 2, channelHeight);
                // The outline is drawn first, and any image and labels are drawn over it.
                page.Canvas.DrawRectangle(PdfPens.Gainsboro, bounds);

                string topLeftLabel = Common.Strings.Properties.BranoTroStrings.ChannelNotUsed;
                string topRightLabel = string.Empty;
                // Gray labels are the default for disabled channels and for channels with no data.
                PdfBrush brushLabel = PdfBrushes.Gainsboro;

                if (sampleData.Enabled)
                {
                    topLeftLabel = Common.Strings.Properties.BranoTroStrings.ChannelImageNoData;
                    bool imageExists = false;
                    foreach (var imageSet in finalSelectedImageSets)
                    {
                        // Skips sets whose present modes all belong to other channels. Because of
                        // the break below, only the first matching set is drawn.
                        if (imageSet.BF?.ChannelInfo.Channel != channel && imageSet.FLGreen?.ChannelInfo.Channel != channel && imageSet.FLRed?.ChannelInfo.Channel != channel)
                        {
                            continue;
                        }
                        // Labels come from the first mode that is present, checked in the order
                        // BF, then FLGreen, then FLRed. The fused bitmap combines every mode that
                        // is present.
                        var image = imageSet.BF != null ? imageSet.BF : imageSet.FLGreen != null ? imageSet.FLGreen : imageSet.FLRed;

                        topLeftLabel = image.ChannelInfo.ChannelLabel;
                        topRightLabel = image.ChannelInfo.TimeSinceStepStartInMinLabel;
                        brushLabel = PdfBrushes.White;

                        // The fused bitmap is stretched over the whole box, so its aspect ratio
                        // can change. If it is null, nothing is drawn or recorded, but the labels
                        // and split line still appear.
                        Bitmap bmp = LxImage.GetFusedImageBitmap(imageSet.BF, null, imageSet.FLGreen, null, imageSet.FLRed, null);
                        if (bmp != null)
                        {
                            // The name joins the sample name, the step ID, L with the channel and
                            // S with the scan index, and is made path-safe. SaveImageFiles adds
                            // ".jpg" to it.
                            string fileName = string.Format("{0}_{1}_L{2}_S{3}", image.ChannelInfo.SampleName, finalImageSet.StepID, channel, image.ChannelInfo.CartridgeScanIndex);
                            fileName = Common.OS.BranoTroEnvironment.MakeStringPathSafe(fileName);
                            _channelImages.Add((fileName, bmp));

                            PdfImage image2 = PdfImage.FromImage(bmp);
                            page.Canvas.DrawImage(image2, bounds);
                        }

                        if (ed.ExperimentType == BranoTro.Experiment.ExperimentType.CardrigeRun)
                        {
                            // SplitValue is taken as a percentage of the box height above the
                            // box's middle. Example: with channelHeight 160 and SplitValue 25, the
                            // line sits 80 - 40 = 40 points below the top. A value of 0 gives the
                            // middle and 50 gives the top edge.
                            var splitHeight = (channelHeight / 2) - ((float)sampleData.SplitValue * (channelHeight / 100));
                            page.Canvas.DrawLine(PdfPens.Teal, bounds.Left, bounds.Top + splitHeight, bounds.Right, bounds.Top + splitHeight);

                            string leftLabelSplit = string.Format("{0:0}", sampleData.SplitValue);
                            // The value, rounded to a whole number by {0:0}, is drawn 5 points
                            // from the left edge and 11 points above the line.
                            PointF locationLeftLabelSplit = new PointF(bounds.Left + 5, bounds.Top + splitHeight - 11);
                            page.Canvas.DrawString(leftLabelSplit, fontInfoLabelTitle, brushLabel, locationLeftLabelSplit);
                        }

                        imageExists = true;
                        break;
                    }
                    if (!imageExists)
                    {
                        // The black filled rectangle marks an enabled channel that has no image in
                        // the set.
                        page.Canvas.DrawRectangle(PdfBrushes.Black, bounds);
                    }
                }

                DrawString(page.Canvas, topLeftLabel, fontInfoLabelTitle, brushLabel, new PointF(currentLeft + 2, currentTop + 1));

                if (ed.ExperimentType == BranoTro.Experiment.ExperimentType.CardrigeRun)
                {
                    // The right label is measured so that its right edge sits 2 points inside the
                    // box. It stays empty unless an image was found.
                    var sizeRightLabel = fontInfoLabelTitle.MeasureString(topRightLabel);
                    DrawString(page.Canvas, topRightLabel, fontInfoLabelTitle, brushLabel, new PointF(bounds.Right - sizeRightLabel.Width - 2, currentTop + 1));
                }

                // The next box starts one box height plus 10 points lower.
                currentTop += channelHeight + margin.Y;
            }
        }
        /// <summary>
        /// Draws the text at loc and returns its measured height, so callers can stack lines.
        /// </summary>
        private float DrawString(PdfCanvas canvas, string txt, PdfTrueTypeFont font, PdfBrush brush, PointF loc)
        {
            SizeF size = font.MeasureString(txt);
            canvas.DrawString(txt, font, brush, loc.X, loc.Y);
            return size.Height;
        }

        /// <summary>
        /// Header band: the logo sits on the left, 16 high, with its width taken from the logo's
        /// aspect ratio. A gray rule runs along the band's bottom, and the header text is gray and
        /// right-aligned. Example: a 200 by 50 logo is drawn 64 wide with its top at (50 - 16) / 2
        /// + 10 = 27. With Foreground false, the band is drawn behind the page content.
        /// </summary>
        private PdfPageTemplateElement CreateHeaderTemplate(PdfDocument doc, PdfMargins margins, string headerText)
        {
            var pageSize = doc.PageSettings.Size;

            var topTemplate = new PdfPageTemplateElement(pageSize.Width, margins.Top) { Foreground = false };

            var bounds = new RectangleF(margins.Left, 0, pageSize.Width - margins.Left - margins.Right, margins.Top);

            var image = PdfImage.FromImage(ReportResources.logo);
            var imageHeight = 16;
            var imageWidth = imageHeight * (1.0f * image.Width / image.Height);
            topTemplate.Graphics.DrawImage(image, bounds.Left, (bounds.Height - imageHeight) / 2 + 10, imageWidth, imageHeight);

            var pen = new PdfPen(PdfBrushes.Gray, 1f);
            topTemplate.Graphics.DrawLine(pen, bounds.Left, bounds.Bottom, bounds.Right, bounds.Bottom);

            var font = new PdfTrueTypeFont(new Font("CenturyGothic", 18f, FontStyle.Bold), true);
            var align = new PdfStringFormat(PdfTextAlignment.Left);

            var sizeText = font.MeasureString(headerText, align);
            topTemplate.Graphics.DrawString(headerText, font, PdfBrushes.Gray, bounds.Right - sizeText.Width, (margins.Top - sizeText.Height) / 2 + 10, align);
            return topTemplate;
        }
        /// <summary>
        /// Footer band: a gray rule along its top, the generation time (DateTime.Now in "g" format)
        /// on the left, and the logo 10 high on the right, centred vertically.
        /// </summary>
        private PdfPageTemplateElement CreateFooterTemplate(PdfDocument doc, PdfMargins margins, ExperimentData ed)
        {
            var pageSize = doc.PageSettings.Size;
            var bottomTemplate = new PdfPageTemplateElement(pageSize.Width, margins.Bottom) { Foreground = false };

            var bounds = new RectangleF(margins.Left, 0, pageSize.Width - margins.Left - margins.Right, margins.Bottom);

            var image = PdfImage.FromImage(ReportResources.logo);
            var imageHeight = 10;
            var imageWidth = imageHeight * (1.0f * image.Width / image.Height);
            bottomTemplate.Graphics.DrawImage(image, bounds.Right - imageWidth, bounds.Top + (bounds.Height - imageHeight) / 2, imageWidth, imageHeight);

            var pen = new PdfPen(PdfBrushes.Gray, 1f);
            bottomTemplate.Graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);

            var font = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular), true);
            var align = new PdfStringFormat(PdfTextAlignment.Left);

            var date = DateTime.Now.ToString("g");
            var sizeDate = font.MeasureString(date, align);
            bottomTemplate.Graphics.DrawString(date, font, PdfBrushes.Gray, bounds.Left, (bounds.Height - sizeDate.Height) / 2, align);
            return bottomTemplate;
        }
    }
}
