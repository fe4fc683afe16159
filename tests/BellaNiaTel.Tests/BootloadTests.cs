/*
 * Two test classes drive the bootloader page against DeviceSim maps. Each constructor resets the
 * app, attaches a simulated device on a pty line, connects, opens the page and enters the two file
 * paths, and Dispose resets, stops the device and deletes the temp files. Tap presses a button,
 * waits until the page's progress flag clears and returns the "show" text. The tests compare that
 * text, the files on disk and the simulator's Firmware and Eeprom images. The second class reuses
 * OpenPage and Tap.
 */
using Microsoft.Maui.Controls;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>
    /// The bootloader page of the 815361 device (DeviceSim map boot815361: firmware 2048 bytes,
    /// version 2.5.0 at byte 2031; EEPROM 256 bytes, version 1.3.0 at byte 0; part 815361).
    /// </summary>
    [Collection("App")]
    public class BootloadTests : IDisposable
    {
        /// <summary>
        /// These are where each version record starts in boot815361's images. The tests edit bytes
        /// at offsets from here to change what a file claims: +2 is the major number and +6 is the
        /// build.
        /// </summary>
        private const int FwVersionAt = 2031, EepVersionAt = 0;
        private readonly AppFixture _app;
        private readonly AppFixture.Device _device;
        /// <summary>
        /// Each test instance gets its own folder, which Dispose deletes with its contents.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("bnt-boot-").FullName;

        public BootloadTests(AppFixture app)
        {
            _app = app;
            _device = OpenPage(app, "boot815361", FwFile, EepFile);
        }

        /// <summary>Connects to the device on the map, opens the bootloader page and types the two files.</summary>
        internal static AppFixture.Device OpenPage(AppFixture app, string map, string fwFile, string eepFile)
        {
            // Reset first leaves a disconnected main page, where Connect's first tap is expected.
            app.Reset();
            var device = app.Attach(map);
            app.Connect();
            // A successful connect lands on TopLevelPage; the bootloader is reached from there.
            app.WaitForRoute("TopLevelPage");
            app.Run("tap Bootload");
            app.WaitForRoute("BootloadPg");
            // Only the paths are typed here; each test writes the files it needs before tapping.
            app.Run("enter FirmwareFileEntry " + fwFile);
            app.Run("enter EepromFileEntry " + eepFile);
            return device;
        }

        /// <summary>Taps the page's button and waits until its transfer is over; returns the page as shown.</summary>
        internal static string Tap(AppFixture app, string button)
        {
            app.Run("tap " + button);
            // ShowBTLoadProgBar is read on the UI thread; its clearing is taken as the end of the
            // transfer.
            app.WaitUntil(() => !app.Host.Invoke(() => app.Vm.ShowBTLoadProgBar), button);
            return app.Run("show");
        }

        private string FwFile => Path.Combine(_dir, "fw.bin");
        private string EepFile => Path.Combine(_dir, "eep.bin");
        /// <summary>
        /// The page's view model is the current page's binding context, fetched on the UI thread.
        /// </summary>
        private BootLoadVM Vm => _app.Host.Invoke(() => (BootLoadVM)Shell.Current.CurrentPage.BindingContext);

        private string Tap(string button) => Tap(_app, button);

        /// <summary>
        /// Any word other than "firmware" selects the EEPROM image.
        /// </summary>
        private byte[] Image(string what) => what == "firmware" ? _device.Sim.Firmware : _device.Sim.Eeprom;
        private string File(string what) => what == "firmware" ? FwFile : EepFile;
        private string Button(string verb, string what) => verb + " " + what;
        /// <summary>
        /// Status labels read "Firmware …" but "EEPROM …", so only firmware needs capitalizing.
        /// </summary>
        private static string Word(string what) => what == "firmware" ? "Firmware" : what;

        [Fact]
        public void BootloadTileOpensThePageWithItsButtons()
        {
            var shown = _app.Run("show");
            Assert.Contains("route: //MainPage/TopLevelPage/BootloadPg", shown);
            foreach (var button in new[] { "Read versions", "Read firmware", "Write firmware", "Read EEPROM", "Write EEPROM" })
            {
                Assert.Contains("button: " + button + " [enabled]", shown);
            }
        }

        [Fact]
        public void ReadVersionsShowsTheDevicesAndTheFilesVersions()
        {
            var fw = _device.Sim.Firmware;
            fw[FwVersionAt + 2] = 3;                                   // major 3 in the file
            System.IO.File.WriteAllBytes(FwFile, fw);
            var eep = _device.Sim.Eeprom;
            eep[EepVersionAt + 6] = 7;                                 // build 7 in the file
            System.IO.File.WriteAllBytes(EepFile, eep);

            // The device lines must keep the simulator's 2.5.0 and 1.3.0, while the file lines
            // show the edited bytes: 3.5.0 and 1.3.7.
            var shown = Tap("Read versions");

            Assert.Contains("label: Signature: 815361", shown);
            Assert.Contains("label: Device firmware: 815361 v 2.5.0", shown);
            Assert.Contains("label: Device EEPROM: 815361 v 1.3.0", shown);
            Assert.Contains("label: File firmware: 815361 v 3.5.0", shown);
            Assert.Contains("label: File EEPROM: 815361 v 1.3.7", shown);
        }

        [Theory]
        [InlineData("firmware")]
        [InlineData("EEPROM")]
        public void ReadToAFileGivesTheDevicesImage(string what)
        {
            var shown = Tap(Button("Read", what));

            // For firmware this expects, for example, "Firmware read: 2048 bytes to" followed by
            // the fw.bin path.
            Assert.Contains($"label: {Word(what)} read: {Image(what).Length} bytes to {File(what)}", shown);
            Assert.Equal(Image(what), System.IO.File.ReadAllBytes(File(what)));
        }

        [Theory]
        [InlineData("firmware")]
        [InlineData("EEPROM")]
        public void WritingAChangedFileChangesTheDevice(string what)
        {
            var image = Image(what);
            // Byte 40 and the final byte are changed, so a write that skips an inner block or the
            // last one fails the comparison below.
            image[40] ^= 0xFF;
            image[image.Length - 1] ^= 0x5A;
            System.IO.File.WriteAllBytes(File(what), image);

            var shown = Tap(Button("Write", what));

            Assert.Contains($"label: {Word(what)} written: 815361 v", shown);
            Assert.Equal(image, Image(what));
            // The progress bar must finish at 100.
            Assert.Equal(100, Vm.BtLoadProgBarVal);
        }

        [Fact]
        public void AFileThatEndsInsideABlockIsWrittenToItsLastByte()
        {
            var image = Image("EEPROM");
            // 250 = 7 × 32 + 26, so the last block of the file is partial.
            var file = image.Take(250).ToArray();                     // 7 blocks and 26 bytes
            file[245] ^= 0xFF;
            System.IO.File.WriteAllBytes(EepFile, file);

            var shown = Tap("Write EEPROM");

            Assert.Contains("label: EEPROM written: 815361 v", shown);
            // The device must hold the file's 250 bytes, and its remaining 6 bytes must read 0xFF.
            Assert.Equal(file.Concat(Enumerable.Repeat((byte)0xFF, 6)), Image("EEPROM"));
        }

        /// <summary>
        /// One extra byte makes 2049 or 257 bytes, one more than the device holds. Incrementing the
        /// part byte turns 815361 into 815362. Removing the last 100 bytes leaves 1948 firmware
        /// bytes, which ends before the version at byte 2031, so the version reads as empty.
        /// </summary>
        [Theory]
        [InlineData("firmware", 1, -1, "Firmware not written (2049 bytes; the device takes up to 2048)")]
        [InlineData("EEPROM", 1, -1, "EEPROM not written (257 bytes; the device takes up to 256)")]
        [InlineData("firmware", 0, FwVersionAt + 3, "Refused: the file's version '815362 v 2.5.0' is not for part 815361")]
        [InlineData("EEPROM", 0, EepVersionAt, "Refused: the file's version '815362 v 1.3.0' is not for part 815361")]
        [InlineData("firmware", -1, -1, "Refused: the file's version '' is not for part 815361")]
        public void AFileOfTheWrongSizeOrPartIsRefused(string what, int extraBytes, int partByteAt, string status)
        {
            var before = Image(what);
            var file = before.ToList();
            if (partByteAt >= 0) file[partByteAt]++;                  // part number 815362
            if (extraBytes > 0) file.AddRange(new byte[extraBytes]);
            else if (extraBytes < 0) file.RemoveRange(file.Count - 100, 100);   // too short to hold the version
            System.IO.File.WriteAllBytes(File(what), file.ToArray());

            var shown = Tap(Button("Write", what));

            Assert.Contains("label: " + status, shown);
            // The device image must be unchanged, so every refusal happens before any block is
            // written.
            Assert.Equal(before, Image(what));
        }

        /// <summary>
        /// The app is reset while the simulator is still on the line; only then is the device
        /// stopped.
        /// </summary>
        public void Dispose()
        {
            _app.Reset();
            _device.Dispose();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>
    /// A bootloader whose memories start after block 0 (DeviceSim map boot815363, part 815363:
    /// firmware 2048 bytes from byte 512 of a 2560-byte image, EEPROM 192 bytes from byte 64).
    /// </summary>
    [Collection("App")]
    public class BootloadFromAStartBlockTests : IDisposable
    {
        private readonly AppFixture _app;
        private readonly AppFixture.Device _device;
        /// <summary>
        /// One file serves both entries; each test reads or writes only one memory.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), $"bnt-boot-{Guid.NewGuid():N}.bin");

        public BootloadFromAStartBlockTests(AppFixture app)
        {
            _app = app;
            _device = BootloadTests.OpenPage(app, "boot815363", _file, _file);
        }

        private byte[] Image(string what) => what == "firmware" ? _device.Sim.Firmware : _device.Sim.Eeprom;

        private string Tap(string button) => BootloadTests.Tap(_app, button);

        [Theory]
        [InlineData("firmware", 512, 2048)]
        [InlineData("EEPROM", 64, 192)]
        public void ReadingGivesTheImageFromTheStartBlock(string what, int start, int size)
        {
            Tap("Read " + what);

            // For firmware the file must equal bytes 512 to 2559 of the 2560-byte image; for
            // EEPROM, bytes 64 to 255.
            Assert.Equal(Image(what).Skip(start).Take(size), File.ReadAllBytes(_file));
        }

        [Theory]
        [InlineData("firmware", 512)]
        [InlineData("EEPROM", 64)]
        public void WritingChangesTheImageFromTheStartBlockOnly(string what, int start)
        {
            var image = Image(what);
            // The file holds everything from the start block to the end: 2048 or 192 bytes.
            var file = image.Skip(start).ToArray();
            file[40] ^= 0xFF;
            File.WriteAllBytes(_file, file);

            var shown = Tap("Write " + what);

            Assert.Contains("written: 815363 v", shown);
            // Bytes before the start must be untouched, and the rest must equal the file.
            Assert.Equal(image.Take(start).Concat(file), Image(what));
        }

        public void Dispose()
        {
            _app.Reset();
            _device.Dispose();
            // File.Delete does not throw when the file was never written.
            File.Delete(_file);
        }
    }
}
