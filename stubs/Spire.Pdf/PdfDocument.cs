// Stand-in for Spire.Pdf, handing the work to PDFsharp; written from this repo's callers.
// Spire.Pdf document model as BranoTro.Reports uses it: a document with page settings, page templates
// (header/footer/side bands) and pages whose canvases record drawing; SaveToFile renders everything with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Spire.Pdf.Graphics;

namespace Spire.Pdf
{
    public enum PdfPageOrientation
    {
        Portrait,
        Landscape,
    }

    public static class PdfPageSize
    {
        /// <summary>A4 portrait in points.</summary>
        public static readonly SizeF A4 = new SizeF(595f, 842f);
    }

    public class PdfPageSettings
    {
        private SizeF _size = PdfPageSize.A4;
        private PdfPageOrientation _orientation = PdfPageOrientation.Portrait;

        public SizeF Size
        {
            get { return _size; }
            set { _size = value; ApplyOrientation(); }
        }

        /// <summary>Landscape turns the page size so that it is wider than high.</summary>
        public PdfPageOrientation Orientation
        {
            get { return _orientation; }
            set { _orientation = value; ApplyOrientation(); }
        }

        public PdfMargins Margins { get; set; } = new PdfMargins(0);

        private void ApplyOrientation()
        {
            bool wide = _size.Width > _size.Height;
            if ((_orientation == PdfPageOrientation.Landscape) != wide && _size.Width != _size.Height)
            {
                _size = new SizeF(_size.Height, _size.Width);
            }
        }
    }

    /// <summary>A band drawn on every page (header, footer, left or right margin).</summary>
    public class PdfPageTemplateElement
    {
        public PdfPageTemplateElement(float width, float height)
        {
            Width = width;
            Height = height;
        }

        internal float Width { get; }
        internal float Height { get; }

        /// <summary>False draws the band under the page content.</summary>
        public bool Foreground { get; set; }

        public PdfCanvas Graphics { get; } = new PdfCanvas();
    }

    public class PdfDocumentTemplate
    {
        public PdfPageTemplateElement Top { get; set; }
        public PdfPageTemplateElement Bottom { get; set; }
        public PdfPageTemplateElement Left { get; set; }
        public PdfPageTemplateElement Right { get; set; }
    }

    public class PdfPageBase
    {
        private readonly PdfDocument _document;

        internal PdfPageBase(PdfDocument document, SizeF size, int sourceIndex)
        {
            _document = document;
            Size = size;
            SourceIndex = sourceIndex;
        }

        internal PdfDocument Document { get { return _document; } }

        /// <summary>Index of the page in the loaded file, or -1 for a page added here.</summary>
        internal int SourceIndex { get; }

        public SizeF Size { get; }

        /// <summary>
        /// Drawing surface; on an added page its origin is the top-left corner of the client area
        /// (inside the margins and template bands), on a loaded page the page corner.
        /// </summary>
        public PdfCanvas Canvas { get; } = new PdfCanvas();

        public SizeF GetClientSize()
        {
            if (SourceIndex >= 0)
            {
                return Size;
            }
            var origin = _document.ClientOrigin();
            var t = _document.Template;
            var m = _document.PageSettings.Margins;
            float width = Size.Width - origin.X - m.Right - (t.Right?.Width ?? 0f);
            float height = Size.Height - origin.Y - m.Bottom - (t.Bottom?.Height ?? 0f);
            return new SizeF(width, height);
        }
    }

    public class PdfPageCollection
    {
        private readonly PdfDocument _document;
        private readonly List<PdfPageBase> _pages = new List<PdfPageBase>();

        internal PdfPageCollection(PdfDocument document)
        {
            _document = document;
        }

        public int Count { get { return _pages.Count; } }

        public PdfPageBase this[int index] { get { return _pages[index]; } }

        /// <summary>Adds a page of the document's current page size.</summary>
        public PdfPageBase Add()
        {
            var page = new PdfPageBase(_document, _document.PageSettings.Size, -1);
            _pages.Add(page);
            return page;
        }

        public void RemoveAt(int index)
        {
            _pages.RemoveAt(index);
        }

