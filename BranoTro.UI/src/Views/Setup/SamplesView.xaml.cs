/*
 * Marks which sample channel is being edited. While one of the four sample boxes has focus, the
 * Tag on its matching channel element reads "1", and it reads "0" once focus leaves. Each numbered
 * pair of handlers touches only the channel with the same number.
 */
using System.Windows;
using System.Windows.Controls;

namespace BranoTro.UI.Views.Setup;

public partial class SamplesView : UserControl
{
    public SamplesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Tag holds strings, not booleans, so anything reading it must compare against "1" and "0".
    /// </summary>
    private void Sample1_GotFocus(object sender, RoutedEventArgs e)
    {
        Channel1.Tag = "1";
    }

    private void Sample1_LostFocus(object sender, RoutedEventArgs e)
    {
        Channel1.Tag = "0";
    }

    private void Sample2_GotFocus(object sender, RoutedEventArgs e)
    {
        Channel2.Tag = "1";
    }

    private void Sample2_LostFocus(object sender, RoutedEventArgs e)
    {
        Channel2.Tag = "0";
    }

    private void Sample3_GotFocus(object sender, RoutedEventArgs e)
    {
        Channel3.Tag = "1";
    }

    private void Sample3_LostFocus(object sender, RoutedEventArgs e)
    {
        Channel3.Tag = "0";
    }

    private void Sample4_GotFocus(object sender, RoutedEventArgs e)
    {
        Channel4.Tag = "1";
    }

    private void Sample4_LostFocus(object sender, RoutedEventArgs e)
    {
        Channel4.Tag = "0";
    }
}
