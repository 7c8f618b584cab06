using BranoTro.Analysis;
using BranoTro.Common;
using BranoTro.Experiment;
using Spire.Pdf;
using Spire.Pdf.Grid;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BranoTro.Reports
{
    public partial class PDFReportGenerator
    {
        /// <summary>
        /// Image region of the fractionation report: the channel images as in the summary report,
        /// with one column per analysed sample below them (sample name, then the values of
        /// GetResults, in the summary column's label/value styles). With no sample results the
        /// images take the whole region.
        /// </summary>
        private void DrawAnalysisExperimentImageRegion(PdfPageBase page, RectangleF region, ExperimentData ed, AnalysisResult analysisResult, ExperimentImageSet finalImageSet)
        {
            var results = (analysisResult.SampleResults ?? new List<AnalysisSampleResultBase>()).OrderBy(x => x.Channel).ToList();
            float resultsHeight = results.Count == 0 ? 0f : region.Height / 4f;

            DrawExperimentImageRegion(page, new RectangleF(region.X, region.Y, region.Width, region.Height - resultsHeight), ed, finalImageSet);

            var margin = new PointF(10, 10);
            float columnWidth = results.Count == 0 ? 0f : (region.Width - margin.X * 2) / results.Count;
            float currentLeft = region.X + margin.X;
            float currentTop = region.Bottom - resultsHeight;
            foreach (var result in results)
            {
                var grid = new PdfGrid();
                grid.Columns.Add();
                grid.Columns[0].Width = columnWidth - margin.X;
                grid.AllowCrossPages = false;

                AddSummaryRow(grid, _labelStyle, _valueStyle, Common.Strings.Properties.BranoTroStrings.SampleNameLabel, result.SampleName);
                foreach (var item in result.GetResults())
                {
                    AddSummaryRow(grid, _labelStyle, _valueStyle, item.Item1, item.Item2);
                }

                grid.Draw(page, new PointF(currentLeft, currentTop));
                currentLeft += columnWidth;
            }
        }
    }
}
