namespace BrineTo.DataModel
{
    /// <summary>
    /// Uninitialized is zero, the default before setup.
    /// </summary>
    public enum CartridgeState
    {
        Uninitialized = 0,
        Idle,
        Error,
        In,
        Out,
        // Names used by CartridgeLx, CartridgeControl, SampleProcessorLx and CentralControl.
        NOT_INITIALIZED = Uninitialized,
        UNDEFINED = Uninitialized,
        ERROR = Error,
        INSTALLED = In,
        Inserted = In,
        REMOVED = Out,
        // Names used by SensorsViewModel.
        Invalid = Uninitialized,
    }
}
