/*
 * Code-behind holding only the constructor of a WPF user control, which calls InitializeComponent
 * so the elements declared in its XAML are created.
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
    /// Interaction logic for DoverMotorView.xaml
    /// </summary>
    public partial class DoverMotorView : UserControl
    {
        public DoverMotorView()
        {
            this.InitializeComponent();
        }
    }
}
