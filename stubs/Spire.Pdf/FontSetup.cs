// Stand-in for Spire.Pdf, handing the work to PDFsharp; written from this repo's callers.
// PDFsharp's core build finds no system fonts by itself on Linux, so every family the reports name
// (Roboto, Century Gothic, ...) is drawn with one sans-serif face: DejaVu Sans where Debian's fonts-dejavu-core
// is installed, Arial from the Windows font folder, else the Segoe WP face that ships inside the PDFsharp package.
using System;
using System.IO;
using PdfSharp.Fonts;

namespace Spire.Pdf
{
    internal static class FontSetup
    {
        private static readonly object _sync = new object();

        internal static void Ensure()
        {
            lock (_sync)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new SansFontResolver();
                }
            }
        }
    }

    internal class SansFontResolver : IFontResolver
    {
        private const string RegularFace = "StandIn-Sans";
        private const string BoldFace = "StandIn-Sans-Bold";

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            // Italic is simulated (slanted) by PDFsharp; bold uses the bold face.
            return new FontResolverInfo(bold ? BoldFace : RegularFace, false, italic);
        }

        public byte[] GetFont(string faceName)
        {
            bool bold = faceName == BoldFace;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string windowsFonts = string.IsNullOrEmpty(windows) ? "/nonexistent" : Path.Combine(windows, "Fonts");
            string[] candidates = bold
                ? new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf", Path.Combine(windowsFonts, "arialbd.ttf") }
                : new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(windowsFonts, "arial.ttf") };
            foreach (var file in candidates)
            {
                if (File.Exists(file))
                {
                    return File.ReadAllBytes(file);
                }
            }
            return bold ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
        }
    }
}
