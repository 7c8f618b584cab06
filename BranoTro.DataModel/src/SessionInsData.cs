using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.Interfaces;
using BranoTro.Experiment;
using BrineTo.DataModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using log4net;
using BranoTro.Common.OS;

namespace BranoTro.DataModel
{
    /// <summary>
    /// Live state of one instrument as seen by the controlling application; most setters raise
    /// PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public class SessionInsData : INotifyPropertyChanged
    {
        /// <summary>
        /// A new identity is generated per instance and cannot be set from outside, so two sessions
        /// for the same instrument still get different IDs.
        /// </summary>
        public Guid InstrumentID { get; private set; } = Guid.NewGuid();

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        private ILog LCLog = LogManager.GetLogger("General");

        private Timer _disconnectTimer;

        private string _ipAddress;
        private bool _instrumentPaired;
        /// <summary>
        /// Not raised through PropertyChanged, so ping updates do not notify bound views.
        /// </summary>
        DateTimeOffset? _lastPingTime;
        private bool _requestFileDownload;


        #region Data properties

        #region live protocol data
        private string _statusText;
        private InstrumentState _instrumentState;

        DateTimeOffset? _nextImageScanTime;
        private List<IImageSet> _experimentLiveImageScanSets = new List<IImageSet>();

        private List<IImageSet> _experimentImageScanSets = new List<IImageSet>();
        bool _needUserAttention;

        /// <summary>
        /// Starts at -999 rather than zero, so readers can tell a reading that has not been taken
        /// from a real temperature.
        /// </summary>
        public Temperature PostRunCurrTemperature { get; set; } = (Temperature)(-999);

        ExperimentData _activeExperiment = null;

        string _niStatusText;
        string _cameraStatusText;
        string _tecanPumpText;
        string _stageText;
        string _mimeliaMotorText;
        string _clampMotorText;
        string _focusMotorText;
        string _temperatureText;
        string _LEDText;
        string _LCDText;
        string _SensorsText;
        string _imageStatusText;
        string _calibrationText;
        string _lightsourceStatusText;

        /// <summary>
        /// Starts empty rather than null, and keeps the last protocol name after the active
        /// experiment is cleared.
        /// </summary>
        private string _currentOrLastProtocolName = "";

        #endregion live protocol data

        /// <summary>
        /// NaN until a reading arrives, so readers must test with double.IsNaN, because NaN never
        /// compares equal to itself.
        /// </summary>
        private double _instrumentAmbientTemperature = double.NaN;
        private ConnectionState _instrumentConnectionState = ConnectionState.Disconnected;

        public ProductInfo InstrumentProductInfo { get; set; } = new ProductInfo();

        #endregion

        /// <summary>
        /// Routes the empty address through the setter, so IsIPDefined and IsPaired start false.
        /// </summary>
        public SessionInsData()
        {
            IPAddress = "";
        }


        /// <summary>
        /// ip address of instrument
        /// </summary>
        public string IPAddress
        {
            get => _ipAddress;
            set
            {
                _ipAddress = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// instrument paired for data collection purposes
        /// </summary>
        public bool InstrumentPaired
        {
            get => _instrumentPaired;
            set
            {
                _instrumentPaired = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// date time offset of last ping
        /// </summary>
        public DateTimeOffset? LastPingTime
        {
            get => _lastPingTime;
            set => _lastPingTime = value;
        }

        /// <summary>
        /// instrument ambient temperature in degrees Celsius
        /// </summary>
        public double InstrumentAmbientTemperature
        {
            get => _instrumentAmbientTemperature;
            set
            {
                _instrumentAmbientTemperature = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// need to download files form instrument
        /// </summary>
        public bool RequestFileDownload
        {
            get => _requestFileDownload;
            set
            {
                _requestFileDownload = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// folder the central chose for the files it asked the instrument for; returned files are written only inside it
        /// </summary>
        public string DownloadFolder { get; set; }
        /// <summary>
        /// instrument connected to remote session
        /// </summary>
        public bool IsConnected => _instrumentConnectionState == ConnectionState.Connected;

        /// <summary>
        /// instrument connection state
        /// </summary>
        public ConnectionState InstrumentConnectionState
        {
            get => _instrumentConnectionState;
            private set
            {
                // Notifies only on a real change, unlike the other setters, so repeated Connect or
                // Disconnect calls do not spam listeners.
                if (value != _instrumentConnectionState)
                {
                    _instrumentConnectionState = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Determines if the instrument has a valid IP and that the instrument is paired with the application - this
        /// is a requirement for operating the instrument
        /// </summary>
        public bool IsPaired => !string.IsNullOrWhiteSpace(_ipAddress) && _instrumentPaired;
        /// <summary>
        /// Determines if an IP address is defined for the instrument
        /// </summary>
        public bool IsIPDefined => !string.IsNullOrWhiteSpace(_ipAddress);

        /// <summary>
        /// Signals the remote session (controlling application) the instrument has connected.
        /// </summary>
        /// <param name="callback">Disconnect callback method</param>
        /// <param name="timeoutSec">Disconnect timeout - as seconds</param>
        public void ConnectInstrument(TimerCallback callback, int timeoutSec)
        {
            InstrumentConnectionState = ConnectionState.Connected;
            // Disposes any earlier timer, so it cannot call its callback once replaced.
            _disconnectTimer?.Dispose();
            _disconnectTimer = null;
            if (callback != null)
            {
                // One-shot timer: the callback fires once after timeoutSec, for example 30 becomes
                // 30000 ms, unless a ping pushes it back. timeoutSec * 1000 overflows int above
                // about 2147483 seconds.
                _disconnectTimer = new Timer(callback, 
                    null, timeoutSec * 1000, 
                    Timeout.Infinite);
            }
        }

        /// <summary>
        /// Updated the last ping time
        /// </summary>
        /// <param name="lastPingTime">last ping time</param>
        /// <param name="timeoutSec">next ping timeout (if try again) in seconds</param>
        public void UpdateLastPingTime(DateTimeOffset? lastPingTime, int timeoutSec)
        {
            LastPingTime = lastPingTime;
            // Each ping restarts the one-shot countdown, so the callback runs only when no ping
            // arrives for a full timeout. No timer means the time is only recorded.
            if (_disconnectTimer != null)
            {
                // Change on a timer that is already disposed throws ObjectDisposedException.
                _disconnectTimer.Change(timeoutSec * 1000, Timeout.Infinite );
            }
        }
        /// <summary>
        /// Signals the remote session a normal instrument disconnect has occurred.  The amount of time for the 
        /// disconnect to occur is predefined as part of the remote session.
        /// </summary>
        public void DisconnectInstrument()
        {
            // Disposes the timer and clears the active experiment.
            // CurrentOrLastProtocolName is kept.
            InstrumentConnectionState = ConnectionState.Disconnected;
            _disconnectTimer?.Dispose();
            _disconnectTimer = null;
            ActiveExperiment = null;
        }

        /// <summary>
        /// current instrument status
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// current instrument state (Idle, Busy, etc...)
        /// </summary>
        public InstrumentState InstrumentState
        {
            get => _instrumentState;
            private set
            {
                if (_instrumentState != value)
                {
                    _instrumentState = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Called to set the instrument state via a ping request.  Validates client (remote Session Data context) version
        /// with instrument (local Session Data) version.
        /// </summary>
        /// <param name="state">instrument state</param>
        /// <param name="serverVersion">server (instrument session data version) as last known by instrument</param>
        public void SetInstrumentState(InstrumentState state,
            string serverVersion)
        {
            // A blank serverVersion skips the check. Any non-blank mismatch forces UpgradeRequired
            // and discards the reported state.
            if(!string.IsNullOrWhiteSpace(serverVersion) &&
                this.InstrumentProductInfo.SoftwareVersion != serverVersion)
            {
                InstrumentState = InstrumentState.Incompatible;
                return;
            }
            InstrumentState = state;
        }

        /// <summary>
        /// all the image sets for active experiment, live captured - used to help ui 
        /// </summary>
        public List<IImageSet> ExperimentLiveImageScanSets
        {
            // Lazily replaces a null list, so callers never receive null even after the setter
            // assigned null.
            get
            {
                if (_experimentLiveImageScanSets == null)
                {
                    _experimentLiveImageScanSets = new List<IImageSet>();
                }
                return _experimentLiveImageScanSets;
            }
            set
            {
                _experimentLiveImageScanSets = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// all image sets for active experiment
        /// </summary>
        public List<IImageSet> ExperimentImageScanSets
        {
            get
            {
                if (_experimentImageScanSets == null)
                {
                    _experimentImageScanSets = new List<IImageSet>();
                }
                return _experimentImageScanSets;
            }

            set
            {
                _experimentImageScanSets = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// time ofnext image scan - used by local image scan and remote ui
        /// </summary>
        public DateTimeOffset? NextImageScanTime
        {
            get => _nextImageScanTime;
            set
            {
                _nextImageScanTime = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// need user to enter post run data
        /// </summary>
        public bool NeedUserAttention
        {
            get => _needUserAttention;
            set
            {
                _needUserAttention = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the current post run message.
        /// </summary>
        public string PostRunCurrentMessage
        {
            get;
            set;
        }

        /// <summary>
        /// image scan ids listin experiment
        /// </summary>
        /// <param name="stepID"></param>
        /// <returns></returns>
        public IEnumerable<int> GetStepImageSetIndecies(string stepID)
        {
            // Reads the backing field directly, so after the setter assigned null this throws
            // instead of getting the lazily created list. Distinct collapses repeated indexes.
            return _experimentImageScanSets.Where(x => x.StepID == stepID).Select(x => x.ImageSetIndex).Distinct();
        }

        /// <summary>
        /// get image set for given step and image index
        /// </summary>
        public IImageSet GetStepImageSet(string stepID, int scanIndex)
        {
            // Returns the first match or null. Duplicate step and index pairs beyond the first are
            // not reachable here.
            return _experimentImageScanSets.FirstOrDefault(x => x.StepID == stepID && x.ImageSetIndex == scanIndex);
        }
        /// <summary>
        /// clear most recent experiment ui items
        /// </summary>
        public void ClearExperiment()
        {
            // Clears the lists in place, so anyone holding a reference sees them emptied. No
            // collection-change notification is raised.
            ExperimentImageScanSets.Clear();
            ExperimentLiveImageScanSets.Clear();
            ActiveExperiment = null;
            NextImageScanTime = null;
        }
        /// <summary>
        /// clear temp scan / image scan data
        /// </summary>
        public void ClearTemporaryScanData()
        {
            // Requires an active experiment; a null ActiveExperiment throws here. Only scan types
            // that have processed channel images survive.
            List<ScanType> scanTypes = ActiveExperiment.ProcessedChannelImages.Select(x => x.ChannelInfo.ChannelScanType).Distinct().ToList();
            List<IImageSet> remove = new List<IImageSet>();
            foreach (IImageSet iis in ExperimentImageScanSets)
            {
                // Removal is done in a second loop because removing while enumerating a List
                // throws. A set with an empty Images list throws here; a null first image or
                // channel info makes it compare as null and is removed.
                if (iis != null && !scanTypes.Any(x => x == iis.Images[0]?.ChannelInfo?.ChannelScanType))
                {
                    remove.Add(iis);
                }        
            }
            foreach (var item in remove)
            {
                ExperimentImageScanSets.Remove(item);
            }

            remove = new List<IImageSet>();
            foreach (IImageSet iis in ExperimentLiveImageScanSets)
            {
                if (iis != null && !scanTypes.Any(x => x == iis.Images[0]?.ChannelInfo?.ChannelScanType))
                {
                    remove.Add(iis);
                }
            }
            foreach (var item in remove)
            {
                ExperimentLiveImageScanSets.Remove(item);
            }
        }
        /// <summary>
        /// set/get instrument LDT execution method
        /// </summary>
        public ExperimentData ActiveExperiment
        {
            get => _activeExperiment;
            set
            {
                // Null keeps the previous protocol name, so CurrentOrLastProtocolName still shows
                // the last run after a disconnect or clear.
                _activeExperiment = value;
                if (_activeExperiment != null)
                {
                    // A non-null experiment without a protocol sets the name to null.
                    _currentOrLastProtocolName = _activeExperiment.Protocol?.Name;
                }
                OnPropertyChanged();
            }
        }

        public string CurrentOrLastProtocolName
        {
            get { return _currentOrLastProtocolName; }
        }

        /// <summary>
        /// instrument LDT execution method
        /// </summary>
        public InstrumentProtocol ActiveProtocol
        {
            get => _activeExperiment?.Protocol;
        }

        /// <summary>
        /// active protocol step
        /// </summary>
        public ProtocolStep ActiveProtocolStep
        {
            get => _activeExperiment?.Protocol?.GetActiveProtocolStep();
        }

        /// <summary>
        /// active protocol operation
        /// </summary>
        public ProtocolOperation ActiveProtocolOperation
        {
            get => _activeExperiment?.Protocol?.GetActiveProtocolOperation();
        }    

        /// <summary>
        /// user readable ni port command status
        /// </summary>
        public string NIStatusText
        {
            get { return _niStatusText; }
            set
            {
                _niStatusText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable camera status
        /// </summary>
        public string CameraStatusText
        {
            get { return _cameraStatusText; }
            set
            {
                _cameraStatusText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable Tecan pump status
        /// </summary>
        public string TecanPumpText
        {
            get { return _tecanPumpText; }
            set
            {
                _tecanPumpText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable stage status
        /// </summary>
        public string StageText
        {
            get { return _stageText; }
            set
            {
                _stageText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable 
        /// </summary>
        public string MimeliaMotorText
        {
            get { return _mimeliaMotorText; }
            set
            {
                _mimeliaMotorText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable clamp status
        /// </summary>
        public string ClampMotorText
        {
            get { return _clampMotorText; }
            set
            {
                _clampMotorText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// user readable focus status
        /// </summary>
        public string FocusMotorText
        {
            get { return _focusMotorText; }
            set
            {
                _focusMotorText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// temperature controller user readable status
        /// </summary>
        public string TemperatureText
        {
            get { return _temperatureText; }
            set
            {
                _temperatureText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// LED user readable status
        /// </summary>
        public string LEDText
        {
            get { return _LEDText; }
            set
            {
                _LEDText = value;
                OnPropertyChanged();
            }
        }
        public string LCDText
        {
            get { return _LCDText; }
            set
            {
                _LCDText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// sensors user readable status
        /// </summary>
        public string SensorsText
        {
            get { return _SensorsText; }
            set
            {
                _SensorsText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// images user readable status
        /// </summary>
        public string ImageStatusText
        {
            get { return _imageStatusText; }
            set
            {
                _imageStatusText = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// calibration user readable status
        /// </summary>
        public string CalibrationText
        {
            get { return _calibrationText; }
            set
            {
                _calibrationText = value;
                OnPropertyChanged();
            }
        }

        public string LightSourceStatusText
        {
            get { return _lightsourceStatusText; }
            set
            {
                _lightsourceStatusText = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<MimeliaDeviceModel> _devices;
        /// <summary>
        /// stage mimelia devices
        /// </summary>
        public ObservableCollection<MimeliaDeviceModel> Devices
        {
            // Lazily created, so a null assignment is replaced by an empty collection on the next
            // read.
            get
            {
                if (_devices == null)
                {
                    _devices = new ObservableCollection<MimeliaDeviceModel>();
                }
                return _devices;
            }

            set
            {
                _devices = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// tecan pump data as last retreived
        /// </summary>
        public SyringePumpData TheSyringePumpData { get; set; }

        #region critical information read about instrument

        private SystemConfig _systemConfig = new SystemConfig();
        object config_sync_lock = new object();

        /// <summary>
        /// instrument configuration
        /// </summary>
        public SystemConfig InstrumentConfiguration
        {
            // The lock guards only the reference swap. Callers reading or changing the returned
            // config's members are not synchronized.
            get
            {
                lock (config_sync_lock)
                {
                    return _systemConfig;
                }
            }

            set
            {
                lock (config_sync_lock)
                {
                    _systemConfig = value;
                }
            }
        }

        /// <summary>
        /// is this a simulated session
        /// </summary>
        bool _isSimulated = false;
        public bool IsSimulated
        {
            get => _isSimulated;
            set => _isSimulated = value;
        }

        #endregion critical information read about instrument

        /// <summary>
        /// Call this after mutating InstrumentProductInfo in place, because its auto-property
        /// setter raises no notification.
        /// </summary>
        public void InstrumentProductInfoChanged()
        {
            OnPropertyChanged(nameof(InstrumentProductInfo));
        }

        private LxImage _currentLxImage = null;
        /// <summary>
        /// Raw channel image
        /// </summary>
        public LxImage CurrentLxImage
        {
            get => _currentLxImage;
            set
            {
                _currentLxImage = value;
                OnPropertyChanged();
            }
        }

        private List<LxImage> _currentFocusStack = null;
        /// <summary>
        /// List of images (focus cylinder stack) current only captured from calibration service
        /// </summary>
        public List<LxImage> CurrentFocusStack
        {
            // No change notification; listeners must be told some other way, for example by
            // FocusStackCompleteEvent.
            get => _currentFocusStack;
            set
            {
                _currentFocusStack = value;
            }
        }

        private List<LxImage> _currentFiducialJigStack = null;
        /// <summary>
        /// List of images (fiducial jig stack) currentl only captured 
        /// from calibration service
        /// </summary>
        public List<LxImage> CurrentFiducialJigStack
        {
            get => _currentFiducialJigStack;
            set
            {
                _currentFiducialJigStack = value;
            }
        }

        /// <summary>
        /// is this a simulated clamp
        /// </summary>
        public bool IsClampSimulated
        {
            // Throws if the configuration or its Clamp is null.
            get => InstrumentConfiguration.Clamp.IsSimulated;
        }
    }
}
