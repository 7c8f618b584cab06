// Stand-in for Prism 8 Prism.Navigation.IDestructible, written from this repo's callers.
namespace Prism.Navigation
{
    /// <summary>
    /// Called on a view and its view model when the view is removed from its region.
    /// </summary>
    public interface IDestructible
    {
        void Destroy();
    }
}
