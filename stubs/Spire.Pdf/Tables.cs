// Stand-in for Spire.Pdf, handing the work to PDFsharp; written from this repo's callers.
// Spire.Pdf.Tables as BranoTro.Reports ReportGeneratorSolmetoCal uses it: a table over a string[][] data source whose first
// rows may be the header, drawn into a rectangle; when it does not fit it either fails (AllowCrossPages false)
// or continues on new pages of the same document, repeating the header.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Spire.Pdf.Graphics;

namespace Spire.Pdf.Tables
{
    public enum PdfHeaderSource
    {
        ColumnCaptions,
        Rows,
    }

    public class PdfCellStyle
    {
        public PdfFontBase Font { get; set; }
        public PdfStringFormat StringFormat { get; set; }
        public PdfBrush BackgroundBrush { get; set; }
    }

    public class PdfTableStyle
    {
        public float CellPadding { get; set; }
        public PdfPen BorderPen { get; set; } = new PdfPen(PdfBrushes.Black, 0.5f);
        public PdfCellStyle DefaultStyle { get; set; } = new PdfCellStyle { Font = new PdfTrueTypeFont("Helvetica", 8f) };
        public PdfCellStyle HeaderStyle { get; set; } = new PdfCellStyle();
        public PdfHeaderSource HeaderSource { get; set; }
        public int HeaderRowCount { get; set; }
        public bool ShowHeader { get; set; }
    }

    public class PdfColumn
    {
        public float Width { get; set; }
    }

    public class PdfColumnCollection
    {
        private readonly List<PdfColumn> _columns = new List<PdfColumn>();

        public PdfColumn this[int index] { get { return _columns[index]; } }

        public int Count { get { return _columns.Count; } }

        internal void Reset(int count)
        {
            _columns.Clear();
            for (int i = 0; i < count; i++)
            {
                _columns.Add(new PdfColumn());
            }
        }
    }

    public class BeginRowLayoutEventArgs : EventArgs
    {
        internal BeginRowLayoutEventArgs(int rowIndex)
        {
            RowIndex = rowIndex;
        }

        /// <summary>Index of the row in the data source (header rows included).</summary>
        public int RowIndex { get; }
    }

    public delegate void BeginRowLayoutEventHandler(object sender, BeginRowLayoutEventArgs args);

    public class PdfTable
    {
        private const string NotEnoughSpaceMessage = "can not draw table, because there is not enough space for it.";
        private string[][] _data = new string[0][];

        public PdfTableStyle Style { get; } = new PdfTableStyle();

        public PdfColumnCollection Columns { get; } = new PdfColumnCollection();

        public bool AllowCrossPages { get; set; }

        public event BeginRowLayoutEventHandler BeginRowLayout;

        /// <summary>Rows of cell texts (string[][]); setting it makes one column per cell of the widest row.</summary>
        public object DataSource
        {
            get { return _data; }
            set
            {
                // Only a sequence of string sequences is accepted here; a DataTable, which
                // Spire.Pdf's table also takes as its data source, fails this cast.
                _data = ((IEnumerable<IEnumerable<string>>)value).Select(r => r.ToArray()).ToArray();
                Columns.Reset(_data.Length == 0 ? 0 : _data.Max(r => r.Length));
            }
        }

        public void Draw(PdfPageBase page, RectangleF bounds)
        {
            int headerRows = Style.ShowHeader && Style.HeaderSource == PdfHeaderSource.Rows ? Math.Min(Style.HeaderRowCount, _data.Length) : 0;
            var widths = ColumnWidths(bounds.Width);
            var heights = _data.Select((row, i) => RowHeight(row, widths, i < headerRows)).ToArray();

            if (!AllowCrossPages && heights.Sum() > bounds.Height)
            {
                throw new Exception(NotEnoughSpaceMessage);
            }

            float top = bounds.Y;
            float bottom = bounds.Bottom;
            for (int i = 0; i < _data.Length; i++)
            {
                BeginRowLayout?.Invoke(this, new BeginRowLayoutEventArgs(i));
                if (i >= headerRows && top + heights[i] > bottom && top > bounds.Y)
                {
                    // Next page: start at the top of its client area and repeat the header rows.
                    page = page.Document.Pages.Add();
                    top = 0f;
                    bottom = page.GetClientSize().Height;
                    for (int h = 0; h < headerRows; h++)
                    {
                        DrawRow(page, h, bounds.X, top, widths, heights[h], true);
                        top += heights[h];
                    }
                }
                DrawRow(page, i, bounds.X, top, widths, heights[i], i < headerRows);
                top += heights[i];
            }
        }

        /// <summary>The columns' widths are relative: the columns share the table's width in their proportions (equal when none is set).</summary>
        private float[] ColumnWidths(float totalWidth)
        {
            var widths = new float[Columns.Count];
            float sum = 0f;
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = Columns[i].Width;
                sum += widths[i];
            }
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = sum > 0f ? totalWidth * widths[i] / sum : totalWidth / widths.Length;
            }
            return widths;
        }

        private PdfFontBase FontFor(bool header)
        {
            return (header ? Style.HeaderStyle?.Font : null) ?? Style.DefaultStyle.Font;
        }

        private PdfStringFormat FormatFor(bool header)
        {
            return (header ? Style.HeaderStyle?.StringFormat : Style.DefaultStyle.StringFormat) ?? Style.DefaultStyle.StringFormat;
        }

        private float RowHeight(string[] row, float[] widths, bool header)
        {
            var font = FontFor(header);
            float pad = Style.CellPadding;
            int lines = 1;
            for (int c = 0; c < row.Length; c++)
            {
                lines = Math.Max(lines, TextLayout.Wrap(row[c], font, widths[c] - 2 * pad, FormatFor(header)?.WordWrap ?? PdfWordWrapType.Word).Count);
            }
            return lines * font.LineHeight + 2 * pad;
        }

        private void DrawRow(PdfPageBase page, int index, float left, float top, float[] widths, float height, bool header)
        {
            var row = _data[index];
            float pad = Style.CellPadding;
            for (int c = 0; c < widths.Length; c++)
            {
                var bounds = new RectangleF(left, top, widths[c], height);
                var background = header ? Style.HeaderStyle?.BackgroundBrush : Style.DefaultStyle.BackgroundBrush;
                if (background != null)
                {
                    page.Canvas.DrawRectangle(background, bounds);
                }
                if (c < row.Length)
                {
                    var box = new RectangleF(bounds.X + pad, bounds.Y + pad, bounds.Width - 2 * pad, bounds.Height - 2 * pad);
                    page.Canvas.DrawString(row[c] ?? string.Empty, FontFor(header), PdfBrushes.Black, box, FormatFor(header));
                }
                if (Style.BorderPen != null)
                {
                    page.Canvas.DrawRectangle(Style.BorderPen, bounds);
                }
                left += widths[c];
            }
        }
    }
}
