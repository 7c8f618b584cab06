/*
 * Code-behind for a WPF user control that loads its XAML content and, when Enter is released in a
 * bound text box, writes the typed text straight to the binding source. That way the new value
 * takes effect without the user tabbing away first. The selection-change and image-loaded handlers
 * have empty bodies.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolmetoCal.UI.Views.Calibration {
    /// <summary>
    /// Interaction logic for CoreCalibrationView.xaml
    /// </summary>
    public partial class CoreCalibrationView : UserControl {
        public CoreCalibrationView() {
            InitializeComponent();
        }
        private void TextBoxStage_KeyUp(object sender, KeyEventArgs e) {
            // Only the Enter key pushes the value; any other key leaves the source to the
            // binding's own update trigger.
            if (e.Key == Key.Enter) {
                var textBox = (sender as TextBox);
                DependencyProperty property = TextBox.TextProperty;
                //get the binding expression base from textbox
                System.Windows.Data.BindingExpression be = System.Windows.Data.BindingOperations.GetBindingExpression(textBox, property);
                // The expression is null when the Text property has no binding, so the handler
                // then does nothing.
                if (be != null) {
                    //update the text property of textbox
                    be.UpdateSource();
                }

            }
        }


        private void magnetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        private void driveFiducialSelect_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        private void driveMagnetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e) {

        }

        private void OriginImage_Loaded(object sender, RoutedEventArgs e) {

        }

        private void CalibrationLineImage_Loaded(object sender, RoutedEventArgs e) {

        }
    }
}
