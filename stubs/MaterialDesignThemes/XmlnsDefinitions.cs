// Stands for MaterialDesignThemes.Wpf (a plain stand-in): the XAML namespace of the package.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
