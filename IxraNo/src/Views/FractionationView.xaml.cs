/*
 * A navigation target registered in App that holds no logic beyond loading XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class FractionationView : UserControl
    {
        public FractionationView()
        {
            InitializeComponent();
        }
    }
}
