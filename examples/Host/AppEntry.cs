using Microsoft.Maui.Hosting;

namespace BellaNiaHost;

/// <summary>The one place that names the app this host runs.</summary>
internal static class AppEntry
{
    public static MauiApp CreateMauiApp(Action<MauiAppBuilder> configure)
    {
        return BellaNiaTel.MauiProgram.CreateMauiApp(configure);
    }
}
