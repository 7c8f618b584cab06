/*
 * Registered for navigation in App, this view's code-behind only initialises its XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class ExperimentView : UserControl
    {
        public ExperimentView()
        {
            InitializeComponent();
        }
    }
}
