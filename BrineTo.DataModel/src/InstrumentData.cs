/*
 * Keeps one instrument's observable state for binding: server connection and connected
 * application, operating state with error details, console text, one flag per device, the active
 * experiment, and a nested simulation state. Most setters store their field and then call
 * OnPropertyChanged, which takes the property name from CallerMemberName and raises
 * PropertyChanged on the setting thread. InstrumentState and ErrorText share the error text.
 * ConnectedApplication gates whether ReceivedText and LocalCmdText accept writes, so it must
 * already be DebugCommandConsole before console text is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using BranoTro.Common;
using BranoTro.Common.OS;
using BranoTro.ExceptionHandler;
using BranoTro.Experiment;

namespace BrineTo.DataModel
{
    /// <summary>
    /// Bindable instrument state. Only some setters raise notifications, so UI bound to the
    /// device state or display properties is not refreshed when those change.
    /// </summary>
    public class InstrumentData : INotifyPropertyChanged
    {
        private InstrumentState _instrumentState;
        private ConnectionState _serverConnectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Starts as None, so console text writes are discarded until ConnectedApplication is set
        /// to DebugCommandConsole.
        /// </summary>
        private BranoTroApplicationType _connectedApplication = BranoTroApplicationType.None;

        /// <summary>
        /// Backs IPAddress; notifications carry the name IPAddress, not the field's name.
        /// </summary>
        private string _localIP;

        private string _errorText;
        private string _errorDetailedText;
        private string _errorResolutionText;
        private ErrorSeverities _errorSeverity;

        private string _receivedText;
        private string _localCmdText;

        /// <summary>
        /// Filled in the constructor with one false entry per name in the DeviceState enum.
        /// </summary>
        private List<bool> _deviceState;

        private bool _testbutton;
        private bool _testbuttonpressed;

        private ExperimentData _activeExperiment;

        /// <summary>
        /// Created up front so the getter returns an object from the start. Replacing it notifies
        /// for SimulatedInstrumentData, but handlers attached to the old instance's PropertyChanged
        /// stay on that old object.
        /// </summary>
        private SimulatedInstrumentData _simulatedInstrumentData = new SimulatedInstrumentData();

        private string _instrumentName = "";


        public string InstrumentName
        {
            get => _instrumentName;
            set { _instrumentName = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// An error is shown by setting Error and ErrorText in either order; any later switch to
        /// another state discards the text.
        /// </summary>
        public InstrumentState InstrumentState
        {
            get => _instrumentState;
            set
            {
                _instrumentState = value;
                // Leaving the Error state clears the error text without a notification; the
                // detailed, resolution and severity fields are kept.
                if (_instrumentState != InstrumentState.Error)
                    _errorText = null;
                OnPropertyChanged();
            }
        }
        public ConnectionState ServerConnectionState
        {
            get => _serverConnectionState;
            set
            {
                _serverConnectionState = value;
                OnPropertyChanged();
            }
        }
        public string IPAddress
        {
            get => _localIP;
            set
            {
                _localIP = value;
                OnPropertyChanged();
            }
        }

        public BranoTroApplicationType ConnectedApplication
        {
            get => _connectedApplication;
            set
            {
                _connectedApplication = value;
                OnPropertyChanged();
            }
        }

        public string ErrorText
        {
            get => _errorText;
            set
            {
                _errorText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// This setter and the resolution and severity setters raise nothing, so set them before
        /// ErrorText if handlers of the ErrorText notification read them.
        /// </summary>
        public string ErrorDetailedText
        {
            get => _errorDetailedText;
            set
            {
                _errorDetailedText = value;
            }
        }
        public string ErrorResolutionText
        {
            get => _errorResolutionText;
            set
            {
                _errorResolutionText = value;
            }
        }
        public ErrorSeverities ErrorSeverity
        {
            get => _errorSeverity;
            set
            {
                _errorSeverity = value;
            }
        }
        /// <summary>
        /// Switching ConnectedApplication away later keeps the last stored text; it only stops new
        /// writes.
        /// </summary>
        public string ReceivedText
        {
            get => _receivedText;
            set
            {
                // Writes are silently dropped unless the connected application is the debug
                // command console.
                if (ConnectedApplication == BranoTroApplicationType.DebugCommandConsole)
                {
                    _receivedText = value;
                    OnPropertyChanged();
                }
            }
        }
        public string LocalCmdText
        {
            get => _localCmdText;
            set
            {
                // Dropped in the same way as ReceivedText when another application is connected.
                if (ConnectedApplication == BranoTroApplicationType.DebugCommandConsole)
                {
                    _localCmdText = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// The getter hands out the stored list itself, so element changes made by callers alter
        /// this state directly and also raise nothing.
        /// </summary>
        public List<bool> DeviceState
        {
            get => _deviceState;
            // Replacing the list sends no notification.
            set { _deviceState = value; }
        }

        public bool TestButton
        {
            get => _testbutton;
            set { _testbutton = value; OnPropertyChanged(); }
        }

        public bool TestButtonPressed
        {
            get => _testbuttonpressed;
            set { _testbuttonpressed = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Notifies on every assignment, including assigning the same reference again.
        /// </summary>
        public ExperimentData ActiveExperiment
        {
            get => _activeExperiment;
            set { _activeExperiment = value; OnPropertyChanged(); }
        }
        public SimulatedInstrumentData SimulatedInstrumentData
        {
            get => _simulatedInstrumentData;
            set
            {
                _simulatedInstrumentData = value;
                OnPropertyChanged();
            }
        }
        public Temperature DisplayTemperature { get; set; }
        public string DisplayTitle { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// With no handlers attached, the null-conditional call does nothing; a caller outside a
        /// property must pass the name, as UpdateActiveExperimentProperty does.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// For an enum with five names the list starts as five false entries; the DeviceState
        /// setter can later swap in a list of any length.
        /// </summary>
        public InstrumentData()
        {
            // <Device ID> <Device State>
            _deviceState = new List<bool>(new bool[Enum.GetNames(typeof(DeviceState)).Length]);
        }

        /// <summary>
        /// Lets callers refresh bindings after changing the experiment's contents in place, since
        /// those changes don't go through the property setter.
        /// </summary>
        public void UpdateActiveExperimentProperty()
        {
            OnPropertyChanged(nameof(ActiveExperiment));
        }
    }
}
