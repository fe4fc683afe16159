/*
 * Opens each kind of demo page from the top-level Demo tile and checks what it loads, the chart's
 * series, points and axis range, the table, the indicator colour and the read/write page. The
 * simulated registers count up on each read, so the expected points are worked out from the
 * register's value before polling plus the number of reads made. Values are read on the UI thread
 * through the host, and the waits poll until a condition holds or AppFixture.Timeout runs out.
 * "Poll once" adds one reading, and Start and Stop run repeated polling.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Globalization;
using Microsoft.Maui.Controls;
using Telerik.Maui.Controls.Compatibility.Chart;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>
    /// The demo pages reached from the top-level Demo tile, one per demo kind of the sample devices:
    /// demograph (graph only, series "level" with range 0-100 and "flow" without), demotable (table
    /// and the "Valve" indicator), demorw (read/write) and tank812001 (graph and table).
    /// </summary>
    [Collection("App")]
    public class DemoTests
    {
        private readonly AppFixture _app;

        public DemoTests(AppFixture app)
        {
            _app = app;
            _app.Reset();
        }

        /// <summary>Attaches the device, connects through the dialog with the slave ID and opens the demo page.</summary>
        private AppFixture.Device OpenDemo(string map, string page, int sid = 1)
        {
            var device = _app.Attach(map);
            _app.Connect(sid);
            _app.WaitForRoute("TopLevelPage");
            _app.Run("tap Demo");
            _app.WaitForRoute(page);
            // Handed to the caller, which disposes of it with "using" at the end of the test.
            return device;
        }

        private T OnVm<T>(Func<MainViewModel, T> get)
        {
            var vm = _app.Vm;
            return _app.Host.Invoke(() => get(vm));
        }

        /// <summary>Repeats "show" until its output contains the text (conditions of WaitUntil run on the UI thread, where "show" cannot).</summary>
        private void WaitForShown(string text)
        {
            var deadline = DateTime.UtcNow + AppFixture.Timeout;
            string shown;
            // The loop keeps the last output, so a timeout reports exactly what was shown last.
            while (!(shown = _app.Run("show")).Contains(text))
            {
                // The failure message also lists the host's exceptions, which usually explain why
                // the text never appeared.
                Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for {text} in:\n{shown}\n" + string.Join("\n", _app.Host.Exceptions));
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Only the Y values; the tests check the readings, not when they were taken.
        /// </summary>
        private List<double> Points() => OnVm(vm => vm.ChartData.Select(p => p.YValue).ToList());

        /// <summary>
        /// Looks up the chart named "Chart" on the current shell page, so it must be called inside
        /// Invoke.
        /// </summary>
        private RadCartesianChart Chart() => _app.Host.Invoke(() => Shell.Current.CurrentPage.FindByName<RadCartesianChart>("Chart"));

        /// <summary>Waits until the chart page's Loaded handler has put the first series on the chart.</summary>
        private void WaitForChart(string firstSeries)
        {
            // Both conditions are needed: the series has to be selected and also placed on the
            // chart before polling starts.
            _app.WaitUntil(() => OnVm(vm => vm.SelectedSeries) == firstSeries && _app.Host.Invoke(() => Chart().Series.Count == 1), "the chart's first series");
        }

        [Theory]
        [InlineData("demograph", 1, "DemoPage", "label: Level transmitter", "picker SeriesPicker: level [level|flow]")]
        [InlineData("demotable", 1, "TableDemoPage", "label: Line readings", "label: Valve")]
        [InlineData("demorw", 1, "ReadWriteDemoPg", "label: Pump settings", "entry Setpoint: 1450")]
        [InlineData("tank812001", 7, "TableGraphDemoPage", "label: Tank readings", "picker SeriesPicker: level [level|temp]")]
        public void EachDemoKindOpensItsPageFromTheDemoTile(string map, int sid, string page, string title, string loaded)
        {
            // The tank device answers at slave ID 7; the other maps use ID 1.
            using var device = OpenDemo(map, page, sid);
            // What the page's Loaded handler fills in (chart series, values read); leaving before it is
            // done would cut its device read short.
            WaitForShown(loaded);
            var shown = _app.Run("show");
            Assert.Contains($"page: {page}", shown);
            Assert.Contains(title, shown);
            _app.Run("tap Back");
            _app.WaitForRoute("TopLevelPage");
        }

        /// <summary>The level series has the display format "decimal:1"; a comma-decimal culture must not change its points.</summary>
        [Theory]
        [InlineData("en-US")]
        [InlineData("de-DE")]
        public void PollOnceAddsOnePointToTheGraph(string culture)
        {
            using var device = OpenDemo("demograph", "DemoPage");
            WaitForChart("level");
            Assert.Empty(Points());
            // Read before the first poll; each poll reads the register once and it then counts up
            // by one.
            var level = device.Sim.GetRegister(100).Value;
            var uiCulture = _app.Host.Invoke(() => CultureInfo.CurrentCulture);
            // Switched on the UI thread, where the app formats and parses the values.
            _app.Host.Invoke(() => CultureInfo.CurrentCulture = new CultureInfo(culture));
            try
            {
                _app.Run("tap Poll once");
                _app.WaitUntil(() => Points().Count == 1, "one point");
                // The point is the register divided by ten: a register of 523 gives 52.3 in either
                // culture, and a comma decimal must not make it 523.
                Assert.Equal(level / 10.0, Points()[0], 3);
                _app.Run("tap Poll once");
                _app.WaitUntil(() => Points().Count == 2, "a second point");
                Assert.Equal((level + 1) / 10.0, Points()[1], 3);
            }
            finally
            {
                // Restored even if an assertion fails, so the culture does not leak into later
                // tests.
                _app.Host.Invoke(() => CultureInfo.CurrentCulture = uiCulture);
            }

            var shown = _app.Run("show");
            Assert.Contains("label: Last: Level (%)", shown);
            Assert.Contains("list PointsList: 2 items", shown);
        }

        [Fact]
        public void PollingGoesOnAfterACycleFails()
        {
            // A measure mode without a name (register 101) fails the graph's "@series" lookup in each cycle.
            using var device = OpenDemo("tank812001", "TableGraphDemoPage", 7);
            WaitForChart("level");
            // 5 names no measure mode, so every cycle fails its series lookup.
            device.Sim.SetRegister(101, 5);
            _app.Run("tap Start");
            // Points keep coming, so polling was not stopped by the failure.
            _app.WaitUntil(() => Points().Count >= 2, "a second cycle");
            _app.Run("tap Stop");
        }

        [Fact]
        public void PollingChangesTheTableOnTheUIThreadOnly()
        {
            using var device = OpenDemo("demotable", "TableDemoPage");
            var offUiThread = new ConcurrentQueue<bool>();
            // IsDispatchRequired is true when a change is raised off the UI thread; each change
            // records that fact.
            NotifyCollectionChangedEventHandler record = (sender, e) => offUiThread.Enqueue(Application.Current.Dispatcher.IsDispatchRequired);
            var vm = _app.Vm;
            _app.Host.Invoke(() => vm.TableData.CollectionChanged += record);
            try
            {
                _app.Run("tap Start");
                _app.WaitUntil(() => offUiThread.Count >= 6, "two polled tables");
                _app.Run("tap Stop");
            }
            finally
            {
                // Removed in finally, so the handler never outlives the test.
                _app.Host.Invoke(() => vm.TableData.CollectionChanged -= record);
            }
            // Any change made from a background thread would have put true into the queue.
            Assert.DoesNotContain(true, offUiThread);
        }

        [Fact]
        public void PollOnceFillsTheTableWithANewReadingOfEachInput()
        {
            using var device = OpenDemo("demotable", "TableDemoPage");
            _app.Run("tap Poll once");
            _app.WaitUntil(() => OnVm(vm => vm.TableData.Count) == 2, "the table rows");
            // Both counters were read once at connect (all-params list), so this is their second reading.
            var first = OnVm(vm => vm.TableData.Select(r => r.Name + "=" + r.Value).ToList());
            Assert.Equal(new[] { "Temperature=21.6", "Total volume=1001" }, first);
            Assert.Contains("list TableList: 2 items", _app.Run("show"));

            _app.Run("tap Poll once");
            // Waits on the last row, the volume counter, which moves from 1001 to 1002.
            _app.WaitUntil(() => OnVm(vm => vm.TableData.Select(r => r.Value).LastOrDefault()) == "1002", "the next reading");
            Assert.Equal("21.7", OnVm(vm => vm.TableData[0].Value));
        }

        [Fact]
        public void StartPollingAddsPointsOverTimeAndStopEndsIt()
        {
            using var device = OpenDemo("demograph", "DemoPage");
            WaitForChart("level");
            _app.Run("tap Start");
            Assert.Contains("button: Stop", _app.Run("show"));
            _app.WaitUntil(() => Points().Count >= 3, "three polled points");
            var points = Points();
            // Each point is greater than the one before, since every read comes back one higher.
            Assert.True(points.Zip(points.Skip(1)).All(p => p.Second > p.First), "each point is a later reading");

            _app.Run("tap Stop");
            var shown = _app.Run("show");
            Assert.Contains("button: Start", shown);
            Assert.DoesNotContain("button: Stop", shown);
            // Let a cycle that was already under way finish, then nothing more may be read.
            _app.WaitUntil(() => !OnVm(vm => vm.IsPolling), "the last cycle");
            // Short grace time after the last cycle before the baseline counts are taken.
            Thread.Sleep(300);
            var requests = device.Sim.RequestCount;
            var count = Points().Count;
            // A wait long enough for several polling cycles, had any kept running.
            Thread.Sleep(2500);
            Assert.Equal(requests, device.Sim.RequestCount);
            Assert.Equal(count, Points().Count);
        }

        [Fact]
        public void TheGraphKeepsAtMostItsPointLimit()
        {
            using var device = OpenDemo("demograph", "DemoPage");
            WaitForChart("level");
            var level = device.Sim.GetRegister(100).Value;
            for (var i = 1; i <= 7; i++)
            {
                _app.Run("tap Poll once");
                // The i-th poll reads the register after i-1 earlier polls, so a starting 500
                // gives 50.0, 50.1 and so on.
                var expected = (level + i - 1) / 10.0;
                _app.WaitUntil(() => Points().LastOrDefault() is var last && Math.Abs(last - expected) < 0.001, $"point {i}");
            }
            // MAXNUMDEMOGRAPHPTS is 5: the two oldest points are gone.
            Assert.Equal(Enumerable.Range(2, 5).Select(i => Math.Round((level + i) / 10.0, 1)), Points().Select(p => Math.Round(p, 1)));
            Assert.Contains("list PointsList: 5 items", _app.Run("show"));
        }

        [Fact]
        public void PickingAnotherSeriesSwapsTheChartSeriesAndItsAxisRange()
        {
            using var device = OpenDemo("demograph", "DemoPage");
            WaitForChart("level");
            var levelSeries = _app.Host.Invoke(() => Chart().Series.Single());
            var axis = _app.Host.Invoke(() => (NumericalAxis)Chart().VerticalAxis);
            // Level has the fixed range 0 to 100.
            Assert.Equal((0d, 100d), (axis.Minimum, axis.Maximum));
            _app.Run("tap Poll once");
            _app.WaitUntil(() => Points().Count == 1, "a level point");

            _app.Run("enter SeriesPicker flow");
            Assert.Equal("flow", OnVm(vm => vm.SelectedSeries));
            var flowSeries = _app.Host.Invoke(() => Chart().Series.Single());
            // Flow gets a series object of its own.
            Assert.NotSame(levelSeries, flowSeries);
            // The new series draws from the same ChartData collection.
            Assert.Same(OnVm(vm => vm.ChartData), _app.Host.Invoke(() => ((LineSeries)flowSeries).ItemsSource));
            axis = _app.Host.Invoke(() => (NumericalAxis)Chart().VerticalAxis);
            Assert.True(double.IsNaN(axis.Minimum) && double.IsNaN(axis.Maximum), "flow has no fixed range");
            // Changing the series drops the points of the old one.
            Assert.Empty(Points());
            _app.Run("tap Poll once");
            _app.WaitUntil(() => Points().Count == 1, "a flow point");
            // The flow register has counted up since the poll read it, so the point is one less
            // than its value now.
            Assert.Equal(device.Sim.GetRegister(101).Value - 1, Points()[0]);
            Assert.Contains("label: Last: Flow (L/min)", _app.Run("show"));

            _app.Run("enter SeriesPicker level");
            // Going back to level restores the very series object it had before, not a new one.
            Assert.Same(levelSeries, _app.Host.Invoke(() => Chart().Series.Single()));
            axis = _app.Host.Invoke(() => (NumericalAxis)Chart().VerticalAxis);
            Assert.Equal((0d, 100d), (axis.Minimum, axis.Maximum));
        }

        [Fact]
        public void IndicatorChangesColourWithTheValue()
        {
            // The valve register counts up per read: 0 Red (read at connect), 1 Yellow, 2 Green, then Red again.
            using var device = OpenDemo("demotable", "TableDemoPage");
            // Gives name, value and brush colour as one string, for example "Valve 1 #FFFF00".
            string Indicator() => OnVm(vm => vm.IndData.Single() is var d ? $"{d.Name} {d.Value} {((SolidColorBrush)d.FillColor).Color.ToHex()}" : null);
            Assert.Equal("Valve 0 #FF0000", Indicator());
            Assert.Contains("label: Valve", _app.Run("show"));

            _app.Run("tap Poll once");
            _app.WaitUntil(() => Indicator() == "Valve 1 #FFFF00", "yellow");
            _app.Run("tap Poll once");
            _app.WaitUntil(() => Indicator() == "Valve 2 #008000", "green");
            // The label shows the green colour as its components: 128/255 is 0.5019608.
            Assert.Contains("label: [Color: Red=0, Green=0.5019608, Blue=0, Alpha=1]", _app.Run("show"));
            _app.Run("tap Poll once");
            // 3 has no state of its own, so it falls back to red.
            _app.WaitUntil(() => Indicator() == "Valve 3 #FF0000", "red for a value without a state");

            // Sets the counter back, so the next read gives 1 again.
            device.Sim.SetRegister(110, 1);
            _app.Run("tap Poll once");
            _app.WaitUntil(() => Indicator() == "Valve 1 #FFFF00", "yellow again");
        }

        [Fact]
        public void ReadWritePageReadsTheValuesAndWritesAChangedOneBack()
        {
            using var device = OpenDemo("demorw", "ReadWriteDemoPg");
            WaitForShown("entry Setpoint: 1450");
            var shown = _app.Run("show");
            Assert.Contains("entry Runtime: 3600", shown);
            // Speed is not among the rows this page shows.
            Assert.DoesNotContain("Speed", shown);

            _app.Run("enter Setpoint 1500");
            // 70000 does not fit in 16 bits, so it is split across two registers: 1 in register
            // 102 and 4464 in 103.
            _app.Run("enter Runtime 70000");
            _app.Run("tap Write");
            _app.WaitUntil(() => device.Sim.GetRegister(100) == 1500 && device.Sim.GetRegister(103) == (70000 & 0xFFFF), "the write");
            Assert.Equal((ushort)(70000 >> 16), device.Sim.GetRegister(102));

            // Read is tapped only once the write has ended.
            _app.WaitUntil(() => OnVm(vm => vm.ShowReadButton && !vm.DoingReadWriteModbus), "the end of the write");
            device.Sim.SetRegister(100, 1234);
            _app.Run("tap Read");
            WaitForShown("entry Setpoint: 1234");
            Assert.Contains("entry Runtime: 70000", _app.Run("show"));

            device.Sim.Stop();                          // no reply: no rows, and Read works again
            var exceptions = _app.Host.Exceptions.Count;
            _app.Run("tap Read");
            // Without a reply the read ends with no rows, and the Read button comes back.
            _app.WaitUntil(() => OnVm(vm => vm.ShowReadButton && !vm.DoingReadWriteModbus && vm.RWPageModbusRegs.Count == 0), "the end of the read");
            // The failed read must not raise an exception in the host.
            Assert.Equal(exceptions, _app.Host.Exceptions.Count);
        }

        [Fact]
        public void TheReadWritePageIsGoneAfterDisconnectingItsDevice()
        {
            using (OpenDemo("demorw", "ReadWriteDemoPg"))
            {
                WaitForShown("entry Setpoint: 1450");
                // Reset inside the using block disconnects while the read/write page is still
                // open.
                _app.Reset();
            }
            // A boot device with no demo, so tapping Demo leaves the top-level page in place.
            using var device = _app.Attach("boot815361");
            _app.Connect();
            _app.WaitForRoute("TopLevelPage");
            _app.Run("tap Demo");                       // the boot device has no demo
            _app.Run("tap Bootload");
            // The bootload page sits straight on the top-level page, so no read/write page is left
            // on the stack.
            _app.WaitUntil(() => _app.Route == "//MainPage/TopLevelPage/BootloadPg", "the bootloader page over the top-level page");
        }
    }
}
