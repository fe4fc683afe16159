// Stand-in for the BellaNia device: console entry of the Modbus slave simulator (see Slave.cs and maps/*.txt).
// dotnet run --project stubs/DeviceSim -c Release -- --port /tmp/bellania-dev --map stubs/DeviceSim/maps/legacy.txt
//    [--baud 19200] [--parity None|Odd|Even|Mark|Space] [--echo] [--no-report-id] [--quiet]
// --map also takes a bare name (legacy) found in maps/ beside the program. Ends on Ctrl+C or SIGTERM.
using System.IO.Ports;
using System.Runtime.InteropServices;
using DeviceSim;

string port = null, map = "legacy";
bool quiet = false;
var options = new SlaveOptions();
try
{
   for (int i = 0; i < args.Length; i++)
   {
      switch (args[i])
      {
         case "--port": port = args[++i]; break;
         case "--map": map = args[++i]; break;
         case "--baud": options.Baud = int.Parse(args[++i]); break;
         case "--parity": options.Parity = Enum.Parse<Parity>(args[++i], true); break;
         case "--echo": options.Echo = true; break;
         case "--no-report-id": options.ReportId = false; break;
         case "--quiet": quiet = true; break;
         default: throw new ArgumentException("unknown argument " + args[i]);
      }
   }
   if (port == null) throw new ArgumentException("--port is required");
}
catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
{
   Console.Error.WriteLine("DeviceSim: " + ex.Message);
   Console.Error.WriteLine("usage: DeviceSim --port PATH [--map FILE|NAME] [--baud 19200] [--parity None] [--echo] [--no-report-id] [--quiet]");
   return 2;
}
if (!File.Exists(map))
{
   string named = Path.Combine(AppContext.BaseDirectory, "maps", map.EndsWith(".txt") ? map : map + ".txt");
   if (File.Exists(named)) map = named;
}

var slave = new Slave(map, options);
if (!quiet) slave.Log = line => Console.WriteLine(line);
slave.Start(port);
Console.WriteLine($"DeviceSim: slave ID {slave.SlaveID} on {port}, {options.Baud} {options.Parity}, map {map}" +
                  (options.Echo ? ", echo" : "") + (options.ReportId ? "" : ", no report-ID"));

using var stop = new ManualResetEventSlim();
using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
slave.Stop();
Console.WriteLine("DeviceSim: stopped");
return 0;
