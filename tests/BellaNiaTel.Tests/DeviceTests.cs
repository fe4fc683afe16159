/*
 * Runs ObmeRa.Device over a socat pty pair. One test puts a DeviceSim Slave on the device end,
 * writes two holding registers, reads them back and disconnects. The other leaves the device end
 * silent and expects both connect and read to fail.
 */
using System.IO.Ports;
using CommsLibNetX;
using DeviceSim;
using Xunit;

namespace BellaNiaTel.Tests
{
    /// <summary>ObmeRa.Device against the device stand-in over a pty pair.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own pty pair, killed
        /// in Dispose.
        /// </summary>
        private readonly PtyLine _line = new PtyLine();

        public void Dispose() => _line.Dispose();

        private static Task<string> Connect(ObmeRa.Device dev, string port, int slaveID) =>
            dev.ConnectAsync(0, Parity.None, 1, 19200, 1, "Serial", port, "", 0, slaveID, false, "", null);

        [Fact]
        public async Task ConnectsReadsBackWhatItWroteAndDisconnects()
        {
            var sim = new Slave(PtyLine.Map("legacy"));
            sim.Start(_line.DevicePort);
            try
            {
                var comms = new Comms();
                var dev = new ObmeRa.Device(comms);
                Assert.Equal("Success", await Connect(dev, _line.AppPort, 1));

                Assert.Equal("Success", dev.WriteModbusHoldingRegs(1, 3, 2, new List<byte> { 0x12, 0x34, 0xAB, 0xCD }));
                // The reply is slave 1, function 3, byte count 4, then the written bytes.
                Assert.Equal(new byte[] { 1, 3, 4, 0x12, 0x34, 0xAB, 0xCD }, dev.ReadModbusHoldingRegs(1, 3, 2));
                // Register 4 is the second one from address 3, so it holds 0xAB, 0xCD as a
                // big-endian value.
                Assert.Equal((ushort)0xABCD, sim.GetRegister(4));

                comms.DisposeConnection();
                Assert.False(comms.IsOpen);
            }
            finally
            {
                sim.Stop();
            }
        }

        [Fact]
        public async Task DeviceThatNeverAnswersFailsToConnectAndReadsNull()
        {
            var dev = new ObmeRa.Device(new Comms());
            Assert.Equal("Failed", await Connect(dev, _line.AppPort, 1));
            Assert.Null(dev.ReadModbusHoldingRegs(1, 0, 2));
        }
    }
}
