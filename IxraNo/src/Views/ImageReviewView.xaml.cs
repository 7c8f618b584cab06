/*
 * Snapshots the image viewer as it appears on screen and passes that picture, with a PDF path the
 * user picks, to the view model's export command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BranoTro.Common;
using IxraNo.ViewModels;
using Microsoft.Win32;

namespace IxraNo.Views
{
    /// <summary>
    /// Steps through a run's images; the viewer's PDF button hands the shown images to the view
    /// model's ExportCommand with the chosen file.
    /// </summary>
    public partial class ImageReviewView : UserControl
    {
        public ImageReviewView()
        {
            InitializeComponent();
        }

        private void ImagesViewer_ClickExport(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ImageReviewViewModel;
            // A viewer not yet laid out has zero size, and RenderTargetBitmap rejects a zero pixel
            // size, so the export quietly does nothing.
            if (vm == null || ImagesViewer.ActualWidth <= 0 || ImagesViewer.ActualHeight <= 0)
            {
                return;
            }
            var dialog = new SaveFileDialog { FileName = vm.DefaultReportFileName(), DefaultExt = ".pdf", Filter = "PDF (*.pdf)|*.pdf" };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches the
            // viewer's on-screen size.
            var bitmap = new RenderTargetBitmap((int)ImagesViewer.ActualWidth, (int)ImagesViewer.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(ImagesViewer);
            // The command takes the path and a System.Drawing image, so the WPF bitmap is
            // converted first.
            vm.ExportCommand.Execute(new Tuple<string, System.Drawing.Image>(dialog.FileName, Utility.BitmapSource2Bitmap(bitmap)));
        }
    }
}
