// Stand-in for the outside interface library SensonixIFCsNetX: the device interface.
using System.Collections.ObjectModel;
using System.IO.Ports;

namespace SensonixIFCsNetX
{
   public interface IDeviceEx
   {
      bool Connected { get; set; }
      bool Configure(string configStr);
      Task<string> ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort);
      Task<string> ConnectAsync(byte address, Parity parity, int TimeoutSecs, int baudRate, int retries, string connectionType, string commPort, string ipAddr, int ipPort,
                                int slaveID, bool singleWire, string configStr, object userData);
      string DeviceName();
      ObservableCollection<string> GetCommsTraffic();
      string ReadConfiguration();
      int PercentDone();
   }
}
