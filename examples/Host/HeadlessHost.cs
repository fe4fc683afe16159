using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace BellaNiaHost;

/// <summary>Command-line settings of the host.</summary>
public sealed class HostOptions
{
    /// <summary>JSON file behind Preferences (--prefs). Default: BellaNiaHost/preferences.json in the user's config folder.</summary>
    public string PrefsPath { get; set; }

    /// <summary>Seeds the "LastCommPort" preference (--port).</summary>
    public string Port { get; set; }

    /// <summary>Seeds the "UpdateFeedUrl" preference (--update-feed).</summary>
    public string UpdateFeed { get; set; }

    /// <summary>Application.Quit and "quit" end the process (the console program); off for tests.</summary>
    public bool ExitProcessOnQuit { get; set; }

    public static HostOptions Parse(string[] args)
    {
        var options = new HostOptions();
        for (var i = 0; i < args.Length; i++)
        {
            string Next()
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException($"{args[i]} needs a value");
                }
                return args[++i];
            }
            switch (args[i])
            {
                case "--prefs":
                    options.PrefsPath = Next();
                    break;
                case "--port":
                    options.Port = Next();
                    break;
                case "--update-feed":
                    options.UpdateFeed = Next();
                    break;
                case "--exit-on-quit":
                    options.ExitProcessOnQuit = true;
                    break;
                default:
                    throw new ArgumentException($"unknown option {args[i]}");
            }
        }
        options.PrefsPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BellaNiaHost", "preferences.json");
        return options;
    }
}

/// <summary>An alert, action sheet or prompt the app showed, and how it was answered.</summary>
public sealed class HostDialog
{
    internal TaskCompletionSource<bool> BoolResult { get; init; }
    internal TaskCompletionSource<string> TextResult { get; init; }

    /// <summary>"alert", "sheet" or "prompt".</summary>
    public string Kind { get; init; }
    public string Title { get; init; }
    public string Message { get; init; }
    /// <summary>Alert/prompt accept text (null for a one-button alert).</summary>
    public string Accept { get; init; }
    public string Cancel { get; init; }
    public string Destruction { get; init; }
    /// <summary>Action-sheet buttons.</summary>
    public IReadOnlyList<string> Buttons { get; init; } = Array.Empty<string>();
    public bool IsPending => (BoolResult?.Task.IsCompleted ?? TextResult?.Task.IsCompleted) == false;
    /// <summary>"yes"/"no" for alerts, the chosen button or typed text otherwise.</summary>
    public string Answer { get; internal set; }

    public override string ToString()
    {
        return $"{Kind}: {Title} | {Message}";
    }
}

/// <summary>
/// Plays the platform for a MAUI app on plain net10.0: owns the UI thread and its dispatcher,
/// builds the app with host services (preferences file, launcher, dialogs), makes its window,
/// and carries out a person's commands ("show", "tap TEXT", "enter NAME VALUE", "answer yes|no",
/// "wait MS", "quit"). One app per process: MAUI keeps static state (Application.Current,
/// routes, the dispatcher provider), so Start works once.
/// </summary>
public sealed class HeadlessHost
{
    private static readonly object s_startGate = new();
    private static HeadlessHost s_current;

    private readonly UiLoop _loop = new();
    private readonly UiInspector _inspector = new();
    private readonly object _linesGate = new();
    private readonly List<string> _lines = new();
    private readonly List<HostDialog> _dialogs = new();
    private readonly List<Exception> _exceptions = new();
    private readonly Func<Action<MauiAppBuilder>, MauiApp> _createApp;
    private TextWriter _echo;

    private HeadlessHost(HostOptions options, TextWriter echo, Func<Action<MauiAppBuilder>, MauiApp> createApp)
    {
        Options = options;
        _echo = echo;
        _createApp = createApp;
    }

    /// <summary>The host started in this process, if any.</summary>
    public static HeadlessHost Current => s_current;

