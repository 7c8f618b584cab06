/*
 * Order states with explicit values 0 to 4; None is the zero default.
 */
namespace SolmetoCal.UI.Views
{
    public enum OrderStatus
    {
        None = 0,
        New = 1,
        Processing = 2,
        Shipped = 3,
        Received = 4
    }
}
