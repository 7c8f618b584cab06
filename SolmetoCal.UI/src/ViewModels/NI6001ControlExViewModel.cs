/*
 * Drives a digital I/O panel for the active instrument: twelve port lines, eight on port 0 and
 * four on port 1, each marked as input (RoleId 0) or output (RoleId 1), with commands sent through
 * CentralControl. Initialization must come first: OnInitDIO sends InitDIO, and a status code
 * published on NIPortsSettingsChangedEvent sets IsNIInitOK. That flag enables the change, read and
 * write commands and disables Init. Read results arrive on NIPortsReadChangedEvent and refresh the
 * Status of input lines. Choosing another instrument clears the flag, and every step appends a
 * line to the session's NIStatusText.
 */
using BranoTro.CntControl;
using BranoTro.Common;
using BranoTro.Common.UI;
using BranoTro.DataModel;
using BranoTro.DataModel.Event;
using BranoTro.MessagingInterfaces;
using BrineTo.DataModel;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity;

namespace SolmetoCal.UI.ViewModels
{
    public class NI6001ControlExViewModel : BaseViewModel
    {
        private readonly log4net.ILog LCLog = log4net.LogManager.GetLogger("UI");
        private readonly IRegionManager _regionManager;
        private CentralControl _centralController;

        private bool _isNIInitOK;
        public bool IsNIInitOK
        {
            get { return _isNIInitOK; }
            // Keeps EnableInit as the inverse of the init flag, so the Init command can run only
            // while the port is not initialized, and the other commands only after it is.
            set { SetProperty(ref _isNIInitOK, value); EnableInit = !_isNIInitOK; }
        }

        private bool[] _port0_read = new bool[8];
        private bool[] _port0_set = new bool[8];
        private bool[] _port1_read = new bool[4];
        private bool[] _port1_set = new bool[4];

        private bool _enableInit = true;
        public bool EnableInit
        {
            get { return _enableInit; }
            set { SetProperty(ref _enableInit, value); }
        }

        public DelegateCommand InitDIOCommand { get; set; }
        public DelegateCommand ReadDIOCommand { get; set; }
        public DelegateCommand WriteDIOCommand { get; set; }
        public DelegateCommand ChangeIOCommand { get; set; }

        /// <summary>
        /// Filled once by InitPortsData in the constructor; Lines hands out this same list
        /// instance.
        /// </summary>
        private List<PortLine> colPLines = new List<PortLine>();
        public List<PortLine> Lines
        {
            get { return colPLines; }
        }

        /// <summary>
        /// Resolved from the container on every read rather than cached.
        /// </summary>
        public CentralSystemData SystemData
        {
            get { return UnityIoC.AppContainer.Resolve<CentralSystemData>(); }
        }

        /// <summary>
        /// Set by OnInitDIO and OnSelectedInstrumentChanged; the change, read and write handlers
        /// and the event handlers use it without checking for null.
        /// </summary>
        private SessionInsData _sessionInsData;
        public SessionInsData SessionInsData
        {
            get { return _sessionInsData; }
            set { SetProperty(ref _sessionInsData, value); }
        }