    public HostOptions Options { get; }
    public MauiApp MauiApp { get; private set; }
    public IServiceProvider Services => MauiApp?.Services;
    public Application App { get; private set; }
    public Window MainWindow { get; private set; }
    public Shell Shell => MainWindow?.Page as Shell;
    public FilePreferences Preferences { get; private set; }
    /// <summary>What the app opened through shell-execute (see ConsoleLauncher.InstallShellOpener).</summary>
    public string ShellOpenLog { get; private set; }
    public Thread UiThread => _loop.Thread;

    /// <summary>Set once the app asked to quit (Application.Quit) or "quit" was run.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>Raised (on the UI thread) when the app quits and the process is not ended.</summary>
    public event Action Quitting;

    /// <summary>Every output line so far, in order.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_linesGate)
            {
                return _lines.ToList();
            }
        }
    }

    public int LineCount
    {
        get
        {
            lock (_linesGate)
            {
                return _lines.Count;
            }
        }
    }

    /// <summary>Every dialog the app showed, oldest first.</summary>
    public IReadOnlyList<HostDialog> Dialogs
    {
        get
        {
            lock (_linesGate)
            {
                return _dialogs.ToList();
            }
        }
    }

    /// <summary>Exceptions that reached the UI loop (thrown by async void commands and the like).</summary>
    public IReadOnlyList<Exception> Exceptions
    {
        get
        {
            lock (_linesGate)
            {
                return _exceptions.ToList();
            }
        }
    }

    // ---- starting ----

    /// <summary>
    /// Starts the app on a new UI thread and returns once its first page is up (for tests).
    /// Output lines are kept in Lines and, when echo is given, written there too.
    /// Throws if a host was already started in this process; use StartOnce to share one.
    /// </summary>
    public static HeadlessHost Start(string[] args, TextWriter echo = null, Func<Action<MauiAppBuilder>, MauiApp> createApp = null)
    {
        var options = HostOptions.Parse(args ?? Array.Empty<string>());
        var host = Claim(options, echo, createApp);
        Exception failure = null;
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                host.StartOnThisThread();
            }
            catch (Exception e)
            {
                failure = e;
                started.Set();
                return;
            }
            started.Set();
            host._loop.Run();
        })
        {
            Name = "UI",
            IsBackground = true,
        };
        thread.Start();
        started.Wait();
        if (failure != null)
        {
            throw new InvalidOperationException("The app did not start: " + failure.Message, failure);
        }
        host.Flush();
        return host;
    }

    /// <summary>Returns the host already started in this process, or starts one with these arguments.</summary>
    public static HeadlessHost StartOnce(string[] args, TextWriter echo = null, Func<Action<MauiAppBuilder>, MauiApp> createApp = null)
    {
        lock (s_startGate)
        {
            return s_current ?? Start(args, echo, createApp);
        }
    }

    /// <summary>
    /// The console program's entry: the calling (main) thread becomes the UI thread and runs the
    /// loop; whileRunning is started on another thread once the app is up (it feeds commands).
    /// Returns when the loop stops.
    /// </summary>
    public static void RunOnThisThread(string[] args, TextWriter echo, Action<HeadlessHost> whileRunning,
        Func<Action<MauiAppBuilder>, MauiApp> createApp = null)
    {
        var options = HostOptions.Parse(args ?? Array.Empty<string>());
        options.ExitProcessOnQuit = true;
        var host = Claim(options, echo, createApp);
        host.StartOnThisThread();
        var feeder = new Thread(() =>
        {
            whileRunning(host);
        })
        {
            Name = "commands",
            IsBackground = true,
        };
        feeder.Start();
        host._loop.Run();
    }

    private static HeadlessHost Claim(HostOptions options, TextWriter echo, Func<Action<MauiAppBuilder>, MauiApp> createApp)
    {
        lock (s_startGate)
        {
            if (s_current != null)
            {
                throw new InvalidOperationException("A MAUI app was already started in this process; only one can be (use HeadlessHost.StartOnce).");
            }
            s_current = new HeadlessHost(options, echo, createApp ?? AppEntry.CreateMauiApp);
            return s_current;
        }
    }

    private void StartOnThisThread()
    {
        // 1. The UI thread and its dispatcher, before anything bindable exists.
        _loop.BindToCurrentThread();
        _loop.UnhandledException += OnUnhandledException;
        DispatcherProvider.SetCurrent(new HeadlessDispatcherProvider(_loop));

        // 2. The app, with the host's services registered just before Build().
        Preferences = new FilePreferences(Options.PrefsPath);
        if (Options.Port != null)
        {
            Preferences.Set("LastCommPort", Options.Port);
        }
        if (Options.UpdateFeed != null)
        {
            Preferences.Set("UpdateFeedUrl", Options.UpdateFeed);
        }
        MauiApp = _createApp(builder =>
        {
            builder.Services.AddSingleton<IPreferences>(Preferences);
            builder.Services.AddSingleton<ILauncher>(new ConsoleLauncher(Emit));
            ShellOpenLog = ConsoleLauncher.InstallShellOpener();
            builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>(
                "Microsoft.Maui.Controls.DisplayAlert", OnAlert);
            builder.Services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>(
                "Microsoft.Maui.Controls.DisplayActionSheet", OnActionSheet);
            builder.Services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>(
                "Microsoft.Maui.Controls.DisplayPrompt", OnPrompt);
        });

        // 3. The application and its first window, each with a handler that has no platform view.
        var appContext = new MauiContext(MauiApp.Services);
        var app = (Application)MauiApp.Services.GetRequiredService<IApplication>();
        App = app;
        app.Handler = new HeadlessHandler(appContext, OnAppCommand);
        MainWindow = MakeWindow(null);
    }

    private Window MakeWindow(IPersistedState state)
    {
        var scope = MauiApp.Services.CreateScope();
        var context = new MauiContext(scope.ServiceProvider);
        var activation = state == null ? new ActivationState(context) : new ActivationState(context, state);
        var window = (Window)((IApplication)App).CreateWindow(activation);
        window.DescendantAdded += (_, e) => EnablePages(e.Element);
        window.Handler = new HeadlessHandler(context, OnWindowCommand);
        if (window.Page != null)
        {
            // The page's handler subscribes the window's alert manager (needs the window's context).
            window.Page.Handler = new HeadlessHandler(context);
        }
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        if (window.Page is Shell shell)
        {
            shell.Navigated += (_, e) =>
            {
                EnablePages(shell);
                Emit($"NAV: {e.Current?.Location}");
            };
            var content = shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (content != null)
            {
                ((IShellContentController)content).GetOrCreateContent();
            }
        }
        EnablePages(window);
        return window;
    }

    /// <summary>Marks pages as shown on a platform, so their alerts go out at once instead of waiting.</summary>
    private static void EnablePages(Element root)
    {
        if (root is Page page)
        {
            page.IsPlatformEnabled = true;
        }
        foreach (var child in ((IElementController)root).LogicalChildren)
        {
            EnablePages(child);
        }
        if (root is Shell shell && shell.CurrentPage != null)
        {
            shell.CurrentPage.IsPlatformEnabled = true;
        }
    }

    private void OnAppCommand(IElement element, string command, object args)
    {
        switch (command)
        {
            case "Terminate":
                Emit("QUIT: Application.Quit");
                Quit();
                break;
            case "OpenWindow":
                var request = args as OpenWindowRequest;
                var window = MakeWindow(request?.State);
                Emit($"WINDOW: opened {App.Windows.Count}: {window.Page?.GetType().Name}");
                break;
            case "CloseWindow":
                if (args is IWindow closing)
                {
                    var index = App.Windows.ToList().IndexOf(closing as Window) + 1;
                    closing.Destroying();
                    Emit($"WINDOW: closed {index}");
                    if (closing == MainWindow)
                    {
                        Quit();
                    }
                }
                break;
        }
    }

    private void OnWindowCommand(IElement element, string command, object args)
    {
    }

    private void Quit()
    {
        QuitRequested = true;
        if (Options.ExitProcessOnQuit)
        {
            Flush();
            Environment.Exit(0);
        }
        Quitting?.Invoke();
    }

    // ---- dialogs ----

    private Task<bool> OnAlert(Page page, AlertArguments args)
    {
        var buttons = args.Accept == null ? args.Cancel : $"{args.Accept}, {args.Cancel}";
        var dialog = new HostDialog
        {
            Kind = "alert",
            Title = args.Title,
            Message = args.Message,
            Accept = args.Accept,
            Cancel = args.Cancel,
            BoolResult = new TaskCompletionSource<bool>(),
        };
        AddDialog(dialog, $"ALERT: {UiInspector.OneLine(args.Title)} | {UiInspector.OneLine(args.Message)} | {buttons}");
        if (args.Accept == null)
        {
            // One button: dismissing it is the only choice, so it completes at once.
            dialog.Answer = "no";
            dialog.BoolResult.TrySetResult(false);
        }
        return dialog.BoolResult.Task;
    }

    private Task<string> OnActionSheet(Page page, ActionSheetArguments args)
    {
        var buttons = args.Buttons?.ToList() ?? new List<string>();
        var dialog = new HostDialog
        {
            Kind = "sheet",
            Title = args.Title,
            Cancel = args.Cancel,
            Destruction = args.Destruction,
            Buttons = buttons,
            TextResult = new TaskCompletionSource<string>(),
        };
        AddDialog(dialog, $"SHEET: {UiInspector.OneLine(args.Title)} | {string.Join(", ", buttons)} | cancel={args.Cancel} destruction={args.Destruction}");
        return dialog.TextResult.Task;
    }

    private Task<string> OnPrompt(Page page, PromptArguments args)
    {
        var dialog = new HostDialog
        {
            Kind = "prompt",
            Title = args.Title,
            Message = args.Message,
            Accept = args.Accept,
            Cancel = args.Cancel,
            TextResult = new TaskCompletionSource<string>(),
        };
        AddDialog(dialog, $"PROMPT: {UiInspector.OneLine(args.Title)} | {UiInspector.OneLine(args.Message)} | {args.Accept}, {args.Cancel} | initial={args.InitialValue}");
        return dialog.TextResult.Task;
    }

    private void AddDialog(HostDialog dialog, string line)
    {
        lock (_linesGate)
        {
            _dialogs.Add(dialog);
        }
        Emit(line);
    }

    /// <summary>The oldest dialog still waiting for an answer, or null.</summary>
    public HostDialog PendingDialog
    {
        get
        {
            lock (_linesGate)
            {
                return _dialogs.FirstOrDefault(d => d.IsPending);
            }
        }
    }

    private string AnswerDialog(string answer)
    {
        var dialog = PendingDialog ?? throw new HostCommandException("no alert is waiting");
        var a = answer.Trim();
        switch (dialog.Kind)
        {
            case "alert":
                bool yes;
                if (a.Equals("yes", StringComparison.OrdinalIgnoreCase) || a == dialog.Accept)
                {
                    yes = true;
                }
                else if (a.Equals("no", StringComparison.OrdinalIgnoreCase) || a == dialog.Cancel)
                {
                    yes = false;
                }
                else
                {
                    throw new HostCommandException($"answer yes or no (\"{dialog.Accept}\" / \"{dialog.Cancel}\")");
                }
                dialog.Answer = yes ? "yes" : "no";
                dialog.BoolResult.TrySetResult(yes);
                return $"{dialog.Title}: {(yes ? dialog.Accept : dialog.Cancel)}";
            case "sheet":
                string choice;
                if (a.Equals("no", StringComparison.OrdinalIgnoreCase) && !dialog.Buttons.Contains(a))
                {
                    choice = dialog.Cancel;
                }
                else if (dialog.Buttons.Contains(a) || a == dialog.Cancel || a == dialog.Destruction)
                {
                    choice = a;
                }
                else
                {
                    throw new HostCommandException($"answer one of: {string.Join(", ", dialog.Buttons)}");
                }
                dialog.Answer = choice;
                dialog.TextResult.TrySetResult(choice);
                return $"{dialog.Title}: {choice}";
            default:
                var text = a.Equals("no", StringComparison.OrdinalIgnoreCase) ? null : answer;
                dialog.Answer = text;
                dialog.TextResult.TrySetResult(text);
                return $"{dialog.Title}: {text ?? "(cancelled)"}";
        }
    }

    // ---- commands ----

    /// <summary>
    /// Runs one command line as a person would and returns the lines it printed, ending in
    /// "ok" or "error: ...". Lines printed later (an alert after an await, say) are in Lines.
    /// Call from any thread but the UI thread.
    /// </summary>
    public string Run(string commandLine, TimeSpan? timeout = null)
    {
        if (_loop.IsOnLoopThread)
        {
            throw new InvalidOperationException("Run would wait for itself on the UI thread.");
        }
        var line = (commandLine ?? "").Trim();
        var start = LineCount;
        var (verb, rest) = Split(line);
        if (verb == "" || verb.StartsWith('#'))
        {
            return "";
        }
        if (verb == "wait")
        {
            if (!int.TryParse(rest, out var ms) || ms < 0)
            {
                Emit("error: wait needs milliseconds");
            }
            else
            {
                Thread.Sleep(ms);
                Emit("ok");
            }
            return Since(start);
        }
        if (_loop.IsCompleted)
        {
            throw new InvalidOperationException("The host has stopped.");
        }
        using var done = new ManualResetEventSlim();
        var ok = false;
        _loop.Post(_ =>
        {
            try
            {
                Execute(verb, rest);
                ok = true;
            }
            catch (HostCommandException e)
            {
                Emit("error: " + e.Message);
            }
            catch (Exception e)
            {
                Emit($"error: {e.GetType().Name}: {UiInspector.OneLine(e.Message)}");
            }
            // Let work the command queued on the UI thread run before reporting.
            _loop.Post(__ =>
            {
                if (ok)
                {
                    Emit("ok");
                }
                done.Set();
            }, null);
        }, null);
        if (!done.Wait(timeout ?? TimeSpan.FromSeconds(30)))
        {
            Emit($"error: '{line}' did not finish in time");
        }
        if (verb == "quit")
        {
            Stop();
        }
        return Since(start);
    }

    private void Execute(string verb, string rest)
    {
        switch (verb)
        {
            case "show":
                foreach (var l in _inspector.Describe(Shell, MainWindow, OtherWindows()))
                {
                    Emit(l);
                }
                break;
            case "tap":
                Need(rest, "tap TEXT");
                Emit("tapped: " + _inspector.Tap(rest, CurrentPages(), Shell));
                break;
            case "enter":
                var (name, value) = Split(rest);
                Need(name, "enter NAME VALUE");
                if (value == "\"\"")
                {
                    value = "";
                }
                Emit("entered: " + _inspector.Enter(name, value, CurrentPages()));
                break;
            case "answer":
                Need(rest, "answer yes|no");
                Emit("answered: " + AnswerDialog(rest));
                break;
            case "close":
                // The close box of the newest secondary window.
                App.CloseWindow(OtherWindows().LastOrDefault() ?? throw new HostCommandException("no other window is open"));
                break;
            case "quit":
                QuitRequested = true;
                break;
            default:
                throw new HostCommandException($"unknown command '{verb}' (show, tap TEXT, enter NAME VALUE, answer yes|no, close, wait MS, quit)");
        }
    }

    private static void Need(string value, string usage)
    {
        if (string.IsNullOrEmpty(value))
        {
            throw new HostCommandException("usage: " + usage);
        }
    }

    private static (string, string) Split(string line)
    {
        var i = line.IndexOf(' ');
        return i < 0 ? (line, "") : (line.Substring(0, i), line.Substring(i + 1).Trim());
    }

    private IEnumerable<Window> OtherWindows()
    {
        return App.Windows.Where(w => w != MainWindow).ToList();
    }

    /// <summary>The page a person looks at first: the newest secondary window's, then the main window's.</summary>
    private IEnumerable<Page> CurrentPages()
    {
        var pages = new List<Page>();
        foreach (var window in OtherWindows().Reverse())
        {
            var page = UiInspector.CurrentPage(window.Page as Shell, window);
            if (page != null)
            {
                pages.Add(page);
            }
        }
        var main = UiInspector.CurrentPage(Shell, MainWindow);
        if (main != null)
        {
            pages.Add(main);
        }
        return pages;
    }

    /// <summary>Stops the UI loop (the app can not be started again in this process).</summary>
    public void Stop()
    {
        if (Options.ExitProcessOnQuit)
        {
            Flush();
            Environment.Exit(0);
        }
        _loop.Complete();
    }

    // ---- helpers for tests ----

    /// <summary>Runs code on the UI thread and returns its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (_loop.IsOnLoopThread)
        {
            return func();
        }
        T result = default;
        _loop.Send(_ => result = func(), null);
        return result;
    }

    public void Invoke(Action action)
    {
        Invoke<object>(() =>
        {
            action();
            return null;
        });
    }

    /// <summary>Polls a condition on the UI thread until it holds or the time is up.</summary>
    public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            if (Invoke(condition))
            {
                return true;
            }
            if (DateTime.UtcNow > end)
            {
                return false;
            }
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for an output line (from index fromLine on) that the predicate accepts.</summary>
    public string WaitForLine(Func<string, bool> match, TimeSpan timeout, int fromLine = 0)
    {
        return WaitForEntry(_lines, match, timeout, fromLine);
    }

    /// <summary>Waits for a dialog (from index fromDialog on) that the predicate accepts.</summary>
    public HostDialog WaitForDialog(Func<HostDialog, bool> match, TimeSpan timeout, int fromDialog = 0)
    {
        return WaitForEntry(_dialogs, match, timeout, fromDialog);
    }

    /// <summary>Polls a list the host appends to (under _linesGate) for an entry from index from on; null when none comes in time.</summary>
    private T WaitForEntry<T>(List<T> entries, Func<T, bool> match, TimeSpan timeout, int from) where T : class
    {
        var end = DateTime.UtcNow + timeout;
        while (true)
        {
            lock (_linesGate)
            {
                for (var i = from; i < entries.Count; i++)
                {
                    if (match == null || match(entries[i]))
                    {
                        return entries[i];
                    }
                }
            }
            if (DateTime.UtcNow > end)
            {
                return null;
            }
            Thread.Sleep(20);
        }
    }

    // ---- output ----

    /// <summary>Adds one output line (kept, and echoed if an echo writer was given).</summary>
    public void Emit(string line)
    {
        lock (_linesGate)
        {
            _lines.Add(line);
            if (_echo != null)
            {
                _echo.WriteLine(line);
                _echo.Flush();
            }
        }
    }

    private void Flush()
    {
        lock (_linesGate)
        {
            _echo?.Flush();
        }
    }

    private string Since(int start)
    {
        lock (_linesGate)
        {
            var sb = new StringBuilder();
            for (var i = start; i < _lines.Count; i++)
            {
                sb.Append(_lines[i]).Append('\n');
            }
            return sb.ToString();
        }
    }

    private void OnUnhandledException(Exception e)
    {
        lock (_linesGate)
        {
            _exceptions.Add(e);
        }
        Emit($"EXCEPTION: {e.GetType().FullName}: {UiInspector.OneLine(e.Message)}");
        if (Environment.GetEnvironmentVariable("HOST_TRACE") == "1")
        {
            Console.Error.WriteLine(e);
        }
    }
}
