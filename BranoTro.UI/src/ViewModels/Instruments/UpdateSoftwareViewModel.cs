/*
 * Runs the instrument software update screen. On navigation it updates either the single
 * instrument passed as InstrumentData or, when SystemData.SoftwareUpdatePending is set, it waits
 * for every known instrument to connect and then updates each idle connected one in turn. A
 * one-second DispatcherTimer then estimates progress from elapsed time per instrument and marks
 * completion when every tracked instrument is connected and no longer idle; a timeout asks whether
 * to keep waiting. Separately, BrowseForUpdate picks an MSI file and UpdateSoftware launches it.
 * RefreshInstrumentVMs computes AllInstrumentsReady, which gates browsing, and the admin-check
 * event refreshes the admin note.
 */
using BranoTro.DataModel;
using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.Common.Strings.Properties;
using BranoTro.Common.UI;
using BrineTo.DataModel;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BranoTro.UI.ViewModels.Instruments
{
    /// <summary>
    /// State here is per instance; the update flow and its timer live inside OnNavigatedTo.
    /// </summary>
    internal class UpdateSoftwareViewModel : BaseViewModel
    {
		private string _updateFilePath;
        private string _updateSoftwareMessage;
        private bool _hasFilePath;
        private bool _isUpdating;
        private bool _singleInstrumentMode;
        private bool _isUpdateComplete;
        private bool _allInstrumentsReady;
        private int _updateCompletionPercentage;
        /// <summary>
        /// Created anew on each navigation that starts an update; its tick handler captures that
        /// navigation's IP list and start times.
        /// </summary>
        private DispatcherTimer _intervalTimer;
        private TimeSpan _intervalTime;
        /// <summary>
        /// Captured in the constructor so that timer ticks run on the thread that created this view
        /// model.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        private ObservableCollection<InstrumentViewModel> _instrumentVMs = new ObservableCollection<InstrumentViewModel>();

        public DelegateCommand BrowseForUpdateFileCommand { get; set; }

        public DelegateCommand OKCommand { get; set; }

		public DelegateCommand CancelCommand { get; private set; }

        public UpdateSoftwareViewModel(IRegionManager regionManager, IDialogService dialogService)
            : base(regionManager, dialogService)
        {
            // Dispatcher.CurrentDispatcher returns the calling thread's dispatcher and creates one
            // if the thread has none.
            _dispatcher = Dispatcher.CurrentDispatcher;

            Title = string.Empty;
            UpdateSoftwareTitle = BranoTroStrings.UpdateSoftwareTitle;
            UpdateSoftwareSubTitle = BranoTroStrings.UpdateSoftwareSubTitle;
            CheckingAdminRole = BranoTroStrings.CheckingAdminRole;
            UpdateSoftwareBrowseInstructionLabel = BranoTroStrings.UpdateSoftwareBrowseInstructionLabel;
            UpdateSoftwareBrowseButton = BranoTroStrings.UpdateSoftwareBrowseButton;
            UpdateSoftwareFilePathLabel = BranoTroStrings.UpdateSoftwareFilePathLabel;
            UpdateNowButtonLabel = BranoTroStrings.UpdateNowButtonLabel;
            UpdateSoftwareMessage = BranoTroStrings.UpdateSoftware_ProgressMessage;
            CancelButtonLabel = BranoTroStrings.BackButtonLabel;
            OKButtonLabel = BranoTroStrings.OKButtonLabel;
            // IsUpdating is still false at this point, so the initial value comes from the
            // SysUtils flag alone.
            IsAdminCheckDone = SysUtils.IsCheckingUserAdminDone || IsUpdating;

            // The predicate reads _allInstrumentsReady at the moment the command is queried; that
            // field is computed in RefreshInstrumentVMs.
            BrowseForUpdateFileCommand = new DelegateCommand(BrowseForUpdate, () => _allInstrumentsReady); // Do not allow browsing unless all known instruments are ready
            OKCommand = new DelegateCommand(CloseUpdater);
            CancelCommand = new DelegateCommand(Cancel);

            // When the admin check finishes, the handler marks the check done and recomputes
            // NotAdminNote.
            EventAggregator.GetEvent<AdminCheckingCompletionEvent>().Subscribe(AdminCheckingCompletionEventHandler);

            UpdateFilePath = string.Empty;
            LCLog.Debug("UpdateSoftwareViewModel created");
            // Builds the instrument list once, so readiness reflects instrument states at
            // construction time.
            RefreshInstrumentVMs();

        }

        public string UpdateSoftwareTitle { get; }
        public string UpdateSoftwareSubTitle { get; set; }

        /// <summary>
        /// The initial value comes from SysUtils at construction;
        /// AdminCheckingCompletionEventHandler recomputes it once the check completes.
        /// </summary>
        private string _notAdminNote = SysUtils.IsCurrentUserAdmin ? "" : BranoTroStrings.AdminRightRequiredForSoftwareInstallation;
        public string NotAdminNote { get { return _notAdminNote; } set { _notAdminNote = value; OnPropertyChanged(nameof(NotAdminNote)); } }

        public string CheckingAdminRole { get; }

        public string UpdateSoftwareBrowseInstructionLabel { get; }

        public string UpdateSoftwareBrowseButton { get; }

        public string UpdateSoftwareFilePathLabel { get; }

        public string UpdateNowButtonLabel { get; }

        public string CancelButtonLabel { get; }

        public string OKButtonLabel { get; }

        public ObservableCollection<InstrumentViewModel> Instruments
        {
            get { return _instrumentVMs; }
            private set
            {
                _instrumentVMs = value;
                OnPropertyChanged("Instruments");
            }
        }

        private bool _isAdminCheckDone;
        public bool IsAdminCheckDone
        {
            get { return _isAdminCheckDone; }
            set
            {
                _isAdminCheckDone = value;
                OnPropertyChanged("IsAdminCheckDone");
            }
        }

        public string UpdateFilePath
        {
            get { return _updateFilePath; }
            set
            {
                _updateFilePath = value;
                OnPropertyChanged("UpdateFilePath");
            }
        }

        public string UpdateSoftwareMessage
        {
            get { return _updateSoftwareMessage; }
            set
            {
                _updateSoftwareMessage = value;
                OnPropertyChanged("UpdateSoftwareMessage");
            }
        }

        public bool HasFilePath
        {
            get { return _hasFilePath; }
            set
            {
                _hasFilePath = value;
                OnPropertyChanged("HasFilePath");
            }
        }

        public bool IsUpdating
        {
            get { return _isUpdating; }
            set
            {
                _isUpdating = value;
                OnPropertyChanged("IsUpdating");
            }
        }

        public bool SingleInstrumentMode
        {
            get { return _singleInstrumentMode; }
            set
            {
                _singleInstrumentMode = value;
                OnPropertyChanged("SingleInstrumentMode");
            }
        }

        public bool IsUpdateComplete
        {
            get { return _isUpdateComplete; }
            set
            {
                _isUpdateComplete = value;
                OnPropertyChanged("IsUpdateComplete");
            }
        }

        public bool AllInstrumentsReady
        {
            get { return _allInstrumentsReady; }
            set
            {
                _allInstrumentsReady = value;
                OnPropertyChanged("AllInstrumentsReady");
            }
        }

        public int UpdateCompletionPercentage
        {
            get { return _updateCompletionPercentage; }
            set
            {
                _updateCompletionPercentage = value;
                OnPropertyChanged("UpdateCompletionPercentage");
            }
        }



        /// <summary>
        /// Rebuilds the child view models from the shared instrument list and sets
        /// AllInstrumentsReady and the subtitle: first requiring that every instrument is
        /// connected, then that none is busy.
        /// </summary>
        private void RefreshInstrumentVMs()
        {
            foreach (var vm in _instrumentVMs)
            {
                // Each old child is cleared before the collection drops it.
                vm.Clear();
            }
            _instrumentVMs.Clear();

            // Only the instruments with IP addresses are permitted to update
            lock (CentralControl.SystemData.ListInsData)
            {
                // The filter and enumeration run inside the lock, so code that locks the same list
                // cannot change it mid-iteration.
                foreach (var data in CentralControl.SystemData.ListInsData.Where(x => x.IsIPDefined))
                {
                    _instrumentVMs.Add(new InstrumentViewModel(RegionManager, DialogService, data));
                }
            }
 
            // True when no instrument is disconnected; an empty list also gives true.
            AllInstrumentsReady = !_instrumentVMs.Any(x => !x.IsConnected);
            if (!AllInstrumentsReady)
            {
                UpdateSoftwareSubTitle = BranoTroStrings.UpdateSoftwareConnectInstrumentsInstructionLabel;
            }
            else // all connected - check for module busy
            {
                // Every instrument must be idle from experiments, calibration and cleaning. For
                // example, with three instruments and one calibrating, 2 does not equal 3, so the
                // flag is false and the busy subtitle is shown; an empty list gives 0 equals 0,
                // which is true.
                AllInstrumentsReady = _instrumentVMs.Count(x => !x.IsExperimentActive && x.InstrumentData.InstrumentState != InstrumentState.Calibrating && x.InstrumentData.InstrumentState != InstrumentState.CleaningInProgress) == _instrumentVMs.Count();
                if (!AllInstrumentsReady)
                {
                    UpdateSoftwareSubTitle = BranoTroStrings.UpdateSoftwareInstrumentBusyInstructionLabel;
                }
            }
        }

        /// <summary>
        /// Ands together the connection flags of the known instruments; an empty list yields true.
        /// </summary>
        private bool AllInstrumentsConnected()
        {
            bool rc = true;
            foreach (var instrument in SystemData.KnownInstrumentList)
            {
                rc = rc && instrument.IsConnected;
            }

            return rc;
        }
        /// <summary>
        /// Being async void, this returns to the caller at the first await, and the tracked IPs
        /// gathered here drive the progress timer started at the end.
        /// </summary>
        public override async void OnNavigatedTo(NavigationContext navigationContext)
        {
            List<string> updateInstrumentIPs = new List<string>();

            if (navigationContext.Parameters != null && navigationContext.Parameters.ContainsKey("InstrumentData"))
            {
                // Set before the update starts so the view switches to its progress state straight
                // away.
                SingleInstrumentMode = true;
                IsUpdating = true;

                // If the parameter is not a SessionInsData, no IP is tracked; the timer then sees
                // zero instruments and reports completion on its first tick.
                var insData = navigationContext.Parameters["InstrumentData"] as SessionInsData;
                if (insData != null)
                {
                    // we admit instruments with preliminary firmware for the time beung so they can be updated
                    updateInstrumentIPs.Add(insData.IPAddress);

                    try
                    {
                        await CentralControl.UpdateInstrumentAsync(insData);
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format(BranoTroStrings.UpdateModuleSoftwareError, insData.InstrumentProductInfo.InstrumentName, ex.Message);
                        LCLog.Error(msg);
                        ToastNotifications.ShowErrorToast(msg);
                        CloseUpdater();
                        return;
                    }
                }
            }
            else
            {
                // Without a pending flag this returns before any timer starts, leaving the screen
                // in its non-updating state.
                if (!SystemData.SoftwareUpdatePending)
                {
                    // Multi-update was not triggered from the shutdown dialog's "Update Now" button
                    return;
                }

                SingleInstrumentMode = false;
                SystemData.SoftwareUpdatePending = false; // Allows the user to re-trigger this side effect of the shutdown dialog runs again
                IsUpdating = true;

                // Make sure all instruments are connected before updating them
                do
                {
                    // Polls up to 20 times at one-second intervals, roughly 20 seconds, and leaves
                    // early once every known instrument is connected.
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(1000);
                        
                        if (AllInstrumentsConnected())
                        {
                            break;
                        }
                    }

                    if (!AllInstrumentsConnected())
                    {
                        // A Cancel result ends the flow with the cancelled message; any other
                        // result loops back into another wait of up to 20 seconds.
                        if (ButtonResult.Cancel == BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, BranoTroStrings.UpdateSoftware_ConnectOrCancel, BranoTroStrings.UpdateSoftware_InstrumentsNotConnected, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel))
                        {
                            IsUpdating = true;
                            IsUpdateComplete = true;
                            UpdateSoftwareMessage = BranoTroStrings.UpdateSoftware_UpdateCancelled;
                            return;
                        }
                    }
                }
                while (!AllInstrumentsConnected());

                // Only instruments that are Idle at this point are updated and tracked. Each
                // update is awaited before the next begins, and one failure stops the remaining
                // updates and closes the screen.
                foreach (var insData in SystemData.ConnectedInstrumentList)
                {
                    try
                    {
                        LCLog.Info("Update instrument software :" + insData.InstrumentProductInfo.InstrumentName);
                        if (insData.InstrumentState == InstrumentState.Idle)
                        {
                            // we admit instruments with preliminary firmware for the time beung so they can be updated
                            updateInstrumentIPs.Add(insData.IPAddress);
                            await CentralControl.UpdateInstrumentAsync(insData);
                        }
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format(BranoTroStrings.UpdateModuleSoftwareError, insData.InstrumentProductInfo.InstrumentName, ex.Message);
                        LCLog.Error(msg);
                        ToastNotifications.ShowErrorToast(msg);
                        CloseUpdater();
                        return;
                    }
                }
            }

            _intervalTime = TimeSpan.FromSeconds(1);
            // This per-instrument budget sets both the progress scale and the timeout before the
            // continue-waiting prompt appears.
            int secondsPerInstrument = 240; // Allow this much time for updates to do their thing
            DateTimeOffset updateStartTime = DateTimeOffset.UtcNow;
            // This start point is reset each time the prompt is answered, so each prompt comes a
            // full budget after the previous one.
            DateTimeOffset updateTimeoutTime = DateTimeOffset.UtcNow;
            _intervalTimer = new DispatcherTimer(_intervalTime, DispatcherPriority.Normal, delegate
                {
                    int inIPs = updateInstrumentIPs.Count();
                    int numUpdatedAndConnected = 0;
                    if (inIPs > 0)
                    {
                        int numSecondsComplete = 0;
                        int totalSeconds = inIPs * secondsPerInstrument;
                        lock (CentralControl.SystemData.ListInsData)
                        {
                            foreach (var modData in CentralControl.SystemData.ListInsData)
                            {
                                if (updateInstrumentIPs.Contains(modData.IPAddress))
                                {
                                    // An instrument that is connected and not Idle counts as
                                    // finished and receives its full share; any other tracked
                                    // instrument earns elapsed seconds capped at 230.
                                    if (modData.IsConnected && modData.InstrumentState != InstrumentState.Idle)
                                    {
                                        numSecondsComplete += secondsPerInstrument;
                                        numUpdatedAndConnected++;
                                    }
                                    else
                                    {
                                        // For example, with two instruments and 60 s elapsed, 120
                                        // of 480 gives 25%. At 300 s both are capped, so 460 of
                                        // 480 rounds up to 96%. With one done at 100 s, 340 of 480
                                        // rounds up to 71%.
                                        numSecondsComplete += Math.Min(secondsPerInstrument - 10, (int)(DateTimeOffset.UtcNow - updateStartTime).TotalSeconds); // Don't display full completion until complete.
                                    }
                                }
                            }

                            UpdateCompletionPercentage = (int)Math.Ceiling((double)numSecondsComplete / totalSeconds * 100.0);
                        }
                    }

                    // With no tracked instruments both counts are zero, so the update is reported
                    // complete on the first tick.
                    if (numUpdatedAndConnected == inIPs)
                    {
                        // We're done
                        if (SingleInstrumentMode)
                        {
                            OnUpdateComplete(BranoTroStrings.UpdateSoftware_EOSModuleUpdateCompleteMessage);
                        }
                        else
                        {
                            OnUpdateComplete(BranoTroStrings.UpdateSoftware_SystemUpdateCompleteMessage);
                        }
                        _intervalTimer.Stop();
                    }
                    else if ((DateTimeOffset.Now - updateTimeoutTime).TotalSeconds > secondsPerInstrument)
                    {
                        // If instruments aren't updated in x seconds, something probably went wrong
                        _intervalTimer.Stop();
                        // The timer is stopped before the modal prompt so that no ticks run while
                        // it is open; Cancel ends with the failed message and leaves the timer
                        // stopped, otherwise the timer restarts.
                        if (ButtonResult.Cancel == BranoTroMessageBoxes.ShowMessageBoxOKCancel(DialogService, BranoTroStrings.UpdateSoftware_CancelReconnectWait, BranoTroStrings.UpdateSoftware_InstrumentsNotConnected, BranoTroStrings.YesButtonLabel, BranoTroStrings.NoButtonLabel))
                        {
                            OnUpdateComplete(BranoTroStrings.UpdateSoftware_ModuleUpdateFailedMessage);
                        }
                        else
                        {
                            // keep going
                            _intervalTimer.Start();
                        }
                        // The timeout threshold is one instrument's budget no matter how many
                        // instruments are tracked.
                        updateTimeoutTime = DateTimeOffset.Now;
                    }
                }, _dispatcher);
            // The first tick fires one interval, one second, after this call.
            _intervalTimer.Start();
        }

        /// <summary>
        /// Lets the user pick an MSI file. A cancelled dialog leaves UpdateFilePath unchanged, and
        /// HasFilePath is only ever set to true here.
        /// </summary>
        private void BrowseForUpdate()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            // Set filter for file extension and default file extension
            openFileDialog.Filter = "MSI Files|*.msi";

            // Display OpenFileDialog by calling ShowDialog method 
            bool? result = openFileDialog.ShowDialog();

            // Get the selected file name and display in a TextBox 
            if (result == true)
            {
                UpdateFilePath = openFileDialog.FileName;

                if (UpdateFilePath != string.Empty)
                {
                    HasFilePath = true;
                }
            }
        }

        /// <summary>
        /// Launches the chosen MSI through the shell, so the file's associated installer runs with
        /// the file's folder as the working directory. It then blocks the calling thread for one
        /// second and treats an already exited process as a launch failure.
        /// </summary>
        public void UpdateSoftware()
        {
            LCLog.Info("Launching updater on file " + UpdateFilePath);
            try
            {
                var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    WorkingDirectory = System.IO.Path.GetDirectoryName(UpdateFilePath),
                    FileName = UpdateFilePath,
                    UseShellExecute = true
                });

                // give the OS chance to exit. 1 second should be enough.
                System.Threading.Thread.Sleep(1000);
                if (process.HasExited)
                {
                    // Thrown inside the try block, so the catch below logs it and rethrows it to
                    // the caller.
                    throw new Exception("Updater msi failed to launch " + UpdateFilePath);
                }
            }
            catch (Exception ex)
            {
                LCLog.Error("Failed to launch updater " + ex.Message);
                // loging the failed..we cannot recover from this
                // this exception needs to be caught by the exception handler.
                throw;
            }
        }

        /// <summary>
        /// Re-enables the view and closes the screen; Cancel closes the screen without changing
        /// IsViewEnabled.
        /// </summary>
        private void CloseUpdater()
        {
            IsViewEnabled = true;
            RegionManager.Regions["InstrumentRegion"].RemoveAll();
        }

        /// <summary>
        /// IsUpdating stays true alongside IsUpdateComplete, and the message shows the final
        /// outcome.
        /// </summary>
        private void OnUpdateComplete(string msg)
        {
            IsUpdating = true;
            IsUpdateComplete = true;
            UpdateSoftwareMessage = msg;
        }

        private void Cancel()
        {
            RegionManager.Regions["InstrumentRegion"].RemoveAll();
        }


        /// <summary>
        /// Runs when the admin check completion event arrives; it marks the check done so the view
        /// can drop its checking state, and recomputes the note from the now-known admin status.
        /// </summary>
        private void AdminCheckingCompletionEventHandler()
        {
            IsAdminCheckDone = true;
            NotAdminNote = SysUtils.IsCurrentUserAdmin ? "" : BranoTroStrings.AdminRightRequiredForSoftwareInstallation;
        }
    }
}
