// Stand-in for Spire.Pdf, handing the work to PDFsharp; written from this repo's callers.
// Spire.Pdf.Grid as BranoTro.Reports PDFReportGenerator uses it: a grid of styled cells drawn at a point, rows as high as
// their wrapped text plus padding.
using System.Collections.Generic;
using System.Drawing;
using Spire.Pdf.Graphics;

namespace Spire.Pdf.Grid
{
    public class PdfGridCellStyle
    {
        public PdfFontBase Font { get; set; }
        public PdfBrush TextBrush { get; set; }
        public PdfStringFormat StringFormat { get; set; }
        public PdfPaddings CellPadding { get; set; }
        public PdfBorders Borders { get; set; }
    }

    public class PdfGridCell
    {
        public object Value { get; set; }
        public PdfGridCellStyle Style { get; set; }
    }

    public class PdfGridCellCollection
    {
        private readonly List<PdfGridCell> _cells = new List<PdfGridCell>();

        internal PdfGridCellCollection(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _cells.Add(new PdfGridCell());
            }
        }

        public PdfGridCell this[int index] { get { return _cells[index]; } }

        public int Count { get { return _cells.Count; } }
    }

    public class PdfGridRow
    {
        internal PdfGridRow(int columnCount)
        {
            Cells = new PdfGridCellCollection(columnCount);
        }

        public PdfGridCellCollection Cells { get; }
    }

    public class PdfGridRowCollection
    {
        private readonly PdfGrid _grid;
        private readonly List<PdfGridRow> _rows = new List<PdfGridRow>();

        internal PdfGridRowCollection(PdfGrid grid)
        {
            _grid = grid;
        }

        /// <summary>Adds a row with one cell per column defined so far.</summary>
        public PdfGridRow Add()
        {
            var row = new PdfGridRow(_grid.Columns.Count);
            _rows.Add(row);
            return row;
        }

        internal IEnumerable<PdfGridRow> All { get { return _rows; } }
    }

    public class PdfGridColumn
    {
        public float Width { get; set; }
    }

    public class PdfGridColumnCollection
    {
        private readonly List<PdfGridColumn> _columns = new List<PdfGridColumn>();

        public PdfGridColumn Add()
        {
            var column = new PdfGridColumn();
            _columns.Add(column);
            return column;
        }

        public PdfGridColumn this[int index] { get { return _columns[index]; } }

        public int Count { get { return _columns.Count; } }
    }

    public class PdfGrid
    {
        private static readonly PdfFontBase _defaultFont = new PdfTrueTypeFont("Helvetica", 8f);

        public PdfGrid()
        {
            Rows = new PdfGridRowCollection(this);
        }

        public PdfGridColumnCollection Columns { get; } = new PdfGridColumnCollection();

        public PdfGridRowCollection Rows { get; }

        /// <summary>False keeps the grid on the page it is drawn on; rows past the page end are cut off.</summary>
        public bool AllowCrossPages { get; set; }

        /// <summary>
        /// Draw never reads AllowCrossPages and returns nothing, so every row goes on this one page
        /// and the caller learns nothing about where the grid ended. Spire.Pdf's Draw can carry the
        /// grid on to following pages and returns a layout result.
        /// </summary>
        public void Draw(PdfPageBase page, PointF location)
        {
            float top = location.Y;
            foreach (var row in Rows.All)
            {
                float rowHeight = 0f;
                for (int i = 0; i < row.Cells.Count; i++)
                {
                    rowHeight = System.Math.Max(rowHeight, CellHeight(row.Cells[i], Columns[i].Width));
                }

                float left = location.X;
                for (int i = 0; i < row.Cells.Count; i++)
                {
                    var cell = row.Cells[i];
                    var style = cell.Style ?? new PdfGridCellStyle();
                    var bounds = new RectangleF(left, top, Columns[i].Width, rowHeight);
                    var padding = style.CellPadding ?? new PdfPaddings(0, 0, 0, 0);
                    var box = new RectangleF(bounds.X + padding.Left, bounds.Y + padding.Top,
                        bounds.Width - padding.Left - padding.Right, bounds.Height - padding.Top - padding.Bottom);
                    page.Canvas.DrawString(cell.Value?.ToString() ?? string.Empty, style.Font ?? _defaultFont,
                        style.TextBrush ?? PdfBrushes.Black, box, style.StringFormat);
                    if (style.Borders?.All != null)
                    {
                        page.Canvas.DrawRectangle(style.Borders.All, bounds);
                    }
                    left += Columns[i].Width;
                }
                top += rowHeight;
            }
        }

        private static float CellHeight(PdfGridCell cell, float width)
        {
            var style = cell.Style ?? new PdfGridCellStyle();
            var font = style.Font ?? _defaultFont;
            var padding = style.CellPadding ?? new PdfPaddings(0, 0, 0, 0);
            var lines = TextLayout.Wrap(cell.Value?.ToString() ?? string.Empty, font, width - padding.Left - padding.Right,
                style.StringFormat?.WordWrap ?? PdfWordWrapType.Word);
            return padding.Top + lines.Count * font.LineHeight + padding.Bottom;
        }
    }
}
