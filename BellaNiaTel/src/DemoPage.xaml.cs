/*
 * Code-behind for the demo page; it only loads its XAML layout.
 */
namespace BellaNiaTel;

public partial class DemoPage : ContentPage
{
    public DemoPage()
    {
        InitializeComponent();
    }
}
