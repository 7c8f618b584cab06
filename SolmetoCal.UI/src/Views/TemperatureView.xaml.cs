/*
 * A WPF user control with no logic of its own in code; constructing it calls InitializeComponent,
 * which creates the content described by its XAML.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using BranoTro.CtConnector;
using SolmetoCal.DataModel;
using SolmetoCal.Hardware;
using log4net;

namespace SolmetoCal.UI.Views
{
    /// <summary>
    /// Interaction logic for TemperatureView.xaml
    /// </summary>
    public partial class TemperatureView : UserControl
    {
        public TemperatureView()
        {
            this.InitializeComponent();
        }
    }
}
