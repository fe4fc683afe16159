// Stand-in for the BellaNia device itself: a Modbus slave (RTU and ASCII) on a serial port, registers from a map file,
// with a bootloader (ExtendedBannerBus frames) holding firmware and EEPROM images when the map has boot lines.
// Usable in-process: var s = new Slave(mapPath, options); s.Start(portPath); ... s.Stop();
using System.IO.Ports;
using System.Text;
using CommsLibNetX;

namespace DeviceSim
{
   public class SlaveOptions
   {
      public int Baud { get; set; } = 19200;
      public Parity Parity { get; set; } = Parity.None;
      /// <summary>Single-wire line: every received byte is written back before the answer.</summary>
      public bool Echo { get; set; }
      /// <summary>False: function 17 (report slave ID) gets no answer, as on devices without it.</summary>
      public bool ReportId { get; set; } = true;
   } // class SlaveOptions

   public class Slave
   {
      public const int DeviceIdHighReg = 631;
      public const int DeviceIdLowReg = 632;

      private readonly object _lock = new object();
      private readonly Dictionary<int, ushort> _regs = new Dictionary<int, ushort>();
      private readonly HashSet<int> _counters = new HashSet<int>();
      private int _sidReg = -1;
      private int _bootSig, _blockSize, _resetReg = -1;
      private byte[] _firmware, _eeprom;
      private volatile bool _bootMode;
      private SerialPort _port;
      private Thread _thread;
      private volatile bool _running;

      public Slave(string mapPath, SlaveOptions options = null)
      {
         Options = options ?? new SlaveOptions();
         MapPath = mapPath;
         LoadMap(File.ReadAllLines(mapPath));
      } // Slave()

      public SlaveOptions Options { get; }
      public string MapPath { get; }
      /// <summary>The slave ID the device answers to (besides the point-to-point address 248).</summary>
      public byte SlaveID { get; private set; } = 1;
      /// <summary>Requests answered or acted on (for tests).</summary>
      public int RequestCount { get; private set; }
      /// <summary>Gets a line for each request and answer; null for quiet.</summary>
      public Action<string> Log { get; set; }
      /// <summary>True while the device is in its bootloader (answering ExtendedBannerBus frames).</summary>
      public bool BootMode => _bootMode;
      /// <summary>Copies of the bootloader's memory images (null if the map has none).</summary>
      public byte[] Firmware { get { lock (_lock) return (byte[])_firmware?.Clone(); } }
      public byte[] Eeprom { get { lock (_lock) return (byte[])_eeprom?.Clone(); } }

      /// <summary>The register's value, or null if the map has no such register.</summary>
      public ushort? GetRegister(int addr)
      {
         lock (_lock) return _regs.TryGetValue(addr, out ushort v) ? v : null;
      } // GetRegister()

      /// <summary>Sets (or adds) a register, as a test fixture.</summary>
      public void SetRegister(int addr, ushort value)
      {
         lock (_lock) _regs[addr] = value;
      } // SetRegister()

      public void Start(string portPath)
      {
         if (_running) throw new InvalidOperationException("already started");
         _port = new SerialPort(portPath, Options.Baud, Options.Parity, 8, StopBits.One) { Handshake = Handshake.None, WriteTimeout = 1000 };
         _port.Open();
         _port.DiscardInBuffer();
         _running = true;
         _thread = new Thread(Run) { IsBackground = true, Name = "DeviceSim " + portPath };
         _thread.Start();
      } // Start()

      public void Stop()
      {
         _running = false;
         _thread?.Join(2000);
         try { _port?.Close(); } catch (Exception) { }
         _port = null;
         _thread = null;
      } // Stop()

