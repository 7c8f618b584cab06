/*
 * Picks the cell template for each parameter row by looking up a resource named after the row's
 * DisplayAs text plus "Template".
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmetoCal.UI.ViewModels
{
    public class DynamicDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// For example, a ComboBox row uses "ComboBoxTemplate", looked up from the container
        /// upward. A null item, or a container that is not a FrameworkElement, returns null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if (element != null && item !=null)
            {
                var parameter = item as ParameterModel;
                if (element.FindResource(parameter.DisplayAs + "Template") != null)
                {
                    return (DataTemplate)element.FindResource(parameter.DisplayAs + "Template");
                }
                else
                {
                    return null;
                }
            }
            return null;
        }
    }
}
