/*
 * Module states, numbered 0 to 3 implicitly with Uninitialized first.
 */
namespace BrineTo.DataModel
{
    public enum ModuleState
    {
        Uninitialized,
        Idle,
        Error,
        Busy
    }
}
