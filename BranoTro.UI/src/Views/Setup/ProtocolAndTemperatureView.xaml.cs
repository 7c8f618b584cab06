/*
 * Code-behind for the protocol and temperature step; it only loads its markup.
 */
using System.Windows.Controls;

namespace BranoTro.UI.Views.Setup;

public partial class ProtocolAndTemperatureView : UserControl
{
    public ProtocolAndTemperatureView()
    {
        InitializeComponent();
    }

}
