// Stand-in for the outside comms library CommsLibNetX: bootloader frames.
// SKELETON: bodies to be written.
namespace CommsLibNetX
{
   public class ExtendedBannerBus : IMessage
   {
      public enum Commands : byte { CMD_READ_SIGNATURE, CMD_READ_FIRMWARE_BLOCK, CMD_READ_EEPROM_BLOCK, CMD_WRITE_FIRMWARE_BLOCK, CMD_WRITE_EEPROM }
      public static byte BootAddress = 0;
      public ExtendedBannerBus(Comms comms, bool unused) { throw new NotImplementedException(); }
      public byte TXAddress { get; set; }
      public byte TXCommandEnum { get; set; }
      public List<byte> TXData { get; set; } = new List<byte>();
      public Comms.Errors TXStatus { get; private set; }
      public Comms.Errors RXStatus { get; private set; }
      public List<byte> RXMessageBin { get; private set; } = new List<byte>();
      public List<byte> RXData { get; private set; } = new List<byte>();
      public int RXDataLength { get; private set; }
      public bool Send(int retries, int timeoutUnits, bool singleWire) { throw new NotImplementedException(); }
      public bool Send(List<IMessage> messages, int retries, bool singleWire) { throw new NotImplementedException(); }
   }
}
