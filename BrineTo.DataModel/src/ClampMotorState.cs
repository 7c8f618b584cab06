/*
 * Clamp motor states 0 to 3, with Uninitialized as the default.
 */
namespace BrineTo.DataModel
{
    public enum ClampMotorState
    {
        Uninitialized = 0,
        Idle,
        Error,
        Busy,
    }
}
