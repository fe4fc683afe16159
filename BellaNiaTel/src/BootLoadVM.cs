/*
 * Drives the bootloader page. Every command goes through Run. Run refuses to start while the main
 * view model's ShowBTLoadProgBar is set and checks the file path when the command needs one. It
 * then runs the operation on a pool thread against one Bootload, built on first use and then
 * reused. Bus reads the connection settings from the main view model at the start of each
 * operation. Both write commands read the device signature again and refuse a file whose version
 * text does not start with it. Operations and progress updates set properties off the UI thread,
 * so OnPropertyChanged routes change notifications through the dispatcher captured at
 * construction.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace BellaNiaTel
{
    /// <summary>
    /// State and commands of the bootloader page. Each command runs one public operation of a
    /// Bootload (made on first use with the app's MainModel, MainViewModel and this) on a pool
    /// thread, over the connection the main view model holds, with the main view model's
    /// ShowBTLoadProgBar set meanwhile. Bootload reports progress through UpdateBtLoadProgBar and
    /// UpdateBtLoadProgBarLabel; results go to Status and the version texts.
    /// </summary>
    public class BootLoadVM : INotifyPropertyChanged
    {
        private readonly MainViewModel _mainVM;
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Null until the first command runs; Run creates it on the pool thread and every later
        /// command reuses it.
        /// </summary>
        private Bootload _bootload;
        private int _btLoadProgBarVal;
        private string _btLoadProgBarLabel = "";
        private string _firmwareFile = "";
        private string _eepromFile = "";
        private string _signature = "";
        private string _devFwVersion = "";
        private string _devEepromVersion = "";
        private string _fileFwVersion = "";
        private string _fileEepromVersion = "";
        private string _status = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public BootLoadVM(MainViewModel mainVM)
        {
            _mainVM = mainVM;
            // Captured on the thread that builds the view model, which is the page's thread.
            // OnPropertyChanged uses it to marshal notifications raised from pool threads. It is
            // null when that thread has no dispatcher, and events are then raised directly.
            _dispatcher = Dispatcher.GetForCurrentThread();
            ReadVersionsCMD = new Command(ReadVersionsCMDImpl);
            ReadFirmwareCMD = new Command(ReadFirmwareCMDImpl);
            ReadEepromCMD = new Command(ReadEepromCMDImpl);
            WriteFirmwareCMD = new Command(WriteFirmwareCMDImpl);
            WriteEepromCMD = new Command(WriteEepromCMDImpl);
        }

        /// <summary>
        /// Exposes the shared main view model to bindings made against this page's context.
        /// </summary>
        public MainViewModel MainVM => _mainVM;
        public ICommand ReadVersionsCMD { get; private set; }
        public ICommand ReadFirmwareCMD { get; private set; }
        public ICommand ReadEepromCMD { get; private set; }
        public ICommand WriteFirmwareCMD { get; private set; }
        public ICommand WriteEepromCMD { get; private set; }

        /// <summary>Progress in percent (0 to 100).</summary>
        public int BtLoadProgBarVal
        {
            get => _btLoadProgBarVal;
            set
            {
                _btLoadProgBarVal = value;
                OnPropertyChanged("BtLoadProgBarVal");
                // BtLoadProgress is derived from the same field, so its bindings must be told too;
                // for example 45 gives 0.45.
                OnPropertyChanged("BtLoadProgress");
            }
        }

        /// <summary>The same progress as a fraction (0 to 1), as a ProgressBar takes it.</summary>
        public double BtLoadProgress => _btLoadProgBarVal / 100.0;

        public string BtLoadProgBarLabel { get => _btLoadProgBarLabel; set { _btLoadProgBarLabel = value; OnPropertyChanged("BtLoadProgBarLabel"); } }
        /// <summary>Firmware file: written by Read firmware, sent by Write firmware.</summary>
        public string FirmwareFile { get => _firmwareFile; set { _firmwareFile = value; OnPropertyChanged("FirmwareFile"); } }
        /// <summary>EEPROM file: written by Read EEPROM, sent by Write EEPROM.</summary>
        public string EepromFile { get => _eepromFile; set { _eepromFile = value; OnPropertyChanged("EepromFile"); } }
        public string Signature { get => _signature; set { _signature = value; OnPropertyChanged("Signature"); } }
        public string DevFwVersion { get => _devFwVersion; set { _devFwVersion = value; OnPropertyChanged("DevFwVersion"); } }
        public string DevEepromVersion { get => _devEepromVersion; set { _devEepromVersion = value; OnPropertyChanged("DevEepromVersion"); } }
        public string FileFwVersion { get => _fileFwVersion; set { _fileFwVersion = value; OnPropertyChanged("FileFwVersion"); } }
        public string FileEepromVersion { get => _fileEepromVersion; set { _fileEepromVersion = value; OnPropertyChanged("FileEepromVersion"); } }
        public string Status { get => _status; set { _status = value; OnPropertyChanged("Status"); } }

        public void UpdateBtLoadProgBar(int percent)
        {
            // Clamps out-of-range reports, so 120 shows as 100 and -5 shows as 0.
            BtLoadProgBarVal = Math.Clamp(percent, 0, 100);
        }

        public void UpdateBtLoadProgBarLabel(string label)
        {
            BtLoadProgBarLabel = label;
        }

        /// <summary>Device signature and the versions in the device and in the two files.</summary>
        private void ReadVersionsCMDImpl() => Run("Reading versions...", null, bl =>
        {
            var bus = Bus();
            bool known = bl.BannerBus_ReadSignatureWithRestart(bus.comms, bus.port, bus.baud, bus.parity, out int sig);
            Signature = known ? sig.ToString() : "unknown";
            // With no known bootloader the method returns before the version reads, so the device
            // and file version texts keep their previous values.
            if (!known)
            {
                return "No known bootloader answered";
            }
            bl.BannerBus_GetHexFileNumberAndVersion(bus.comms, bus.port, bus.baud, bus.parity, out string fw, false);
            bl.BannerBus_GetEEPROMNumberAndVersion(bus.comms, bus.port, bus.baud, bus.parity, out string eep, false);
            DevFwVersion = fw;
            DevEepromVersion = eep;
            // A file version is read only when the path names an existing file, otherwise the text
            // is cleared. A file too short for the version block also gives an empty text through
            // FileVersion.
            FileFwVersion = File.Exists(FirmwareFile) ? FileVersion(() => bl.GetHexNumberAndVersionFromFile(ReadFile(FirmwareFile))) : "";
            FileEepromVersion = File.Exists(EepromFile) ? FileVersion(() => bl.GetEEPROMNumberAndVersionFromFile(out string v, ReadFile(EepromFile)) ? v : "") : "";
            return "Versions read";
        });

        private void ReadFirmwareCMDImpl() => Run("Reading firmware...", FirmwareFile, bl =>
        {
            var bus = Bus();
            var image = bl.BannerBus_ReadEntireHex(bus.comms, bus.port, bus.baud, bus.parity);
            // An empty image counts as failure and nothing is written to disk; otherwise Save
            // overwrites the file at FirmwareFile.
            return image.Count == 0 ? "Firmware read failed" : Save(FirmwareFile, image, "Firmware");
        });

        private void ReadEepromCMDImpl() => Run("Reading EEPROM...", EepromFile, bl =>
        {
            var bus = Bus();
            // EEPROM reads report success through the returned bool, not through the image's
            // length as firmware reads do.
            return bl.BannerBus_ReadEntireEEPROM(bus.comms, bus.port, bus.baud, bus.parity, out List<byte> image) ? Save(EepromFile, image, "EEPROM") : "EEPROM read failed";
        });

        /// <summary>Refuses a file whose version block names another part; Bootload refuses a file larger than the firmware.</summary>
        private void WriteFirmwareCMDImpl() => Run("Writing firmware...", FirmwareFile, bl =>
        {
            var bus = Bus();
            // The file is read before the device is contacted, so a missing file fails through
            // Run's catch without any bus traffic.
            var buffer = ReadFile(FirmwareFile);
            if (!bl.BannerBus_ReadSignatureWithRestart(bus.comms, bus.port, bus.baud, bus.parity, out int sig))
            {
                return "No known bootloader answered";
            }
            string version = FileVersion(() => bl.GetHexNumberAndVersionFromFile(buffer));
            // For example, signature 1234 accepts the version '1234 v 2.0' but refuses '5678 v
            // 2.0'. It also refuses an empty version, because an empty string never starts with
            // the non-empty prefix.
            if (!version.StartsWith(sig + " v "))
            {
                return $"Refused: the file's version '{version}' is not for part {sig}";
            }
            bool ok = bl.BannerBus_WriteHex(bus.comms, bus.port, bus.baud, bus.parity, buffer, false);
            // On failure the message puts the file's byte count next to
            // CurrentBootloader.FirmwareSize, so an oversize file shows up.
            return ok ? $"Firmware written: {version}" : $"Firmware not written ({buffer.Count} bytes; the device takes up to {bl.CurrentBootloader.FirmwareSize})";
        });

        private void WriteEepromCMDImpl() => Run("Writing EEPROM...", EepromFile, bl =>
        {
            var bus = Bus();
            var buffer = ReadFile(EepromFile);
            if (!bl.BannerBus_ReadSignatureWithRestart(bus.comms, bus.port, bus.baud, bus.parity, out int sig))
            {
                return "No known bootloader answered";
            }
            string version = FileVersion(() => bl.GetEEPROMNumberAndVersionFromFile(out string v, buffer) ? v : "");
            // Same part check as for firmware, applied to the EEPROM file's version block.
            if (!version.StartsWith(sig + " v "))
            {
                return $"Refused: the file's version '{version}' is not for part {sig}";
            }
            bool ok = bl.BannerBus_WriteEEPROM(bus.comms, bus.port, bus.baud, bus.parity, buffer, false);
            // The failure message compares the file size with CurrentBootloader.EEPSize.
            return ok ? $"EEPROM written: {version}" : $"EEPROM not written ({buffer.Count} bytes; the device takes up to {bl.CurrentBootloader.EEPSize})";
        });

        /// <summary>
        /// Runs operation on a pool thread with the progress bar shown (one at a time); its result,
        /// or the exception's message, goes to Status. A file operation needs a typed path.
        /// </summary>
        private async void Run(string busyText, string path, Func<Bootload, string> operation)
        {
            // An operation is already running, since the flag stays set below until it ends. The
            // new command is dropped silently, not queued.
            if (_mainVM.ShowBTLoadProgBar)
            {
                return;
            }
            // A null path means the command needs no file, as with Read versions. A blank path is
            // refused before anything is shown as busy.
            if (path != null && string.IsNullOrWhiteSpace(path))
            {
                Status = "Enter a file path first";
                return;
            }
            Status = busyText;
            // Resets the bar and its label before showing them, so the previous run's final value
            // is not displayed.
            UpdateBtLoadProgBar(0);
            UpdateBtLoadProgBarLabel(busyText);
            _mainVM.ShowBTLoadProgBar = true;
            try
            {
                // The await resumes on the calling context before Status is set. The lambda gets a
                // Bootload wired to this view model for progress callbacks.
                Status = await Task.Run(() => operation(_bootload ??= new Bootload(_mainVM.TheModel, _mainVM, this)));
            }
            catch (Exception e)
            {
                // Any exception from the operation, file I/O included, ends the run with its
                // message instead of escaping the async void method.
                Status = "Failed: " + e.Message;
            }
            // Reached after a result or a caught failure, so the bar is hidden and the next
            // command is accepted.
            _mainVM.ShowBTLoadProgBar = false;
        }

        /// <summary>
        /// Reads the main view model's current settings and converts the parity text with
        /// Utils.StrToParity; each operation calls it once on the pool thread.
        /// </summary>
        private (CommsLibNetX.Comms comms, string port, string baud, System.IO.Ports.Parity parity) Bus()
            => (_mainVM.CommsIfc, _mainVM.CommPort, _mainVM.BaudRate, Utils.StrToParity(_mainVM.ParitySelection));

        /// <summary>
        /// Throws when the file is missing or unreadable; Run turns that into a Failed status.
        /// </summary>
        private static List<byte> ReadFile(string path) => File.ReadAllBytes(path).ToList();

        /// <summary>A file too short to hold the version block has no version.</summary>
        private static string FileVersion(Func<string> read)
        {
            // Only ArgumentException maps to an empty version; any other exception propagates to
            // Run.
            try
            {
                return read();
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        private static string Save(string path, List<byte> image, string what)
        {
            // Overwrites any existing file at path; a bad path throws into Run's catch.
            File.WriteAllBytes(path, image.ToArray());
            return $"{what} read: {image.Count} bytes to {path}";
        }

        /// <summary>Raised on the page's thread: Bootload reports progress from a pool thread.</summary>
        public void OnPropertyChanged(string name)
        {
            // IsDispatchRequired is true off the page's thread, for example while an operation
            // runs on the pool. Dispatch then queues the event, so handlers see it after this call
            // returns.
            if (_dispatcher != null && _dispatcher.IsDispatchRequired)
            {
                _dispatcher.Dispatch(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
            }
            else
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
