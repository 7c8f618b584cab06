/*
 * Main window code-behind. It logs the WPF rendering tier and render mode at startup and again
 * whenever the tier changes. It runs the view model's load command once the window has loaded and
 * passes the closing event to the view model's closing command. F11 switches the window's Tag
 * between "Frameless" and "Debug", so the window's look depends on that Tag value.
 */
using BranoTro.Common.Strings.Properties;
using BranoTro.ViewModels;
using log4net;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BranoTro.Views
{
    /// <summary>
    /// Interaction logic for Shell.xaml
    /// </summary>
    public partial class Shell : Window
    {
        private ILog LCLog = LogManager.GetLogger("Application");

        // flag to disable the tricks for debug
        bool _isProd = true;

        public Shell()
        {
            InitializeComponent();

            // With _isProd set to true, the window always starts with the "Frameless" tag.
            if (_isProd)
            {
                this.Tag = "Frameless";
            }
            else
            {
                this.Tag = "Debug";
            }

            RenderCapability.TierChanged +=
                new System.EventHandler(RenderCapability_TierChanged);

            // The WPF rendering tier is kept in the high word of RenderCapability.Tier, so
            // shifting right by 16 gives 0, 1 or 2.
            int renderingTier = (RenderCapability.Tier >> 16);

            LCLog.Info(String.Format(BranoTroStrings.RenderingTierReport, renderingTier));
            LCLog.Info(String.Format(BranoTroStrings.RenderingModeReport, RenderOptions.ProcessRenderMode.ToString())); // software or hardware render
            this.Loaded += MainWindow_Loaded;
        }

        private void RenderCapability_TierChanged(object sender, EventArgs e)
        {
            int renderingTier = (RenderCapability.Tier >> 16);
            LCLog.Info(String.Format(BranoTroStrings.RenderingTierChanged, renderingTier));
            LCLog.Info(String.Format(BranoTroStrings.RenderingModeReport, RenderOptions.ProcessRenderMode.ToString())); // software or hardware render
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ShellViewModel viewmodel = (ShellViewModel)this.DataContext;
            // The DataContext is assumed to be a ShellViewModel by the time Loaded fires; the load
            // command runs once per Loaded event.
            if (viewmodel.LoadApplicationCommand.CanExecute())
            {
                viewmodel.LoadApplicationCommand.Execute();
            }
        }

        #region Application closing

        private void AppWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
       

            // Clean out system and exit
            IsEnabled = false;
            
            // The window is disabled while the closing checks and dialogs run, and it is enabled
            // again only when the close was cancelled and the process is still alive.
            ShellViewModel viewmodel = (ShellViewModel)this.DataContext;
            if (viewmodel.AppClosingCommand.CanExecute(e))
            {
                viewmodel.AppClosingCommand.Execute(e);
            }

            IsEnabled = true;
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key== Key.F11)
            {
                ToggleFrame();
            }
            

        }

        private void ToggleFrame()
        {
            // Each F11 press flips between the two Tag values.
            if (this.Tag.ToString() == "Frameless")
            {
                this.Tag = "Debug";
            }
            else
            {
                this.Tag = "Frameless";
            }
        }
        #endregion
    }
}
