/*
 * Code-behind for a WPF user control that builds its layout and exposes the line charts placed
 * directly in its Charts panel.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SolmetoCal.UI.Views.Charts;

namespace SolmetoCal.UI.Views.Calibration
{
    /// <summary>
    /// Interaction logic for TCMIntegrationTestView.xaml
    /// </summary>
    public partial class TCMIntegrationTestView : System.Windows.Controls.UserControl
    {
        

        public TCMIntegrationTestView()
        {
            this.InitializeComponent();
        }

        public List<object> GetCharts()
        {
            List<object> results = new List<object>();
            foreach(var child in this.Charts.Children)
            {
                // Exact type match, so subclasses of LineChart and charts nested deeper are
                // skipped; if none match, an empty list is returned.
                if(child.GetType() == typeof(LineChart))
                {
                    results.Add(child);
                }
            }
            return results;
        }

    }
}