        public NI6001ControlExViewModel(IRegionManager regionManager) : base(regionManager)
        {
            Title = "NI-6001";
            _regionManager = regionManager;
            _centralController = UnityIoC.AppContainer.Resolve<CentralControl>();

            // ObservesCanExecute ties each command's enabled state to the named property and
            // re-queries it whenever that property raises PropertyChanged.
            InitDIOCommand = new DelegateCommand(OnInitDIO, CanInitDIO).ObservesCanExecute(() => EnableInit);
            ChangeIOCommand = new DelegateCommand(OnChangeIO, CanChangeIO).ObservesCanExecute(() => IsNIInitOK);
            ReadDIOCommand = new DelegateCommand(OnReadDIO, CanReadDIO).ObservesCanExecute(() => IsNIInitOK);
            WriteDIOCommand = new DelegateCommand(OnWriteDIO, CanWriteDIO).ObservesCanExecute(() => IsNIInitOK);

            // These three subscriptions are removed in Destroy; a view model left alive after
            // removal would otherwise keep receiving events.
            EventAggregator.GetEvent<NIPortsSettingsChangedEvent>().Subscribe(OnPortsSettingsChanged);
            EventAggregator.GetEvent<NIPortsReadChangedEvent>().Subscribe(OnPortsReadChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Subscribe(OnSelectedInstrumentChanged);

            InitPortsData();

            // Assigning false here also sets EnableInit to true through the property setter,
            // leaving only Init available at start.
            IsNIInitOK = false;
            LCLog.Debug("NI6001ControlExViewModel created");
        }

        public override void Destroy()
        {
            base.Destroy();
            EventAggregator.GetEvent<NIPortsSettingsChangedEvent>().Unsubscribe(OnPortsSettingsChanged);
            EventAggregator.GetEvent<NIPortsReadChangedEvent>().Unsubscribe(OnPortsReadChanged);
            EventAggregator.GetEvent<SelectedInstrumentChangedEvent>().Unsubscribe(OnSelectedInstrumentChanged);
        }

        private void InitPortsData()
        {
            // RoleId 1 marks an output and 0 an input, as OnChangeIO reports them; here P0.0–P0.3,
            // P1.2 and P1.3 are inputs, the rest outputs.
            colPLines.Add(new PortLine() { P_Line = "P0.0", PLineID = ParamsId.NIPort_0_0, PLName = "Cartridge Detect A", RoleId = 0, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.1", PLineID = ParamsId.NIPort_0_1, PLName = "Camera Trigger", RoleId = 0, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.2", PLineID = ParamsId.NIPort_0_2, PLName = "Door Detect", RoleId = 0, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.3", PLineID = ParamsId.NIPort_0_3, PLName = "Core Module", RoleId = 0, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.4", PLineID = ParamsId.NIPort_0_4, PLName = "565nm LED", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.5", PLineID = ParamsId.NIPort_0_5, PLName = "Brightfield", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.6", PLineID = ParamsId.NIPort_0_6, PLName = "470nm LED", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P0.7", PLineID = ParamsId.NIPort_0_7, PLName = "Thermal Power", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P1.0", PLineID = ParamsId.NIPort_1_0, PLName = "NC", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P1.1", PLineID = ParamsId.NIPort_1_1, PLName = "Chassis Fan", RoleId = 1, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P1.2", PLineID = ParamsId.NIPort_1_2, PLName = "Camera Power", RoleId = 0, Status = false, SetValue = false });
            colPLines.Add(new PortLine() { P_Line = "P1.3", PLineID = ParamsId.NIPort_1_3, PLName = "Cartridge Detect B", RoleId = 0, Status = false, SetValue = false });
        }

        private bool CanInitDIO()
        {
            return !IsNIInitOK;
        }

        private void OnInitDIO()
        {
            try
            {
                // Looks up the controller's active instrument; if none matches or it is not
                // connected, a warning toast is shown and nothing is sent.
                SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
                if(SessionInsData == null || !SessionInsData.IsConnected)
                {
                    ToastNotifications.ShowWarningToast("Please connect instrument first.", true);
                    return;
                }

                LCLog.Debug("OnInitDIO");
                SessionInsData.NIStatusText += "Init DIO\n";
                CommandMessage cmd = new CommandMessage(CommandType.InitDIO);
                cmd.TargetIPAddress = SessionInsData.IPAddress;
                // The outcome is not handled here; it comes back later as an event that sets
                // IsNIInitOK.
                _centralController.SendToInstrument(cmd);

            }
            catch (Exception ex)
            {
                LCLog.Error("OnInitDIO error: " + ex.Message, ex);
            }
        }

        private bool CanChangeIO()
        {
            return _isNIInitOK;
        }

        private void OnChangeIO()
        {
            try
            {
                LCLog.Debug("OnChangeIO");
                SessionInsData.NIStatusText += "Change IO\n";
                CommandMessage message = new CommandMessage(CommandType.ChangeIO);
                // Sends the direction of every line, including the "NC" one, keyed by its API key;
                // for example, P0.4 with RoleId 1 is sent as "true" and P0.0 with RoleId 0 as
                // "false".
                foreach (var v in colPLines)
                {
                    SessionInsData.NIStatusText += v.P_Line + " - " + v.PLName + " set to " + (v.RoleId == 1 ? "Output" : "Input") + ".\n";
                    // Dictionary Add throws on a repeated key, so each PLineID must appear once in
                    // the list.
                    message.CommandParams.Add(ApiConstants.apiKeys[v.PLineID], (v.RoleId == 1) ? "true" : "false");
                }

                message.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(message);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnChangeIO error: " + ex.Message, ex);
            }
        }

        private bool CanReadDIO()
        {
            return _isNIInitOK;
        }

        private void OnReadDIO()
        {
            try
            {
                LCLog.Debug("OnReadDIO");
                SessionInsData.NIStatusText += "Read DIO\n";
                CommandMessage message = new CommandMessage(CommandType.ReadDIO);
                message.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(message);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnReadDIO error: " + ex.Message, ex);
            }
        }

        private bool CanWriteDIO()
        {
            return _isNIInitOK;
        }

        private void OnWriteDIO()
        {
            try
            {
                LCLog.Debug("OnWriteDIO");
                SessionInsData.NIStatusText += "Write DIO\n";
                CommandMessage message = new CommandMessage(CommandType.WriteDIO);
                // Only output lines not named "NC" are written, so P1.0 is skipped even though it
                // is an output.
                foreach (var v in colPLines)
                {
                    if (v.RoleId == 1 && v.PLName != "NC")
                    {
                        SessionInsData.NIStatusText += string.Format("{0} - {1} set to {2}.\n", v.P_Line, v.PLName, v.SetValue);
                        // bool.ToString gives "True" or "False", capitalized, unlike the lowercase
                        // strings sent by OnChangeIO.
                        message.CommandParams.Add(ApiConstants.apiKeys[v.PLineID], v.SetValue.ToString());

                    }
                }
                // The message is sent even when no line qualified and it carries no parameters.
                message.TargetIPAddress = SessionInsData.IPAddress;
                _centralController.SendToInstrument(message);
            }
            catch (Exception ex)
            {
                LCLog.Error("OnWriteDIO error: " + ex.Message, ex);
            }
        }

        protected void OnPortsSettingsChanged(object obj)
        {
            // The event payload is cast directly, so it must be a StatusCode; any value other than
            // Success clears the flag and re-enables Init.
            StatusCode statusCode = (StatusCode)obj;
            if(statusCode == StatusCode.Success)
            {
                IsNIInitOK = true;
            }
            else
            {
                IsNIInitOK = false;
            }
            SessionInsData.NIStatusText += string.Format("OnPortsSettingsChanged {0}\n", statusCode);
        }

        protected void OnNIInitDIOReturn(object obj)
        {
        }

        protected void OnSelectedInstrumentChanged(Guid instrumentID)
        {
            // Looks up by the controller's ActiveInstrumentID and clears the init flag, so Init
            // has to be run again for the newly chosen instrument.
            SessionInsData = SystemData.ListInsData.FirstOrDefault(x => x.InstrumentID == _centralController.ActiveInstrumentID);
            IsNIInitOK = false;
        }

        protected void OnPortsReadChanged(object obj)
        {
            // Unlike the command handlers, this one has no try/catch, so a bad cast, a null
            // SessionInsData or a failed parse throws to the publisher.
            CommandMessage message = (CommandMessage)obj;

            // Only input lines take read values, so output lines keep their Status; the query is
            // deferred and is evaluated again in each loop below.
            var portLines = colPLines.Where(x => x.RoleId == 0).Select(x => x);

            // Each port's value is optional; it must be a decimal string from 0 to 255, or
            // byte.Parse throws.
            if(message.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.NIReadPort0])) 
            {
                // Element i of the converted array goes to line P0.i.
                bool[] v = Utility.ConvertByteToBoolArray(byte.Parse(message.CommandParams[ApiConstants.apiKeys[ParamsId.NIReadPort0]], CultureInfo.InvariantCulture));
                foreach(var line in portLines)
                {
                    switch(line.PLineID)
                    {
                        // With the current roles only P0.0–P0.3 are inputs, so only the first four
                        // cases match; the others apply if a line's role changes.
                        case ParamsId.NIPort_0_0: line.Status = v[0]; break;
                        case ParamsId.NIPort_0_1: line.Status = v[1]; break;
                        case ParamsId.NIPort_0_2: line.Status = v[2]; break;
                        case ParamsId.NIPort_0_3: line.Status = v[3]; break;
                        case ParamsId.NIPort_0_4: line.Status = v[4]; break;
                        case ParamsId.NIPort_0_5: line.Status = v[5]; break;
                        case ParamsId.NIPort_0_6: line.Status = v[6]; break;
                        case ParamsId.NIPort_0_7: line.Status = v[7]; break;
                    }
                }
            }

            if(message.CommandParams.ContainsKey(ApiConstants.apiKeys[ParamsId.NIReadPort1]))
            {
                bool[] v = Utility.ConvertByteToBoolArray(byte.Parse(message.CommandParams[ApiConstants.apiKeys[ParamsId.NIReadPort1]], CultureInfo.InvariantCulture));
                // Port 1 has only four lines, and they are taken from elements 4 to 7 of the
                // converted array: the driver packs its four line values into the low nibble
                // (ConvertBoolArrayToByte), which ConvertByteToBoolArray returns at these indexes.
                bool[] vs = new bool[] { v[4], v[5], v[6], v[7] };
                foreach (var line in portLines)
                {
                    switch (line.PLineID)
                    {
                        // Only P1.2 and P1.3 are inputs now, so only vs[2] and vs[3] reach a line.
                        case ParamsId.NIPort_1_0: line.Status = vs[0]; break;
                        case ParamsId.NIPort_1_1: line.Status = vs[1]; break;
                        case ParamsId.NIPort_1_2: line.Status = vs[2]; break;
                        case ParamsId.NIPort_1_3: line.Status = vs[3]; break;
                    }
                }
            }
        }
    }
}
