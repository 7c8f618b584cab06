/*
 * Shows a run's imaging results and exports the channel display as a PNG file. Session data from
 * the Prism region context goes to the ImagingViewModel. On export the view model gets
 * GetChannelImage as a callback and can ask it for a frozen bitmap of ExportViewChannels at any
 * width; calls from other threads are sent to the UI thread. Text box validation errors are copied
 * into a flag on the bound sample's view model.
 */
using BranoTro.Experiment.UI.Controls;
using BranoTro.UI.ViewModels;
using Microsoft.Win32;
using Prism.Mvvm;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
    /// Interaction logic for ImagingView.xaml
    /// </summary>
    public partial class ImagingView : UserControl
    {
        /// <summary>
        /// Dispatcher of the thread that constructed the view; GetChannelImage uses it to render
        /// the element on the thread that owns it.
        /// </summary>
        private Dispatcher _dispatcher;
        public ImagingView()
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

                var viewModel = this.DataContext as ViewModels.Runs.Run.ImagingViewModel;
                viewModel.InsData = insData;
            }
        }
        private BitmapSource GetChannelImage(int imageWidth)
        {
            if (!_dispatcher.CheckAccess())
            {
                return _dispatcher.Invoke(() =>
                {
                    return GetChannelImage(imageWidth);
                });
            }

            // The height keeps the element's on-screen aspect ratio: with ExportViewChannels laid
            // out at 800 by 400 and an imageWidth of 1200, the height passed is 1200 * (400 / 800)
            // = 600.
            var imageSource = Common.Utility.GenerateBitmapSource(ExportViewChannels, imageWidth, imageWidth * (ExportViewChannels.ActualHeight / ExportViewChannels.ActualWidth));

            // Freezing makes the bitmap read-only, so the caller can use it on its own thread even
            // when the bitmap was produced through the Invoke above.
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

            // The default file name is only filled in when the DataContext also implements
            // IDefaultFileNamesVM; otherwise the dialog opens with an empty name.
            if (this.DataContext is IDefaultFileNamesVM imagingViewModel)
            {
                dialog.FileName = imagingViewModel.DefaultOutputFileName();
            }

            if (dialog.ShowDialog() == true)
            {
                viewModel.SaveImageFile(dialog.FileName, GetChannelImage);
            }
        }
        private void TextBox_Error(object sender, ValidationErrorEventArgs e)
        {
            var sampleVM = (sender as System.Windows.Controls.TextBox).DataContext as ExperimentRunSampleVM;
            if(sampleVM != null && e.Error != null)
            {
                // Validation.Error is raised both when an error is added and when it is removed,
                // so reading HasValidationError from the binding sets the flag to its current
                // state and clears it again once the value is valid.
                var be = e.Error.BindingInError as BindingExpression;
                if (be != null)
                {
                    sampleVM.SplitLineValueHasError = be.HasValidationError;
                }
            }
        }
    }
}
