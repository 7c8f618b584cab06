/*
 * Light source states 0 to 3; NotInitialized, ReadyToLight and Lighting alias Uninitialized, Idle
 * and Busy.
 */
namespace BrineTo.DataModel
{
    public enum LightSourceState
    {
        Uninitialized = 0,
        Idle,
        Error,
        Busy,
        // Names used by LightSourceLx.
        NotInitialized = Uninitialized,
        ReadyToLight = Idle,
        Lighting = Busy,
    }
}
