namespace BellaNiaHost;

/// <summary>
/// Runs the app headless: reads one command a line from stdin (show, tap TEXT, enter NAME VALUE,
/// answer yes|no, wait MS, quit) and prints line-oriented output, "ok" or "error: ..." after each.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var stdout = Console.Out;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            stdout.WriteLine($"FATAL: {e.ExceptionObject}".Replace("\n", "\\n"));
            stdout.Flush();
        };
        try
        {
            HeadlessHost.RunOnThisThread(args, stdout, host =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    host.Run(line);
                }
                host.Run("quit");
            });
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: Host [--prefs FILE] [--port PORT] [--update-feed URL]");
            return 2;
        }
        return 0;
    }
}
