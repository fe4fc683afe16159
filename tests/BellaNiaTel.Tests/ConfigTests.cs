/*
 * Drives the device's settings page, the all-parameters page and the data view by typed commands,
 * against a simulated Modbus slave, and checks both what the pages show and what reaches the
 * simulator's registers. Each test attaches a device with the tank map, connects at slave ID 7 and
 * opens a page from the top-level tiles. A row's Modbus address is one more than its register:
 * entry 40101 lands in register 100, 40111 in 110, 40606 in 605. Operations started by a button
 * run in the background, so each test waits for the buttons to come back before it checks
 * registers.
 */
using System.Collections.Concurrent;
using DeviceSim;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>
    /// The settings page (ConfigPage), the all-parameters page (AllParams), the data view
    /// (DataViews) and factory reset, through the host as a person would, against the sample MODD
    /// device (maps/tank812001, XMLs/tank812001.xml, slave ID 7). Rows' inputs are named by
    /// their Modbus address: 40101 Setpoint, 40102 Measure mode, 40105 High alarm (bit 0 of
    /// register 104), 40111 Tank height, 40621 Tag name.
    /// </summary>
    [Collection("App")]
    public class ConfigTests
    {
        private const string TankMap = "tank812001";
        /// <summary>
        /// Shared by every test in the "App" collection; xUnit runs that collection's tests one at
        /// a time, so they do not overlap on the app.
        /// </summary>
        private readonly AppFixture _app;

        public ConfigTests(AppFixture app)
        {
            _app = app;
            // xUnit builds a new instance for each test, so this reset runs before every test and
            // each one starts from the same disconnected app.
            _app.Reset();
        }

        /// <summary>
        /// Runs the read on the UI thread through the host and hands its result back to the test
        /// thread.
        /// </summary>
        private T OnUi<T>(Func<MainViewModel, T> read)
        {
            var vm = _app.Vm;
            return _app.Host.Invoke(() => read(vm));
        }

        /// <summary>Main page → Connect → slave ID 7 → Connect; then the page behind the tile.</summary>
        private void ConnectAndOpen(string tile, string page)
        {
            _app.Connect(7);
            _app.WaitForRoute("TopLevelPage");
            _app.Run("tap " + tile);
            _app.WaitForRoute(page);
        }

        /// <summary>Waits until a read or write started by a button is over.</summary>
        private void WaitForIdle()
        {
            // Done only when both Write and Read are shown again and the spinner is gone; one flag
            // alone can turn before the operation has finished.
            _app.WaitUntil(() => OnUi(vm => vm.ShowWriteButton && vm.ShowReadButton && !vm.ShowSpinnerOnConfigPage), "the device operation");
        }

        /// <summary>Waits until each group is collapsed (its one row the "emptyeditor" placeholder) or expanded as given.</summary>
        private void WaitForCollapsed(params bool[] expected)
        {
            // SequenceEqual also checks the count, so a wrong number of groups fails the wait as
            // well. For example, (false, true, false) means that only the second group has been
            // reduced to its placeholder row.
            _app.WaitUntil(() => OnUi(vm => vm.AllParamsGroups.Select(g => g[0].EditorType == "emptyeditor").SequenceEqual(expected)),
                           "groups collapsed: " + string.Join(", ", expected));
        }

        /// <summary>The start registers of the device's write requests while it logs into the list.</summary>
        private static ConcurrentQueue<int> LogWrites(AppFixture.Device device)
        {
            // A concurrent queue, because the simulator's log callback runs off the test thread.
            var writes = new ConcurrentQueue<int>();
            // The app sends Modbus ASCII: ":" slave(2) function(2) start(4) ...
            device.Sim.Log = line =>
            {
                // Matches only requests to slave 07 with function 10 hex, the Modbus
                // write-multiple-registers function. "RX :" takes four characters and slave and
                // function two each, so the start address is the four hex digits at index 8: "RX
                // :07100068..." gives 0x68, register 104.
                if (line.StartsWith("RX :0710"))
                {
                    writes.Enqueue(Convert.ToInt32(line.Substring(8, 4), 16));
                }
            };
            return writes;
        }

        [Fact]
        public void SettingsShowTheDevicesValuesAndAWrittenValueIsReadBack()
        {
            using var device = _app.Attach(TankMap);
            // Values that differ from the map's, so finding them on the page proves that they were
            // read from the device.
            device.Sim.SetRegister(611, 0xE241);        // serial number 123457, tag TANK-009: not the map's values
            device.Sim.SetRegister(623, 0x3039);
            ConnectAndOpen("Setup", "ConfigPage");

            var shown = _app.Run("show");
            Assert.Contains("entry 40603: 7", shown);
            Assert.Contains("picker 40601: 19200 [9600|19200|38400]", shown);
            Assert.Contains("picker 40602: None [None|Odd|Even]", shown);
            Assert.Contains("label: 123457", shown);
            Assert.Contains("label: Running", shown);
            Assert.Contains("entry 40621: TANK-009", shown);
            Assert.Contains("button: Factory reset [enabled]", shown);

            _app.Run("enter 40621 TANK-002");
            // Register 605 is checked below: it should hold 1.
            _app.Run("enter 40606 Save");               // Command, an unsigned int: high byte first
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Equal((ushort)1, device.Sim.GetRegister(605));
            // The eight characters of the new tag fill the four registers from 620 to 623.
            Assert.Equal(new ushort?[] { 0x5441, 0x4E4B, 0x2D30, 0x3032 }, Enumerable.Range(620, 4).Select(device.Sim.GetRegister).ToArray());

            // One more than the serial number written before, so reading 123458 back proves that
            // Read fetched it again.
            device.Sim.SetRegister(611, 0xE242);
            _app.Run("tap Read");
            WaitForIdle();
            shown = _app.Run("show");
            Assert.Contains("entry 40621: TANK-002", shown);
            Assert.Contains("label: 123458", shown);

            _app.Run("tap Back");
            _app.WaitForRoute("TopLevelPage");
        }

        [Fact]
        public void AWriteThatFailsOnAValueGivesTheButtonsBack()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("Setup", "ConfigPage");
            // Not a number, so the write fails on this value; the test checks only that Write is
            // enabled again.
            _app.Run("enter 40603 x");                  // not a slave ID
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Contains("button: Write [enabled]", _app.Run("show"));
        }

        [Fact]
        public void FactoryResetAsksAndWritesRegister604OnlyOnYes()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("Setup", "ConfigPage");
            // Taken before the dialog, so that any request sent after answering "no" would change
            // this count.
            var requests = device.Sim.RequestCount;

            var from = _app.Host.Dialogs.Count;
            _app.Run("tap Factory reset");
            _app.WaitForAlert("Factory Reset", from);
            _app.Run("answer no");
            _app.Run("show");                           // runs after the command's continuation
            Assert.Equal(requests, device.Sim.RequestCount);
            Assert.Equal((ushort)0, device.Sim.GetRegister(604));

            from = _app.Host.Dialogs.Count;
            _app.Run("tap Factory reset");
            _app.WaitForAlert("Factory Reset", from);
            _app.Run("answer yes");
            _app.WaitUntil(() => device.Sim.GetRegister(604) == 1, "the factory reset write");
        }

        [Fact]
        public void DataViewsAndAllParamsShowTheDevicesValuesByGroup()
        {
            using var device = _app.Attach(TankMap);
            // Not the map's value, so 2345 on both pages shows that they display what was read
            // from the device.
            device.Sim.SetRegister(110, 2345);          // Tank height: not the map's value
            ConnectAndOpen("Data views", "DataViews");
            var shown = _app.Run("show");
            Assert.Contains("label: Tank height", shown);
            Assert.Contains("label: 2345", shown);
            Assert.Contains("label: Temperature", shown);
            // The data view has no entry rows at all: it only displays values.
            Assert.DoesNotContain("entry ", shown);
            _app.Run("tap Back");
            _app.WaitForRoute("TopLevelPage");

            _app.Run("tap All params");
            _app.WaitForRoute("AllParams");
            shown = _app.Run("show");
            Assert.Contains("list ListViewAllParams: 3 groups", shown);
            foreach (var expected in new[] { "label: Main", "label: Measurements", "label: Level settings", "entry 40101: 1500",
                                             "picker 40102: Level [Level|Volume]", "picker 40105: On [Off|On]", "label: Running",
                                             "label: Temperature", "entry 40111: 2345" })
            {
                Assert.Contains(expected, shown);
            }
        }

        [Fact]
        public void GroupsCollapseAndExpandByTheirHeaderAndCollapseAllCollapsesEveryGroup()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("All params", "AllParams");
            // After connecting, all three groups start expanded.
            WaitForCollapsed(false, false, false);

            _app.Run("tap Measurements");
            WaitForCollapsed(false, true, false);
            var shown = _app.Run("show");
            Assert.Contains("label: Measurements", shown);
            Assert.DoesNotContain("label: Temperature", shown);
            // Collapsing one group leaves the rows of the other groups on view.
            Assert.Contains("label: Setpoint", shown);

            _app.Run("tap Measurements");
            WaitForCollapsed(false, false, false);
            Assert.Contains("label: Temperature", _app.Run("show"));

            // Main is collapsed first, so "Collapse all" is also checked on a group that is
            // already collapsed: all three end up collapsed, not toggled.
            _app.Run("tap Main");
            _app.Run("tap Collapse all");
            WaitForCollapsed(true, true, true);
            // Collapsing keeps the groups and their order; only their rows are replaced.
            Assert.Equal(new[] { "Main", "Measurements", "Level settings" }, OnUi(vm => vm.AllParamsGroups.Select(g => g.Name).ToArray()));
            shown = _app.Run("show");
            Assert.DoesNotContain("label: Setpoint", shown);
            Assert.DoesNotContain("label: Tank height", shown);

            _app.Run("tap Level settings");
            WaitForCollapsed(true, true, false);
            Assert.Contains("entry 40111: 2000", _app.Run("show"));
        }

        [Fact]
        public void WritingParamsSendsTheChangedTextAndComboRowsToTheDevice()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("All params", "AllParams");

            _app.Run("enter 40101 1600");
            // Volume is the second choice of the picker, so register 101 should get 1.
            _app.Run("enter 40102 Volume");
            // High alarm is bit 0 of register 104, so Off should leave the word at 0.
            _app.Run("enter 40105 Off");
            _app.Run("enter 40111 2100");
            _app.Run("tap Level settings");             // an edit in a collapsed group still goes out
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Equal((ushort)1600, device.Sim.GetRegister(100));
            Assert.Equal((ushort)1, device.Sim.GetRegister(101));
            Assert.Equal((ushort)0, device.Sim.GetRegister(104));
            Assert.Equal((ushort)2100, device.Sim.GetRegister(110));
        }

        [Fact]
        public void WriteSendsOnlyChangedRowsAndEachPressTheBitFieldRegister()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("All params", "AllParams");
            // The log is set after connecting, so the connect's own traffic is not counted.
            var writes = LogWrites(device);

            // Nothing changed: only the alarm word, whose bit rows are always written together.
            _app.Run("tap Write");
            WaitForIdle();
            // Register 100 is absent because Setpoint has not been edited.
            Assert.Equal(new[] { 104 }, writes.ToArray());

            writes.Clear();
            _app.Run("enter 40101 1600");
            _app.Run("tap Write");
            WaitForIdle();
            // Writes go out in row order, the changed Setpoint before the alarm word.
            Assert.Equal(new[] { 100, 104 }, writes.ToArray());

            // Written rows count as unchanged on the next press.
            writes.Clear();
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Equal(new[] { 104 }, writes.ToArray());
            Assert.Equal((ushort)1600, device.Sim.GetRegister(100));

            // A bit row changed back and forth reaches the device each time.
            _app.Run("enter 40105 Off");
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Equal((ushort)0, device.Sim.GetRegister(104));
            _app.Run("enter 40105 On");
            _app.Run("tap Write");
            WaitForIdle();
            Assert.Equal((ushort)1, device.Sim.GetRegister(104));
        }

        [Fact]
        public void AWriteTheDeviceRefusesAlertsAndStopsTheWrite()
        {
            using var device = _app.Attach(TankMap);
            ConnectAndOpen("All params", "AllParams");

            // The device is swapped for one whose map lacks the Setpoint register (exception 02).
            var narrowMap = Path.Combine(Path.GetTempPath(), $"bnt-narrow-{Guid.NewGuid():N}.txt");
            // The copy leaves out the line that defines register 100, so the simulator answers a
            // write there with exception 02. The Guid keeps the temporary file name unique.
            File.WriteAllLines(narrowMap, File.ReadAllLines(PtyLine.Map(TankMap)).Where(l => !l.StartsWith("reg 100 ")));
            // The old simulator is stopped and the new one is started on the same device port, so
            // the app talks to it without reconnecting.
            device.Sim.Stop();
            var narrow = new Slave(narrowMap);
            try
            {
                narrow.Start(device.Line.DevicePort);
                _app.Run("enter 40101 1600");
                _app.Run("enter 40111 2100");
                var from = _app.Host.Dialogs.Count;
                _app.Run("tap Write");
                var alert = _app.WaitForAlert("Failed to write", from);
                Assert.Equal("Failed to write to device! Check Comms and SID", alert.Message);
                WaitForIdle();
                // Null means that the narrow map has no register 100 at all.
                Assert.Null(narrow.GetRegister(100));
                Assert.Equal((ushort)2000, narrow.GetRegister(110));    // rows after the refused one are not sent
            }
            finally
            {
                narrow.Stop();
                // Runs even if an assertion fails, so neither the simulator nor the temporary map
                // outlives the test.
                File.Delete(narrowMap);
            }
        }
    }
}
