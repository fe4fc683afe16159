// Stand-in for the outside comms library CommsLibNetX: one Modbus request/reply, RTU (CRC-16) or ASCII (LRC) framing.
// Only the members this project calls, plus the public static framing helpers that DeviceSim reuses.
using System.Text;

namespace CommsLibNetX
{
   public class ModbusProto : IMessage
   {
      private readonly Comms _comms;

      public ModbusProto(Comms comms)
      {
         _comms = comms;
      } // ModbusProto()

      public Comms.PacketFormat MessageFormat { get; set; }
      public byte SlaveID { get; set; }
      public byte TXCommand { get; set; }
      public List<byte> Payload { get; } = new List<byte>();
      /// <summary>Decoded reply [addr, fn, data...] without CRC/LRC; null on no reply, a bad check, a wrong address or an exception reply.</summary>
      public List<byte> RXMessageBin { get; private set; }
      public bool ExpectsResponse { get; set; } = true;

      /// <summary>Nothing to open: the Comms connection is opened by its Configure calls.</summary>
      public void Start()
      {
      } // Start()

      public void Stop()
      {
      } // Stop()

      /// <summary>Sends every ModbusProto in the list with the Comms' retries, reply timeout and single-wire setting.</summary>
      public bool Send_NoOpenDispose(List<IMessage> messages)
      {
         return SendAll(messages, _comms.Retries + 1, _comms.ReplyTimeoutMs, _comms.SingleWire);
      } // Send_NoOpenDispose()

      /// <summary>Sends every ModbusProto in the list once, with this reply timeout and single-wire setting.</summary>
      public bool Send_NoOpenDispose(List<IMessage> messages, int timeoutMs, bool singleWire)
      {
         return SendAll(messages, 1, timeoutMs, singleWire);
      } // Send_NoOpenDispose()

      private static bool SendAll(List<IMessage> messages, int tries, int timeoutMs, bool singleWire)
      {
         bool ok = true;
         foreach (var msg in messages.OfType<ModbusProto>())
         {
            ok &= msg.SendOne(tries, timeoutMs, singleWire);
         }
         return ok;
      } // SendAll()

      private bool SendOne(int tries, int timeoutMs, bool singleWire)
      {
         var pdu = new List<byte> { SlaveID, TXCommand };
         pdu.AddRange(Payload);
         bool ascii = MessageFormat == Comms.PacketFormat.ASCII_Frame;
         byte[] frame = ascii ? EncodeAscii(pdu) : EncodeRtu(pdu);
         for (int i = 0; i < tries; i++)
         {
            RXMessageBin = null;
            var rx = _comms.Transact(frame, ExpectsResponse ? (ascii ? AsciiComplete : RtuComplete) : null, timeoutMs, singleWire);
            if (rx == null)
            {
               return false;                    // connection not open or failed: retrying cannot help
            }
            if (!ExpectsResponse)
            {
               return true;
            }
            var reply = ascii ? DecodeAscii(rx) : DecodeRtu(rx);
            if (reply == null || reply.Count < 2 || reply[0] != SlaveID)
            {
               continue;                        // no reply, bad check or someone else's answer: try again
            }
            if (reply[1] == (TXCommand | 0x80))
            {
               return false;                    // the device answered with a Modbus exception
            }
            if (reply[1] == TXCommand)
            {
               RXMessageBin = reply;
               return true;
            }
         }
         return false;
      } // SendOne()

      #region // Framing helpers (public: DeviceSim uses them too)
      /// <summary>Modbus CRC-16: poly 0xA001 (reflected 0x8005), init 0xFFFF; sent low byte first.</summary>
      public static ushort Crc16(IList<byte> data, int count)
      {
         ushort crc = 0xFFFF;
         for (int i = 0; i < count; i++)
         {
            crc ^= data[i];
            for (int b = 0; b < 8; b++)
            {
               crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
         }
         return crc;
      } // Crc16()

      /// <summary>Modbus ASCII LRC: two's complement of the 8-bit sum of the bytes.</summary>
      public static byte Lrc(IList<byte> data, int count)
      {
         int sum = 0;
         for (int i = 0; i < count; i++) sum += data[i];
         return (byte)(-sum);
      } // Lrc()

      /// <summary>[addr, fn, data...] → the same plus CRC low, CRC high.</summary>
      public static byte[] EncodeRtu(IList<byte> pdu)
      {
         ushort crc = Crc16(pdu, pdu.Count);
         return pdu.Concat(new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) }).ToArray();
      } // EncodeRtu()

      /// <summary>[addr, fn, data...] → ':' + uppercase hex of the bytes and their LRC + CR LF.</summary>
      public static byte[] EncodeAscii(IList<byte> pdu)
      {
         var text = ":" + string.Concat(pdu.Select(b => b.ToString("X2"))) + Lrc(pdu, pdu.Count).ToString("X2") + "\r\n";
         return Encoding.ASCII.GetBytes(text);
      } // EncodeAscii()

      /// <summary>RTU frame → [addr, fn, data...], or null if too short or the CRC is wrong.</summary>
      public static List<byte> DecodeRtu(IList<byte> frame)
      {
         if (frame == null || frame.Count < 4) return null;
         int n = frame.Count - 2;
         ushort crc = Crc16(frame, n);
         if (frame[n] != (crc & 0xFF) || frame[n + 1] != (crc >> 8)) return null;
         return frame.Take(n).ToList();
      } // DecodeRtu()

      /// <summary>ASCII frame (anything before ':' is skipped) → [addr, fn, data...], or null if malformed or the LRC is wrong.</summary>
      public static List<byte> DecodeAscii(IList<byte> frame)
      {
         if (frame == null) return null;
         string text = Encoding.ASCII.GetString(frame.ToArray());
         int start = text.IndexOf(':');
         int end = start < 0 ? -1 : text.IndexOf("\r\n", start, StringComparison.Ordinal);
         if (end < 0 || (end - start - 1) % 2 != 0 || end - start - 1 < 6) return null;
         var bytes = new List<byte>();
         for (int i = start + 1; i < end; i += 2)
         {
            if (!byte.TryParse(text.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b)) return null;
            bytes.Add(b);
         }
         int n = bytes.Count - 1;
         if (Lrc(bytes, n) != bytes[n]) return null;
         bytes.RemoveAt(n);
         return bytes;
      } // DecodeAscii()

      /// <summary>True once an RTU reply is as long as its function says (exception 5; fn 1-4 and 17: 5 + byte count; others 8).</summary>
      public static bool RtuComplete(List<byte> rx)
      {
         if (rx.Count < 2) return false;
         byte fn = rx[1];
         if ((fn & 0x80) != 0) return rx.Count >= 5;
         if (fn <= 4 || fn == 0x11) return rx.Count >= 3 && rx.Count >= 5 + rx[2];
         return rx.Count >= 8;
      } // RtuComplete()

      /// <summary>True once an ASCII reply has its ':' start and CR LF end.</summary>
      public static bool AsciiComplete(List<byte> rx)
      {
         int start = rx.IndexOf((byte)':');
         return start >= 0 && rx.Count >= start + 3 && rx[rx.Count - 2] == 13 && rx[rx.Count - 1] == 10;
      } // AsciiComplete()
      #endregion // Framing helpers
   } // public class ModbusProto
} // namespace CommsLibNetX
