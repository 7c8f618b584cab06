/*
 * Minimal code-behind for a WPF user control: the constructor calls InitializeComponent to load
 * the XAML-defined content, and it holds no other logic or state.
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
    /// Interaction logic for TemperatureCartridgeView.xaml
    /// </summary>
    public partial class TemperatureCartridgeView : UserControl
    {
        public TemperatureCartridgeView()
        {
            this.InitializeComponent();
        }
    }
}
