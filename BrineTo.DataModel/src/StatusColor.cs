/*
 * Describes a status LED color and its brightness. GetModulatedColor converts the stored RGB to
 * hue and saturation, replaces the brightness with the given value, and converts back to RGB.
 */
using System;
using System.Linq;

using System.Drawing;

using BranoTro.Common.DataModel;

namespace BrineTo.DataModel
{
    public class StatusColor
    {
        public LEDColorType DisplayType { get; set; }
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public double DisplayValue { get; set; }
        public bool IsSolid { get; set; }
        public double MaxDisplayValue { get; set; }
        public double MinDisplayValue { get; set; }

        public StatusColor()
        {
        }

        /// <summary>
        /// Max and min display values default to -1 when the caller omits them. Nothing in this
        /// class reads them.
        /// </summary>
        public StatusColor(LEDColorType displayType, int red, int green, int blue, double value, bool isSolid, double maxValue = -1, double minValue = -1)
        {
            DisplayType = displayType;
            Red = red;
            Green = green;
            Blue = blue;
            DisplayValue = value;
            IsSolid = isSolid;
            MaxDisplayValue = maxValue;
            MinDisplayValue = minValue;
        }

        public Color GetModulatedColor()
        {
            return GetModulatedColor(DisplayValue);
        }

        /// <summary>
        /// Only hue and saturation are taken from the stored color. The value argument becomes the
        /// brightness directly and is scaled by 255, so it must lie in 0..1. Red, Green and Blue
        /// must lie in 0..255, or Color.FromArgb throws.
        /// </summary>
        public Color GetModulatedColor(double value)
        {
            double hue = 0;
            double saturation = 0;
            double throwaway;
            Color lightColor = Color.FromArgb(Red, Green, Blue);
            // The stored color's own brightness is computed but discarded.
            ColorToHSV(lightColor, out hue, out saturation, out throwaway);
            return ColorFromHSV(hue, saturation, value);
        }

        private void ColorToHSV(Color color, out double hue, out double saturation, out double value)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            hue = color.GetHue();
            // Saturation is 1 - min/max. Black (max 0) is given saturation 0 to avoid dividing by
            // zero.
            saturation = (max == 0) ? (0) : (1d - (1d * min / max));
            value = max / 255d;
        }

        private Color ColorFromHSV(double hue, double saturation, double value)
        {
            // GetHue returns degrees, so hi picks one of six 60-degree sectors and f is the
            // position inside that sector. The % 6 wraps a hue of 360 back to sector 0.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            // Pure red at value 0.5 gives hue 0 and saturation 1, so hi=0 and f=0. v becomes
            // 127.5, which Convert.ToInt32 rounds to even (128), while p and t are 0. The result
            // is (128, 0, 0).
            value = value * 255;
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);
        }
    }
}
