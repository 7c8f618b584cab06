/*
 * A navigation target registered in App whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace IxraNo.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
