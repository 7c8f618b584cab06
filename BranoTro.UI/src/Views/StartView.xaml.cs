/*
 * Code-behind for the start screen; it only loads the markup.
 */
using System.Windows.Controls;

namespace BranoTro.UI.Views;

public partial class StartView : UserControl
{
    public StartView()
    {
        InitializeComponent();
    }
}
