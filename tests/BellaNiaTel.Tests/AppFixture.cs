using BellaNiaHost;
using DeviceSim;
using Microsoft.Maui.Controls;
using Xunit;

namespace BellaNiaTel.Tests
{
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// The app, started once for every test through the host's own code (examples/Host), and the
    /// steps a person takes with it. Tests that use it go in [Collection("App")].
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public AppFixture()
        {
            var prefs = Path.Combine(Path.GetTempPath(), $"bnt-prefs-{Guid.NewGuid():N}.json");
            Host = HeadlessHost.StartOnce(new[] { "--prefs", prefs });
        }

        public HeadlessHost Host { get; }

        public MainViewModel Vm => Host.Invoke(() => (MainViewModel)Host.Shell.BindingContext);

        /// <summary>The current Shell route, e.g. "//MainPage/ConnectDlg".</summary>
        public string Route => Host.Invoke(() => Host.Shell.CurrentState.Location.ToString());

        /// <summary>Runs a host command; fails the test if the host answers with an error.</summary>
        public string Run(string command)
        {
            var output = Host.Run(command);
            Assert.DoesNotContain("error:", output);
            return output;
        }

        public void WaitUntil(Func<bool> condition, string what)
        {
            Assert.True(Host.WaitUntil(condition, Timeout), "timed out waiting for " + what);
        }

        public void WaitForRoute(string page) => WaitUntil(() => Route.EndsWith(page), "route " + page);

        /// <summary>Waits for a new alert (from dialog index `from` on) whose title matches.</summary>
        public HostDialog WaitForAlert(string title, int from)
        {
            var dialog = Host.WaitForDialog(d => d.Title == title, Timeout, from);
            Assert.True(dialog != null, "no alert " + title);
            return dialog;
        }

        /// <summary>
        /// A serial line with the device stand-in on it (map from stubs/DeviceSim/maps), and the
        /// app's last port set to the line, as if the person had used it before.
        /// </summary>
        public Device Attach(string map, SlaveOptions options = null)
        {
            var device = new Device(map, options);
            Host.Preferences.Set("LastCommPort", device.Line.AppPort);
            return device;
        }

        /// <summary>Main page → Connect → slave ID → dialog's Connect; waits until the connect attempt is over.</summary>
        public void Connect(int slaveID = 1)
        {
            Run("tap Connect");
            WaitForRoute("ConnectDlg");
            Run($"enter SIDEntry {slaveID}");
            Run("tap Connect");
            WaitUntil(() => !Vm.ConnectingToDev, "the connect attempt");
        }

        /// <summary>Back to a disconnected app on the main page.</summary>
        public void Reset()
        {
            while (Host.PendingDialog != null)
            {
                Host.Run("answer no");
            }
            if (Host.Invoke(() => Vm.Connected))
            {
                Run("tap Disconnect");
                WaitForRoute("ConnectDlg");
            }
            Host.Invoke(() => Shell.Current.GoToAsync("//MainPage"));
            WaitForRoute("MainPage");
        }

        public void Dispose()
        {
            Host.Stop();
        }

        /// <summary>A pty line with DeviceSim on its device end; disposing stops both.</summary>
        public sealed class Device : IDisposable
        {
            public Device(string map, SlaveOptions options)
            {
                Line = new PtyLine();
                Sim = new Slave(PtyLine.Map(map), options);
                Sim.Start(Line.DevicePort);
            }

            public PtyLine Line { get; }
            public Slave Sim { get; }

            public void Dispose()
            {
                Sim.Stop();
                Line.Dispose();
            }
        }
    }
}
