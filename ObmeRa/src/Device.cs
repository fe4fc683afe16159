/*
 * Talks Modbus ASCII to a single device over a shared Comms link, behind the IDeviceEx and
 * IModbusIOLDevice interfaces. ConnectAsync sets the link up for serial or TCP and probes the
 * device with a read of two registers at address 0. The register read and write methods then reuse
 * that link without setting it up again. Each request builds a new ModbusProto over the same Comms
 * object, fills in the slave ID, function code and payload, and sends it as a one-item list.
 * Results come back either as "Success" or "Failed" strings or as the raw received frame bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using CommsLibNetX;
using CommsConnection = CommsLibNetX.Comms.ConnectionType;
using PacketFormat = CommsLibNetX.Comms.PacketFormat;
using SensonixIFCsNetX;

namespace ObmeRa
{
   public class Device : IDeviceEx, IModbusIOLDevice
   {
      /// <summary>
      /// Declared but not used.
      /// </summary>
      private static object CommsLock = new object();
      private const string _devName = "BellaNia_Generic_Device";


      protected Comms _commsInterface;
      private CancellationTokenSource _source;
      private CancellationToken _token;
      private bool _connected;
      private int _percentDone = 0;
      private List<IMessage> _sendList;


      public Device(Comms commIfc = null)
      {
         // A Comms object passed in by the caller lets several objects share one link; null gets a
         // new private instance instead.
         _commsInterface = commIfc is null ? new Comms() : commIfc;
         _sendList = new List<IMessage>();
         Connected = false;
      } // Device(Comms commIfc = null)

      #region // Implementation of IDevice
      //----------------------------------------------------------------------------------------
      public bool Connected
      {
         get
         {
            return _connected;
         }
         set
         {
            _connected = value;
         }
      } // Connected

      public bool Configure(string configStr)
      {
         return true;
      } // Configure(string configStr)

      /// <summary>
      /// Runs on a thread-pool task and yields "Success" only when the probe reply's byte count
      /// equals 4. An exception inside, for example from a null connectionType, shows up as a
      /// faulted task.
      /// </summary>
      public Task<string> ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort)
      {
         return Task.Run(() =>
         {
            string result = "Failed";
            // The match is a case-insensitive substring test, so "Serial RS485" selects Serial,
            // while "RS485" or any other text falls back to TCP.
            CommsConnection connType = connectionType.ToLower().Contains("serial") ? CommsConnection.Serial : CommsConnection.TCP;
            // TimeoutSecs is converted to milliseconds here, so 3 becomes 3000.
            _commsInterface.ConfigureCommsWEth(Comms.TimeoutPolicy.Strict, 0, commPort, connType, retries, baudRate, TimeoutSecs * 1000, parity, _token,
                                               ipAddr, ipPort);
            
            List<IMessage> sendList = new List<IMessage>();
            ModbusProto proto = new ModbusProto(_commsInterface);
            proto.Start();
            proto.MessageFormat = PacketFormat.ASCII_Frame;
            proto.SlaveID = address;
            proto.TXCommand = 3;
            // The payload is start address 0x0000 and then quantity 0x0002, which with function
            // code 3 reads two holding registers.
            proto.Payload.Add(0);
            proto.Payload.Add(0);
            proto.Payload.Add(0);
            proto.Payload.Add(2);
               
            sendList.Clear();
            sendList.Add(proto);
            bool res = proto.Send_NoOpenDispose(sendList);
            if(res)
            {
               // Index 2 is the byte count, which follows the slave ID and function code. Two
               // registers at two bytes each give 4, so any other count leaves the result at
               // "Failed".
               byte retByte = proto.RXMessageBin[2];
               if(retByte == 4)  result = "Success";
            } // if(res)
            return result;
         });
      } // ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort)

      /// <summary>
      /// Probes the device at the given slave ID, since address 0 is broadcast and never answers.
      /// </summary>
      public Task<string> ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort,
                                       int slaveID, bool singleWire, string configStr, object userData)
      {
         // SingleWire is set on the shared Comms before delegating, and nothing here resets it for
         // later calls.
         _commsInterface.SingleWire = singleWire;
         // slaveID takes the place of the address parameter and is cast to byte, which keeps only
         // its low 8 bits, so 300 becomes 44.
         return ConnectAsync((byte)slaveID, parity, TimeoutSecs, baudRate, retries, connectionType, commPort, ipAddr, ipPort);
      } // ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort, int slaveID, bool singleWire, string configStr, object userData)

      public string DeviceName()
      {
         return _devName;
      } // DeviceName()

      public ObservableCollection<string> GetCommsTraffic()
      {
         throw new NotImplementedException();
      } // GetCommsTraffic()

      public string ReadConfiguration()
      {
         return "";
      } // ReadConfiguration()

      public int PercentDone()
      {
         return 100;
      } // PercentDone()
      #endregion // Implementation of IDevice

      #region
      //----------------------------------------------------------------------------------------
      public List<byte> ReadModbusHoldingRegs(int slaveID, int startAddr, byte numRegs)
      {
         // Relies on the link already set up by ConnectAsync or by the Comms passed to the
         // constructor; nothing is configured here.
         ModbusProto proto = new ModbusProto(_commsInterface);
         List<IMessage> sendList = new List<IMessage>();

         proto.MessageFormat = PacketFormat.ASCII_Frame;
         proto.SlaveID = (byte)slaveID;
         proto.TXCommand = 3;
         // Splits startAddr into big-endian bytes, so 4660 (0x1234) gives hi 18 and low 52. Values
         // above 65535 overflow the cast of the high byte.
         int hiAddr = startAddr / 256;
         int lowAddr = startAddr - (hiAddr * 256);
         proto.Payload.Clear();
         proto.Payload.Add((byte)hiAddr);
         proto.Payload.Add((byte)lowAddr);
         // The high byte of the quantity is fixed at 0, so the count is whatever fits in numRegs,
         // at most 255.
         proto.Payload.Add(0);
         proto.Payload.Add(numRegs);

         sendList.Add(proto);
         // The send result is ignored, so the caller gets RXMessageBin whatever happened and must
         // check the frame itself.
         proto.Send_NoOpenDispose(sendList);

         return proto.RXMessageBin;
      } // ReadModbusHoldingRegs(int slaveID, int startAddr, byte numRegs)

      public Task<List<byte>> ReadModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs)
      {
         throw new NotImplementedException();
      } // ReadModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs)

      public string WriteModbusHoldingRegs(int slaveID, int startAddr, byte numRegs, List<byte> byteData)
      {
         string result = "Failed";
         ModbusProto proto = new ModbusProto(_commsInterface);
         List<IMessage> sendList = new List<IMessage>();

         proto.MessageFormat = PacketFormat.ASCII_Frame;
         proto.SlaveID = (byte)slaveID;
         // Function code 16 writes multiple registers; the payload is address, quantity, byte
         // count and then the data.
         proto.TXCommand = 16;
         int hiAddr = startAddr / 256;
         int lowAddr = startAddr - (hiAddr * 256);
         proto.Payload.Clear();
         proto.Payload.Add((byte)hiAddr);
         proto.Payload.Add((byte)lowAddr);
         proto.Payload.Add(0);
         proto.Payload.Add(numRegs);
         // The byte count is numRegs*2 truncated to a byte, so numRegs of 128 or more wraps
         // around; 128 yields 0.
         proto.Payload.Add((byte)(numRegs * 2));
         // byteData is appended as given, and its length is not checked against the byte count.
         foreach (byte val in byteData)
         {
            proto.Payload.Add(val);
         }

         sendList.Add(proto);
         // "Success" reflects only the boolean from the send call; the content of the reply is not
         // inspected.
         if (proto.Send_NoOpenDispose(sendList))
         {
            result = "Success";
         }

         return result;
      } // WriteModbusHoldingRegs(int slaveID, int startAddr, byte numRegs, List<byte> byteData)

      public string WriteModbusHoldingRegsNoResponse(int slaveID, int startAddr, byte numRegs, List<byte> byteData)
      {
         string result = "Failed";
         ModbusProto proto = new ModbusProto(_commsInterface);
         List<IMessage> sendList = new List<IMessage>();

         proto.MessageFormat = PacketFormat.ASCII_Frame;
         proto.SlaveID = (byte)slaveID;
         proto.TXCommand = 16;
         int hiAddr = startAddr / 256;
         int lowAddr = startAddr - (hiAddr * 256);
         proto.Payload.Clear();
         proto.Payload.Add((byte)hiAddr);
         proto.Payload.Add((byte)lowAddr);
         proto.Payload.Add(0);
         proto.Payload.Add(numRegs);
         proto.Payload.Add((byte)(numRegs * 2));
         foreach (byte val in byteData)
         {
            proto.Payload.Add(val);
         }
         // Clearing ExpectsResponse is the only difference from WriteModbusHoldingRegs, so success
         // rests on the send call alone, with no reply to check.
         proto.ExpectsResponse = false;

         sendList.Add(proto);
         if (proto.Send_NoOpenDispose(sendList))
         {
            result = "Success";
         }

         return result;
      } // WriteModbusHoldingRegsNoResponse(int slaveID, int startAddr, byte numRegs, List<byte> byteData)

      public Task<string> WriteModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs, List<byte> byteData)
      {
         throw new NotImplementedException();
      } // WriteModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs, List<byte> byteData)
      #endregion
   } // public class Device : IDeviceEx
} // namespace ObmeRa
