using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BranoTro.Common;
using Prism.Regions;
using Unity;

namespace BranoTro.UI.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml: the product name and the running version, shown in
    /// SettingsRegion by MainViewModel.AboutCommand.
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
            VersionText.Text = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString();
        }

        /// <summary>
        /// Closes the page the way the other settings pages do, by emptying SettingsRegion.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            UnityIoC.AppContainer.Resolve<IRegionManager>().Regions["SettingsRegion"].RemoveAll();
        }
    }
}
