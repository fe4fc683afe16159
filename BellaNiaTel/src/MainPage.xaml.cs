/*
 * Code-behind for the main page; it only loads its XAML layout.
 */
namespace BellaNiaTel;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
