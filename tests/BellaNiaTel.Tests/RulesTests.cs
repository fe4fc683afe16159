/*
 * Checks the Modbus CRC, the parity-name parser and the limits ReadModbus puts on its arguments,
 * without opening a working port.
 */
using System.IO.Ports;
using CommsLibNetX;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>Rules the jobs rest on, without a device.</summary>
    public class RulesTests
    {
        [Fact]
        public void ModbusCrcAppendsTheStandardCheckValueLowByteFirst()
        {
            var frame = "123456789".Select(c => (byte)c).ToList();
            MainViewModel.ModbusCRC(frame);
            // 0x4B37 is the CRC-16/MODBUS check value for the ASCII digits 1 to 9; it follows the
            // nine data bytes as 0x37 then 0x4B.
            Assert.Equal(new byte[] { 0x37, 0x4B }, frame.Skip(9));
        }

        [Theory]
        [InlineData("None", Parity.None)]
        [InlineData("Odd", Parity.Odd)]
        [InlineData("Even", Parity.Even)]
        [InlineData("Mark", Parity.Mark)]
        [InlineData("Space", Parity.Space)]
        public void StrToParityMapsEveryOfferedParity(string name, Parity parity)
        {
            Assert.Equal(parity, Utils.StrToParity(name));
        }

        [Fact]
        public void StrToParityRejectsAnUnknownName()
        {
            Assert.Throws<ArgumentException>(() => Utils.StrToParity("Bogus"));
        }

        [Fact]
        public void ReadModbusRejectsAZeroCountAndAnAddressPastTheRegisterSpace()
        {
            var comms = new Comms();
            Assert.Null(Utils.ReadModbus(comms, "/nonexistent", "19200", Parity.None, 0, 0, 1, false));
            // Address 65535 with count 2 would reach register 65536, past the 16-bit space; the
            // first call asks for zero registers.
            Assert.Null(Utils.ReadModbus(comms, "/nonexistent", "19200", Parity.None, 65535, 2, 1, false));
        }
    }
}
