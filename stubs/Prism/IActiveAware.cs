// Stand-in for Prism 8 Prism.IActiveAware, written from this repo's callers.
using System;

namespace Prism
{
    /// <summary>
    /// Implemented by views and view models that want to know when their region activates them.
    /// </summary>
    public interface IActiveAware
    {
        bool IsActive { get; set; }

        event EventHandler IsActiveChanged;
    }
}
