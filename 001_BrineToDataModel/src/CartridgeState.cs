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
    }
}
