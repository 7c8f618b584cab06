/*
 * Defines the error-code, category and severity enums, and the SolmetoError record that the
 * embedded JSON error table is deserialized into. All three enums use StringEnumConverter, so JSON
 * reads and writes their EnumMember names rather than numbers. SolmetoErrorCodes lists the real
 * codes first, then aliases that share their values, so several caller spellings resolve to one
 * table entry. SolmetoError holds the display code, message, category and severity. Its Resolution
 * is worked out from a private JSON field, falling back to a shared string chosen by severity when
 * that field is empty.
 */
namespace BranoTro.ExceptionHandler
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    /// <summary>
    /// Solmeto error code
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SolmetoErrorCodes
    {
        /// <summary>
        /// The EnumMember text is the name StringEnumConverter reads and writes, so it must match
        /// the SolmetoErrorCode strings in the embedded JSON table. A renamed member leaves its table
        /// entry unmatched, and it gets an Undefined placeholder. Unknown must stay first: as value
        /// 0 it is the default, so an entry that omits SolmetoErrorCode maps here.
        /// </summary>
        [EnumMember(Value = "Unknown")] Unknown,


        // HMS shared by HMapp / libcomm and EVM;
        [EnumMember(Value = "Instrument_Busy")] Instrument_Busy,
        /// <summary>
        /// Members without an explicit value are numbered from zero in declaration order: Unknown
        /// is 0, Instrument_Busy 1, this one 2. Inserting or reordering a member renumbers every
        /// later one; the JSON table is matched by name, but any stored numeric code would shift.
        /// </summary>
        [EnumMember(Value = "Instrument_NotInitialized")] Instrument_NotInitialized,
        [EnumMember(Value = "Instrument_Errored")] Instrument_Errored,
        [EnumMember(Value = "InstrumentNoEnoughDiskSpace")] InstrumentNoEnoughDiskSpace,

        // HMS system config
        [EnumMember(Value = "SystemConfiguration")] SystemConfiguration,
        /// <summary>
        /// IllegalArgumentException below is an alias of this member, so an exception raised under
        /// that name looks up this entry.
        /// </summary>
        [EnumMember(Value = "XYZStageAndClampSimulationIncompatibility")] XYZStageAndClampSimulationIncompatibility,

        // HMS system-level op
        [EnumMember(Value = "SystemUpdate")] SystemUpdate,
        [EnumMember(Value = "RestartToConnect")] RestartToConnect,
        [EnumMember(Value = "TCPIPCommunication")] TCPIPCommunication,
        [EnumMember(Value = "Experiment")] Experiment,

        // protocol engine
        [EnumMember(Value = "ProtocolEngine")] ProtocolEngine,
        [EnumMember(Value = "ProtocolEngine_Validation")] ProtocolEngine_Validation,
        /// <summary>
        /// PROTOCOLSTEP_RUN_FAIL is an alias of this member, so a failed protocol step reports this
        /// entry's text, not the validation entry's.
        /// </summary>
        [EnumMember(Value = "ProtocolEngine_Timeout")] ProtocolEngine_Timeout,
        [EnumMember(Value = "CommandProcessor")] CommandProcessor,

        // instruments
        [EnumMember(Value = "InstrumentControl")] InstrumentControl,
        [EnumMember(Value = "FunctionalCommand")] FunctionalCommand,
        [EnumMember(Value = "SerialPortCommunication")] SerialPortCommunication,
        // clamp
        [EnumMember(Value = "Clamp_Initialization")] Clamp_Initialization,
        [EnumMember(Value = "Clamp_Clamping")] Clamp_Clamping,
        [EnumMember(Value = "Clamp_Unclamping")] Clamp_Unclamping,
        [EnumMember(Value = "Clamp_Command")] Clamp_Command,
        [EnumMember(Value = "Clamp_Timeout")] Clamp_Timeout,
        // focus
        [EnumMember(Value ="Focus_Initialization")] Focus_Initialization,
        [EnumMember(Value ="Focus_Move")] Focus_Move,
        // FTDI
        [EnumMember(Value = "FTDI_Initialization")] FTDI_Initialization,
        // Status LED
        [EnumMember(Value = "StatusLED_Initialization")] StatusLED_Initialization,
        [EnumMember(Value = "StatusLED_SetColor")] StatusLED_SetColor,
        // LCD BackLight
        [EnumMember(Value = "LCDBackLight_Initialization")] LCDBackLight_Initialization,
        [EnumMember(Value = "LCDBackLight_SetIntensity")] LCDBackLight_SetIntensity,
        // EnclosureFan
        [EnumMember(Value ="EnclosureFan_Initialization")] EnclosureFan_Initialization,
        [EnumMember(Value = "EnclosureFan_On")] EnclosureFan_On,
        [EnumMember(Value = "EnclosureFan_Off")] EnclosureFan_Off,
        // NI6001
        [EnumMember(Value = "NI6001_Initialization")] NI6001_Initialization,
        [EnumMember(Value = "NI6001_ConfigDIOLines")] NI6001_ConfigDIOLines,
        [EnumMember(Value = "NI6001_ReadDIOLines")] NI6001_ReadDIOLines,
        [EnumMember(Value = "NI6001_WriteDIOLines")] NI6001_WriteDIOLines,
        // magnacore
        [EnumMember(Value ="MgCore_Initialization")] MgCore_Initialization,
        // Door
        [EnumMember(Value ="Door_Initialization")] Door_Initialization,
        [EnumMember(Value ="Door_ReadingState")] Door_ReadingState,
        // Light Source
        [EnumMember(Value ="LightSource_Initialization")] LightSource_Initialization,
        [EnumMember(Value ="LightSource_TurnOn")] LightSource_TurnOn,
        [EnumMember(Value ="LightSource_TurnOff")] LightSource_TurnOff,
        [EnumMember(Value ="LightSource_NotOn")] LightSource_NotOn,
        // Cartridge
        [EnumMember(Value ="Cartridge_Initialization")] Cartridge_Initialization,
        [EnumMember(Value ="Cartridge_ReadingState")] Cartridge_ReadingState,
        // Pump
        [EnumMember(Value ="Pump_Initialization")] Pump_Initialization,
        [EnumMember(Value ="Pump_Command")] Pump_Command,
        // X-Y-Z stage
        [EnumMember(Value = "XYZStage_Initialization")] XYZStage_Initialization,
        [EnumMember(Value = "XYZStage_Home")] XYZStage_Home,
        [EnumMember(Value = "XYZStage_Move")] XYZStage_Move,
        [EnumMember(Value = "XYZStage_Command")] XYZStage_Command,
        [EnumMember(Value = "XYZStage_WaitTimeout")] XYZStage_WaitTimeout,
        [EnumMember(Value = "XYZStage_StateChecking")] XYZStage_StateChecking,
        [EnumMember(Value ="XYZStage_SafeMoveCheck")] XYZStage_SafeMoveCheck,
        // Camera
        [EnumMember(Value = "Camera_Initialization")] Camera_Initialization,
        [EnumMember(Value ="Camera_Setup")] Camera_Setup,
        [EnumMember(Value = "Camera_Acquisition")] Camera_Acquisition,
        // Thermal
        [EnumMember(Value = "Thermal_Initialization")] Thermal_Initialization,


        // HMS processors
        [EnumMember(Value = "Housing")] Housing,
        [EnumMember(Value = "SampleProcessor")] SampleProcessor,
        [EnumMember(Value = "Imaging")] Imaging,
        [EnumMember(Value = "Imaging_EstablishCorrection")] Imaging_EstablishCorrection,
        [EnumMember(Value = "Imaging_Scanline")] Imaging_Scanline,
        [EnumMember(Value = "Imaging_Scan")] Imaging_Scan,
        [EnumMember(Value = "Calibrator")] Calibrator,
        [EnumMember(Value = "Calibrator_InstrumentOrigin")] Calibrator_InstrumentOrigin,
        [EnumMember(Value = "SystemSyncDateTime")] SystemSyncDateTime,


        // Magnacore instruments - thermal
        [EnumMember(Value = "Thermal_Control")] Thermal_Control,
        // misc
        [EnumMember(Value ="License_InvalidKey")] License_InvalidKey,
        [EnumMember(Value ="License_KeyNotMatch")] License_KeyNotMatch,
        [EnumMember(Value ="License_Expired")] License_Expired,

        // codes the callers raise that have no counterpart above
        [EnumMember(Value = "InstrumentInitializeError")] InstrumentInitializeError,
        /// <summary>
        /// Four aliases below (ExperimentDataNotProvided, NullParameter, InvalidValueError,
        /// SPC_MISSING_PARAM) share this value, so all of them look up one table entry.
        /// </summary>
        [EnumMember(Value = "InvalidData")] InvalidData,
        [EnumMember(Value = "FunctionModuleInitFailedError")] FunctionModuleInitFailedError,
        [EnumMember(Value = "FunctionModuleUnknownError")] FunctionModuleUnknownError,
        [EnumMember(Value = "CameraDriverNotSupported")] CameraDriverNotSupported,

        // Other spellings the callers use: each is an alias of the member it names, with the same
        // value. They come after all real members, so the names written out are the ones above.
        UNKNOWN_ERROR = Unknown,
        /// <summary>
        /// An alias is the same value, not a new key. BRANOTRO_ERROR and ICLoadProtocolError both
        /// equal ProtocolEngine, so either one yields the same dictionary entry, and an exception's
        /// SolmetoErrorCode compares equal to ProtocolEngine. Each alias adds a named constant, so
        /// Enum.GetValues repeats those values; the loop in LoadErrorCodeDictionary tests
        /// ContainsKey, so the repeats add nothing.
        /// </summary>
        ExceptionNotCategorized = Unknown,
        MiscellanousError = Unknown,
        ExperimentStartInstrumentRunning = Instrument_Busy,
        ExperimentStartInvalidState = Instrument_NotInitialized,
        ExperimentStartInstrumentErrored = Instrument_Errored,
        ExperimentStartInstrumentOutOfDiskSpace = InstrumentNoEnoughDiskSpace,
        InstrumentInitializationMessage = InstrumentInitializeError,
        SystemConfigLoadingError = SystemConfiguration,
        /// <summary>
        /// A switch cannot list both an alias and its target as case labels, since they are the
        /// same constant. For example, IllegalArgumentException and
        /// XYZStageAndClampSimulationIncompatibility would be duplicate cases.
        /// </summary>
        IllegalArgumentException = XYZStageAndClampSimulationIncompatibility,
        UpdateFailed = SystemUpdate,
        ConnectionFailed = RestartToConnect,
        ResumeExperimentError = Experiment,
        BRANOTRO_ERROR = ProtocolEngine,
        ICLoadProtocolError = ProtocolEngine,
        BRANOTRO_INS_PROTOCOL_ERROR = ProtocolEngine_Validation,
        PROTOCOLSTEP_VALIDATE_FAIL = ProtocolEngine_Validation,
        PROTOCOLSTEP_RUN_FAIL = ProtocolEngine_Timeout,
        System_ExecutingCommandFailure = CommandProcessor,
        ErrorInAckCommand = InstrumentControl,
        CommandExecutionError = FunctionalCommand,
        SERIALCOM_SENT_WRONG_CMD = SerialPortCommunication,
        HardwareCommError = SerialPortCommunication,
        ExperimentDataNotProvided = InvalidData,
        NullParameter = InvalidData,
        InvalidValueError = InvalidData,
        SPC_MISSING_PARAM = InvalidData,
        HardwareNa = Clamp_Initialization,
        ClampingCmdFailed = Clamp_Clamping,
        UnClampingCmdFailed = Clamp_Unclamping,
        WrongHomingError = Clamp_Command,
        Focus_InitializeError = Focus_Initialization,
        Focus_MotorMotionError = Focus_Move,
        FTDI_CannotInitialized = FTDI_Initialization,
        CannotInitializeStatusLed = StatusLED_Initialization,
        StatusLedDeviceFailure = StatusLED_SetColor,
        DriverInitializeError = LCDBackLight_Initialization,
        CantSetLCDBrightness = LCDBackLight_SetIntensity,
        ENCLOSURE_FAN_INITIALIZATION_FAILURE = EnclosureFan_Initialization,
        ENCLOSURE_FAN_TURN_ON_FAILURE = EnclosureFan_On,
        ENCLOSURE_FAN_TURN_OFF_FAILURE = EnclosureFan_Off,
        DAQmxResourceError = NI6001_Initialization,
        DAQmxOperationError = NI6001_ConfigDIOLines,
        DO_INIT_ERR = NI6001_ConfigDIOLines,
        DAQmxReadError = NI6001_ReadDIOLines,
        DAQmxWriteError = NI6001_WriteDIOLines,
        MagneticCore_CannotBeInitialized = MgCore_Initialization,
        DOOR_INIT_FAILURE = Door_Initialization,
        DOOR_READ_STATE_ERROR = Door_ReadingState,
        LightsourceInitializeFail = LightSource_Initialization,
        LightsourceTurnOnLightFail = LightSource_TurnOn,
        LightsourceTurnOffLightFail = LightSource_TurnOff,
        FunctionsModuleImageSaturated = LightSource_NotOn,
        CARTRIDGE_INIT_FAILURE = Cartridge_Initialization,
        CARTRIDGE_READ_STATE_ERROR = Cartridge_ReadingState,
        ErrorOperatePumpDevice = Pump_Initialization,
        ErrorRunSerialCommand = Pump_Command,
        XYZStageInitializationError = XYZStage_Initialization,
        XYZStageHomeError = XYZStage_Home,
        XYZStageMoveError = XYZStage_Move,
        XYZStageCommandError = XYZStage_Command,
        XYZStageBusyTimeout = XYZStage_WaitTimeout,
        XYZStageError = XYZStage_StateChecking,
        XYZStageUnsafePosition = XYZStage_SafeMoveCheck,
        LanlevanCameraInitializationFailure = Camera_Initialization,
        LanlevanCameraConfigurationFailure = Camera_Setup,
        LanlevanCameraGrabbingFailure = Camera_Acquisition,
        ThermalControlInitializationFailed = Thermal_Initialization,
        DeviceModuleError = Housing,
        ErrorCode60 = SampleProcessor,
        ERROR_IMAGING = Imaging,
        ScanLineYamlLoadError = Imaging_Scanline,
        ScanLine_CalculateionError = Imaging_Scanline,
        ImageCaptureError = Imaging_Scan,
        ScanSepChannlsInvalidState = Imaging_Scan,
        UI_COMMAND_FAIL = Calibrator,
        TimeZoneOffsetOutOfRange = SystemSyncDateTime,
        LC_GENERAL_FAILURE = Thermal_Control,
        KeyGenFailed = License_InvalidKey,
        /// <summary>
        /// License_Expired and Clamp_Timeout, among others, have no alias, so they are reached only
        /// by their own names.
        /// </summary>
        KeyGenInvalidSysID = License_KeyNotMatch,
    }

    /// <summary>
    /// Solmeto error category
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorCategory
    {
        /// <summary>
        /// General is 0, so a table entry without ErrorCategory, and every placeholder built in
        /// code, gets General.
        /// </summary>
        [EnumMember(Value = "General")] General,
        [EnumMember(Value = "Hardware")] Hardware,
        [EnumMember(Value = "Software")] Software,
        [EnumMember(Value = "Protocol")] Protocol,
        [EnumMember(Value = "SoftwareLicense")] SoftwareLicense,
    }

    /// <summary>
    /// Recoverable is 0, so an entry without Severity is Recoverable, and so are the Undefined
    /// placeholders added by LoadErrorCodeDictionary. Only the missing-key fallback in
    /// GetSolmetoError sets Fatal. Severity picks Fatal or Error logging in LogError and chooses
    /// the fallback text of Resolution.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ErrorSeverities
    {
        [EnumMember(Value = "Recoverable")] Recoverable,
        [EnumMember(Value = "Fatal")] Fatal,
    }

    /// <summary>
    /// One row of the error table, deserialized by LoadErrorCodeDictionary and stored in a static
    /// lookup. GetSolmetoError returns the stored instance itself, so every exception with the same
    /// code holds one shared object, and changing a property changes what all of them report.
    /// </summary>
    public class SolmetoError
    {
        /// <summary>
        /// The lookup is keyed on this; if two table entries carry the same code, the later one in
        /// the array replaces the earlier one.
        /// </summary>
        public SolmetoErrorCodes SolmetoErrorCode { get; set; }
        /// <summary>
        /// Display code from the table, such as Solmeto-1001. Placeholder entries leave it null.
        /// </summary>
        public string ErrorCode { get; set; }
        /// <summary>
        /// An entry that omits DisplayMessage keeps the empty string, so SolmetoErrorDisplayMessage
        /// ends right after the colon, for example "Solmeto-1001: ".
        /// </summary>
        public string DisplayMessage { get; set; } = string.Empty;

        /// <summary>
        /// Newtonsoft.Json reads and writes a private field marked with JsonProperty, so the
        /// table's Resolution text is stored here unchanged, before any fallback.
        /// </summary>
        [JsonProperty("Resolution")]
        private string _resolution = string.Empty;

        /// <summary>
        /// Ignored so that the computed value, fallback included, is never serialized and does not
        /// clash with the field's JSON name Resolution.
        /// </summary>
        [JsonIgnore]
        public string Resolution
        {
            get
            {
                // A missing value, an explicit empty string and a null from the table all fall
                // through to the shared text.
                if (string.IsNullOrEmpty(_resolution))
                {
                    // Severity is read on each call, so the text follows the current severity. A
                    // GetSolmetoError fallback for an unloaded code is Fatal and gets the fatal
                    // text; an Undefined placeholder from LoadErrorCodeDictionary is Recoverable
                    // and gets the recoverable text.
                    if (Severity == ErrorSeverities.Fatal)
                    {
                        return BranoTro.Common.Strings.Properties.BranoTroStrings.ResolutionForFatalError;
                    }
                    else
                    {
                        return BranoTro.Common.Strings.Properties.BranoTroStrings.ResolutionForRecoverableError;
                    }
                }
                return _resolution;
            }

            // JSON fills the field directly, since the property itself is ignored.
            private set { _resolution = value; }
        }

        public ErrorCategory ErrorCategory { get; set; }
        /// <summary>
        /// Besides Resolution, LogError reads this to choose logger.Fatal over logger.Error.
        /// </summary>
        public ErrorSeverities Severity { get; set; }
    }
}
