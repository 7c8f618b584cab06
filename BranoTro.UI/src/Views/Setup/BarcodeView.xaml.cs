/*
 * Puts keyboard focus in the barcode box once the view has loaded, so typing goes there without a
 * click.
 */
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Setup;

public partial class BarcodeView : UserControl
{
    public BarcodeView()
    {
        InitializeComponent();
        Loaded += new RoutedEventHandler(SetFocus);
    }

    private void SetFocus(object sender, RoutedEventArgs e)
    {
        BarcodeTextBox.Focus();
    }

}
