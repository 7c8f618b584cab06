// Stand-in for Prism 8 view/view-model helpers used by regions and dialogs, written from this
// repo's callers.
using System;
using System.Windows;
using Prism.Regions;

namespace Prism.Mvvm
{
    internal static class MvvmHelpers
    {
        /// <summary>
        /// Runs the action on the view and on its DataContext, each only if it implements T.
        /// </summary>
        public static void ViewAndViewModelAction<T>(object view, Action<T> action) where T : class
        {
            if (view is T viewAsT) action(viewAsT);
            if (view is FrameworkElement element && element.DataContext is T viewModel && !ReferenceEquals(viewModel, view))
                action(viewModel);
        }

        /// <summary>
        /// Asks the view, else its view model, whether it takes this navigation; true when neither
        /// is INavigationAware.
        /// </summary>
        public static bool IsNavigationTarget(object view, NavigationContext context)
        {
            if (view is INavigationAware aware) return aware.IsNavigationTarget(context);
            if (view is FrameworkElement element && element.DataContext is INavigationAware viewModel)
                return viewModel.IsNavigationTarget(context);
            return true;
        }
    }
}
