/*
 * View-model contracts: one reports whether a view may close, the other tries to close it.
 */
namespace IxraNo.Interfaces
{
    interface ITryCloseView
    {
        bool CanCloseView();
    }
    interface ICloseViewModel
    {
        bool TryCloseView();
    }
}
