/*
 * Magnetic core states 0 to 5; Unintialized aliases Uninitialized, and Initialized and Standby
 * both equal Idle.
 */
namespace BrineTo.DataModel
{
    public enum MagneticCoreState
    {
        Uninitialized = 0,
        Idle,
        Error,
        Busy,
        Clamped,
        Unclamped,
        // Names used by MagneticCoreLx.
        Unintialized = Uninitialized,
        Initialized = Idle,
        Standby = Idle,
    }
}
