// Stand-in for the outside comms library CommsLibNetX: device-level requests (slave ID, reset).
// Only the members this project calls. ResetDevice: a Modbus write of ResetMagic to ResetRegister restarts the device
// into its bootloader (ExtendedBannerBus frames); the device leaves it again on the next Modbus request.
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
      /// <summary>Holding register (PDU address) that restarts the device into its bootloader when ResetMagic is written to it.</summary>
      public const int ResetRegister = 610;
      public const ushort ResetMagic = 0xB007;
      /// <summary>Time the device takes to restart into its bootloader.</summary>
      private const int BootStartMs = 50;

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

      /// <summary>Puts the device into its bootloader: function 16 (RTU, point-to-point address) writes ResetMagic to
      /// ResetRegister; true when the device confirmed the write (then waits BootStartMs for the bootloader).</summary>
      public bool ResetDevice()
      {
         if (_comms == null || !int.TryParse(_baudRate, out int baud))
         {
            return false;
         }
         _comms.ConfigureCommsWEcho(Comms.TimeoutPolicy.Strict, 0, _commPort, Comms.ConnectionType.Serial, 0, baud, new List<int> { ReportIdTimeoutMs },
                                    _parity, CancellationToken.None, "", 0, _singleWire);
         var msg = new ModbusProto(_comms) { MessageFormat = Comms.PacketFormat.RTU, SlaveID = PointToPointAddress, TXCommand = 0x10 };
         msg.Payload.AddRange(new byte[] { ResetRegister >> 8, ResetRegister & 0xFF, 0, 1, 2, ResetMagic >> 8, ResetMagic & 0xFF });
         if (!msg.Send_NoOpenDispose(new List<IMessage> { msg }, ReportIdTimeoutMs, _singleWire))
         {
            return false;
         }
         Thread.Sleep(BootStartMs);
         return true;
      } // ResetDevice()
   } // public class GregBus
} // namespace CommsLibNetX
