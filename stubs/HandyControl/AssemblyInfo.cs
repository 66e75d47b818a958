// Stand-in for the HandyControl package's XAML namespace, written from the program's XAML (xmlns:hc).
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
