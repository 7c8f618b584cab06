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
    }
    /// <summary>
    /// None is zero, meaning no task.
    /// </summary>
    public enum BranoTroTaskType
    {
        None = 0,
        ShutdownSystem,
        PostRun,
    }
}
