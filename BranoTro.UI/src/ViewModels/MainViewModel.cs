/*
 * Backs the main window: it keeps a clock property refreshed every second, picks the default
 * screens, and opens the system date and time settings or the about page on command.
 * NavigateToDefault always shows the start screen. When a software update is pending and at least
 * one instrument is configured, it also opens the instrument settings on the software update page.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Unity;
using Prism.Regions;
using Prism.Commands;
using Microsoft.Win32;
using BranoTro.Common.UI;
using Prism.Services.Dialogs;
using BranoTro.UI.Views;
using BranoTro.Common;
using BranoTro.Common.Strings.Properties;
using BranoTro.DataModel;
using System.Linq;
using System.Diagnostics;
using BranoTro.CntControl;

namespace BranoTro.UI.ViewModels
{

    public class MainViewModel : BaseViewModel, INavigationAware
    {
        private DateTime _now;
        public DelegateCommand DateTimeCommand { get; private set; }
        public DelegateCommand AboutCommand { get; private set; }

        public MainViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager, dialogService)
        {
            LCLog.Debug("MainViewModel created");
            DateTimeCommand = new DelegateCommand(OnDateTime);
            // The menu's About entry opens the about page over the screens, like the settings pages.
            AboutCommand = new DelegateCommand(() => RegionManager.RequestNavigate("SettingsRegion", nameof(AboutView)));

            // Set before the timer starts, so the clock shows a value at once instead of waiting a
            // second for the first tick.
            Now = DateTime.Now;
            var dispatcherTimer = new DispatcherTimer();
            // The short time format has no seconds, but a one-second tick keeps the shown minute
            // within a second of the real change.
            dispatcherTimer.Interval = TimeSpan.FromSeconds(1);
            dispatcherTimer.Tick += timer_Tick;
            dispatcherTimer.Start();
        }

        public void NavigateToDefault()
        {
            RegionManager.RequestNavigate("ContentRegion", nameof(StartView));
            // When SystemData is null, only the start screen is shown.
            if (SystemData != null && SystemData.SoftwareUpdatePending && SystemData.InstrumentConfigurations.Any())
            {
                RegionManager.RequestNavigate("SettingsRegion", "InstrumentsView");
                RegionManager.RequestNavigate("InstrumentRegion", "UpdateSoftwareView");
            }
        }

        public DateTime Now
        {
            get { return _now; }
            set
            {
                _now = value;
                OnPropertyChanged(nameof(Now));
                // NowShortTime is derived from Now and has no setter, so its change is raised
                // here.
                OnPropertyChanged(nameof(NowShortTime));
            }
        }
        public string NowShortTime
        {
            get { return Now.ToString("t"); }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            Now = DateTime.Now;
        }

        private void OnDateTime()
        {
            // Process.Start does not wait, so the toast appears while the date and time panel is
            // still open.
            Process.Start("timedate.cpl");
            ToastNotifications.ShowInfoToast(BranoTroStrings.NOTIFICATION_ChangeTime);
        }
    }
}
