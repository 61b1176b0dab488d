// Stand-in for the CustomControls library: a plain window whose template adds an office button.
using System.Windows;
using System.Windows.Input;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace CustomControls
{
    public class CustomWindow : Window
    {
        public static readonly RoutedCommand OfficeButtonCommand = new RoutedCommand("OfficeButton", typeof(CustomWindow));

        static CustomWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomWindow), new FrameworkPropertyMetadata(typeof(CustomWindow)));
        }
    }
}
