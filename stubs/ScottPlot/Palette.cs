// Stand-in for ScottPlot 4's Palette (FromHtmlColors), the colours new series take in turn.
using System.Drawing;
using System.Linq;

namespace ScottPlot
{
    public class Palette
    {
        private readonly Color[] _colors;

        public Palette(Color[] colors)
        {
            _colors = colors == null || colors.Length == 0 ? new[] { Color.Blue } : colors;
        }

        public static Palette FromHtmlColors(string[] htmlColors)
        {
            return new Palette(htmlColors.Select(ColorTranslator.FromHtml).ToArray());
        }

        public Color GetColor(int index)
        {
            return _colors[index % _colors.Length];
        }
    }
}
