/*
 * Code-behind for the data views page; it only loads its XAML.
 */
namespace BellaNiaTel;

public partial class DataViews : ContentPage
{
    public DataViews()
    {
        InitializeComponent();
    }
}
