// Stand-in for Spire.Pdf, handing the work to PDFsharp; written from this repo's callers.
// Spire.Pdf.Graphics as BranoTro.Reports uses it: fonts, brushes, pens, string formats, images and the
// canvas, whose Draw* calls are recorded and replayed on a PDFsharp XGraphics when the document is saved.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;

namespace Spire.Pdf.Graphics
{
    public class PdfMargins
    {
        public PdfMargins(float margin) : this(margin, margin, margin, margin) { }

        public PdfMargins(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }
    }

    public class PdfPaddings
    {
        public PdfPaddings(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public float Left { get; set; }
        public float Right { get; set; }
        public float Top { get; set; }
        public float Bottom { get; set; }
    }

    public class PdfBorders
    {
        /// <summary>The pen for all four sides of a cell.</summary>
        public PdfPen All { get; set; }
    }

    public enum PdfTextAlignment
    {
        Left,
        Center,
        Right,
    }

    public enum PdfVerticalAlignment
    {
        Top,
        Middle,
        Bottom,
    }

    public enum PdfWordWrapType
    {
        None,
        Word,
        Character,
    }

    public class PdfStringFormat
    {
        public PdfStringFormat(PdfTextAlignment alignment) : this(alignment, PdfVerticalAlignment.Top) { }

        public PdfStringFormat(PdfTextAlignment alignment, PdfVerticalAlignment lineAlignment)
        {
            Alignment = alignment;
            LineAlignment = lineAlignment;
        }

        public PdfTextAlignment Alignment { get; set; }
        public PdfVerticalAlignment LineAlignment { get; set; }
        public PdfWordWrapType WordWrap { get; set; } = PdfWordWrapType.Word;
    }

    public struct PdfRGBColor
    {
        public PdfRGBColor(byte r, byte g, byte b) : this(255, r, g, b) { }

        public PdfRGBColor(Color color) : this(color.A, color.R, color.G, color.B) { }

        private PdfRGBColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        internal byte A { get; }
        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }

        internal bool IsTransparent { get { return A == 0; } }

        internal XColor ToXColor()
        {
            return XColor.FromArgb(A, R, G, B);
        }
    }

    public abstract class PdfBrush
    {
        internal abstract PdfRGBColor Color { get; }

        /// <summary>Null for a fully transparent brush (nothing is painted).</summary>
        internal XBrush ToXBrush()
        {
            return Color.IsTransparent ? null : new XSolidBrush(Color.ToXColor());
        }
    }

    public class PdfSolidBrush : PdfBrush
    {
        private readonly PdfRGBColor _color;

        public PdfSolidBrush(PdfRGBColor color)
        {
            _color = color;
        }

        public PdfSolidBrush(Color color) : this(new PdfRGBColor(color)) { }

        internal override PdfRGBColor Color { get { return _color; } }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Transparent { get; } = new PdfSolidBrush(System.Drawing.Color.Transparent);
        public static PdfBrush Black { get; } = new PdfSolidBrush(System.Drawing.Color.Black);
        public static PdfBrush White { get; } = new PdfSolidBrush(System.Drawing.Color.White);
        public static PdfBrush Gray { get; } = new PdfSolidBrush(System.Drawing.Color.Gray);
        public static PdfBrush Gainsboro { get; } = new PdfSolidBrush(System.Drawing.Color.Gainsboro);
        public static PdfBrush Red { get; } = new PdfSolidBrush(System.Drawing.Color.Red);
    }

    public class PdfPen
    {
        public PdfPen(PdfBrush brush) : this(brush, 1f) { }

        public PdfPen(PdfBrush brush, float width)
        {
            Brush = brush;
            Width = width;
        }

        internal PdfBrush Brush { get; }
        internal float Width { get; }

        /// <summary>Null for a transparent pen (nothing is stroked).</summary>
        internal XPen ToXPen()
        {
            return Brush == null || Brush.Color.IsTransparent ? null : new XPen(Brush.Color.ToXColor(), Width);
        }
    }

    public static class PdfPens
    {
        public static PdfPen Gainsboro { get; } = new PdfPen(PdfBrushes.Gainsboro);
        public static PdfPen Teal { get; } = new PdfPen(new PdfSolidBrush(System.Drawing.Color.Teal));
    }

    public abstract class PdfFontBase
    {
        private XFont _xfont;

