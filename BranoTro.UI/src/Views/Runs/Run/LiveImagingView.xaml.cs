/*
 * Shows live imaging for a run and lets the user save the channel display as a PNG. Session data
 * in the Prism region context goes to the LiveImagingViewModel. For export, the view model
 * receives GetChannelImage and calls it with a width to obtain a frozen bitmap of
 * ExportViewChannels, rendered on the UI thread.
 */
using BranoTro.Experiment.UI.Controls;
using BranoTro.UI.ViewModels;
using Microsoft.Win32;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using BranoTro.DataModel;
using System.Windows.Threading;
using BranoTro.Experiment.UI.ViewModels;
using BranoTro.UI.ViewModels.Runs.Run;
using log4net;
using BranoTro.Common;
using BranoTro.Experiment;

namespace BranoTro.UI.Views.Runs.Run
{
    /// <summary>
    /// Interaction logic for LiveImagingView.xaml
    /// </summary>
    public partial class LiveImagingView : UserControl
    {
        /// <summary>
        /// Set in the constructor to the dispatcher of the thread that created the control, the
        /// only thread allowed to render its elements.
        /// </summary>
        private Dispatcher _dispatcher;
        public LiveImagingView()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            this.InitializeComponent();

            var regionContext = RegionContext.GetObservableContext(this);
            regionContext.PropertyChanged += Context_PropertyChanged;
        }

        /// <summary>
        /// context
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var regionContext = sender as Prism.Common.ObservableObject<object>;
            if (regionContext != null && regionContext.Value != null)
            {
                var insData = (SessionInsData)regionContext.Value;

                var viewModel = this.DataContext as ViewModels.Runs.Run.LiveImagingViewModel;
                viewModel.InsData = insData;
            }
        }
        private BitmapSource GetChannelImage(int imageWidth)
        {
            // When the call arrives from another thread, the method runs itself again through
            // Invoke on the UI thread and returns that result, so the rendering code below only
            // runs where the element is accessible.
            if (!_dispatcher.CheckAccess())
            {
                return _dispatcher.Invoke(() =>
                {
                    return GetChannelImage(imageWidth);
                });
            }

            // The height scales with imageWidth by the element's actual height-to-width ratio; an
            // element 600 wide and 300 high exported at width 900 gives a height of 450.
            var imageSource = Common.Utility.GenerateBitmapSource(ExportViewChannels, imageWidth, imageWidth * (ExportViewChannels.ActualHeight / ExportViewChannels.ActualWidth));

            imageSource.Freeze();

            return imageSource;
        }

        /// <summary>
        /// Save channel images click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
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

            if (this.DataContext is IDefaultFileNamesVM imagingViewModel)
            {
                dialog.FileName = imagingViewModel.DefaultOutputFileName();
            }

            // ShowDialog returns a nullable bool, and only true means the user confirmed a file
            // name; cancelling saves nothing.
            if (dialog.ShowDialog() == true)
            {
                viewModel.SaveImageFile(dialog.FileName, GetChannelImage);
            }
        }

    }
}
