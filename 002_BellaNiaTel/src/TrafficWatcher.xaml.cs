namespace BellaNiaTel;

public partial class TrafficWatcher : ContentPage
{
    public TrafficWatcher()
    {
        InitializeComponent();
    }
}
