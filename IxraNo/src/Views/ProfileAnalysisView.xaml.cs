/*
 * A view App registers for navigation, with code-behind that only loads its XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class ProfileAnalysisView : UserControl
    {
        public ProfileAnalysisView()
        {
            InitializeComponent();
        }
    }
}
