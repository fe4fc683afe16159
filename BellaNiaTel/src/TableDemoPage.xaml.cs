/*
 * Code-behind of a content page that only loads its XAML layout.
 */
namespace BellaNiaTel;

public partial class TableDemoPage : ContentPage
{
    /// <summary>
    /// Builds the page from its XAML and adds no logic.
    /// </summary>
    public TableDemoPage()
    {
        InitializeComponent();
    }
}
