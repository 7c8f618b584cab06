namespace BrineTo.DataModel
{
    /// <summary>
    /// Uninitialized is zero, the default before setup.
    /// </summary>
    public enum DoorState
    {
        Uninitialized = 0,
        Idle,
        Error,
        Open,
        Close,
        // Names used by DoorLx, DoorControl, HousingLx and CentralControl.
        NOT_INITIALIZED = Uninitialized,
        UNDEFINED = Uninitialized,
        ERROR = Error,
        OPEN = Open,
        CLOSED = Close,
        CLOSED_AND_LATCHED = Close,
        // Names used by SensorsViewModel.
        Invalid = Uninitialized,
        Closed = Close,
    }
}
