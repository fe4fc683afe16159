/*
 * Each test runs against the one shared headless app, driving it through the host's text commands
 * and checking the shown page, new dialogs, host log lines or the shell-open log. The update-check
 * theory points the app's feed preference at a local HTTP listener serving a fixed feed, runs the
 * main page's load command and waits for the update flag and the fetch.
 */
using System.Net;
using System.Text;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>The app started headless: main page, menus, update check.</summary>
    [Collection("App")]
    public class AppStartTests
    {
        private readonly AppFixture _app;

        public AppStartTests(AppFixture app)
        {
            _app = app;
            // xUnit builds a new instance for every test, so this Reset runs before each one and
            // clears dialogs or a connection left by earlier tests in the "App" collection.
            _app.Reset();
        }

        [Fact]
        public void StartsOnTheMainPageWithTheTitleAndVersion()
        {
            var version = typeof(MainViewModel).Assembly.GetName().Version;
            var shown = _app.Run("show");
            Assert.Contains("route: //MainPage", shown);
            Assert.Contains($"label: BellaNia Software {version.Major}.{version.Minor}.{version.Build}", shown);
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            // Counting the dialogs first makes WaitForAlert look only at alerts raised after this
            // point.
            var from = _app.Host.Dialogs.Count;
            _app.Run("tap About");
            var alert = _app.WaitForAlert("Northwind BellaNia Tool", from);
            Assert.Equal("Current version: " + typeof(MainViewModel).Assembly.GetName().Version, alert.Message);
        }

        [Fact]
        public void HelpMenuOpensTheLicenseAndTheDocumentation()
        {
            // Likewise only host output lines from here on are searched for the launch line.
            var from = _app.Host.LineCount;
            _app.Run("tap License");
            Assert.NotNull(_app.Host.WaitForLine(l => l.StartsWith("LAUNCH: file") && l.Contains("EULA.pdf (exists)"), AppFixture.Timeout, from));
            _app.Run("tap Documentation");
            // The documentation is checked through the shell-open log file, polled until it names
            // the help file as existing.
            _app.WaitUntil(() => File.Exists(_app.Host.ShellOpenLog) && File.ReadAllText(_app.Host.ShellOpenLog).Contains("helpfile.pdf (exists)"), "the help file");
        }

        [Fact]
        public void SaveReadsTheTemplateConfigFile()
        {
            var output = _app.Run("tap Save");
            Assert.DoesNotContain("EXCEPTION", output);
        }

        [Theory]
        [InlineData("99.0.0.0", "https://example.invalid/BellaNiaInstaller.msix", true)]
        [InlineData("0.0.1.0", "https://example.invalid/BellaNiaInstaller.msix", false)]
        [InlineData("99.0.0.0", "http://example.invalid/BellaNiaInstaller.msix", false)]
        [InlineData(null, null, false)]
        public void UpdateCheckOffersOnlyANewerVersionFromAnHttpsLocation(string version, string location, bool offered)
        {
            var feed = version == null
                ? "<updates><product id=\"BellaNiaConfig\""
                : $"<updates><product id=\"Other\" ver=\"99.0.0.0\" loc=\"https://example.invalid/x\"/><product id=\"BellaNiaConfig\" ver=\"{version}\" loc=\"{location}\"/></updates>";
            using var server = new FeedServer(feed);
            _app.Host.Preferences.Set("UpdateFeedUrl", server.Url);
            var vm = _app.Vm;
            // The flag starts at the opposite of the expected outcome, so the wait below can pass
            // only once the check has set it; Served also requires that the feed was fetched.
            _app.Host.Invoke(() => vm.IsUpdateReady = !offered);
            _app.Host.Invoke(() => vm.LoadedMainPage.Execute(null));
            _app.WaitUntil(() => vm.IsUpdateReady == offered && server.Served, "the update check");
            // The Upgrade button is shown exactly when the update was offered.
            Assert.Equal(offered, _app.Run("show").Contains("button: Upgrade"));
        }

        /// <summary>Serves one feed text on localhost.</summary>
        private sealed class FeedServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private volatile bool _served;

            public FeedServer(string body)
            {
                // Next's upper bound is exclusive, so the port is between 20000 and 59999.
                var port = new Random().Next(20000, 60000);
                Url = $"http://localhost:{port}/feed.xml";
                _listener.Prefixes.Add($"http://localhost:{port}/");
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        // Every request gets the same body, so repeated checks see one feed.
                        var ctx = await _listener.GetContextAsync();
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.OutputStream.Write(bytes);
                        ctx.Response.Close();
                        // Volatile, so the test thread polling Served sees the change made on this
                        // task.
                        _served = true;
                    }
                });
            }

            public string Url { get; }
            public bool Served => _served;

            /// <summary>
            /// Closing the listener makes IsListening false, which ends the serving loop.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
