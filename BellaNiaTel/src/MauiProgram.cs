namespace BellaNiaTel;

public static class MauiProgram
{
    /// <summary>
    /// Builds the app. configure runs just before Build(), so a host can register its own
    /// services (preferences, launcher, dialogs) or replace these.
    /// </summary>
    public static MauiApp CreateMauiApp(Action<MauiAppBuilder> configure = null)
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // One view model for the whole app: the shell, its menus and every page bind to it.
        builder.Services.AddSingleton<MainModel>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<AppShell>();

        configure?.Invoke(builder);
        return builder.Build();
    }
}
