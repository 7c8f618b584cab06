namespace BrineTo.DataModel
{
    /// <summary>
    /// Unknown is zero, so an unset value is never mistaken for a real state.
    /// </summary>
    public enum InstrumentState
    {
        Unknown = 0,
        /// <summary>
        /// the simplest state, used at the beginning of the app running
        /// </summary>
        Initializing,
        Incompatible,
        Updating,
        Idle,
        Error,
        /// <summary>
        /// under this state, Pod will not accept any commands
        /// </summary>
        Running,
        CheckLocking,
        RequiresCoreCalibration,
        RequiresOpticalCalibration,
        PostRunHeating,
        RunningScheduledTasks,  // and Pod will accept commands like Health Test and shutdown
        // Names used by 011 (InstrumentControl), 003 (view models), 015, 021 and 024. The values go over
        // the wire as numbers, so the instrument's and the central side's names resolve to one value.
        UNKNOWN = Unknown,
        Uninitialized = Unknown,
        INITIALIZING = Initializing,
        Connecting = Initializing,
        IncompatibleVersion = Incompatible,
        UpgradeRequired = Incompatible,
        NeedSoftwareUpdate = Incompatible,
        READY = Idle,
        Ready = Idle,
        PREPARED = Idle,
        Instrument_Idle = Idle,
        Experiment_Idle = Idle,
        Normal = Idle,
        Standby = Idle,
        ReadyToProcess = Idle,
        ERRORED = Error,
        Errored = Error,
        RUNNING = Running,
        RUNNING_INSTRUMENT_RUN = Running,
        INSTRUMENT_EXPERIMENT_RUN = Running,
        RunningProtocol = Running,
        RunInProgress = Running,
        Busy = Running,
        Scanning = Running,
        Locked = CheckLocking,
        FactoryLocked = CheckLocking,
        CORE_CALIBRATION_REQUIRED = RequiresCoreCalibration,
        RequireCoreCalibration = RequiresCoreCalibration,
        NeedCoreCalibration = RequiresCoreCalibration,
        RequireOpticalCalibration = RequiresOpticalCalibration,
        NeedOpticalCalibration = RequiresOpticalCalibration,
        RUNNING_POSTRUN = PostRunHeating,
        InstrumentHeatingBetweenRuns = PostRunHeating,
        PostRunOvenHeating = PostRunHeating,
        RUNNING_RUN_SCHEDULED_TASK = RunningScheduledTasks,
        ScheduledTasks = RunningScheduledTasks,
        // States with no counterpart above.
        NOT_INITIALIZED = 12,
        HOMING = 13,
        CONFIG_REQUIRED = 14,
        CARTRIDGE_CONTROL_REQUIRED = 15,
        CORE_CONTROL_REQUIRED = 16,
        ExperimentPaused = 17,
        Off = 18,
        Warning = 19,
        Pending = 20,
        RefillRequested = 21,
        Calibrating = 22,
        CleaningInProgress = 23,
        PostRunEnvCurrentOff = 24,
        PostRunEnvVoltageOff = 25,
    }
    /// <summary>
    /// None is zero, meaning no task.
    /// </summary>
    public enum BranoTroTaskType
    {
        None = 0,
        ShutdownSystem,
        PostRun,
        // Name used by 011 (InstrumentControl.6).
        Shutdown = ShutdownSystem,
    }
}
