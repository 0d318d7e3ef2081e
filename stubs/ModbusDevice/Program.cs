/* Stand-in Modbus device for tests and tries (own code, written from the Modbus spec): runs Device until Ctrl+C / SIGTERM. */
using System.Runtime.InteropServices;

namespace ModbusDevice;

static class Program
{
    static int Main(string[] args)
    {
        Device device;
        try { device = Device.Start(args); }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            if (e is ArgumentException) Console.Error.WriteLine("usage: ModbusDevice [--address IP] [--tcp PORT] [--udp PORT] [--tls PORT --cert PEM --key PEM] [--serial PATH] [--units 1,2] [--size N] [--registers FILE] [--server-id TEXT] [--id \"Vendor|Product|Revision|Url|Name|Model|App\"]");
            return e is ArgumentException ? 2 : 1;
        }
        using (device)
        {
            using var done = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
        }
        return 0;
    }
}