        internal void AddLoaded(SizeF size, int sourceIndex)
        {
            _pages.Add(new PdfPageBase(_document, size, sourceIndex));
        }

        internal void Clear()
        {
            _pages.Clear();
        }

        internal IEnumerable<PdfPageBase> All { get { return _pages; } }
    }

    public class PdfDocument : IDisposable
    {
        private byte[] _source;

        public PdfDocument()
        {
            FontSetup.Ensure();
            Pages = new PdfPageCollection(this);
        }

        public PdfPageSettings PageSettings { get; } = new PdfPageSettings();

        public PdfDocumentTemplate Template { get; } = new PdfDocumentTemplate();

        public PdfPageCollection Pages { get; }

        /// <summary>Opens an existing PDF; drawing on its pages is added on top when saved.</summary>
        public void LoadFromFile(string filename)
        {
            Close();
            _source = File.ReadAllBytes(filename);
            using (var doc = PdfReader.Open(new MemoryStream(_source), PdfDocumentOpenMode.Import))
            {
                for (int i = 0; i < doc.PageCount; i++)
                {
                    var p = doc.Pages[i];
                    Pages.AddLoaded(new SizeF((float)p.Width.Point, (float)p.Height.Point), i);
                }
            }
        }

        public void SaveToFile(string filename)
        {
            var output = _source != null
                ? PdfReader.Open(new MemoryStream(_source), PdfDocumentOpenMode.Modify)
                : new PdfSharp.Pdf.PdfDocument();
            using (output)
            {
                var kept = new HashSet<int>(Pages.All.Where(x => x.SourceIndex >= 0).Select(x => x.SourceIndex));
                for (int i = output.PageCount - 1; i >= 0; i--)
                {
                    if (!kept.Contains(i))
                    {
                        output.Pages.RemoveAt(i);
                    }
                }

                int next = 0;
                foreach (var page in Pages.All)
                {
                    if (page.SourceIndex >= 0)
                    {
                        using (var g = XGraphics.FromPdfPage(output.Pages[next++], XGraphicsPdfPageOptions.Append))
                        {
                            page.Canvas.Render(g);
                        }
                    }
                    else
                    {
                        var target = output.AddPage();
                        target.Width = XUnit.FromPoint(page.Size.Width);
                        target.Height = XUnit.FromPoint(page.Size.Height);
                        using (var g = XGraphics.FromPdfPage(target))
                        {
                            RenderAddedPage(g, page);
                        }
                    }
                }
                output.Save(filename);
            }
        }

        public void Close()
        {
            Pages.Clear();
            _source = null;
        }

        public void Dispose()
        {
            Close();
        }

        internal PointF ClientOrigin()
        {
            var m = PageSettings.Margins;
            return new PointF(m.Left + (Template.Left?.Width ?? 0f), m.Top + (Template.Top?.Height ?? 0f));
        }

        private void RenderAddedPage(XGraphics g, PdfPageBase page)
        {
            RenderTemplates(g, page.Size, false);

            var origin = ClientOrigin();
            var state = g.Save();
            g.TranslateTransform(origin.X, origin.Y);
            page.Canvas.Render(g);
            g.Restore(state);

            RenderTemplates(g, page.Size, true);
        }

        private void RenderTemplates(XGraphics g, SizeF pageSize, bool foreground)
        {
            RenderTemplate(g, Template.Top, 0f, 0f, foreground);
            RenderTemplate(g, Template.Bottom, 0f, pageSize.Height - (Template.Bottom?.Height ?? 0f), foreground);
            RenderTemplate(g, Template.Left, 0f, 0f, foreground);
            RenderTemplate(g, Template.Right, pageSize.Width - (Template.Right?.Width ?? 0f), 0f, foreground);
        }

        private static void RenderTemplate(XGraphics g, PdfPageTemplateElement element, float x, float y, bool foreground)
        {
            if (element == null || element.Foreground != foreground)
            {
                return;
            }
            var state = g.Save();
            g.TranslateTransform(x, y);
            element.Graphics.Render(g);
            g.Restore(state);
        }
    }
}
