/*
 * Code-behind for the connect page; it only loads its XAML layout.
 */
namespace BellaNiaTel;

public partial class ConnectDlg : ContentPage
{
    public ConnectDlg()
    {
        InitializeComponent();
    }
}
