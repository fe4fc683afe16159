// Stand-in for the outside comms library CommsLibNetX: device-level requests (slave ID, reset).
// Only the members this project calls. ResetDevice (the bootloader protocol) is not written yet.
using System.IO.Ports;

namespace CommsLibNetX
{
   public class GregBus
   {
      /// <summary>
      /// Point-to-point address: the single device on the line answers a request sent here whatever its own slave ID
      /// (248 is in Modbus' reserved range 248-255, so no device has it as its ID). The reply carries 248 as its address.
      /// </summary>
      public const byte PointToPointAddress = 248;
      private const int ReportIdTimeoutMs = 300;

      private Comms _comms;
      private string _commPort;
      private string _baudRate;
      private Parity _parity;
      private int _slaveID;
      private bool _singleWire;

      public GregBus(Comms comms, string commPort, string baudRate, Parity parity, int slaveID, bool singleWire)
      {
         UpdateComms(comms, commPort, baudRate, parity, slaveID, singleWire);
      } // GregBus()

      public void UpdateComms(Comms comms, string commPort, string baudRate, Parity parity, int slaveID, bool singleWire)
      {
         _comms = comms;
         _commPort = commPort;
         _baudRate = baudRate;
         _parity = parity;
         _slaveID = slaveID;
         _singleWire = singleWire;
      } // UpdateComms()

      /// <summary>Modbus 0x11 "report slave ID" (RTU, to the point-to-point address); reply [addr, 0x11, count, id, run, ...] or null.</summary>
      public List<byte> ReadSlaveID()
      {
         if (_comms == null || !int.TryParse(_baudRate, out int baud))
         {
            return null;
         }
         _comms.ConfigureCommsWEcho(Comms.TimeoutPolicy.Strict, 0, _commPort, Comms.ConnectionType.Serial, 0, baud, new List<int> { ReportIdTimeoutMs },
                                    _parity, CancellationToken.None, "", 0, _singleWire);
         var msg = new ModbusProto(_comms) { MessageFormat = Comms.PacketFormat.RTU, SlaveID = PointToPointAddress, TXCommand = 0x11 };
         if (msg.Send_NoOpenDispose(new List<IMessage> { msg }, ReportIdTimeoutMs, _singleWire) && msg.RXMessageBin.Count >= 4)
         {
            return msg.RXMessageBin;
         }
         return null;
      } // ReadSlaveID()

      /// <summary>Puts the device into its bootloader.</summary>
      public bool ResetDevice()
      {
         throw new NotImplementedException();
      } // ResetDevice()
   } // public class GregBus
} // namespace CommsLibNetX
