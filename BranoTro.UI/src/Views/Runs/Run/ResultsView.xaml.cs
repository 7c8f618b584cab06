using BranoTro.DataModel;
using BranoTro.UI.ViewModels;
using Microsoft.Win32;
using Prism.Regions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BranoTro.UI.Views.Runs.Run
{
    /// <summary>
    /// Interaction logic for ResultsView.xaml: the results of a completed run, shown in the
    /// instrument's run region.
    /// </summary>
    public partial class ResultsView : UserControl
    {
        private Dispatcher _dispatcher;

        public ResultsView()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            this.InitializeComponent();

            var regionContext = RegionContext.GetObservableContext(this);
            regionContext.PropertyChanged += Context_PropertyChanged;
        }

        /// <summary>
        /// Passes the instrument's session data shared by the run region to the view model.
        /// </summary>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var regionContext = sender as Prism.Common.ObservableObject<object>;
            if (regionContext != null && regionContext.Value is SessionInsData insData
                && this.DataContext is ViewModels.Runs.Run.ResultsViewModel viewModel)
            {
                viewModel.InsData = insData;
            }
        }

        /// <summary>
        /// Renders the results view at the requested width, keeping its aspect ratio.
        /// </summary>
        private BitmapSource GetResultsImage(int imageWidth)
        {
            if (!_dispatcher.CheckAccess())
            {
                return _dispatcher.Invoke(() => GetResultsImage(imageWidth));
            }

            var imageSource = Common.Utility.GenerateBitmapSource(ExportViewChannels, imageWidth, imageWidth * (ExportViewChannels.ActualHeight / ExportViewChannels.ActualWidth));
            imageSource.Freeze();
            return imageSource;
        }

        /// <summary>
        /// Save results image click event
        /// </summary>
        private void View_ClickExport(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as ISaveImageVM;
            if (viewModel == null)
            {
                return;
            }

            var dialog = new SaveFileDialog();
            dialog.DefaultExt = ".png";
            dialog.Filter = "PNG (*.png)|*.png";
            if (this.DataContext is IDefaultFileNamesVM namesViewModel)
            {
                dialog.FileName = namesViewModel.DefaultOutputFileName();
            }

            if (dialog.ShowDialog() == true)
            {
                viewModel.SaveImageFile(dialog.FileName, GetResultsImage);
            }
        }
    }
}
