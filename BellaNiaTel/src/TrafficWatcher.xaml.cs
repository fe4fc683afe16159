namespace BellaNiaTel;

public partial class TrafficWatcher : ContentPage
{
    public TrafficWatcher()
    {
        InitializeComponent();
    }

    // The watcher's window closing stops the traffic refresh it started.
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ((MainViewModel)BindingContext).TurnOffTrafficTimer();
    }
}