        protected PdfFontBase(string familyName, float size, bool bold, bool italic)
        {
            FontSetup.Ensure();
            FamilyName = familyName;
            Size = size;
            Bold = bold;
            Italic = italic;
        }

        internal string FamilyName { get; }
        public float Size { get; }
        internal bool Bold { get; }
        internal bool Italic { get; }

        internal XFont XFont
        {
            get
            {
                if (_xfont == null)
                {
                    var style = Bold && Italic ? XFontStyleEx.BoldItalic : Bold ? XFontStyleEx.Bold : Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
                    _xfont = new XFont(FamilyName, Size, style);
                }
                return _xfont;
            }
        }

        internal float LineHeight { get { return (float)XFont.GetHeight(); } }

        public SizeF MeasureString(string text)
        {
            return MeasureString(text, null);
        }

        /// <summary>Size of the text on one line per line break (no wrapping).</summary>
        public SizeF MeasureString(string text, PdfStringFormat format)
        {
            var lines = TextLayout.SplitLines(text);
            float width = 0f;
            foreach (var line in lines)
            {
                width = Math.Max(width, TextLayout.Width(line, this));
            }
            return new SizeF(width, lines.Count * LineHeight);
        }
    }

    /// <summary>
    /// A TrueType font named like a System.Drawing font; PDFsharp gets the face through the stand-in's font resolver.
    /// </summary>
    public class PdfTrueTypeFont : PdfFontBase
    {
        /// <summary>
        /// The unicode argument is ignored here, while Spire.Pdf uses it to choose whether the
        /// embedded font is Unicode-encoded; in this stub PDFsharp decides the encoding in both
        /// cases.
        /// </summary>
        public PdfTrueTypeFont(Font font, bool unicode) : base(font.Name, font.SizeInPoints, font.Bold, font.Italic) { }

        public PdfTrueTypeFont(Font font) : this(font, false) { }

        internal PdfTrueTypeFont(string familyName, float size) : base(familyName, size, false, false) { }
    }

    public class PdfImage
    {
        private readonly MemoryStream _data;

        private PdfImage(byte[] data)
        {
            _data = new MemoryStream(data);
            XImage = XImage.FromStream(_data);
            Width = XImage.PixelWidth;
            Height = XImage.PixelHeight;
        }

        internal XImage XImage { get; }

        public int Width { get; }
        public int Height { get; }

        public static PdfImage FromImage(Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                return new PdfImage(ms.ToArray());
            }
        }

