// Stand-in for Microsoft.Xaml.Behaviors.Wpf assembly attributes: the XAML namespace
// http://schemas.microsoft.com/xaml/behaviors for Interaction.Triggers and EventTrigger.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "i")]
