// Stand-in for the outside comms library CommsLibNetX: bootloader frames (the device's boot protocol, entered through
// GregBus.ResetDevice). Our own simple format, the same both ways, checked with the Modbus CRC-16 (ModbusProto.Crc16):
//   [address, command, length, data (length bytes)..., CRC low, CRC high]      CRC over everything before it
// Requests go to BootAddress. The reply repeats address and command; a refusal sets the command's top bit (0x80) and
// carries one error byte. Commands and their data (block numbers are 2 bytes, low first; one block = the device's
// block size):
//   CMD_READ_SIGNATURE        -> reply data: the 4-byte signature, low byte first
//   CMD_READ_FIRMWARE_BLOCK   block                -> reply data: block, the block's bytes
//   CMD_READ_EEPROM_BLOCK     block                -> reply data: block, the block's bytes
//   CMD_WRITE_FIRMWARE_BLOCK  block, block's bytes -> reply data: one byte 0 (written)
//   CMD_WRITE_EEPROM          block, block's bytes -> reply data: one byte 0 (written)
namespace CommsLibNetX
{
   public class ExtendedBannerBus : IMessage
   {
      public enum Commands : byte { CMD_READ_SIGNATURE, CMD_READ_FIRMWARE_BLOCK, CMD_READ_EEPROM_BLOCK, CMD_WRITE_FIRMWARE_BLOCK, CMD_WRITE_EEPROM }
      /// <summary>The address a device answers boot frames on while in its bootloader (250: Modbus' reserved range, no slave has it).</summary>
      public static byte BootAddress = 250;
      public const byte Refused = 0x80;

      private readonly Comms _comms;

      public ExtendedBannerBus(Comms comms, bool unused)
      {
         _comms = comms;
      } // ExtendedBannerBus()

      public byte TXAddress { get; set; }
      public byte TXCommandEnum { get; set; }
      public List<byte> TXData { get; set; } = new List<byte>();
      /// <summary>ERR_NONE once the request went out; ERR_PORT when the connection is not open or failed.</summary>
      public Comms.Errors TXStatus { get; private set; }
      /// <summary>ERR_NONE for a well-formed reply to this request (also a refusal); ERR_TIMEOUT none or cut short; ERR_CHECK bad CRC or not ours.</summary>
      public Comms.Errors RXStatus { get; private set; }
      /// <summary>The reply without its CRC: [address, command, length, data...]; empty when none.</summary>
      public List<byte> RXMessageBin { get; private set; } = new List<byte>();
      public List<byte> RXData { get; private set; } = new List<byte>();
      public int RXDataLength { get; private set; }

      /// <summary>Sends this request, trying again up to retries times on no reply or a bad one, each time waiting
      /// timeoutUnits x 100 ms for the reply. True for an accepted reply; false for none or a refusal (0x80).</summary>
      public bool Send(int retries, int timeoutUnits, bool singleWire)
      {
         return SendOne(retries, Math.Max(timeoutUnits, 1) * 100, singleWire);
      } // Send()

      /// <summary>Sends every ExtendedBannerBus in the list as above, waiting the Comms' reply timeout each time.</summary>
      public bool Send(List<IMessage> messages, int retries, bool singleWire)
      {
         bool ok = true;
         foreach (var msg in messages.OfType<ExtendedBannerBus>())
         {
            ok &= msg.SendOne(retries, _comms.ReplyTimeoutMs, singleWire);
         }
         return ok;
      } // Send()

      /// <summary>[address, command, length, data...] plus its CRC (low first).</summary>
      public static byte[] Encode(IList<byte> msg)
      {
         return ModbusProto.EncodeRtu(msg);
      } // Encode()

      /// <summary>True once rx holds a whole frame as its length byte says.</summary>
      public static bool Complete(List<byte> rx)
      {
         return rx.Count >= 3 && rx.Count >= 5 + rx[2];
      } // Complete()

      /// <summary>A whole frame → [address, command, length, data...], or null if its length or CRC is wrong.</summary>
      public static List<byte> Decode(IList<byte> frame)
      {
         return (frame != null && frame.Count >= 5 && frame.Count == 5 + frame[2]) ? ModbusProto.DecodeRtu(frame) : null;
      } // Decode()

      private bool SendOne(int retries, int timeoutMs, bool singleWire)
      {
         var msg = new List<byte> { TXAddress, TXCommandEnum, (byte)TXData.Count };
         msg.AddRange(TXData);
         byte[] frame = Encode(msg);
         for (int i = 0; i <= Math.Max(retries, 0); i++)
         {
            RXMessageBin = new List<byte>();
            RXData = new List<byte>();
            RXDataLength = 0;
            var rx = _comms.Transact(frame, Complete, timeoutMs, singleWire);
            TXStatus = rx == null ? Comms.Errors.ERR_PORT : Comms.Errors.ERR_NONE;
            if (rx == null)
            {
               RXStatus = Comms.Errors.ERR_PORT;
               return false;                    // connection not open or failed: retrying cannot help
            }
            var reply = Complete(rx) ? Decode(rx) : null;
            if (reply == null || reply[0] != TXAddress || (reply[1] & ~Refused) != TXCommandEnum)
            {
               RXStatus = rx.Count == 0 || !Complete(rx) ? Comms.Errors.ERR_TIMEOUT : Comms.Errors.ERR_CHECK;
               continue;
            }
            RXStatus = Comms.Errors.ERR_NONE;
            RXMessageBin = reply;
            RXData = reply.Skip(3).ToList();
            RXDataLength = RXData.Count;
            return (reply[1] & Refused) == 0;
         }
         return false;
      } // SendOne()
   } // public class ExtendedBannerBus
} // namespace CommsLibNetX
