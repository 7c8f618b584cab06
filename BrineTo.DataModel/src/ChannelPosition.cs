/*
 * Channel positions numbered 1 to 3, so zero, the default value, matches no member.
 */
namespace BrineTo.DataModel
{
    public enum ChannelPosition
    {
        I = 1,
        M,
        S
    }
}
