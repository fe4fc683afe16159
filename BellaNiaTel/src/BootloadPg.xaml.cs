namespace BellaNiaTel;

public partial class BootloadPg : ContentPage
{
    /// <summary>
    /// The page's own view model, a BootLoadVM over the app's MainViewModel (the Shell's
    /// BindingContext).
    /// </summary>
    public BootloadPg()
    {
        InitializeComponent();
        BindingContext = new BootLoadVM((MainViewModel)Shell.Current.BindingContext);
    }
}
