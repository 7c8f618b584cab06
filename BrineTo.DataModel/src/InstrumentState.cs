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
        // Name used by InstrumentControl.
        Shutdown = ShutdownSystem,
    }
}
