/*
 * Routes the main window's File-menu commands to whichever run tab is active. Each command takes
 * the active ContentRegion view, then the active view in that run's own region named by its
 * ExperimentViewModel, and casts that view's DataContext to the interface it needs, showing a
 * warning toast when none matches. Save paths come from a dialog seeded with the view model's
 * default names. Commands that produce pictures pass a callback that renders the captured view at
 * whatever width the view model asks for. Closing a tab or the window defers to the run view
 * models first.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BranoTro.Common.UI;
using IxraNo.Interfaces;
using IxraNo.ViewModels;
using Microsoft.Win32;
using Prism.Regions;

namespace IxraNo.Views
{
    /// <summary>
    /// The main window: one tab per open run (ContentRegion), About and licence (SettingsRegion),
    /// toasts (ToastRegion), and the File menu that hands the open run's current view to its view
    /// model (ISaveImageVM, IExportDataVM, IExportReportVM, ISaveMovieVM, ICloseViewModel).
    /// </summary>
    public partial class Shell : Window
    {
        private readonly IRegionManager _regionManager;

        public Shell(IRegionManager regionManager)
        {
            _regionManager = regionManager;
            InitializeComponent();
        }

        /// <summary>
        /// The first active view of ContentRegion; null when no tab is open or the view is not a
        /// FrameworkElement.
        /// </summary>
        private FrameworkElement ActiveTabView => _regionManager.Regions["ContentRegion"].ActiveViews.FirstOrDefault() as FrameworkElement;

        /// <summary>
        /// The view shown in the active run tab's own region (Run Info, Run Review or an analysis).
        /// </summary>
        private FrameworkElement ActiveSubView
        {
            get
            {
                var experimentVM = ActiveTabView?.DataContext as ExperimentViewModel;
                if (experimentVM == null)
                {
                    return null;
                }
                try
                {
                    // Any failure while looking up the run's region yields null, so the menu
                    // commands show the warning toast instead of throwing.
                    return _regionManager.Regions[experimentVM.MenuNavigationRegionName].ActiveViews.FirstOrDefault() as FrameworkElement;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns null after warning the user, so callers only need to check for null and return.
        /// </summary>
        private T ActiveSubViewModel<T>() where T : class
        {
            var vm = ActiveSubView?.DataContext as T;
            if (vm == null)
            {
                ToastNotifications.ShowWarningToast("The current view has nothing to save this way.", true);
            }
            return vm;
        }

        /// <summary>
        /// Renders the view at the requested width in pixels.
        /// </summary>
        private static BitmapSource CaptureView(FrameworkElement view, int width)
        {
            // An unmeasured view cannot be rendered, so the view model receives null instead of a
            // bitmap.
            if (view == null || view.ActualWidth <= 0 || view.ActualHeight <= 0)
            {
                return null;
            }
            // For example, a view 800 by 600 units asked for at 1600 gives a scale of 2, a 1600 by
            // 1200 bitmap and 192 DPI, so the whole view fills the larger image.
            double scale = width / view.ActualWidth;
            var bitmap = new RenderTargetBitmap((int)Math.Round(view.ActualWidth * scale), (int)Math.Round(view.ActualHeight * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(view);
            // A frozen bitmap can be read from threads other than the UI thread.
            bitmap.Freeze();
            return bitmap;
        }

        private static string AskSavePath(string defaultName, string extension, string filter)
        {
            // A null default name becomes an empty string; a cancelled dialog returns null, which
            // callers treat as abort.
            var dialog = new SaveFileDialog { FileName = defaultName ?? string.Empty, DefaultExt = extension, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        private void SaveImage_Click(object sender, RoutedEventArgs e)
        {
            // The view is taken before any dialog opens, and the lambda renders this one even if
            // the active tab changes before the view model calls back.
            var view = ActiveSubView;
            var vm = ActiveSubViewModel<ISaveImageVM>();
            if (vm == null) return;
            var path = AskSavePath((vm as IDefaultFileNamesVM)?.DefaultImageFileName(), ".png", "PNG (*.png)|*.png");
            if (path != null)
            {
                vm.SaveImageFile(path, width => CaptureView(view, width));
            }
        }

        private void ExportData_Click(object sender, RoutedEventArgs e)
        {
            var vm = ActiveSubViewModel<IExportDataVM>();
            if (vm == null) return;
            var path = AskSavePath((vm as IDefaultFileNamesVM)?.DefaultExportFileName(), ".csv", "CSV (*.csv)|*.csv");
            if (path != null)
            {
                // Data export needs no picture, so no capture callback is passed.
                vm.SaveDataToFile(path);
            }
        }

        private async void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            var vm = ActiveSubViewModel<IExportReportVM>();
            if (vm == null) return;
            var path = AskSavePath((vm as IDefaultFileNamesVM)?.DefaultReportFileName(), ".pdf", "PDF (*.pdf)|*.pdf");
            if (path != null)
            {
                // Unlike ExportViewReport, this passes no render callback, so the report uses only
                // what the view model supplies.
                await vm.SaveReportToFile(path);
            }
        }

        private async void ExportViewReport_Click(object sender, RoutedEventArgs e)
        {
            var view = ActiveSubView;
            var vm = ActiveSubViewModel<IExportReportVM>();
            if (vm == null) return;
            var path = AskSavePath((vm as IDefaultFileNamesVM)?.DefaultReportFileName(), ".pdf", "PDF (*.pdf)|*.pdf");
            if (path != null)
            {
                await vm.SaveReportToFile(path, width => CaptureView(view, width));
            }
        }

        private async void SaveMovie_Click(object sender, RoutedEventArgs e)
        {
            var view = ActiveSubView;
            var vm = ActiveSubViewModel<ISaveMovieVM>();
            if (vm == null) return;
            var path = AskSavePath((vm as IDefaultFileNamesVM)?.DefaultImageFileName(), ".avi", "AVI (*.avi)|*.avi");
            if (path != null)
            {
                await vm.SaveVideoFile(path, width => CaptureView(view, width));
            }
        }

        private void CloseRun_Click(object sender, RoutedEventArgs e)
        {
            // Only a tab whose view model implements ICloseViewModel and agrees to close is
            // removed; otherwise the tab stays.
            var tab = ActiveTabView;
            if (tab?.DataContext is ICloseViewModel closeVM && closeVM.TryCloseView())
            {
                _regionManager.Regions["ContentRegion"].Remove(tab);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The program stays open while any run is still busy (video, analysis, loading, editing).
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // All views in the region are checked, not just the active tab, so a busy run in a
            // background tab also blocks closing.
            foreach (var view in _regionManager.Regions["ContentRegion"].Views.OfType<FrameworkElement>())
            {
                // Tabs without an ExperimentViewModel give a null message and never block closing.
                var message = (view.DataContext as ExperimentViewModel)?.CannotCloseBusyMessage(true);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    ToastNotifications.ShowInfoToast(message, true);
                    // Only the first busy run's message is shown before the close is cancelled.
                    e.Cancel = true;
                    return;
                }
            }
        }
    }
}
