/*
 * Records a Performance Qualification test result for the active instrument. The view binds a
 * serial number, user text, a test date and a pass/fail choice to the properties here. The
 * constructor resolves the central controller and looks up the instrument data whose ID matches
 * the active instrument. `SaveCommand` runs `OnSave`, which validates the inputs, asks for
 * confirmation through a user popup, and then stores a `PQTestResults` built from the inputs and
 * that instrument data.
 */
using BranoTro.Common;
using BranoTro.CntControl;
using SolmetoCal.DataModel.Results;
using BranoTro.DataModel;
using SolmetoCal.UI.Extensions;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Unity;

namespace SolmetoCal.UI.ViewModels.Calibration
{
    public class PQViewModel : BaseCalibrationViewModel
    {
        string _username = "";
        string _date = "";
        string _success = "";

        private readonly IDialogService _dialogService;

        private string _serialNumber;

        private bool _testPassed;

        private DateTime? _testDateTime;

        public DelegateCommand SaveCommand { get; set; }

        public string UserStr
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }
        public string DateStr
        {
            get => _date;
            set => SetProperty(ref _date, value);
        }
        public string SuccessStr
        {
            get => _success;
            set => SetProperty(ref _success, value);
        }

        public string SerialNumber
        {
            get => _serialNumber;
            set { SetProperty(ref _serialNumber, value); }
        }

        /// <summary>
        /// `testPassedChecked` and `testFailedChecked` read and write the same `_testPassed` field,
        /// with the failed flag as its inverse. Setting either one therefore changes the value both
        /// of them report.
        /// </summary>
        public bool testPassedChecked
        {
            get => _testPassed;
            set { SetProperty(ref _testPassed, value); }
        }

        public bool testFailedChecked
        {
            get => !_testPassed;
            set { SetProperty(ref _testPassed, !value); }
        }

        public DateTime? TestDateTime
        {
            get => _testDateTime;
            set
            {
                // Returns early when the value is unchanged, so `SetProperty` is not called and no
                // change notification is raised.
                if (_testDateTime == value)
                    return;
                SetProperty(ref _testDateTime, value);
            }
        }

        public PQViewModel(IRegionManager regionManager, IDialogService dialogService) : base(regionManager)
        {
            _dialogService = dialogService;
            Title = "Performance Qualification Test Recorder";

            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();
            SaveCommand = new DelegateCommand(OnSave);
            // Stays null if no instrument data matches the active ID. `OnSave` then reads it with
            // `?.`, so the instrument name, core serial and software version are stored as null.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            LCLog.Debug("TestViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();
        }

        void OnSave()
        {
            try
            {
                LCLog.Debug("OnSave");
                // The checks run in order and return at the first missing field, so only one
                // dialog is shown per attempt.
                if (SerialNumber == string.Empty | SerialNumber == null)
                {
                    _dialogService.ShowOkDialog("Select an instrument before saving", "Invalid Instrument");
                    return;
                }
                if (UserStr == string.Empty | UserStr == null)
                {
                    _dialogService.ShowOkDialog("Enter a username before saving", "Invalid Username");
                    return;
                }
                if (TestDateTime == null)
                {
                    _dialogService.ShowOkDialog("Select a date before saving", "Invalid Date");
                    return;
                }
                // The result is saved only when the popup returns true. The pass/fail flag is
                // passed as `isApproved`.
                if (TryGetUsernameFromPopup(out string userID, out string userName, "Confirm you want to save PQ test execution?", allowCancel: false, requireUserID: false, isApproved: testPassedChecked))
                    {
                    // The null check above guarantees `.Value` here. `.Date` drops the time, so a
                    // selected 14:30 is stored as midnight of the same day.
                    SolmetoCalResults.AddOrUpdate(new PQTestResults(SerialNumber, SessionInsData?.InstrumentProductInfo?.InstrumentName, SessionInsData?.InstrumentConfiguration?.MgCore?.InstalledSerialNumber, SessionInsData?.InstrumentProductInfo?.SoftwareVersion,
                        userID, userName, new PQTestData(TestDateTime.Value.Date, UserStr), testPassedChecked));                        
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and no dialog tells the user that the save failed.
                LCLog.Error("OnSave error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// These hardware actions are overridden with empty bodies, so homing, live image,
        /// autofocus and system init do nothing from this view.
        /// </summary>
        protected override void OnHomeAll() { }

        protected override void OnLiveImage() { }

        protected override void OnAutoFocus()
        {
        }

        protected override void OnInitSystem()
        {
        }
    }
}
