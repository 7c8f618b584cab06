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
    }
}
