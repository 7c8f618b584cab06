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
        // Names used by 027 (CartridgeLx, CartridgeControl), 011 (SampleProcessorLx) and 021 (CentralControl).
        NOT_INITIALIZED = Uninitialized,
        UNDEFINED = Uninitialized,
        ERROR = Error,
        INSTALLED = In,
        Inserted = In,
        REMOVED = Out,
        // Names used by 032 (SensorsViewModel).
        Invalid = Uninitialized,
    }
}
