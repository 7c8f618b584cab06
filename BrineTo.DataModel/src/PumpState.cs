namespace BrineTo.DataModel
{
    /// <summary>
    /// Uninitialized is zero, the default before setup.
    /// </summary>
    public enum PumpState
    {
        Uninitialized = 0,
        Idle,
        Error,
        Busy,
        // Names used by XMPPump and SimulatedPump.
        NotConfigured = Uninitialized,
        Ready = Idle,
    }
}
