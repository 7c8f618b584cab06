/*
 * A view registered for navigation in App; construction just loads its XAML layout.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class ExperimentEditView : UserControl
    {
        public ExperimentEditView()
        {
            InitializeComponent();
        }
    }
}
