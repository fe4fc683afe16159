namespace BellaNiaTel;

public partial class BootloadPg : ContentPage
{
    public BootloadPg()
    {
        InitializeComponent();
    }
}
