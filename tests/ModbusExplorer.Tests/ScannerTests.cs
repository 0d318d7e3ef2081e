/*
 * Checks DeviceScanner and UnitScanner against device processes on loopback addresses outside
 * 127.0.0.x. Watch hooks a scanner's Found, Progress and Done events into fresh collections and a
 * reset event. A test can then wait on Done and inspect what was found and the highest progress
 * reported. Calling Watch again after a scan gives the next scan its own collections; the earlier
 * handlers stay attached.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using QuateLin.Modbus.Models;

namespace ModbusExplorer.Tests;

/// <summary>
/// The device scanner over the /24 of a loopback address, and the unit scanner.
/// </summary>
public class ScannerTests
{
    private static (ConcurrentBag<ModbusDeviceModel> Found, ConcurrentBag<int> Progress, ManualResetEventSlim Done) Watch(DeviceScanner scanner)
    {
        var events = (new ConcurrentBag<ModbusDeviceModel>(), new ConcurrentBag<int>(), new ManualResetEventSlim());
        scanner.Found += events.Item1.Add;
        scanner.Progress += events.Item2.Add;
        scanner.Done += events.Item3.Set;
        return events;
    }

    [Fact]
    public void ScanFindsTheDeviceOnItsNetworkAndNothingElsewhere()
    {
        using var device = Fixture.StartDevice("--address", "127.0.77.9", "--tcp", "502");
        using var scanner = new DeviceScanner();
        Assert.Contains(IPAddress.Loopback, scanner.IpAddresses);

        var (found, progress, done) = Watch(scanner);
        scanner.StartScanAddresses([IPAddress.Parse("127.0.77.9")]);
        Assert.True(done.Wait(20000));
        Assert.Equal(Fixture.Tcp(502, "127.0.77.9"), Assert.Single(found).Parameters);
        Assert.Equal(100, progress.Max());
        // IsActive gets up to a second to clear after Done.
        Assert.True(SpinWait.SpinUntil(() => !scanner.IsActive, 1000));

        (found, progress, done) = Watch(scanner);
        scanner.StartScanAddresses([IPAddress.Parse("127.0.78.9")]);
        Assert.True(done.Wait(20000));
        Assert.Empty(found);
        Assert.Equal(100, progress.Max());
    }

    [Fact]
    public void TerminateEndsAScanEarly()
    {
        // One host that never takes the connection keeps the scan from finishing for 500 ms.
        using var stall = Fixture.Stall("127.0.79.5");
        using var scanner = new DeviceScanner();
        var (_, progress, done) = Watch(scanner);
        scanner.StartScanAddresses([IPAddress.Parse("127.0.79.5")]);
        Assert.True(scanner.IsActive);
        // Waits up to 300 ms for a first progress value but does not require one.
        SpinWait.SpinUntil(() => !progress.IsEmpty, 300);

        scanner.Terminate();
        Assert.False(scanner.IsActive);
        Assert.True(done.IsSet);
        // DefaultIfEmpty lets Max give 0 when no progress was reported.
        Assert.InRange(progress.DefaultIfEmpty().Max(), 0, 99);
    }

    [Fact]
    public void UnitScanLogsTheServedUnits()
    {
        using var device = Fixture.StartDevice("--address", "127.0.80.3", "--tcp", "502", "--units", "1,5,9");
        var logger = new ListLogger();
        new UnitScanner(logger).ScanUnits(IPAddress.Parse("127.0.80.3"), 502);
        var units = logger.Lines.Select(l => Regex.Match(l, @"127\.0\.80\.3:502 unit (\d+) answers")).Where(m => m.Success);
        Assert.Equal([1, 5, 9], units.Select(m => int.Parse(m.Groups[1].Value)).Order());
    }
}
