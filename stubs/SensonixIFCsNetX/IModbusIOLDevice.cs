// Stand-in for the outside interface library SensonixIFCsNetX: Modbus holding-register access.
namespace SensonixIFCsNetX
{
   public interface IModbusIOLDevice
   {
      List<byte> ReadModbusHoldingRegs(int slaveID, int startAddr, byte numRegs);
      Task<List<byte>> ReadModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs);
      string WriteModbusHoldingRegs(int slaveID, int startAddr, byte numRegs, List<byte> byteData);
      string WriteModbusHoldingRegsNoResponse(int slaveID, int startAddr, byte numRegs, List<byte> byteData);
      Task<string> WriteModbusHoldingRegsAsync(int slaveID, int startAddr, byte numRegs, List<byte> byteData);
   }
}
