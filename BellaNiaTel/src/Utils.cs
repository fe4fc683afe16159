using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using CommsLibNetX;

namespace BellaNiaTel
{
    /// <summary>
    /// Helpers of the Modbus register pages. ReadModbus and WriteModbus take the protocol address
    /// (0-based, as it goes into the request), the same as Device.ReadModbusHoldingRegs.
    /// </summary>
    public static class Utils
    {
        private const byte ReadHoldingRegs = 3;
        private const byte WriteMultipleRegs = 16;

        /// <summary>Maps a parity name ("None", "Odd", "Even", "Mark", "Space"; any case).</summary>
        public static Parity StrToParity(string parity)
        {
            switch (parity?.ToLowerInvariant())
            {
                case "none": return Parity.None;
                case "odd": return Parity.Odd;
                case "even": return Parity.Even;
                case "mark": return Parity.Mark;
                case "space": return Parity.Space;
                default: throw new ArgumentException($"Unknown parity '{parity}'", nameof(parity));
            }
        }

        /// <summary>
        /// Reads numRegs holding registers from startAddr (function 3, RTU). Returns the reply
        /// [addr, 3, byte count, data...], or null when nothing valid came back.
        /// </summary>
        public static List<byte> ReadModbus(Comms comms, string port, string baud, Parity parity, uint startAddr, byte numRegs, int slaveID, bool singleWire)
        {
            if (numRegs == 0 || startAddr + numRegs > 0x10000)
            {
                return null;
            }
            var msg = NewRequest(comms, port, baud, parity, slaveID, singleWire, ReadHoldingRegs, startAddr, numRegs);
            if (!msg.Send_NoOpenDispose(new List<IMessage> { msg }))
            {
                return null;
            }
            var reply = msg.RXMessageBin;
            // A short or mismatched byte count would make the callers read past the data.
            return (reply != null && reply.Count >= 3 + 2 * numRegs && reply[2] == 2 * numRegs) ? reply : null;
        }

        /// <summary>
        /// Writes numRegs holding registers from startAddr (function 16, RTU); data holds two bytes
        /// per register, high byte first. True when the device confirmed the write.
        /// </summary>
        public static bool WriteModbus(Comms comms, string port, string baud, Parity parity, uint startAddr, byte numRegs, int slaveID, List<byte> data, bool singleWire)
        {
            if (numRegs == 0 || startAddr + numRegs > 0x10000 || data == null || data.Count != 2 * numRegs)
            {
                return false;
            }
            var msg = NewRequest(comms, port, baud, parity, slaveID, singleWire, WriteMultipleRegs, startAddr, numRegs);
            msg.Payload.Add((byte)(2 * numRegs));
            msg.Payload.AddRange(data);
            return msg.Send_NoOpenDispose(new List<IMessage> { msg });
        }

        /// <summary>Configures the port and builds a request: address then register count, each big-endian.</summary>
        private static ModbusProto NewRequest(Comms comms, string port, string baud, Parity parity, int slaveID, bool singleWire, byte function, uint startAddr, byte numRegs)
        {
            comms.ConfigureCommsWEcho(Comms.TimeoutPolicy.NoTimeout, 0, port, Comms.ConnectionType.Serial, 1, int.Parse(baud), new List<int> { 1000 },
                                      parity, CancellationToken.None, "", 0, singleWire);
            var msg = new ModbusProto(comms);
            msg.Start();
            msg.MessageFormat = Comms.PacketFormat.RTU;
            msg.SlaveID = (byte)slaveID;
            msg.TXCommand = function;
            msg.Payload.Add((byte)(startAddr >> 8));
            msg.Payload.Add((byte)startAddr);
            msg.Payload.Add(0);
            msg.Payload.Add(numRegs);
            return msg;
        }
    }
}
