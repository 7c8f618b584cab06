// Stand-in for ScottPlot 4's WPF control (ScottPlot.WpfPlot in ScottPlot.WPF): shows its Plot rendered to a
// bitmap and maps the mouse to the plot's pixels.
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ScottPlot
{
    public class WpfPlot : UserControl
    {
        private readonly Image _image = new Image { Stretch = System.Windows.Media.Stretch.None };

        public Plot Plot { get; } = new Plot();

        public WpfPlot()
        {
            Content = _image;
            SizeChanged += (s, e) => Refresh();
        }

        /// <summary>Renders the plot at the control's size and shows it.</summary>
        public void Refresh()
        {
            int width = (int)Math.Max(ActualWidth, 1), height = (int)Math.Max(ActualHeight, 1);
            using (var bitmap = Plot.Render(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = stream;
                source.EndInit();
                source.Freeze();
                _image.Source = source;
            }
        }

        /// <summary>Mouse position over the control, in the rendered image's pixels.</summary>
        public (double x, double y) GetMousePixel()
        {
            System.Windows.Point position = Mouse.GetPosition(this);
            return (position.X, position.Y);
        }
    }
}
