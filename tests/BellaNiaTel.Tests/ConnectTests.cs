/*
 * Walks the connection dialog as a user would: it opens the dialog from the main page, lists or
 * types ports, finds or sets the device's slave ID, connects to a described device, a legacy
 * device or none, and disconnects. Helpers send typed commands and then wait on view-model flags
 * (ConnectingToDev, FindingSID), read on the UI thread, until each background attempt has ended.
 * Some tests change the slave ID entry, so the constructor saves that entry after resetting and
 * Dispose restores it. The simulated tank answers at slave ID 7.
 */
using System.IO.Ports;
using DeviceSim;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>
    /// Connecting, through the host as a person would: the connection dialog, ports, finding and
    /// setting the slave ID, a MODD device (maps/tank812001, XMLs/tank812001.xml), a legacy device
    /// (maps/legacy), no device, and disconnecting.
    /// </summary>
    [Collection("App")]
    public class ConnectTests : IDisposable
    {
        private const string TankMap = "tank812001";
        private const string TankSID = "7";
        private readonly AppFixture _app;
        private readonly string _userSID;

        public ConnectTests(AppFixture app)
        {
            _app = app;
            // Reset before UserSID is saved, so the value saved is the one a freshly reset app
            // shows.
            _app.Reset();
            _userSID = OnUi(vm => vm.UserSID);
        }

        /// <summary>Leaves the app as found: disconnected, and the slave ID entry as it was for the other tests.</summary>
        public void Dispose()
        {
            // xUnit calls Dispose after each test; a test may leave the app connected or the entry
            // changed.
            _app.Reset();
            var vm = _app.Vm;
            _app.Host.Invoke(() => vm.UserSID = _userSID);
        }

        private T OnUi<T>(Func<MainViewModel, T> read)
        {
            var vm = _app.Vm;
            return _app.Host.Invoke(() => read(vm));
        }

        /// <summary>Main page → Connect: the dialog.</summary>
        private void OpenDialog()
        {
            _app.Run("tap Connect");
            _app.WaitForRoute("ConnectDlg");
        }

        /// <summary>In the dialog: types the slave ID and connects; waits until the attempt is over.</summary>
        private void ConnectWithSID(string sid)
        {
            _app.Run($"enter SIDEntry {sid}");
            _app.Run("tap Connect");
            // Waits on ConnectingToDev instead of the route, because a failed attempt never
            // changes the page.
            _app.WaitUntil(() => !OnUi(vm => vm.ConnectingToDev), "the connect attempt");
        }

        private string FindSID()
        {
            _app.Run("tap Find SID");
            // The search runs in the background; UserSID is read only once FindingSID is false,
            // and the ID found is written there.
            _app.WaitUntil(() => !OnUi(vm => vm.FindingSID), "Find SID");
            return OnUi(vm => vm.UserSID);
        }

        [Fact]
        public void ConnectOpensTheDialogWithTheLastPort()
        {
            using var device = _app.Attach(TankMap);
            OpenDialog();
            var shown = _app.Run("show");
            // The dialog opens with the port that the attached device's app side uses.
            Assert.Contains($"entry PortEntry: {device.Line.AppPort}", shown);
            Assert.Contains("picker BaudPicker: 19200 ", shown);
            Assert.Contains("picker ParityPicker: None ", shown);
            Assert.Contains("button: Connect [enabled]", shown);
        }

        [Fact]
        public void RefreshListsTheSystemsPortsAndAPortCanBeTyped()
        {
            using var device = _app.Attach(TankMap);
            OpenDialog();
            _app.Run("tap Refresh");
            var ports = SerialPort.GetPortNames();
            // With no serial ports on the system, the list holds a single empty string and that is
            // what the view model shows.
            var expected = ports.Length > 0 ? ports : new[] { "" };
            Assert.Equal(expected, OnUi(vm => vm.SerialPortList.ToArray()));
            // Refresh also selects the first port listed.
            Assert.Equal(expected[0], OnUi(vm => vm.CommPort));
            Assert.Contains($"picker PortPicker: {expected[0]} [{string.Join("|", expected)}]", _app.Run("show"));

            _app.Run($"enter PortEntry {device.Line.AppPort}");
            // A typed port replaces the selection.
            Assert.Equal(device.Line.AppPort, OnUi(vm => vm.CommPort));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FindSIDFindsTheDevicesIDByReportSlaveIDOrByTheScan(bool reportId)
        {
            // Both ways are tested: the device either answers the report-slave-ID request or does
            // not, and then Find SID has to scan.
            using var device = _app.Attach(TankMap, new SlaveOptions { ReportId = reportId });
            OpenDialog();
            // Starts from an ID the device does not use, so the result must come from the search.
            _app.Run("enter SIDEntry 99");
            Assert.Equal(TankSID, FindSID());
            Assert.Contains($"entry SIDEntry: {TankSID}", _app.Run("show"));
        }

        [Fact]
        public void SetSIDChangesTheDevicesIDAndTheDeviceAnswersAtTheNewID()
        {
            using var device = _app.Attach(TankMap);
            OpenDialog();
            // Set SID addresses the slave ID of the last connection: connect, then come back.
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");
            _app.Run("tap Disconnect");
            _app.WaitForRoute("ConnectDlg");

            // Counted before the "x" entry, so a non-numeric ID that threw would show in the check
            // at the end.
            var exceptions = _app.Host.Exceptions.Count;
            _app.Run("enter SIDEntry x");                // not an ID: nothing is sent
            _app.Run("tap Set SID");
            _app.Run("enter SIDEntry 9");
            _app.Run("tap Set SID");
            _app.WaitUntil(() => device.Sim.SlaveID == 9, "the device's new slave ID");
            _app.Run("enter SIDEntry 1");
            // Searching from ID 1 still finds 9, so the device really moved to its new ID.
            Assert.Equal("9", FindSID());

            ConnectWithSID("9");
            _app.WaitForRoute("TopLevelPage");
            // 812001 on the top-level page shows that the device answered at its new ID.
            Assert.Contains("label: 812001", _app.Run("show"));
            Assert.Equal(exceptions, _app.Host.Exceptions.Count);
        }

        [Fact]
        public void ConnectToAModdDeviceShowsTheTopLevelPageWithTheHeaderReadFromTheDevice()
        {
            using var device = _app.Attach(TankMap);
            // A serial number that the map does not hold, so it can only have come from reading
            // the device.
            device.Sim.SetRegister(611, 0xE241);       // serial number 123457, so the value is not the map's by chance
            OpenDialog();
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");
            Assert.True(OnUi(vm => vm.Connected));

            var shown = _app.Run("show");
            Assert.Contains("label: 812001", shown);
            Assert.Contains("label: 123457", shown);
            Assert.Contains("label: TANK-001", shown);
            Assert.Contains("label: 19200", shown);
            Assert.Contains("label: Running", shown);
            // Factory reset appears on the settings page, not among the top-level tiles.
            Assert.DoesNotContain("Factory reset", shown);
            foreach (var tile in new[] { "Setup", "Data views", "Demo", "All params", "Watch comms" })
            {
                Assert.Contains($"button: {tile} [enabled]", shown);
            }
            // The Bootload tile appears exactly when the view model says it should, whatever that
            // value is.
            Assert.Equal(OnUi(vm => vm.ShowBootLoadTile), shown.Contains("button: Bootload"));
        }

        [Fact]
        public void ConnectReadsTheDevicesDataItemsAndDemoFromItsDescription()
        {
            using var device = _app.Attach(TankMap);
            OpenDialog();
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");

            // Groups: the one whose condition (mode = 1) does not hold is left out.
            Assert.Equal(new[] { "Main", "Measurements", "Level settings" }, OnUi(vm => vm.AllParamsGroups.Select(g => g.Name).ToArray()));
            // Keyed by name, so a row that is left out shows up as a missing key.
            var rows = OnUi(vm => vm.AllParamsData.ToDictionary(r => r.Name));
            // Hidden (access level none) and an item with no type for this mode are left out.
            Assert.False(rows.ContainsKey("Service code"));
            Assert.False(rows.ContainsKey("Volume offset"));
            Assert.Equal(("1500", "texteditor"), (rows["Setpoint"].Value, rows["Setpoint"].EditorType));
            Assert.Equal(("Level", "comboeditor"), (rows["Measure mode"].SelectedValue, rows["Measure mode"].EditorType));
            // Level offset is checked for its value type as well as its value.
            Assert.Equal(("25", "unsignedint"), (rows["Level offset"].Value, rows["Level offset"].ValueType));
            Assert.Equal("On", rows["High alarm"].SelectedValue);
            Assert.Equal("Off", rows["Low alarm"].SelectedValue);
            Assert.Equal("Running", rows["Pump"].Value);
            // A value with a decimal place and units from the description.
            Assert.Equal(("50.0", "mm"), (rows["Level"].Value, rows["Level"].Units));
            Assert.Equal("21.5", rows["Temperature"].Value);
            Assert.Equal("1000", rows["Total volume"].Value);
            Assert.Equal("2000", rows["Tank height"].Value);

            // Demo: graph (titles from the mode's reference table), table and one indicator.
            Assert.True(OnUi(vm => vm.UsingGraph && vm.UsingTable));
            Assert.Equal(new[] { "level", "temp" }, OnUi(vm => vm.SeriesNames.ToArray()));
            Assert.Equal(("Level", "Tank level", "Time"), OnUi(vm => (vm.DemoYAxisLabel, vm.DemoChartLabel, vm.DemoXAxisLabel)));
            Assert.Equal("Tank readings", OnUi(vm => vm.DemoTableTitle));
            // The indicator's value is the raw number, not a name.
            Assert.Equal(("Pump", "1"), OnUi(vm => (vm.IndData[0].Name, vm.IndData[0].Value)));
        }

        [Theory]
        [InlineData("1")]
        [InlineData("x")]
        public void ConnectWithNoDeviceShowsFailedToConnect(string sid)
        {
            // A line with no simulator on its device end, so nothing ever answers.
            using var line = new PtyLine();
            // Stored as the last port, so the dialog opens on this line.
            _app.Host.Preferences.Set("LastCommPort", line.AppPort);
            OpenDialog();
            var from = _app.Host.Dialogs.Count;
            // The numeric ID and "x" both end in the same alert.
            ConnectWithSID(sid);
            var alert = _app.WaitForAlert("Failed To Connect", from);
            Assert.Equal("Could not read from Device", alert.Message);
            // Failure leaves the app on the dialog, not on a device page.
            Assert.EndsWith("ConnectDlg", _app.Route);
            Assert.False(OnUi(vm => vm.Connected));
            Assert.Contains("button: Connect [enabled]", _app.Run("show"));
        }

        [Fact]
        public void AnXmlWarningFailsItsOwnConnectOnly()
        {
            using var device = _app.Attach(TankMap);
            // Edits the description file in the test output folder that the app reads when it
            // connects.
            var modd = Path.Combine(AppContext.BaseDirectory, "XMLs", "tank812001.xml");
            var text = File.ReadAllText(modd);
            try
            {
                // Puts stray text inside the settings element, which the test expects to make this
                // connect fail.
                File.WriteAllText(modd, text.Replace("<settings>", "<settings>stray text"));
                OpenDialog();
                var from = _app.Host.Dialogs.Count;
                ConnectWithSID(TankSID);
                _app.WaitForAlert("Failed To Connect", from);
            }
            finally
            {
                // The file is restored before the second attempt, even if the first assertion
                // fails.
                File.WriteAllText(modd, text);
            }
            // The second connect runs on the restored file after a reset, so the failure must not
            // carry over into it.
            _app.Reset();
            OpenDialog();
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");
        }

        [Fact]
        public void ALegacyDeviceLandsOnTheRegistersPageWhereReadWriteAndReadForWriteWork()
        {
            using var device = _app.Attach("legacy");
            OpenDialog();
            var from = _app.Host.Dialogs.Count;
            ConnectWithSID("1");
            // The alert comes before the app moves on to the registers page.
            _app.WaitForAlert("Found Legacy Device", from);
            _app.WaitForRoute("ModbusRegsPage");

            _app.Run("enter ReadStartEntry 0");
            _app.Run("enter ReadCountStepper 3");
            _app.Run("tap Read");
            _app.WaitUntil(() => OnUi(vm => vm.ModbusRegsRead.Count) == 3, "the registers read");
            // Registers 0 to 2 as given in the legacy map.
            Assert.Equal(new[] { ("0", "258"), ("1", "500"), ("2", "1234") }, OnUi(vm => vm.ModbusRegsRead.Select(r => (r.RegID, r.Val)).ToArray()));
            Assert.Contains("label: 1234", _app.Run("show"));

            _app.Run("enter WriteStartEntry 10");
            // Fetches the current values of the write rows, starting at register 10, for editing.
            _app.Run("tap Read for write");
            _app.WaitUntil(() => OnUi(vm => vm.ModbusRegsWrite.Count) == 1, "the registers read for writing");
            Assert.Contains("entry WriteVal: 42", _app.Run("show"));

            _app.Run("enter WriteVal 300");
            _app.Run("tap Write");
            // Waits for both the register change and the Read button, so the next read does not
            // start while the write is still running.
            _app.WaitUntil(() => device.Sim.GetRegister(10) == 300 && OnUi(vm => vm.ShowReadButton), "the write and its end");

            _app.Run("enter ReadStartEntry 10");
            _app.Run("enter ReadCountStepper 1");
            _app.Run("tap Read");
            _app.WaitUntil(() => OnUi(vm => vm.ModbusRegsRead.Count == 1 && vm.ModbusRegsRead[0].Val == "300"), "register 10 read back");
        }

        [Fact]
        public void DisconnectReturnsToTheDialogClosesThePortAndAllowsAnotherConnect()
        {
            using var device = _app.Attach(TankMap);
            OpenDialog();
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");
            // Connecting opens the serial port.
            Assert.True(OnUi(vm => vm.CommsIfc.IsOpen));

            _app.Run("tap Connection/Disconnect");
            _app.WaitForRoute("ConnectDlg");
            Assert.False(OnUi(vm => vm.Connected));
            Assert.False(OnUi(vm => vm.CommsIfc.IsOpen));
            // Disconnecting also clears the settings data that the device filled in.
            Assert.Empty(OnUi(vm => vm.ConfigData));
            Assert.Contains("picker ParityPicker: None ", _app.Run("show"));

            // The dialog is still open, so the connect goes out from it directly with no
            // reopening.
            ConnectWithSID(TankSID);
            _app.WaitForRoute("TopLevelPage");
            Assert.True(OnUi(vm => vm.Connected));
        }
    }
}
