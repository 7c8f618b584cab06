/*
 * Code-behind for a WPF user control that, on Enter in a text box, writes the box's text to its
 * bound source at once.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for OriginCalibrationView.xaml
    /// </summary>
    public partial class OriginCalibrationView : System.Windows.Controls.UserControl
    {
        
        public OriginCalibrationView()
        {
            this.InitializeComponent();

        }

        /// <summary>
        /// The direct cast means any sender that is not a TextBox throws InvalidCastException.
        /// </summary>
        private void TextBoxStage_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                TextBox tBox = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;

                // This is null when Text has no binding; the key press then changes nothing.
                BindingExpression binding = BindingOperations.GetBindingExpression(tBox, prop);
                if (binding != null) { binding.UpdateSource(); }
            }
        }

    }
}
