/*
 * Builds a landscape A4 PDF report with Spire.PDF, placing each table or image on its own page
 * under a shared header and footer. It splits the output over numbered files whenever the library
 * rejects another page with its page-limit message. Callers start with Initialize and AddHeader,
 * add content with AddTable, AddImage or AddSummaryPage, and close each file with CompleteReport,
 * which adds the footer, saves and disposes the document. On overflow, the handlers finish the
 * current file, reinitialize with the running file count, redraw the header and retry the
 * remaining content. Once all files are written, UpdateSummaryPage lists them on the first file's
 * first page and AddPageNumbers stamps running page numbers across them, both reading the files
 * back from disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using Spire.Pdf.Tables;

namespace BranoTro.Reports
{
    /// <summary>
    /// Holds one open PdfDocument at a time; every drawing method throws while _doc is null, which
    /// is the state before Initialize and after Dispose or CompleteReport.
    /// </summary>
    public class ReportGeneratorSolmetoCal : IReportGeneratorSolmetoCal, IDisposable
    {
        private PdfDocument _doc;
        /// <summary>
        /// Layout margins kept apart from the page settings, which are zeroed; they keep their
        /// values after Dispose, which UpdateSummaryPage relies on.
        /// </summary>
        private PdfMargins _margins;
        /// <summary>
        /// Set by TableOnBeginRowLayout while a table draws, and read on overflow to decide how
        /// many content rows already went into the finished file; set to 1 when no row was drawn.
        /// </summary>
        private int _rowIndex;

        /// <summary>
        /// Base path of the first output file; continuation files take the same directory and
        /// extension with an _N suffix on the name.
        /// </summary>
        private string _reportPathAndName;
        private string _reportName;
        private string _reportVersion;
        private string _limitVersion;
        private bool _limitChecksumMatches;

        /// <summary>
        /// Counts the files saved so far, and so also gives the suffix of the file being built: 0
        /// means the unnumbered base name, 2 means name_2.
        /// </summary>
        private int _reportFileCount;

        /// <summary>Product name shown in the report header; the SolmetoCal app sets it from its title.</summary>
        public static string SoftwareTitle { get; set; } = "SolmetoCal";

        const float SUMMARYWIDTH = 200f;
        /// <summary>
        /// Matched by exact text against exception messages from Pages.Add and table drawing; this
        /// message marks the library's page limit and triggers the split into a new numbered file.
        /// </summary>
        private const string PdfOverflowMessage = "Spire.PDF Free version is limited to 10 pages of PDF. This limitation is enforced during loading and creating files.When converting PDF to Image, the first 3 pages of PDF files will be converted to Image format successfully.";
        /// <summary>
        /// Exact text of the exception raised when a table drawn without cross-page layout does not
        /// fit; AddTable answers it by retrying with cross-page layout allowed.
        /// </summary>
        private const string NotEnoughSpaceMessage = "can not draw table, because there is not enough space for it.";


        /// <summary>
        /// Starts the first file of a report, so the file count begins at 0 and the first file
        /// keeps the unnumbered name.
        /// </summary>
        public Task Initialize(string reportVersion, string reportPathAndName, string reportName, string limitVersion, bool limitChecksumMatches)
        {
            return Initialize(reportVersion, reportPathAndName, reportName, limitVersion, limitChecksumMatches, 0);
        }

        /// <summary>
        /// Also reused by the overflow handlers with the current file count, so a continuation file
        /// gets the next suffix; on that path CompleteReport has already disposed the previous
        /// document.
        /// </summary>
        private Task Initialize(string reportVersion, string reportPathAndName, string reportName, string limitVersion, bool limitChecksumMatches, int fileCount)
        {
            _doc = new PdfDocument();
            _doc.PageSettings.Size = PdfPageSize.A4;
            _doc.PageSettings.Orientation = PdfPageOrientation.Landscape;
            _doc.PageSettings.Margins = new PdfMargins(0);

            // With zero page margins, the left and right template strips, each as wide as its
            // margin and as tall as the page, keep body content off the sides.
            _margins = new PdfMargins(10,50, 10, 10);
            _doc.Template.Left = new PdfPageTemplateElement(_margins.Left, _doc.PageSettings.Size.Height);
            _doc.Template.Right = new PdfPageTemplateElement(_margins.Right, _doc.PageSettings.Size.Height);

            _reportVersion = reportVersion;
            _reportName = reportName;
            _reportPathAndName = reportPathAndName;
            _limitVersion = limitVersion;
            _limitChecksumMatches = limitChecksumMatches;

            _reportFileCount = fileCount;
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Builds the top template band, the full page width by the 50-point top margin, with the
        /// logo on the left, version text in the middle and the title on the right, above a grey
        /// line along its bottom edge. It needs Initialize first, and the overflow handlers call it
        /// again for each new file.
        /// </summary>
        public Task AddHeader(string reportName, string reportVersion, string limitVersion, bool limitChecksumMatches)
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }

            var pageSize = _doc.PageSettings.Size;
            PdfPageTemplateElement element = new PdfPageTemplateElement(pageSize.Width, _margins.Top);
            element.Foreground = false;
            var bounds = new RectangleF(
                _margins.Left,
                0,
                pageSize.Width - _margins.Left - _margins.Right,
                _margins.Top
            );
            
            // Draw left logo
            var logoImage = PdfImage.FromImage(ReportResources.logo);
            var logoHeight = 16f;
            // Width keeps the logo's aspect ratio: a 300 by 100 image at height 16 is drawn 48
            // wide.
            var logoWidth = logoHeight * ((float)logoImage.Width / (float)logoImage.Height);
            // Centred vertically in the band, then pushed 10 points down; both texts below use the
            // same offset so all three items share a line.
            element.Graphics.DrawImage(logoImage, bounds.Left, (bounds.Height - logoHeight)/2f + 10, logoWidth, logoHeight);
            
            // Draw border
            var border = new PdfPen(PdfBrushes.Gray, 1f);
            element.Graphics.DrawLine(border, bounds.Left, bounds.Bottom, bounds.Right, bounds.Bottom);
            
            // Draw versions
            var fontVersion = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular));
            PdfStringFormat format = new PdfStringFormat(PdfTextAlignment.Left);
            // Example: reportVersion "2", limitVersion "5" and a checksum mismatch give "Report
            // Version (2) - Limits Version (5 - Modified)"; an empty reportVersion drops the first
            // part.
            var textVersion = (reportVersion != string.Empty ? "Report Version (" + reportVersion + ") - " : "") + "Limits Version (" + limitVersion + (limitChecksumMatches ? "" : " - Modified") + ")";
            var textVersionSize = fontVersion.MeasureString(textVersion, format);
            // Centred about half the content width by subtracting half the measured text width.
            element.Graphics.DrawString(textVersion, fontVersion, PdfBrushes.Gray, (bounds.Right - bounds.Left)/2f - textVersionSize.Width/2, (_margins.Top - textVersionSize.Height)/2f + 10, format);

            // Draw right logo text
            var fontLogo = new PdfTrueTypeFont(new Font("CenturyGothic", 12f, FontStyle.Bold));
            var textLogo = $"{SoftwareTitle} - {reportName}";
            var textLogoSize = fontLogo.MeasureString(textLogo, format);
            // Right-aligned by starting at the band's right edge minus the measured text width.
            element.Graphics.DrawString(textLogo, fontLogo, PdfBrushes.Gray, bounds.Right - textLogoSize.Width, (_margins.Top - textLogoSize.Height)/2f + 10, format);
            
            // Append completed element to doc template
            _doc.Template.Top = element;
            
            // Assigning Template.Top replaces any earlier header, so calling this again redraws
            // the header rather than stacking a second one.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the bottom template band, 10 points tall, with the given name on the left, the
        /// current local time centred and a small logo on the right, below a grey line on its top
        /// edge. CompleteReport calls it just before saving, so each file shows its own numbered
        /// name and save time; a null filename leaves that slot blank.
        /// </summary>
        public Task AddFooter(string filename)
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }
            
            var pageSize = _doc.PageSettings.Size;
            PdfPageTemplateElement element = new PdfPageTemplateElement(pageSize.Width, _margins.Bottom);
            element.Foreground = false;
            var bounds = new RectangleF(
                _margins.Left, 
                0, 
                pageSize.Width - _margins.Left - _margins.Right, 
                _margins.Bottom
            );

            // Draw right logo
            var logoImage = PdfImage.FromImage(ReportResources.logo);
            var logoHeight = 10f;
            var logoWidth = logoHeight * ((float)logoImage.Width / (float)logoImage.Height);
            // The logo ends at the band's right edge and is centred vertically.
            element.Graphics.DrawImage(logoImage, bounds.Right - logoWidth, bounds.Top + (bounds.Height - logoHeight)/2f, logoWidth, logoHeight);
            
            // Draw border
            var border = new PdfPen(PdfBrushes.Gray, 1f);
            element.Graphics.DrawLine(border, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
            
            // Draw filename
            var font = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular));
            PdfStringFormat format = new PdfStringFormat(PdfTextAlignment.Left);
            var text = filename ?? "";
            var size = font.MeasureString(text, format);
            element.Graphics.DrawString(text, font, PdfBrushes.Gray, bounds.Left, (bounds.Height - size.Height)/2f, format);
            
            // Draw date
            PdfStringFormat format2 = new PdfStringFormat(PdfTextAlignment.Center);
            // Local time as day, three-letter month, four-digit year and a 24-hour clock with
            // seconds.
            var text2 = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") ?? "";
            var size2 = font.MeasureString(text2, format2);
            size = font.MeasureString(text2, format);
            // Centred horizontally by subtracting half the width measured with centre alignment.
            element.Graphics.DrawString(text2, font, PdfBrushes.Gray, bounds.Left + (bounds.Right - bounds.Left)/2f - size2.Width/2f, (bounds.Height - size.Height)/2f, format);
            
            // Append completed element to doc template
            _doc.Template.Bottom = element;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds an empty page for the summary; UpdateSummaryPage later writes the file list onto
        /// the first page of the first file, which is this page when it is added first.
        /// </summary>
        public async Task AddSummaryPage()
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }
            
            _doc.Pages.Add();
        }

        /// <summary>
        /// Adds a new page and draws the table from headers and contents, with an optional heading
        /// above it. When columnWidths is given, it sets one width in points per column; when null,
        /// the widths are measured. Two library errors are recovered: the page limit, by continuing
        /// the remaining rows in a new file, and lack of space, by retrying on a fresh page with
        /// cross-page layout.
        /// </summary>
        public async Task AddTable(List<string> headers, List<double> columnWidths, List<List<string>> contents, string heading = null, bool allowCrossPages = false)
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }

            var borderBrush = new PdfSolidBrush(new PdfRGBColor(Color.Black));
            var format = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);
            
            PdfPageBase page = null;
            try
            {
                page = _doc.Pages.Add();
            }
            catch (Exception e)
            {
                // The page limit was reached before any row was drawn, so every content row moves
                // to the next file; _rowIndex 1 makes the handler skip 1 - 1 = 0 rows.
                if (e.Message != PdfOverflowMessage)
                {
                    throw;
                }
                _rowIndex = 1;
                await HandleTablePageOverflow(headers, columnWidths, contents, heading);
                return;
            }

            var pageSize = page.GetClientSize();
            var bounds = new RectangleF(0, 0, SUMMARYWIDTH, pageSize.Height);
            var position = new PointF(10, 10);

            float y = bounds.Y + position.Y;
            var x = bounds.X;
            var offsetx = position.X;

            // The header row sits at index 0 ahead of the content rows because the table takes its
            // header from the first data row (HeaderSource Rows, HeaderRowCount 1).
            var data = new string[contents.Count + 1][];
            data[0] = headers.ToArray();
            for (int i = 0; i < contents.Count; i++)
            {
                data[i + 1] = contents[i].ToArray();
            }

            var table = new PdfTable();
            table.Style.CellPadding = 2;
            table.Style.BorderPen = new PdfPen(borderBrush, 0.75f);
            table.Style.HeaderStyle.StringFormat = format;
            table.Style.HeaderSource = PdfHeaderSource.Rows;
            table.Style.HeaderRowCount = 1;
            table.Style.ShowHeader = true;
            table.Style.HeaderStyle.BackgroundBrush = new PdfSolidBrush(new PdfRGBColor(62, 180, 190));
            table.DataSource = data;
            table.Style.DefaultStyle.StringFormat = format;
            table.AllowCrossPages = allowCrossPages;

            if (heading != null)
            {
                var fontHeading = new PdfTrueTypeFont(new Font("Roboto", 12f, FontStyle.Regular));
                var formatHeading = new PdfStringFormat(PdfTextAlignment.Left);
                var size = fontHeading.MeasureString(heading, formatHeading);
                // The heading is drawn at x 0, and y moves down by its height so the table starts
                // below it.
                page.Canvas.DrawString(heading, fontHeading, borderBrush, 0, y, formatHeading);
                y += size.Height;
            }

            if (columnWidths == null)
            {
                // Without given widths each column's share of the table follows its widest cell,
                // with headers padded by 5 points; rows longer than the header list would run past
                // the widths list.
                columnWidths = CalculateTableColumnWidths(headers, contents, table.Style.DefaultStyle.Font);
            }

            // Each width entry needs a matching table column, so the list must not be longer than
            // the header row.
            for (int i = 0; i < columnWidths.Count; i++)
            {
                table.Columns[i].Width = (float)columnWidths[i];
            }

            // Tracks the row being laid out so that an overflow during drawing knows where to
            // resume.
            table.BeginRowLayout += TableOnBeginRowLayout;
            try
            {
                // The draw area spans the width between the side margins and runs from below the
                // heading down to the space left by the top and bottom margins, less 10 points.
                table.Draw(page, new RectangleF(0, y, page.Size.Width - _margins.Left - _margins.Right, page.Size.Height - _margins.Bottom - _margins.Top - y - 10));
            }
            catch (Exception e)
            {
                if (e.Message == PdfOverflowMessage)
                {
                    // Resumes in a new file from contents index _rowIndex - 1, keeping the
                    // computed widths so the columns match across files.
                    await HandleTablePageOverflow(headers, columnWidths, contents, heading);
                }
                else if (e.Message == NotEnoughSpaceMessage)
                {
                    // Drops the page this call added, then retries; the retry adds its own page
                    // and, with cross-page layout on, may spread the table over several pages,
                    // which can in turn reach the page limit.
                    var pageCount = _doc.Pages.Count;
                    _doc.Pages.RemoveAt(pageCount - 1);
                    await AddTable(headers, columnWidths, contents, heading, true);
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // Unsubscribes on every path, including after the recursive retries.
                table.BeginRowLayout -= TableOnBeginRowLayout;
            }
        }
        
        private void TableOnBeginRowLayout(object sender, BeginRowLayoutEventArgs args)
        {
            _rowIndex = args.RowIndex;
        }

        private async Task HandleTablePageOverflow(List<string> headers, List<double> columnWidths, List<List<string>> contents, string heading = null)
        {
            // The page that failed to be added was never created, so every page in the document,
            // including any holding drawn rows, is kept in the saved file.
            // Saves the current file under the next numbered name, increments _reportFileCount and
            // disposes _doc; Initialize below must follow it so a fresh document exists.
            await CompleteReport();
            
            // Example: _rowIndex 1 keeps all rows; _rowIndex 6 skips the first five content rows
            // and carries the rest into the new file.
            var newContent = contents.Skip(_rowIndex - 1).ToList();
            // Passing _reportFileCount, already incremented by CompleteReport, gives the new
            // document the next suffix: after the base file is saved the count is 1, so this file
            // saves as name_1.
            Initialize(_reportVersion, _reportPathAndName, _reportName, _limitVersion, _limitChecksumMatches, _reportFileCount);
            await AddHeader(_reportName, _reportVersion, _limitVersion, _limitChecksumMatches);
            // A new file may overflow again, which repeats the hand-off recursively until all rows
            // are placed.
            await AddTable(headers, columnWidths, newContent, heading);
        }

        /// <summary>
        /// Finishes the current file: the footer shows its numbered name, the document is saved in
        /// the base path's directory with its extension, and then disposed. For a base of rep.pdf,
        /// count 0 saves rep.pdf and count 2 saves rep_2.pdf. Initialize is needed before any
        /// further drawing.
        /// </summary>
        public async Task CompleteReport()
        {
            var pathWithoutExtension = Path.GetFileNameWithoutExtension(_reportPathAndName);
            var dir = Path.GetDirectoryName(_reportPathAndName);
            var extension = Path.GetExtension(_reportPathAndName);
            var filenameNumbered = _reportFileCount == 0 ? pathWithoutExtension : $"{pathWithoutExtension}_{_reportFileCount}"; 
            // Incremented before saving, so once this returns the count equals the number of files
            // written.
            _reportFileCount++;
            var path = Path.Combine(dir, filenameNumbered + extension);
            await AddFooter(filenameNumbered);
            await Save(path);
            Dispose();
        }

        /// <summary>
        /// Reopens the first file, writes a caption and then one file path per line at 10-point
        /// spacing on its first page, and saves it in place. It must run after the last
        /// CompleteReport, since it reads _reportFileCount and the saved files.
        /// </summary>
        public async Task UpdateSummaryPage()
        {
            PdfDocument doc = new PdfDocument();
            doc.LoadFromFile(_reportPathAndName);
            PdfTrueTypeFont font = new PdfTrueTypeFont(new Font("Roboto", 8f, FontStyle.Regular),true); 
            PdfBrush brush = PdfBrushes.Black;
            PdfPageBase page = doc.Pages[0];
            
            var pathWithoutExtension = Path.GetFileNameWithoutExtension(_reportPathAndName);
            var dir = Path.GetDirectoryName(_reportPathAndName);
            var extension = Path.GetExtension(_reportPathAndName);

            page.Canvas.DrawString("Documents included in the report:", font, brush, _margins.Left+50, _margins.Top+50);
            page.Canvas.DrawString(_reportPathAndName, font, brush, _margins.Left+50, _margins.Top+60);
            // Starts at 1 because the base file is already listed above; with a count of 3 it adds
            // name_1 at y 120 and name_2 at y 130.
            for (var i = 1; i < _reportFileCount; i++)
            {
                var numberedName = _reportFileCount == 0 ? pathWithoutExtension : $"{pathWithoutExtension}_{i}"; 
                var path = Path.Combine(dir, numberedName + extension);
                var size = font.MeasureString(path);
                

                page.Canvas.DrawString(path, font, brush, _margins.Left+50, _margins.Top+60+10*i);
            }
            doc.SaveToFile(_reportPathAndName);
        }

        /// <summary>
        /// Stamps "Page n of total" on every page of every saved file, reopening and saving each
        /// one. The total counts the last file's pages directly and adds 10 for each earlier file,
        /// and each page number is offset by 10 per earlier file.
        /// </summary>
        public async Task AddPageNumbers()
        {
            PdfDocument doc = new PdfDocument();
            var font = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular));
            var leftFormat = new PdfStringFormat(PdfTextAlignment.Left);

            var pathWithoutExtension = Path.GetFileNameWithoutExtension(_reportPathAndName);
            var dir = Path.GetDirectoryName(_reportPathAndName);
            var extension = Path.GetExtension(_reportPathAndName);

            var lastFilenameNumbered = _reportFileCount <= 1 ? pathWithoutExtension : $"{pathWithoutExtension}_{_reportFileCount-1}"; 
            var lastPath = Path.Combine(dir, lastFilenameNumbered + extension);
            
            doc.LoadFromFile(lastPath);
            // Example: three files with 4 pages in the last give 4 + 2 * 10 = 24.
            int pageTotalCount = doc.Pages.Count + ((_reportFileCount-1)*10);
            doc.Close();
            
            for (int c = 0; c < _reportFileCount; c++)
            {
                var filenameNumbered = c == 0 ? pathWithoutExtension : $"{pathWithoutExtension}_{c}"; 
                var path = Path.Combine(dir, filenameNumbered + extension);
                
                doc.LoadFromFile(path);
                doc.PageSettings.Orientation = PdfPageOrientation.Landscape;
                
                for (int i = 0; i < doc.Pages.Count; i++)
                {
                    // In that example, the first page of file index 2 reads "Page 21 of 24".
                    string text = $"Page {i + 1 + (c*10)} of {pageTotalCount}";

                    SizeF textSize = font.MeasureString(text);
                    
                    // Placed 120 points plus the text width in from the right edge and 10 points
                    // above the bottom, inside the footer band.
                    doc.Pages[i].Canvas.DrawString(text, font, PdfBrushes.Gray, doc.PageSettings.Size.Width - 120 - textSize.Width, doc.PageSettings.Size.Height - 10);
                }
                doc.SaveToFile(path);
                doc.Close();
            }
        }

        /// <summary>
        /// Gives each column the larger of its header width plus 5 and its widest cell. Example: a
        /// header measuring 10 starts at 15, and cells measuring 12 and 20 raise it to 20. Rows
        /// shorter than the header list leave the remaining columns at their header width.
        /// </summary>
        private List<double> CalculateTableColumnWidths(List<string> headers, List<List<string>> tableContents, PdfFontBase font)
        {
            var widths = new List<double>();
            
            for (int i = 0; i < headers.Count; i++)
            {
                string header = headers[i];
                float headerWidth = font.MeasureString(header).Width + 5;
                widths.Add(headerWidth);
            }

            foreach (var row in tableContents)
            {
                for (int i = 0; i < row.Count; i++)
                {
                    string cellValue = row[i];
                    float cellWidth = font.MeasureString(cellValue).Width;
                    widths[i] = Math.Max(widths[i], cellWidth);
                }
            }

            return widths;
        }

        /// <summary>
        /// Adds a page with an optional centred heading and the image scaled to fill the remaining
        /// height, centred horizontally; a page-limit error moves it to a new file. If the image
        /// cannot be loaded, red error text naming the path is drawn on the page instead of
        /// throwing.
        /// </summary>
        public async Task AddImage(string path, string heading = null)
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }
            
            PdfPageBase page = null;
            try
            {
                page = _doc.Pages.Add();
            }
            catch (Exception e)
            {
                if (e.Message != PdfOverflowMessage)
                {
                    throw;
                }
                await HandleImagePageOverflow(path, heading);
                return;
            }

            var pageSize = page.GetClientSize();
            var bounds = new RectangleF(0, 0, SUMMARYWIDTH, pageSize.Height);
            var position = new PointF(10, 10);

            float y = bounds.Y + position.Y;
            var x = bounds.X;
            var offsetx = position.X;

            // Half the width between the side margins, used as the horizontal centre for both the
            // heading and the image.
            float width = (pageSize.Width - _margins.Left -_margins.Right)/2f;
            var size = new SizeF(0, 0);
            if (!string.IsNullOrEmpty(heading))
            {
                var fontHeading = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular));
                var format = new PdfStringFormat(PdfTextAlignment.Center);
                size = fontHeading.MeasureString(heading, format);
                page.Canvas.DrawString(heading, fontHeading, PdfBrushes.Gray, width, y, format);
            }
            
            try
            {
                var image = PdfImage.FromFile(path);
                // Height fills from below the heading to the bottom margin, less 5 points; width
                // follows the aspect ratio, so an 800 by 400 image at height 300 is 600 wide and
                // starts 300 points left of the centre.
                var height = pageSize.Height - _margins.Bottom - y - size.Height - 5;
                var imageWidth = ((float)image.Width / (float)image.Height) * height;
                var offsetw = width - imageWidth/2f;
                page.Canvas.DrawImage(image, offsetw, y + size.Height, imageWidth, height);
            }
            catch (Exception e)
            {
                var fontLoadError = new PdfTrueTypeFont(new Font("Roboto", 10f, FontStyle.Regular));
                var format = new PdfStringFormat(PdfTextAlignment.Center);
                page.Canvas.DrawString("ERROR: Unable to load image: " + path, fontLoadError, PdfBrushes.Red, width, y + size.Height, format);
            }
        }
        
        /// <summary>
        /// Same file hand-off as for tables: save the current file, start the next one and add
        /// the image again.
        /// </summary>
        private async Task HandleImagePageOverflow(string path, string heading = null)
        {
            await CompleteReport();
            
            Initialize(_reportVersion, _reportPathAndName, _reportName, _limitVersion, _limitChecksumMatches, _reportFileCount);
            await AddHeader(_reportName, _reportVersion, _limitVersion, _limitChecksumMatches);
            await AddImage(path, heading);
        }

        /// <summary>
        /// Writes the open document to the given path and leaves it open; CompleteReport disposes
        /// it afterwards.
        /// </summary>
        public Task Save(string filePathAndName)
        {
            if (_doc == null)
            {
                throw new Exception("Report generator is not initialized");
            }
            _doc.SaveToFile(filePathAndName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nulling _doc makes the drawing methods throw until Initialize runs again, and makes a
        /// second Dispose call do nothing.
        /// </summary>
        public void Dispose()
        {
            _doc?.Dispose();
            _doc = null;
        }
    }
}
