using System.Windows.Controls;

namespace BranoTro.UI.Views.Instruments
{
    /// <summary>
    /// Interaction logic for EditView.xaml: renaming an instrument and choosing its default temperature, shown in InstrumentRegion.
    /// </summary>
    public partial class EditView : UserControl
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
