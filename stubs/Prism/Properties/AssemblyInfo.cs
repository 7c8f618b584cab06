// Stand-in for Prism 8 assembly attributes, written from this repo's callers: the XAML namespace
// http://prismlibrary.com/ used by App.xaml (PrismApplication) and the views (RegionManager,
// ViewModelLocator).
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]
[assembly: XmlnsPrefix("http://prismlibrary.com/", "prism")]
