/*
 * Holds the shared application state: an observable, lockable list of instrument sessions,
 * configuration and user lists read from and written to JSON files, cartridge definitions and
 * protocols loaded on background tasks, and launch flags. Every query over the session list locks
 * the collection and returns a copied list, so callers can enumerate the result without holding
 * the lock. Load methods replace the held data only when the file exists and deserializes to a
 * non-null value. Barcode matching reads whatever cartridge definitions LoadCartridgeDefinitions
 * has added so far. The helper classes at the end merge stain files into defaults and pick the
 * imaging mode nearest to a stain's wavelengths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;
using TalraLin;

using BrineToModel = BrineTo.DataModel;
using BranoTro.Experiment;
using BranoTro.Common;
using BranoTro.Common.DataModel.Protocol;
using BranoTro.Common.DataModel;
using System.Threading.Tasks;
using System.ComponentModel;
using Newtonsoft.Json;

namespace BranoTro.DataModel
{
    /// <summary>
    /// Only the StatusText, StageText, ListInsData and InstrumentConfigurations setters raise
    /// PropertyChanged. Loads, saves and in-place list changes raise no notification.
    /// </summary>
    public class CentralSystemData : INotifyPropertyChanged
    {
        public CentralSystemData()
        {
        }


        private string _statusText = null;
        public string StatusText
        {
            get { return _statusText; }
            set
            {
                // The notification is raised on every assignment, even when the value does not
                // change.
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        private string _stageText;
        public string StageText
        {
            get => _stageText;
            set
            {
                _stageText = value;
                OnPropertyChanged("StageText");
            }
        }


        /// <summary>
        /// The current instance is also the lock object for every session query and mutation.
        /// Replace it only while no query is running, because the lock follows whichever instance
        /// the field holds.
        /// </summary>
        private ObservableCollection<SessionInsData> _listInsData = new ObservableCollection<SessionInsData>();
        public ObservableCollection<SessionInsData> ListInsData
        {
            get { return _listInsData; }
            set
            {
                _listInsData = value;
                OnPropertyChanged("ListInsData");
            }
        }
        /// <summary>
        /// Returns a snapshot, so later connects or disconnects do not change a list already
        /// returned.
        /// </summary>
        public IReadOnlyList<SessionInsData> ConnectedInstrumentList
        {
            get
            {
                lock (ListInsData)
                {
                    return _listInsData.Where(x => x.IsConnected).ToList();
                }
            }
        }
        /// <summary>
        /// A session without a defined IP is excluded here and from KnownInstrumentList. Known
        /// therefore equals connected sessions with an IP plus this list.
        /// </summary>
        public IReadOnlyList<SessionInsData> DisconnectedInstrumentList 
        {
            get
            {
                lock (ListInsData)
                {
                    return _listInsData.Where(x => x.IsIPDefined && !x.IsConnected).ToList();
                }
            }
        }
        public IReadOnlyList<SessionInsData> KnownInstrumentList
        {
            get
            {
                lock (ListInsData)
                {
                    return _listInsData.Where(x => x.IsIPDefined).ToList();
                }
            }
        }

        /// <summary>
        /// Returns null when no session has the ID, and the first session when several do.
        /// </summary>
        public SessionInsData GetInstrumentByID(Guid instrumentGUID)
        {
            lock(ListInsData)
            {
                return ListInsData.FirstOrDefault(x => x.InstrumentID == instrumentGUID);
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, so an address written differently does not
        /// match. With duplicate sessions for one IP, the earliest added is returned.
        /// </summary>
        public SessionInsData GetInstrumentByIPAddress(string ipAddress)
        {
            lock (ListInsData)
            {
                return ListInsData.FirstOrDefault(x => x.IPAddress == ipAddress);
            }
        }

        /// <summary>
        /// Filters on InstrumentConnectionState rather than IsConnected. Builds the union of
        /// cartridge types without duplicates; for example, {X,Y} on one instrument and {Y,Z} on
        /// another give {X,Y,Z}. Instruments with any missing configuration level are skipped.
        /// </summary>
        public IEnumerable<string> ConnectedCatridgeSupport()
        {
            lock (ListInsData)
            {
                return ListInsData.Where(x => x.InstrumentConnectionState == BrineToModel.ConnectionState.Connected)
                                  .Where(x => x.InstrumentConfiguration != null 
                                         && x.InstrumentConfiguration.MgCore != null
                                         && x.InstrumentConfiguration.MgCore.InstalledCoreConfig != null
                                         && x.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges != null)
                                  .SelectMany(x => x.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges).Distinct().ToList();
            }
        }

        /// <summary>
        /// Same union as ConnectedCatridgeSupport, restricted to instruments whose state is Idle.
        /// </summary>
        public IEnumerable<string> ConnectedAndIdleCatridgeSupport()
        {
            lock (ListInsData)
            {
                return ListInsData.Where(x => x.InstrumentConnectionState == BrineToModel.ConnectionState.Connected)
                                  .Where(x => (x.InstrumentState == BrineToModel.InstrumentState.Idle ||
                                         x.InstrumentState == BrineToModel.InstrumentState.Idle) &&
                                         x.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.CompatibleCartridges != null)
                                  .SelectMany(x => x.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges).Distinct().ToList();
            }
        }

        /// <summary>
        /// Returns connected instruments whose compatible-cartridge collection contains an entry
        /// equal to cartridgeType.
        /// </summary>
        public IEnumerable<SessionInsData> ConnectedInstrumentsCatridgeSupport(string cartridgeType)
        {
            lock (ListInsData)
            {
                return ListInsData.Where(x => x.InstrumentConnectionState == BrineToModel.ConnectionState.Connected)
                                  .Where(x => x.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.CompatibleCartridges != null)
                                  .Where(x => x.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges.Contains(cartridgeType))
                                  .ToList();
            }
        }

        /// <summary>
        /// Like ConnectedInstrumentsCatridgeSupport, but only instruments in the Idle state
        /// qualify.
        /// </summary>
        public IEnumerable<SessionInsData> ConnectedAndIdleInstrumentsCatridgeSupport(string cartridgeType)
        {
            lock (ListInsData)
            {
                return ListInsData.Where(x => x.InstrumentConnectionState == BrineToModel.ConnectionState.Connected)
                                  .Where(x => (x.InstrumentState == BrineToModel.InstrumentState.Idle ||
                                         x.InstrumentState == BrineToModel.InstrumentState.Idle) &&
                                         x.InstrumentConfiguration?.MgCore?.InstalledCoreConfig?.CompatibleCartridges != null)
                                  .Where(x => x.InstrumentConfiguration.MgCore.InstalledCoreConfig.CompatibleCartridges.Contains(cartridgeType))
                                  .ToList();
            }
        }

        #region InstrumentConfiguration
        /// <summary>
        /// Records of paired instruments. NewInstrumentSession reads it to mark new sessions as
        /// paired, and WriteInstrumentConfigurations rebuilds it from the live sessions.
        /// </summary>
        private List<InstrumentConfiguration> _instrumentConfigurations = new List<InstrumentConfiguration>();
        public List<InstrumentConfiguration> InstrumentConfigurations
        {
            get { return _instrumentConfigurations; }
            set
            {
                _instrumentConfigurations = value;
                OnPropertyChanged("InstrumentConfigurations");
            }
        }

        /// <summary>
        /// A missing file or a null result leaves the previous list in place. The field is assigned
        /// directly, so no PropertyChanged is raised.
        /// </summary>
        public void LoadInstrumentConfigurations(string path)
        {
            if (File.Exists(path))
            {
                var insConfiguration = Serialization.FromJsonFile<List<InstrumentConfiguration>>(path, null);
                if (insConfiguration != null)
                {
                    _instrumentConfigurations = insConfiguration;
                }
            }
        }
        #endregion

        #region UserConfiguration
        private string _userConfigurationFilePath;
        public string UserConfigurationFilePath
        {
            get => _userConfigurationFilePath;
            set => _userConfigurationFilePath = value;
        }

        private List<EOSUser> _eosUsers = new List<EOSUser>();
        public List<EOSUser> EOSUsers
        {
            get => _eosUsers;
            set => _eosUsers = value;
        }

        /// <summary>
        /// A missing file or a null deserialization keeps the current user list.
        /// </summary>
        public void LoadUsers(string path)
        {
            if (File.Exists(path))
            {
                var eosUsers = Serialization.FromJsonFile<List<EOSUser>>(path, null);
                if (eosUsers != null)
                {
                    _eosUsers = eosUsers;
                }
            }
        }

        public void SaveUsers(string path = null)
        { 
            // Only a null argument falls back to the stored path. An empty or whitespace argument
            // is not replaced and leads to the exception.
            string savePath = path ?? _userConfigurationFilePath;
            if (string.IsNullOrWhiteSpace(savePath))
                throw new ArgumentNullException("No save file path provided");
            string json = Serialization.ToJson(_eosUsers);
            File.WriteAllText(savePath, json);
        }
        #endregion

        #region PasswordConfiguration
        private string _apiRegistrationFilePath;
        public string APIRegistrationFilePath
        {
            get => _apiRegistrationFilePath;
            set => _apiRegistrationFilePath = value;
        }

        private SolmetoRegistration _webAPIRegistration = new SolmetoRegistration();
        public SolmetoRegistration WebAPIRegistration { get => _webAPIRegistration; 
                                                     private set => _webAPIRegistration = value; }

        /// <summary>
        /// Keeps the existing registration when the file is missing or deserializes to null.
        /// </summary>
        public void LoadRegistration(string path)
        {
            if (File.Exists(path))
            {
                var registration = Serialization.FromJsonFile<SolmetoRegistration>(path); 
                if (registration != null)
                {
                    _webAPIRegistration = registration;
                }
            }
        }

        /// <summary>
        /// The path argument takes precedence over APIRegistrationFilePath, and a missing path in
        /// both throws before anything is written.
        /// </summary>
        public void SaveRegistration(string path = null)
        {
            string savePath = path ?? _apiRegistrationFilePath;
            if(string.IsNullOrWhiteSpace(savePath))
                throw new ArgumentNullException("No save file path provided");

            if (_webAPIRegistration != null)
            {
                string json = Serialization.ToJson(_webAPIRegistration);
                File.WriteAllText(savePath, json);
            }
        }
        #endregion

        #region USB
        /// <summary>
        /// Checks removable, ready drives in name order and returns the first one whose root is not
        /// read-only and has at least minSizeBytes free. On Windows the name is the drive root,
        /// such as "E:\". The default of 0 accepts any writable drive, and null means none
        /// qualified.
        /// </summary>
        public string GetAttachedUSBDriveLetter(long minSizeBytes = 0)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable && x.IsReady).OrderBy(x => x.Name))
            {
                if (!d.RootDirectory.Attributes.HasFlag(FileAttributes.ReadOnly) && d.AvailableFreeSpace >= minSizeBytes)
                {
                    return d.Name; 
                }
            }

            return null;
        }
        #endregion 

        public List<string> GetRunningExperimentNames()
        {
            // Names are upper-cased so callers can compare them without regard to case. Only the
            // snapshot from ConnectedInstrumentList is taken under the lock.
            return ConnectedInstrumentList.Where(x => x.ActiveExperiment != null)
                                   .Select(x => x.ActiveExperiment.ExperimentName.ToUpper()).ToList();
        }

        public void WriteInstrumentConfigurations(string path)
        {
            try
            {
                // The list is cleared and refilled in place while the session lock is held.
                // Unpaired sessions drop out of it even if the file write below then fails.
                lock (_listInsData)
                {
                    _instrumentConfigurations.Clear();
                    foreach (SessionInsData insData in _listInsData.Where(x => x.InstrumentPaired))
                    {
                        _instrumentConfigurations.Add(new InstrumentConfiguration
                        {
                            IPAddress = insData.IPAddress,
                            InstrumentName = insData.InstrumentProductInfo.InstrumentName
                        });
                    }
                }
                string json = Serialization.ToJson(_instrumentConfigurations);
                File.WriteAllText(path, json);
            }
            catch (Exception e)
            {
                // Exceptions are printed and swallowed, so callers cannot tell whether the file
                // was written.
                Console.Write(e.Message);
            }
        }

        #region Catridges
        /// <summary>
        /// The list is its own lock object. Readers get a copy from GetCartridgeConfigurations.
        /// </summary>
        private List<CartridgeConfig> _catridgeConfigurations = new List<CartridgeConfig>();
              
        public IEnumerable<CartridgeConfig> GetCartridgeConfigurations()
        {
            lock (_catridgeConfigurations)
            {
                 return _catridgeConfigurations.ToList();
            }
        }

        /// <summary>
        /// Runs on the thread pool. A missing directory yields a completed task with nothing added.
        /// Each definition file is loaded on its own, and a file that throws is skipped silently.
        /// Entries are appended, so calling this twice duplicates them, and their order follows
        /// Directory.GetFiles.
        /// </summary>
        public Task LoadCartridgeDefinitions(string path)
        {
            return Task.Run(() =>
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.GetFiles(path, "*.cdf"))
                    {
                        try
                        {
                            CartridgeConfig config = CartridgeConfig.Load(file);
                            if (config != null)
                            {
                                lock (_catridgeConfigurations) { _catridgeConfigurations.Add(config); }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            });
        }
        #endregion

        #region ImageConfiguration
        private string _userStainConfigurationFilePath;

        public string UserStainConfigurationFilePath
        {
            get => _userStainConfigurationFilePath;
            set => _userStainConfigurationFilePath = value;
        }

        /// <summary>
        /// Returns without writing when no path is set. Any exception is swallowed, so the returned
        /// task completes normally even when the write fails.
        /// </summary>
        public Task SaveImageConfiguration()
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_userStainConfigurationFilePath))
                        return;
                    string json = Serialization.ToJson(_centralPCConfiguration.StainConfiguration);
                    File.WriteAllText(_userStainConfigurationFilePath, json);
                }
                catch
                {
                }
            });
        }

        #endregion

        #region CentralPCConfiguration
        private CentralPCConfig _centralPCConfiguration = new CentralPCConfig();
        public CentralPCConfig CentralPCConfig => _centralPCConfiguration;
        /// <summary>
        /// Replaces the whole central configuration, resolves each stain's imaging mode from the
        /// loaded imaging configuration, and marks every default stain as not modifiable.
        /// LoadStainConfiguration relies on these defaults being present when it merges user
        /// stains.
        /// </summary>
        public void LoadDefaultConfiguration(string path)
        {
            _centralPCConfiguration = Serialization.FromJsonFile<CentralPCConfig>(path);
            _centralPCConfiguration.StainConfiguration.AssignStainImagingModes(_centralPCConfiguration.ImagingConfiguration);
            foreach(var stain in _centralPCConfiguration.StainConfiguration.Stains)
            {
                stain.IsModifiable = false;
            }
        }
        #endregion

        #region Protocols
        /// <summary>
        /// Each protocol list is its own lock object, so experiment and configuration loads do not
        /// block each other.
        /// </summary>
        private List<InstrumentProtocol> _experimentProtocols = new List<InstrumentProtocol>();
        private List<InstrumentProtocol> _configurationProtocols = new List<InstrumentProtocol>();

        public IEnumerable<InstrumentProtocol> GetExperimentProtocols()
        {
            lock (_experimentProtocols)
            {
                // OrderBy is stable, so protocols with equal SortIndex keep their load order in
                // the returned copy.
                return _experimentProtocols.OrderBy(x => x.SortIndex).ToList();
            }
        }

        public IEnumerable<InstrumentProtocol> GetConfigurationProtocols()
        {
            lock (_configurationProtocols)
            {
                return _configurationProtocols.OrderBy(x => x.SortIndex).ToList();
            }
        }

        /// <summary>
        /// The flag chooses the target list, and defStepFilePath is passed unchanged to every
        /// protocol read. Failing files are logged to standard error and skipped. Like cartridge
        /// loading, repeated calls append duplicates.
        /// </summary>
        public Task LoadProtocols(string path, string defStepFilePath, bool experimentProtocols = true)
        {
            return Task.Run(() =>
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.GetFiles(path, "*.pcl"))
                    {
                        try
                        {
                            InstrumentProtocol p = InstrumentProtocol.ReadFromFile(file, defStepFilePath);
                            if (p != null)
                            {
                                if (experimentProtocols)
                                {
                                    lock (_experimentProtocols) { _experimentProtocols.Add(p); }
                                }
                                else
                                {
                                    lock (_configurationProtocols) { _configurationProtocols.Add(p); }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine(e.Message);
                        }
                        
                    }
                }
            });
        }
        #endregion


        public SessionInsData NewInstrumentSession(string IPAddress)
        {
            // Always adds a new session, even when one with the same IP already exists. Lookups by
            // IP then return the earliest one.
            SessionInsData insSession = new SessionInsData { IPAddress = IPAddress, InstrumentPaired = false };
            lock (_listInsData)
            {
                // The paired flag is set when a loaded configuration has exactly this IP string.
                var knownConfiguration = _instrumentConfigurations.FirstOrDefault(x => x.IPAddress == IPAddress);
                if (knownConfiguration != null)
                {
                    insSession.InstrumentPaired = true;
                }
                _listInsData.Add(insSession);
            }
            return insSession;
        }

        public void RemoveInstrumentSession(string IPAddress)
        {
            lock(_listInsData)
            {
                // Removes only the first session with this IP. A missing IP is ignored.
                SessionInsData insSession = _listInsData.FirstOrDefault(x => x.IPAddress == IPAddress);
                if (insSession != null)
                {
                    _listInsData.Remove(insSession);
                }
            }
        }



        #region Services Active For All
        private ExperimentData _setupExperimentData;

        /// <summary>
        /// Created lazily on first read. After StartNewExperimentSetup clears the field, the next
        /// read yields a fresh ExperimentData. Access is not locked.
        /// </summary>
        public ExperimentData SetupExperimentData
        {
            get
            {
                if (_setupExperimentData == null)
                    _setupExperimentData = new ExperimentData();
                return _setupExperimentData;
            }
            set
            {
                _setupExperimentData = value;
            }
        }

        public void StartNewExperimentSetup()
        {
            _setupExperimentData = null;
        }
        #endregion

        private List<string> _applicationLaunchArguments = new List<string>();

        public void SetLaunchArguments(string[] args)
        {
            // Arguments are lower-cased so "-UPDATE" also sets the flag. A null array throws from
            // Select.
            _applicationLaunchArguments = args.Select(x => x.ToLower()).ToList();
            _softwareUpdatePending = _applicationLaunchArguments.Contains("-update");
        }

        #region update
        private bool _softwareUpdatePending = false;

        
        public bool SoftwareUpdatePending
        { get => _softwareUpdatePending; set => _softwareUpdatePending = value; }

        #endregion
        #region notification
        // Declare the event
        public event PropertyChangedEventHandler PropertyChanged;
        
        // Create the OnPropertyChanged method to raise the event
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The null-conditional call means raising with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region CartridgeSupport
        /// <summary>
        /// Checks to match barcode to any of the available cartridge types
        /// </summary>
        /// <param name="barcode"></param>
        /// <param name="exact_match"></param>
        /// <param name="matched_config"></param>
        /// <returns></returns>
        public bool IsCartridgeBarcodeMatch(string barcode, out bool exact_match, out CartridgeConfig matched_config)
        {
            // Both outputs are set first so every return path leaves them defined.
            exact_match = false;
            matched_config = null;

            //temporary fix: allow start with no cartridge
            if(string.IsNullOrEmpty(barcode))
            {
                // An empty barcode counts as a match with exact_match false and no config.
                return true;
            }

            string formatString = "";
            // Builds a pattern where each ASCII digit becomes '#' and other characters are kept.
            // For example, "AB12" gives "AB##".
            for (int ii = 0; ii < barcode.Length; ii++)
            {
                int n;
                if (Int32.TryParse(barcode[ii].ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out n))
                {
                    formatString += "#"; ;
                }
                else
                {
                    formatString += barcode[ii].ToString();
                }
            }


            // The first configuration, in load order, that satisfies a case wins. The barcode must
            // fit within the format length, and the format must begin with the digit pattern, so
            // partial input still matches.
            foreach (CartridgeConfig cartridgeConfig in GetCartridgeConfigurations())
            {
                if (barcode.Length <= cartridgeConfig.BarcodeFormat.Length &&
                    cartridgeConfig.BarcodeFormat.StartsWith(formatString))
                {
                    // This case covers a barcode that is still a prefix of the cartridge type.
                    // With type "AB" and format "AB####", "A" returns true with no config. "AB"
                    // returns the config, and exact_match is false because 2 differs from 6.
                    if(barcode.Length <= cartridgeConfig.CartridgeType.Length
                        && cartridgeConfig.CartridgeType.StartsWith(barcode))
                    {
                        exact_match = barcode.Length == cartridgeConfig.BarcodeFormat.Length;
                        if (barcode.Length == cartridgeConfig.CartridgeType.Length)
                        {
                            matched_config = cartridgeConfig;
                        }
                        return true;
                    }

                    // This case covers a barcode that extends past the type. "AB12" returns the
                    // config with exact_match false, and "AB1234" sets exact_match true because
                    // its length equals the format length of 6.
                    if(barcode.Length > cartridgeConfig.CartridgeType.Length && barcode.StartsWith(cartridgeConfig.CartridgeType))
                    {
                        exact_match = barcode.Length == cartridgeConfig.BarcodeFormat.Length; 
                        matched_config = cartridgeConfig;
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Moves the instrument with the given ID by the given offset in the list
        /// </summary>
        /// <param name="instrumentID"></param>
        /// <returns></returns>
        public bool MoveInstrumentOnTheList(Guid instrumentID, int direction)
        {
            lock (ListInsData)
            {
                // First throws when no session has the ID.
                var insData = ListInsData.First(x => x.InstrumentID == instrumentID);
                int index = _listInsData.IndexOf(insData);
                // direction is a signed offset, and the target index is checked against the count
                // before removal. For [a,b,c], moving a by +2 removes it to give [b,c] and inserts
                // it at 2 to give [b,c,a]. Moving c by +1 fails and leaves the list unchanged.
                if( index >= 0 && index +direction >= 0 && index+direction < _listInsData.Count)
                {
                    // The collection reports a remove followed by an add, not a move.
                    _listInsData.Remove(insData);
                    _listInsData.Insert(index + direction, insData);
                    return true;
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Property initializers supply the values used when the JSON file omits a property.
    /// </summary>
    public class CentralPCConfig
    {
        public string HostIP { get; set; } = "10.88.255.1";
        public int HostPort { get; set; } = 9000;
        public int InstrumentPort { get; set; } = 9001;
        public int AutoDisconnectTimeoutSec { get; set; } = 120;
        public int FileTransferAutoDisconnectTimeoutSec { get; set; } = 360;

        public StainConfiguration StainConfiguration { get; set; } = new StainConfiguration();

        public ImagingConfiguration ImagingConfiguration { get; set; } = new ImagingConfiguration();

        /// <summary>
        /// Resolves imaging modes against this configuration's ImagingConfiguration. It then adds
        /// only stains flagged modifiable in the file whose dye name is not already present. If the
        /// file repeats a dye name, only its first modifiable occurrence is added, because that one
        /// is then already present.
        /// </summary>
        public void LoadStainConfiguration(string path)
        {
            if (File.Exists(path))
            {
                var sc = Serialization.FromJsonFile<StainConfiguration>(path);
                sc.AssignStainImagingModes(ImagingConfiguration);
                foreach(StainConfig stain in sc.Stains)
                {
                    if(stain.IsModifiable && !StainConfiguration.Stains.Any(x => x.DyeName == stain.DyeName))
                    {
                        stain.IsModifiable = true;
                        StainConfiguration.Stains.Add(stain);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stains has no setter. Json.NET fills the private field through its JsonProperty attribute,
    /// and the public property is ignored during serialization.
    /// </summary>
    public class StainConfiguration
    {
        /// <summary>
        /// The mode returned by FindImagingMode must not be null, because its Name is read.
        /// </summary>
        public void AssignStainImagingModes(ImagingConfiguration imagingConfig)
        {
            foreach(var stain in Stains)
            {
                stain.ImagingModeName = imagingConfig.FindImagingMode(stain.ExcitationWavelength, stain.EmissionWavelength).Name;
            }
        }

        [JsonIgnore]
        public List<StainConfig> Stains { get { return _stains; } }
        [JsonProperty("Stains")]
        private List<StainConfig> _stains = new List<StainConfig>();
    }


    public class ImagingConfiguration
    {
        /// <summary>
        /// Distance is the sum of the absolute differences in excitation and emission wavelengths.
        /// A mode that is not set gets Int32.MaxValue, so it cannot win. For A at 100/200, B at
        /// 110/205 and a stain at 102/203, A scores 5 and B scores 13, so A is chosen.
        /// </summary>
        public ImagingMode FindImagingMode(int excitationWaveLength, int emissionWavelength)
        {
            int stainADistance = Int32.MaxValue;
            if(StainAImageMode != null)
            {
                stainADistance = Math.Abs(StainAImageMode.LightWavelength - excitationWaveLength) + Math.Abs(StainAImageMode.DetectionWavelength - emissionWavelength);
            }

            int stainBDistance = Int32.MaxValue;
            if(StainBImageMode != null)
            {
                stainBDistance = Math.Abs(StainBImageMode.LightWavelength - excitationWaveLength) + Math.Abs(StainBImageMode.DetectionWavelength - emissionWavelength);
            }

            int brightFieldDistance = Int32.MaxValue;
            if(BrightFieldImageMode != null)
            {
                brightFieldDistance = Math.Abs(BrightFieldImageMode.LightWavelength - excitationWaveLength) + Math.Abs(BrightFieldImageMode.DetectionWavelength - emissionWavelength);
            }

            // A mode wins only when it is strictly smaller than both others. A tie between A and B
            // falls back to BrightFieldImageMode, which may be null.
            if (stainADistance < stainBDistance && stainADistance < brightFieldDistance)
            {
                return StainAImageMode;
            }
            else  if (stainBDistance < stainADistance && stainBDistance < brightFieldDistance)
            {
                return StainBImageMode;
            }
            return BrightFieldImageMode;
        }

        public ImagingMode StainAImageMode { get; set; }
        public ImagingMode StainBImageMode { get; set; }
        public ImagingMode BrightFieldImageMode { get; set; }
    }

    /// <summary>
    /// This pair is written by WriteInstrumentConfigurations and matched on IPAddress when sessions
    /// are created.
    /// </summary>
    public class InstrumentConfiguration
    { 
        public string InstrumentName { get; set; }
        public string IPAddress { get; set; }
    }
}
