/*
 * Closes the tab that holds the clicked button. It walks up the visual tree from the event source
 * to the enclosing TabItem and TabControl, and lets the view's data context veto the close. It
 * then clears whichever open-view names on the main view model match the tab header, and removes
 * the tab's content from the Prism region bound to the TabControl.
 */
using SolmetoCal.Controls;
using SolmetoCal.ViewModels;
using Microsoft.Xaml.Behaviors;
using Prism.Regions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolmetoCal.Actions
{
	internal class CloseTriggerAction : TriggerAction<Button>
	{
		// 难理解的WPF方法，参考 https://stackoverflow.com/questions/66472218/brings-terrible-performance-when-remove-a-tabitem-from-a-tabcontrol-in-wpf/66475642#66475642
		// 效果是 点击右上角叉号，关闭标签栏
		protected override void Invoke(object parameter)
		{
			// Only routed event args are handled, because the original source is needed to locate
			// the tab.
			if (!(parameter is RoutedEventArgs eventArgs)) return;
			TabItem parenttab = FindParent<TabItem>(eventArgs.OriginalSource as DependencyObject);
			if (parenttab == null) return;
			// Prevent closing if the view determines so.
			if ((parenttab.Content as UserControl)?.DataContext is ICanClose c && !c.CanClose()) return;
			// Get the TabControl
			TabControl tabsControl = FindParent<TabControl>(parenttab);
			if (tabsControl == null) return;
			// Get the region
			IRegion region = RegionManager.GetObservableRegion(tabsControl).Value;
			if (region == null) return;
			MainWindowViewModel vm = tabsControl.DataContext as MainWindowViewModel;
            // Each of the five names is compared separately, so every one equal to the header is
            // reset to null.
            if(parenttab.Header.ToString()== vm.CalViewOpen)
            {
				vm.CalViewOpen = null;
            }
            if (parenttab.Header.ToString() == vm.CoreViewOpen)
            {
                vm.CoreViewOpen = null;
            }
            if (parenttab.Header.ToString() == vm.ToolViewOpen)
            {
                vm.ToolViewOpen = null;
            }
            if (parenttab.Header.ToString() == vm.CommissionViewOpen)
            {
                vm.CommissionViewOpen = null;
            }
            if (parenttab.Header.ToString() == vm.TCMViewOpen)
            {
                vm.TCMViewOpen = null;
            }
			// The view is removed through the region rather than the TabControl's items, so the
			// region drops both view and tab.
			region.Remove(parenttab.Content);

		}

		/// <summary>
		/// The search starts at the parent of obj, so obj itself is never returned; it yields null
		/// once the tree root is passed.
		/// </summary>
		public T FindParent<T>(DependencyObject obj) where T : FrameworkElement
		{
			DependencyObject parent = VisualTreeHelper.GetParent(obj);

			while (parent != null)
			{
				if (parent is T)
				{
					return (T)parent;
				}

				parent = VisualTreeHelper.GetParent(parent);
			}

			return null;
		}
	}
}
