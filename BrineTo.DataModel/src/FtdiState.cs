/*
 * States 0 to 2, where each later name shares one of these values, so Enum.ToString may return
 * either name.
 */
namespace BrineTo.DataModel
{
    public enum FtdiState
    {
        Uninitialized = 0,
        Initialized,
        Error,
        // Names used by FtdiDevice and SimulateFtdi.
        Closed = Uninitialized,
        Disconnect = Uninitialized,
        Open = Initialized,
        MpsseChecked = Initialized,
        Fail = Error,
    }
}
