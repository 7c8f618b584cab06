/*
 * Connection states in which Connected is zero, so an unset value reads Connected.
 */
namespace BrineTo.DataModel
{
    public enum ConnectionState
    {
        Connected,
        Disconnected,
    }
}
