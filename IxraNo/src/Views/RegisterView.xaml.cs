/*
 * Navigation target registered in App; the constructor does nothing beyond initialising XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class RegisterView : UserControl
    {
        public RegisterView()
        {
            InitializeComponent();
        }
    }
}
