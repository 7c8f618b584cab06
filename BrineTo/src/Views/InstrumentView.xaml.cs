/*
 * Code-behind that only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace BrineTo.Views
{
    public partial class InstrumentView : UserControl
    {
        public InstrumentView()
        {
            InitializeComponent();
        }
    }
}
