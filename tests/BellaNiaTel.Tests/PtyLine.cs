using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BellaNiaTel.Tests
{
    /// <summary>A serial line for the tests: a socat pseudo-terminal pair, one end for the app, one for DeviceSim.</summary>
    public sealed class PtyLine : IDisposable
    {
        private readonly Process _socat;

        public PtyLine()
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            AppPort = $"/tmp/bnt-{id}-app";
            DevicePort = $"/tmp/bnt-{id}-dev";
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={AppPort} pty,raw,echo=0,link={DevicePort}"));
            Wait.Until(() => File.Exists(AppPort) && File.Exists(DevicePort), 5000);
        }

        public string AppPort { get; }
        public string DevicePort { get; }

        /// <summary>A DeviceSim map shipped beside the tests (stubs/DeviceSim/maps).</summary>
        public static string Map(string name) => Path.Combine(AppContext.BaseDirectory, "maps", name + ".txt");

        public void Dispose()
        {
            try { _socat.Kill(); _socat.WaitForExit(2000); } catch (Exception) { }
        }
    }

    public static class Wait
    {
        /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
        public static void Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("condition not met in " + timeoutMs + " ms");
                Thread.Sleep(20);
            }
        }
    }
}