      #region // Map file
      // Map file format: one entry a line; '#' starts a comment; numbers are decimal or 0x hex; addresses are PDU (0-based).
      //   sid <n>                      slave ID the device answers to (1-247); default 1
      //   id <n>                       32-bit device ID: high word in register 631, low word in 632
      //   reg <addr> <value>           one register
      //   regs <addr> <count> <value>  count registers from addr, all set to value
      //   str <addr> <numregs> <text>  the rest of the line as text, 2 chars a register (first char in the high byte), 0-padded
      //   sidreg <addr>                a register that holds the slave ID; writing 1-247 to it changes the ID for later requests
      //   counter <addr>               a register that adds 1 (wrapping) each time it is read; starts at 0 unless set by reg
      // Only registers named in the map exist; any other address gets exception 02.
      // The bootloader (needs all of boot, firmware, eeprom):
      //   boot <signature> <blocksize> <resetreg>    signature it reports (LE int), bytes per block, the register whose
      //                                              write of GregBus.ResetMagic (0xB007) enters the bootloader
      //   firmware <size> <fill>|ramp|<file>         firmware image: size bytes of one fill value, byte i = i & 0xFF, or
      //   eeprom <size> <fill>|ramp|<file>           a file (path relative to the map; the rest is 0xFF)
      //   fwversion <offset> <part> <maj> <min> <build>    at offset: build, min, maj, then part (3 bytes, low first)
      //   eepversion <offset> <part> <maj> <min> <build>   at offset: part (3 bytes, low first), 0, maj, min, build
      // The version offset is the loader's version block * blocksize + version index - 5 (see Bootload/BootLoaders.xml).
      private void LoadMap(string[] lines)
      {
         for (int i = 0; i < lines.Length; i++)
         {
            string line = lines[i];
            int hash = line.IndexOf('#');
            string body = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
            if (body.Length == 0) continue;
            string[] f = body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
               switch (f[0].ToLowerInvariant())
               {
                  case "sid": SlaveID = (byte)Num(f[1]); break;
                  case "id":
                     uint id = (uint)Num(f[1]);
                     _regs[DeviceIdHighReg] = (ushort)(id >> 16);
                     _regs[DeviceIdLowReg] = (ushort)(id & 0xFFFF);
                     break;
                  case "reg": _regs[(int)Num(f[1])] = (ushort)Num(f[2]); break;
                  case "regs":
                     for (int a = (int)Num(f[1]), n = (int)Num(f[2]), k = 0; k < n; k++) _regs[a + k] = (ushort)Num(f[3]);
                     break;
                  case "str":
                     int start = (int)Num(f[1]), count = (int)Num(f[2]);
                     string text = body.Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(3) ?? "";
                     byte[] chars = Encoding.ASCII.GetBytes(text);
                     for (int k = 0; k < count; k++)
                     {
                        int hi = 2 * k < chars.Length ? chars[2 * k] : 0, lo = 2 * k + 1 < chars.Length ? chars[2 * k + 1] : 0;
                        _regs[start + k] = (ushort)((hi << 8) | lo);
                     }
                     break;
                  case "sidreg": _sidReg = (int)Num(f[1]); break;
                  case "counter":
                     _counters.Add((int)Num(f[1]));
                     _regs.TryAdd((int)Num(f[1]), 0);
                     break;
                  case "boot":
                     (_bootSig, _blockSize, _resetReg) = ((int)Num(f[1]), (int)Num(f[2]), (int)Num(f[3]));
                     _regs.TryAdd(_resetReg, 0);
                     break;
                  case "firmware": _firmware = Image(f); break;
                  case "eeprom": _eeprom = Image(f); break;
                  case "fwversion": Poke(_firmware, f, new[] { f[5], f[4], f[3] }, new string[0]); break;
                  case "eepversion": Poke(_eeprom, f, new string[0], new[] { "0", f[3], f[4], f[5] }); break;
                  default: throw new FormatException("unknown keyword " + f[0]);
               }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
               throw new FormatException($"{MapPath}:{i + 1}: {ex.Message} in \"{line}\"", ex);
            }
         }
         if (_sidReg >= 0) _regs[_sidReg] = SlaveID;
      } // LoadMap()

