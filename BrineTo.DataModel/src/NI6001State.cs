/*
 * States 0 to 2, with Uninitialized as the zero default.
 */
namespace BrineTo.DataModel
{
    public enum NI6001State
    {
        Uninitialized = 0,
        Idle,
        Error,
    }
}
