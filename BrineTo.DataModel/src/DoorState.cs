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
        // Names used by 027 (DoorLx, DoorControl), 011 (HousingLx) and 021 (CentralControl).
        NOT_INITIALIZED = Uninitialized,
        UNDEFINED = Uninitialized,
        ERROR = Error,
        OPEN = Open,
        CLOSED = Close,
        CLOSED_AND_LATCHED = Close,
        // Names used by 032 (SensorsViewModel).
        Invalid = Uninitialized,
        Closed = Close,
    }
}
