/*
 * Registered for navigation in App; its code-behind does nothing but load XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class LevitationProfileView : UserControl
    {
        public LevitationProfileView()
        {
            InitializeComponent();
        }
    }
}
