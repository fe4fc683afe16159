using Microsoft.Maui.ApplicationModel;

namespace BellaNiaHost;

/// <summary>Opens nothing: reports what the app asked to open, and whether a file is there.</summary>
public sealed class ConsoleLauncher : ILauncher
{
    private readonly Action<string> _emit;

    public ConsoleLauncher(Action<string> emit)
    {
        _emit = emit;
    }

    public Task<bool> CanOpenAsync(Uri uri)
    {
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(Uri uri)
    {
        _emit($"LAUNCH: uri {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        var path = request?.File?.FullPath;
        var exists = !string.IsNullOrEmpty(path) && File.Exists(path);
        _emit($"LAUNCH: file {path} ({(exists ? "exists" : "missing")}) type={request?.File?.ContentType} title={request?.Title}");
        return Task.FromResult(exists);
    }

    public Task<bool> TryOpenAsync(Uri uri)
    {
        return OpenAsync(uri);
    }

    /// <summary>
    /// Shell-execute (Process.Start with UseShellExecute) opens files through xdg-open on Linux.
    /// Puts a stand-in xdg-open first on PATH that opens nothing and reports what it was asked to
    /// open, on the console and in the returned log file.
    /// </summary>
    public static string InstallShellOpener()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bellania-host-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        var log = Path.Combine(dir, "opened.log");
        var script = Path.Combine(dir, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\n[ -e \"$1\" ] && s=exists || s=missing\necho \"LAUNCH: shell $1 ($s)\" | tee -a '{log}'\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }
}
