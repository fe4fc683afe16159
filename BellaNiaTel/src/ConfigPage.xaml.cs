/*
 * Code-behind for the configuration page; it only loads its XAML layout.
 */
namespace BellaNiaTel;

public partial class ConfigPage : ContentPage
{
    public ConfigPage()
    {
        InitializeComponent();
    }
}