      private byte[] Image(string[] f)
      {
         var img = new byte[Num(f[1])];
         if (char.IsDigit(f[2][0])) Array.Fill(img, (byte)Num(f[2]));
         else if (f[2] == "ramp") for (int i = 0; i < img.Length; i++) img[i] = (byte)i;
         else
         {
            byte[] file = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(MapPath)), f[2]));
            if (file.Length > img.Length) throw new FormatException(f[2] + " is larger than " + img.Length + " bytes");
            Array.Fill(img, (byte)0xFF);
            file.CopyTo(img, 0);
         }
         return img;
      } // Image()

      /// <summary>Writes before, the part number (3 bytes, low first), then after into img at offset f[1].</summary>
      private static void Poke(byte[] img, string[] f, string[] before, string[] after)
      {
         int part = (int)Num(f[2]), at = (int)Num(f[1]);
         var bytes = before.Select(b => (byte)Num(b)).Concat(new[] { (byte)part, (byte)(part >> 8), (byte)(part >> 16) })
                           .Concat(after.Select(b => (byte)Num(b))).ToArray();
         if (img == null || at < 0 || at + bytes.Length > img.Length) throw new FormatException("version outside its image (define the image first)");
         bytes.CopyTo(img, at);
      } // Poke()

      private static long Num(string s)
      {
         return s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(s.Substring(2), 16) : long.Parse(s);
      } // Num()
      #endregion // Map file

      #region // Modbus requests
      /// <summary>
      /// Acts on one decoded request [addr, fn, data...] and returns the reply [addr, fn, data...], or null for silence
      /// (another slave's ID, a broadcast, or function 17 with ReportId off).
      /// </summary>
      public List<byte> Handle(IList<byte> req)
      {
         if (req.Count < 2) return null;
         byte addr = req[0], fn = req[1];
         if (addr != 0 && addr != SlaveID && addr != GregBus.PointToPointAddress) return null;
         List<byte> reply;
         lock (_lock)
         {
            switch (fn)
            {
               case 0x03: reply = ReadHolding(req); break;
               case 0x10: reply = WriteMultiple(req); break;
               case 0x11: reply = Options.ReportId ? new List<byte> { addr, fn, 2, SlaveID, 0xFF } : null; break;
               default: reply = Error(req, 0x01); break;
            }
            if (reply != null) RequestCount++;
         }
         return addr == 0 ? null : reply;       // broadcast: acted on, never answered
      } // Handle()

      private List<byte> ReadHolding(IList<byte> req)
      {
         if (req.Count != 6) return Error(req, 0x03);
         int start = (req[2] << 8) | req[3], count = (req[4] << 8) | req[5];
         if (count < 1 || count > 125) return Error(req, 0x03);
         if (!Enumerable.Range(start, count).All(_regs.ContainsKey)) return Error(req, 0x02);
         var reply = new List<byte> { req[0], req[1], (byte)(2 * count) };
         for (int a = start; a < start + count; a++)
         {
            ushort v = _regs[a];
            reply.Add((byte)(v >> 8));
            reply.Add((byte)v);
            if (_counters.Contains(a)) _regs[a] = (ushort)(v + 1);
         }
         return reply;
      } // ReadHolding()

      private List<byte> WriteMultiple(IList<byte> req)
      {
         if (req.Count < 7) return Error(req, 0x03);
         int start = (req[2] << 8) | req[3], count = (req[4] << 8) | req[5];
         if (count < 1 || count > 123 || req[6] != 2 * count || req.Count != 7 + 2 * count) return Error(req, 0x03);
         if (!Enumerable.Range(start, count).All(_regs.ContainsKey)) return Error(req, 0x02);
         var values = Enumerable.Range(0, count).Select(k => (ushort)((req[7 + 2 * k] << 8) | req[8 + 2 * k])).ToList();
         int sidIdx = _sidReg - start;
         if (sidIdx >= 0 && sidIdx < count && (values[sidIdx] < 1 || values[sidIdx] > 247)) return Error(req, 0x03);
         for (int k = 0; k < count; k++) _regs[start + k] = values[k];
         int resetIdx = _resetReg - start;
         if (resetIdx >= 0 && resetIdx < count && values[resetIdx] == GregBus.ResetMagic && _firmware != null && _eeprom != null)
         {
            _bootMode = true;                   // after this reply, the bootloader answers
            Log?.Invoke("enters its bootloader");
         }
         if (sidIdx >= 0 && sidIdx < count) SlaveID = (byte)values[sidIdx];     // the reply still goes out from the old ID
         return new List<byte> { req[0], req[1], req[2], req[3], req[4], req[5] };
      } // WriteMultiple()

      private static List<byte> Error(IList<byte> req, byte code)
      {
         return new List<byte> { req[0], (byte)(req[1] | 0x80), code };
      } // Error()
      #endregion // Modbus requests

      #region // Bootloader requests
      /// <summary>Acts on one boot request [addr, cmd, len, data...] and returns its reply (a refusal: cmd | 0x80, one byte 1).</summary>
      public List<byte> HandleBoot(IList<byte> req)
      {
         byte cmd = req[1];
         var data = req.Skip(3).ToList();
         int at = data.Count >= 2 ? (data[0] | (data[1] << 8)) * _blockSize : -1;
         List<byte> answer = null;
         lock (_lock)
         {
            byte[] mem = (cmd == 1 || cmd == 3) ? _firmware : (cmd == 2 || cmd == 4) ? _eeprom : null;
            bool inside = mem != null && at >= 0 && at + _blockSize <= mem.Length;
            switch ((ExtendedBannerBus.Commands)cmd)
            {
               case ExtendedBannerBus.Commands.CMD_READ_SIGNATURE:
                  answer = new List<byte> { (byte)_bootSig, (byte)(_bootSig >> 8), (byte)(_bootSig >> 16), (byte)(_bootSig >> 24) };
                  break;
               case ExtendedBannerBus.Commands.CMD_READ_FIRMWARE_BLOCK:
               case ExtendedBannerBus.Commands.CMD_READ_EEPROM_BLOCK:
                  if (inside && data.Count == 2) answer = data.Concat(mem.Skip(at).Take(_blockSize)).ToList();
                  break;
               case ExtendedBannerBus.Commands.CMD_WRITE_FIRMWARE_BLOCK:
               case ExtendedBannerBus.Commands.CMD_WRITE_EEPROM:
                  if (inside && data.Count == 2 + _blockSize)
                  {
                     data.Skip(2).ToArray().CopyTo(mem, at);
                     answer = new List<byte> { 0 };
                  }
                  break;
            }
            if (answer != null) RequestCount++;
         }
         var reply = new List<byte> { req[0], answer == null ? (byte)(cmd | ExtendedBannerBus.Refused) : cmd };
         answer ??= new List<byte> { 1 };
         reply.Add((byte)answer.Count);
         reply.AddRange(answer);
         return reply;
      } // HandleBoot()

      /// <summary>Answers every whole boot frame at the front of buf; the first byte that does not start one (a Modbus
      /// request) ends the bootloader and stays in buf for the Modbus framing.</summary>
      private void TakeBootFrames(List<byte> buf)
      {
         while (buf.Count > 0)
         {
            if (buf[0] != ExtendedBannerBus.BootAddress)
            {
               _bootMode = false;
               Log?.Invoke("leaves its bootloader");
               return;
            }
            if (!ExtendedBannerBus.Complete(buf)) return;
            byte[] frame = buf.Take(5 + buf[2]).ToArray();
            buf.RemoveRange(0, frame.Length);
            var req = ExtendedBannerBus.Decode(frame);
            Log?.Invoke("RX boot " + Comms.FrameText(frame) + (req == null ? "  (bad CRC, dropped)" : ""));
            if (req == null) continue;
            byte[] tx = ExtendedBannerBus.Encode(HandleBoot(req));
            _port.Write(tx, 0, tx.Length);
            Log?.Invoke("TX boot " + Comms.FrameText(tx));
         }
      } // TakeBootFrames()
      #endregion // Bootloader requests

      #region // Serial line
      private void Run()
      {
         var buf = new List<byte>();
         var chunk = new byte[512];
         var lastRx = DateTime.UtcNow;
         // RTU frames end with 3.5 quiet characters; polling needs some slack, so at least 20 ms. ASCII allows 1 s between characters.
         var rtuGap = TimeSpan.FromMilliseconds(Math.Max(20, 3.5 * 11000 / Options.Baud));
         while (_running)
         {
            try
            {
               int avail = _port.BytesToRead;
               if (avail == 0)
               {
                  bool quiet = buf.Count > 0 && DateTime.UtcNow - lastRx > (buf[0] == (byte)':' ? TimeSpan.FromSeconds(1) : rtuGap);
                  if (quiet)
                  {
                     // A frame of unknown length ends at the gap: act on it if its CRC is good, else drop it.
                     if (_bootMode) Log?.Invoke("dropped partial boot frame " + Comms.FrameText(buf));
                     else if (buf[0] != (byte)':') Answer(buf.ToArray(), false);
                     else Log?.Invoke("dropped partial ASCII frame " + Comms.FrameText(buf));
                     buf.Clear();
                  }
                  Thread.Sleep(1);
                  continue;
               }
               int n = _port.Read(chunk, 0, Math.Min(avail, chunk.Length));
               if (Options.Echo) _port.Write(chunk, 0, n);
               buf.AddRange(chunk.Take(n));
               lastRx = DateTime.UtcNow;
               // Bootloader mode (ExtendedBannerBus frames, entered through GregBus.ResetDevice): boot frames go to the
               // boot protocol; the first Modbus request ends it and goes on to the Modbus framing.
               if (_bootMode) TakeBootFrames(buf);
               if (!_bootMode) TakeFrames(buf);
            }
            catch (Exception ex) when (_running && (ex is IOException || ex is TimeoutException || ex is InvalidOperationException))
            {
               Log?.Invoke("port error: " + ex.Message);
               buf.Clear();
               Thread.Sleep(50);
            }
            catch (Exception) when (!_running)
            {
               break;
            }
         }
      } // Run()

      /// <summary>Takes every complete frame from the front of buf and answers it; a partial frame stays for the next read.</summary>
      private void TakeFrames(List<byte> buf)
      {
         while (buf.Count > 0)
         {
            if (buf[0] == (byte)':')
            {
               int lf = buf.IndexOf((byte)'\n');
               if (lf < 0) return;
               Answer(buf.Take(lf + 1).ToArray(), true);
               buf.RemoveRange(0, lf + 1);
               continue;
            }
            int need = RtuRequestLength(buf);
            if (need == 0 || buf.Count < need) return;     // unknown length (ends at the gap) or not all there yet
            Answer(buf.Take(need).ToArray(), false);
            buf.RemoveRange(0, need);
         }
      } // TakeFrames()

      /// <summary>Length of an RTU request from its function code; 0 while unknown.</summary>
      private static int RtuRequestLength(List<byte> buf)
      {
         if (buf.Count < 2) return 0;
         switch (buf[1])
         {
            case 1: case 2: case 3: case 4: case 5: case 6: return 8;
            case 15: case 16: return buf.Count >= 7 ? 9 + buf[6] : 0;
            case 7: case 11: case 12: case 17: return 4;
            default: return 0;
         }
      } // RtuRequestLength()

      private void Answer(byte[] frame, bool ascii)
      {
         var req = ascii ? ModbusProto.DecodeAscii(frame) : ModbusProto.DecodeRtu(frame);
         if (req == null)
         {
            Log?.Invoke("RX " + Comms.FrameText(frame) + "  (bad " + (ascii ? "LRC" : "CRC") + ", dropped)");
            return;
         }
         var reply = Handle(req);
         Log?.Invoke("RX " + Comms.FrameText(frame) + (reply == null ? "  (no answer)" : ""));
         if (reply == null) return;
         byte[] tx = ascii ? ModbusProto.EncodeAscii(reply) : ModbusProto.EncodeRtu(reply);
         _port.Write(tx, 0, tx.Length);
         Log?.Invoke("TX " + Comms.FrameText(tx));
      } // Answer()
      #endregion // Serial line
   } // public class Slave
} // namespace DeviceSim
