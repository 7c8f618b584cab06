/*
 * Hosts the main shell: an exit button closes the application's main window, and on load the view
 * asks its MainViewModel to navigate to its default content.
 */
using System.Windows;
using System.Windows.Controls;
using BranoTro.UI.ViewModels;

namespace BranoTro.UI.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    private void Button_Exit_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.MainWindow.Close();
    }

    private void MainView_Loaded(object sender, RoutedEventArgs e)
    {
        var vm = (MainViewModel)DataContext;
        if (vm != null)
        {
            vm.NavigateToDefault();
        }
    }
}
