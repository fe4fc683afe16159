/*
 * Opens the comms traffic window against an attached device, polls once and checks that the window
 * mirrors the comms buffer. It then closes the window and checks that a later poll no longer
 * reaches the view.
 */
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>The comms traffic view in its own window.</summary>
    [Collection("App")]
    public class TrafficTests
    {
        private readonly AppFixture _app;

        public TrafficTests(AppFixture app)
        {
            _app = app;
            // xUnit builds a new instance for each test, so the shared app fixture is reset before
            // every test.
            _app.Reset();
        }

        [Fact]
        public void TrafficViewShowsThePollsFramesUntilItIsClosed()
        {
            using var device = _app.Attach("tank812001");
            _app.Connect(7);
            _app.WaitForRoute("TopLevelPage");
            var vm = _app.Vm;

            Assert.Contains("WINDOW: opened", _app.Run("tap Watch comms"));
            _app.Run("tap Demo");
            _app.WaitForRoute("TableGraphDemoPage");
            string[] Frames() => _app.Host.Invoke(() => vm.CommsIfc.CommsBuffer.ToArray());
            string[] Shown() => _app.Host.Invoke(() => vm.TrafficData?.ToArray() ?? new string[0]);
            _app.Run("tap Poll once");
            var frames = Frames();
            // Frames start with ':' and address 07, matching the slave ID passed to Connect.
            Assert.StartsWith("TX :07", frames[^2]);
            Assert.StartsWith("RX :07", frames[^1]);
            _app.WaitUntil(() => Shown().SequenceEqual(frames), "the poll's frames in the traffic view");
            Assert.Contains("label: " + frames[^1], _app.Run("show"));

            _app.Run("close");
            var shown = Shown();
            _app.Run("tap Poll once");
            // Proves the second poll changed the buffer, so the unchanged view below means its
            // refresh timer stopped.
            Assert.NotEqual(shown, Frames());
            Thread.Sleep(1200);            // more than two refresh periods of the stopped timer
            Assert.Equal(shown, Shown());
            _app.Run("tap Back");
        }
    }
}
