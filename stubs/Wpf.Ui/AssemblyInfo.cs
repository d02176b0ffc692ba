// Stand-in for the WPF-UI library: maps its XAML namespace (xmlns:ui) to Wpf.Ui.Controls. The mapping only
// works from a separately built, referenced assembly, hence this project.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
