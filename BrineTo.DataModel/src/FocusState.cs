/*
 * Focus states 0 to 4; In and Out follow Uninitialized, Idle and Error.
 */
namespace BrineTo.DataModel
{
    public enum FocusState
    {
        Uninitialized = 0,
        Idle,
        Error,
        In,
        Out,
    }
}
