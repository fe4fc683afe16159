namespace BellaNiaTel;

/// <summary>
/// The application: one window holding the shell. The shell comes from DI, so it carries the
/// shared MainViewModel as its BindingContext.
/// </summary>
public partial class App : Application
{
    private readonly AppShell _shell;

    public App(AppShell shell)
    {
        InitializeComponent();
        _shell = shell;
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(_shell);
    }
}
