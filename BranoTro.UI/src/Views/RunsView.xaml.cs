/*
 * Code-behind for the runs view, which runs the view model's active-instrument display command
 * each time the view loads.
 */
using System.Windows;
using System.Windows.Controls;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.Views;

public partial class RunsView : UserControl
{
    public RunsView()
    {
        InitializeComponent();
        this.Loaded += new RoutedEventHandler(RunsView_Loaded);
    }

    private void RunsView_Loaded(object sender, RoutedEventArgs e)
    {
        var vm = (RunsViewModel)this.DataContext;
        // Execute runs only when the view model exposes the command; a null command is skipped
        // rather than throwing.
        if (vm.DisplayActiveInstrumentCommand != null)
        {
            vm.DisplayActiveInstrumentCommand.Execute();
        }
    }

    private void InstrumentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _ = (RunsViewModel)this.DataContext;
    }


}