        public static PdfImage FromFile(string path)
        {
            return new PdfImage(File.ReadAllBytes(path));
        }
    }

    /// <summary>
    /// Records drawing in points (origin top-left, y downwards); the document replays it on PDFsharp when saved.
    /// </summary>
    public class PdfCanvas
    {
        private readonly List<Action<XGraphics>> _operations = new List<Action<XGraphics>>();

        internal void Render(XGraphics g)
        {
            foreach (var op in _operations)
            {
                op(g);
            }
        }

        public void DrawImage(PdfImage image, float x, float y, float width, float height)
        {
            _operations.Add(g => g.DrawImage(image.XImage, x, y, width, height));
        }

        public void DrawImage(PdfImage image, PointF location, SizeF size)
        {
            DrawImage(image, location.X, location.Y, size.Width, size.Height);
        }

        public void DrawImage(PdfImage image, RectangleF bounds)
        {
            DrawImage(image, bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        public void DrawLine(PdfPen pen, float x1, float y1, float x2, float y2)
        {
            var xpen = pen.ToXPen();
            if (xpen != null)
            {
                _operations.Add(g => g.DrawLine(xpen, x1, y1, x2, y2));
            }
        }

        public void DrawRectangle(PdfPen pen, RectangleF rectangle)
        {
            var xpen = pen.ToXPen();
            if (xpen != null)
            {
                _operations.Add(g => g.DrawRectangle(xpen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
            }
        }

        public void DrawRectangle(PdfBrush brush, RectangleF rectangle)
        {
            var xbrush = brush.ToXBrush();
            if (xbrush != null)
            {
                _operations.Add(g => g.DrawRectangle(xbrush, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
            }
        }

        public void DrawString(string s, PdfFontBase font, PdfBrush brush, PointF point)
        {
            DrawString(s, font, brush, point.X, point.Y, null);
        }

        public void DrawString(string s, PdfFontBase font, PdfBrush brush, float x, float y)
        {
            DrawString(s, font, brush, x, y, null);
        }

        /// <summary>
        /// (x, y) is the top of the text; with centre or right alignment x is the centre or right end of each line.
        /// </summary>
        public void DrawString(string s, PdfFontBase font, PdfBrush brush, float x, float y, PdfStringFormat format)
        {
            var alignment = format?.Alignment ?? PdfTextAlignment.Left;
            float top = y;
            foreach (var line in TextLayout.SplitLines(s))
            {
                float width = TextLayout.Width(line, font);
                float left = alignment == PdfTextAlignment.Center ? x - width / 2f : alignment == PdfTextAlignment.Right ? x - width : x;
                DrawLineOfText(line, font, brush, left, top);
                top += font.LineHeight;
            }
        }

        /// <summary>Text wrapped and aligned inside a box (used by grid and table cells).</summary>
        internal void DrawString(string s, PdfFontBase font, PdfBrush brush, RectangleF box, PdfStringFormat format)
        {
            // This overload is internal in the stub, so code outside this assembly cannot call it,
            // whereas Spire.Pdf's PdfCanvas has a public DrawString that takes a layout rectangle
            // and a string format.
            var lines = TextLayout.Wrap(s, font, box.Width, format?.WordWrap ?? PdfWordWrapType.Word);
            float textHeight = lines.Count * font.LineHeight;
            var lineAlignment = format?.LineAlignment ?? PdfVerticalAlignment.Top;
            float top = lineAlignment == PdfVerticalAlignment.Middle ? box.Y + (box.Height - textHeight) / 2f
                : lineAlignment == PdfVerticalAlignment.Bottom ? box.Bottom - textHeight : box.Y;
            var alignment = format?.Alignment ?? PdfTextAlignment.Left;
            foreach (var line in lines)
            {
                float width = TextLayout.Width(line, font);
                float left = alignment == PdfTextAlignment.Center ? box.X + (box.Width - width) / 2f
                    : alignment == PdfTextAlignment.Right ? box.Right - width : box.X;
                DrawLineOfText(line, font, brush, left, top);
                top += font.LineHeight;
            }
        }

        private void DrawLineOfText(string line, PdfFontBase font, PdfBrush brush, float left, float top)
        {
            var xbrush = brush.ToXBrush();
            if (xbrush == null || string.IsNullOrEmpty(line))
            {
                return;
            }
            _operations.Add(g => g.DrawString(line, font.XFont, xbrush, left, top, XStringFormats.TopLeft));
        }
    }

    /// <summary>Line breaking and measuring for the canvas, grids and tables.</summary>
    internal static class TextLayout
    {
        private static readonly object _sync = new object();
        private static XGraphics _measure;

        internal static float Width(string text, PdfFontBase font)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }
            lock (_sync)
            {
                if (_measure == null)
                {
                    _measure = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
                }
                return (float)_measure.MeasureString(text, font.XFont).Width;
            }
        }

        internal static List<string> SplitLines(string text)
        {
            return new List<string>((text ?? string.Empty).Replace("\r\n", "\n").Split('\n'));
        }

        /// <summary>
        /// Breaks each line to fit width: Word breaks at spaces (a word longer than the width is cut by
        /// characters), Character breaks anywhere, None keeps the lines as they are.
        /// </summary>
        internal static List<string> Wrap(string text, PdfFontBase font, float width, PdfWordWrapType wrap)
        {
            var result = new List<string>();
            foreach (var line in SplitLines(text))
            {
                if (wrap == PdfWordWrapType.None || width <= 0f || Width(line, font) <= width)
                {
                    result.Add(line);
                    continue;
                }
                string current = string.Empty;
                if (wrap == PdfWordWrapType.Character)
                {
                    foreach (char c in line)
                    {
                        if (current.Length > 0 && Width(current + c, font) > width)
                        {
                            result.Add(current);
                            current = string.Empty;
                        }
                        current += c;
                    }
                }
                else
                {
                    foreach (var word in line.Split(' '))
                    {
                        string candidate = current.Length == 0 ? word : current + " " + word;
                        if (Width(candidate, font) <= width)
                        {
                            current = candidate;
                            continue;
                        }
                        if (current.Length > 0)
                        {
                            result.Add(current);
                        }
                        current = string.Empty;
                        foreach (char c in word)
                        {
                            if (current.Length > 0 && Width(current + c, font) > width)
                            {
                                result.Add(current);
                                current = string.Empty;
                            }
                            current += c;
                        }
                    }
                }
                result.Add(current);
            }
            return result;
        }
    }
}
