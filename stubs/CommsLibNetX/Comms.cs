// Stand-in for the outside comms library CommsLibNetX (not served by any package registry): the bus connection.
// Only the members this project calls, plus Transact() and the read-only settings that ModbusProto and GregBus use.
// Serial (and ConnectionUART) go through System.IO.Ports.SerialPort, TCP through TcpClient. One lock serialises bus use.
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace CommsLibNetX
{
   public class Comms
   {
      public enum ConnectionType { Serial, TCP, ConnectionUART }
      public enum PacketFormat { RTU, ASCII_Frame }
      public enum TimeoutPolicy { Strict, PolicyNone, NoTimeout }
      public enum Errors { ERR_NONE, ERR_TIMEOUT, ERR_CHECK, ERR_PORT }

      private readonly object _busLock = new object();
      private SerialPort _serial;
      private TcpClient _tcp;
      private NetworkStream _tcpStream;
      private string _openKey;

      /// <summary>Recent TX/RX frames as text lines, newest last, bounded; safe to copy from another thread.</summary>
      public CommsLog CommsBuffer { get; } = new CommsLog(100);

      // The stored settings, as the last Configure call gave them.
      public string CommPort { get; private set; } = "";
      public ConnectionType Connection { get; private set; }
      public int BaudRate { get; private set; } = 19200;
      public Parity Parity { get; private set; }
      public int DataBits => 8;
      public StopBits StopBits => StopBits.One;
      public int Retries { get; private set; }
      public int ReplyTimeoutMs { get; private set; } = 1000;
      public string IpAddr { get; private set; } = "";
      public int IpPort { get; private set; }
      public CancellationToken Token { get; private set; }
      /// <summary>Single-wire (half-duplex with echo): set by ConfigureCommsWEcho; ConfigureCommsWEth keeps the last value.</summary>
      public bool SingleWire { get; set; }
      public bool IsOpen => _serial != null || _tcpStream != null;
      public Errors LastError { get; private set; } = Errors.ERR_NONE;
      public string LastErrorText { get; private set; } = "";

      public void ConfigureCommsWEth(TimeoutPolicy policy, int channel, string commPort, ConnectionType connType, int retries, int baudRate, int timeoutMs,
                                     Parity parity, CancellationToken token, string ipAddr, int ipPort)
      {
         Configure(policy, commPort, connType, retries, baudRate, timeoutMs, parity, token, ipAddr, ipPort, SingleWire);
      } // ConfigureCommsWEth()

      public void ConfigureCommsWEcho(TimeoutPolicy policy, int channel, string commPort, ConnectionType connType, int retries, int baudRate, List<int> msDelays,
                                      Parity parity, CancellationToken token, string ipAddr, int ipPort, bool singleWire)
      {
         int timeoutMs = (msDelays != null && msDelays.Count > 0) ? msDelays[0] : 1000;
         Configure(policy, commPort, connType, retries, baudRate, timeoutMs, parity, token, ipAddr, ipPort, singleWire);
      } // ConfigureCommsWEcho()

      public void DisposeConnection()
      {
         lock (_busLock)
         {
            Close();
         }
      } // DisposeConnection()

      /// <summary>
      /// One bus transaction: drops stale input, writes frame, in single-wire mode reads back and drops the echo of exactly
      /// frame.Length bytes, then reads until isComplete(bytes so far) or the reply timeout passes. Returns the bytes read
      /// (empty on timeout), or null when the connection is not open or fails. isComplete null: write only.
      /// </summary>
      public List<byte> Transact(byte[] frame, Func<List<byte>, bool> isComplete, int timeoutMs, bool singleWire)
      {
         lock (_busLock)
         {
            if (!IsOpen)
            {
               LastError = Errors.ERR_PORT;
               CommsBuffer.Add("ERR port not open: " + CommPort + " " + LastErrorText);
               return null;
            }
            var rx = new List<byte>();
            try
            {
               DropInput();
               CommsBuffer.Add("TX " + FrameText(frame));
               Write(frame);
               // Time for the frame to leave the wire (11 bits a byte) is not part of the reply timeout.
               int txMs = Connection == ConnectionType.TCP ? 0 : frame.Length * 11000 / Math.Max(BaudRate, 1) + 1;
               if (singleWire && !ReadUntil(rx, b => b.Count >= frame.Length, timeoutMs + txMs))
               {
                  LastError = Errors.ERR_TIMEOUT;
                  CommsBuffer.Add("RX no echo (" + rx.Count + " of " + frame.Length + " bytes)");
                  return new List<byte>();
               }
               rx.Clear();
               if (isComplete == null)
               {
                  LastError = Errors.ERR_NONE;
                  return rx;
               }
               bool done = ReadUntil(rx, isComplete, timeoutMs + (singleWire ? 0 : txMs));
               LastError = done ? Errors.ERR_NONE : Errors.ERR_TIMEOUT;
               CommsBuffer.Add(rx.Count == 0 ? "RX timeout" : "RX " + FrameText(rx) + (done ? "" : " (incomplete)"));
               return rx;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException || ex is UnauthorizedAccessException
                                       || ex is SocketException || ex is ObjectDisposedException)
            {
               LastError = Errors.ERR_PORT;
               LastErrorText = ex.Message;
               CommsBuffer.Add("ERR " + ex.Message);
               Close();
               return null;
            }
         }
      } // Transact()

      /// <summary>Hex bytes ("01 03 00 00"), or the text itself for a printable Modbus ASCII frame (":010300000002FA").</summary>
      public static string FrameText(IList<byte> bytes)
      {
         bool ascii = bytes.Count > 0 && bytes[0] == (byte)':' && bytes.All(b => (b >= 0x20 && b < 0x7F) || b == 13 || b == 10);
         if (ascii)
         {
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r', '\n');
         }
         return string.Join(" ", bytes.Select(b => b.ToString("X2")));
      } // FrameText()

      private void Configure(TimeoutPolicy policy, string commPort, ConnectionType connType, int retries, int baudRate, int timeoutMs,
                             Parity parity, CancellationToken token, string ipAddr, int ipPort, bool singleWire)
      {
         lock (_busLock)
         {
            CommPort = commPort ?? "";
            Connection = connType;
            Retries = Math.Max(retries, 0);
            BaudRate = baudRate;
            ReplyTimeoutMs = Math.Max(timeoutMs, 1);
            Parity = parity;
            Token = token;
            IpAddr = ipAddr ?? "";
            IpPort = ipPort;
            SingleWire = singleWire;
            string key = connType == ConnectionType.TCP ? $"TCP {IpAddr}:{ipPort}" : $"{CommPort} {baudRate} {parity}";
            if (IsOpen && key == _openKey)
            {
               return;
            }
            Close();
            try
            {
               if (connType == ConnectionType.TCP)
               {
                  _tcp = new TcpClient();
                  if (!_tcp.ConnectAsync(IpAddr, ipPort).Wait(Math.Max(ReplyTimeoutMs, 2000)))
                  {
                     throw new TimeoutException($"no TCP connection to {IpAddr}:{ipPort}");
                  }
                  _tcp.NoDelay = true;
                  _tcpStream = _tcp.GetStream();
               }
               else
               {
                  var port = new SerialPort(CommPort, baudRate, parity, DataBits, StopBits) { Handshake = Handshake.None, WriteTimeout = 2000, ReadTimeout = 500 };
                  port.Open();
                  _serial = port;
               }
               _openKey = key;
               LastError = Errors.ERR_NONE;
               LastErrorText = "";
            }
            catch (Exception ex)
            {
               Close();
               LastError = Errors.ERR_PORT;
               LastErrorText = (ex is AggregateException ae ? ae.InnerException ?? ex : ex).Message;
               CommsBuffer.Add("ERR open " + key + ": " + LastErrorText);
            }
         }
      } // Configure()

      private void Close()
      {
         try { _serial?.Close(); } catch (Exception) { }
         try { _tcpStream?.Dispose(); _tcp?.Dispose(); } catch (Exception) { }
         _serial = null;
         _tcpStream = null;
         _tcp = null;
         _openKey = null;
      } // Close()

      private int Available() => _serial != null ? _serial.BytesToRead : _tcp.Available; // Available()

      private void Write(byte[] frame)
      {
         if (_serial != null) _serial.Write(frame, 0, frame.Length);
         else _tcpStream.Write(frame, 0, frame.Length);
      } // Write()

      private void DropInput()
      {
         if (_serial != null)
         {
            _serial.DiscardInBuffer();
         }
         var buf = new byte[256];
         while (Available() > 0)
         {
            ReadSome(buf, buf.Length);
         }
      } // DropInput()

      private int ReadSome(byte[] buf, int max)
      {
         int n = Math.Min(max, Math.Min(buf.Length, Available()));
         if (n <= 0) return 0;
         return _serial != null ? _serial.Read(buf, 0, n) : _tcpStream.Read(buf, 0, n);
      } // ReadSome()

      /// <summary>Adds bytes to rx until done(rx), the timeout or cancellation; byte by byte, so it never reads past what done needs.</summary>
      private bool ReadUntil(List<byte> rx, Func<List<byte>, bool> done, int timeoutMs)
      {
         var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
         var buf = new byte[1];
         while (!done(rx))
         {
            if (DateTime.UtcNow > deadline || Token.IsCancellationRequested)
            {
               return false;
            }
            if (Available() > 0)
            {
               if (ReadSome(buf, 1) == 1) rx.Add(buf[0]);
            }
            else
            {
               Thread.Sleep(1);
            }
         }
         return true;
      } // ReadUntil()
   } // public class Comms

   /// <summary>
   /// Bounded list of traffic lines (newest last). Count and CopyTo may be called from another thread while the bus thread adds:
   /// CopyTo copies under the lock and never writes past the end of the array (it copies the newest lines that fit).
   /// </summary>
   public class CommsLog
   {
      private readonly object _lock = new object();
      private readonly Queue<string> _lines = new Queue<string>();
      private readonly int _max;

      public CommsLog(int maxLines)
      {
         _max = Math.Max(maxLines, 1);
      } // CommsLog()

      public int Count
      {
         get { lock (_lock) return _lines.Count; }
      } // Count

      public void Add(string line)
      {
         lock (_lock)
         {
            _lines.Enqueue(line);
            while (_lines.Count > _max) _lines.Dequeue();
         }
      } // Add()

      public void CopyTo(string[] array, int index)
      {
         lock (_lock)
         {
            int room = Math.Max(array.Length - index, 0);
            int n = Math.Min(room, _lines.Count);
            _lines.Skip(_lines.Count - n).ToArray().CopyTo(array, index);
         }
      } // CopyTo()

      public string[] ToArray()
      {
         lock (_lock) return _lines.ToArray();
      } // ToArray()
   } // public class CommsLog
} // namespace CommsLibNetX
