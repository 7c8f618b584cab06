/*
 * Focuses the experiment name field on Loaded, since a control can't take keyboard focus before it
 * is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Setup;

public partial class ParametersAndInstrumentView : UserControl
{
    public ParametersAndInstrumentView()
    {
        InitializeComponent();
        Loaded += new RoutedEventHandler(SetFocus);
    }

    private void SetFocus(object sender, RoutedEventArgs e)
    {
        ExperimentName.Focus();
    }

}
