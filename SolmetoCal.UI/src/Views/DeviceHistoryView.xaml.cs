/*
 * Code-behind for a device-history view that keeps the grid's newly selected row scrolled into
 * view.
 */
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolmetoCal.UI.Views
{
    public partial class DeviceHistoryView : UserControl
    {
        public DeviceHistoryView()
        {
            InitializeComponent();
        }

        private void SerialNumberHistoryDataGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid is { SelectedItem: { } })
            {
                // Deferred at Loaded priority so the grid finishes layout for the new selection
                // before scrolling; skipped when the sender is not a grid or nothing is selected.
                dataGrid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                {
                    dataGrid.ScrollIntoView(dataGrid.SelectedItem);
                }));
            }
        }
    }
}
