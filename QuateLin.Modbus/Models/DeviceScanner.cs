/*
 * StartScanAddresses ends any running scan, builds the distinct host list, and then runs up to 32
 * TCP connect probes at once on a background task, each with 500 ms to succeed. Found is raised
 * for each host that accepts, and Progress after each probe with the percent done. Done is raised
 * when the loop finishes or is cancelled. These events run on pool threads, not on the caller's
 * thread. Terminate cancels the shared token source and then waits for the task.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuateLin.Modbus.Models;

/// <summary>
/// Looks for Modbus TCP devices in the background: every host 1..254 of each given address's /24
/// network is tried on port 502, and one that takes the connection is found.
/// </summary>
public sealed class DeviceScanner : IDisposable
{
    private const ushort ModbusPort = 502;
    private CancellationTokenSource? _cancel;
    private Task? _scan;

    public event Action<int>? Progress;
    public event Action<ModbusDeviceModel>? Found;
    public event Action? Done;

    public bool IsActive => _scan is { IsCompleted: false };

    /// <summary>
    /// This machine's IPv4 addresses, loopback included.
    /// </summary>
    public IPAddress[] IpAddresses => NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
        .ToArray();

    public void StartScanAddresses(IPAddress[] addresses)
    {
        Terminate();
        var cancel = _cancel = new CancellationTokenSource();
        // Keeps the first three bytes of each address and appends 1 to 254, so a.b.c.d gives
        // a.b.c.1 to a.b.c.254; two addresses in one /24 give the same hosts, which Distinct
        // drops.
        var hosts = addresses
            .SelectMany(a => Enumerable.Range(1, 254).Select(host => new IPAddress([..a.GetAddressBytes()[..3], (byte)host])))
            .Distinct()
            .ToArray();
        var probed = 0;
        _scan = Task.Run(async () =>
        {
            try
            {
                var options = new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = cancel.Token };
                await Parallel.ForEachAsync(hosts, options, async (host, token) =>
                {
                    if (await Probe(host, token))
                    {
                        Found?.Invoke(new ModbusDeviceModel { Parameters = new ModbusConnectionParameters(host, ModbusPort, ModbusType.TCP) });
                    }
                    // The lock keeps the shared counter right across parallel probes; with 254
                    // hosts, the 127th probe reports 50.
                    lock (hosts)
                    {
                        Progress?.Invoke(++probed * 100 / hosts.Length);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // terminated
            }
            Done?.Invoke();
        });
    }

    private static async Task<bool> Probe(IPAddress host, CancellationToken token)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A host that neither accepts nor refuses within 500 ms counts as not found.
        timeout.CancelAfter(500);
        try
        {
            await client.ConnectAsync(host, ModbusPort, timeout.Token);
            return true;
        }
        catch (Exception)
        {
            // Refusal, timeout and cancellation all end here as not found.
            return false;
        }
    }

    /// <summary>
    /// Stops a running scan and returns when it has ended.
    /// </summary>
    public void Terminate()
    {
        _cancel?.Cancel();
        _scan?.Wait(TimeSpan.FromSeconds(5));
    }

    public void Dispose()
    {
        Terminate();
        _cancel?.Dispose();
    }
}
