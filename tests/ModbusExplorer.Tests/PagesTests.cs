using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModbusDevice;
using QuateLin.Modbus;

namespace ModbusExplorer.Tests;

/// <summary>
/// The pages scan, peek, explorer and oss as the host serves them. The scan page offers
/// 127.0.0.1, so the devices here listen on port 502 of 127.0.0.24x, late in its scan.
/// </summary>
public class PagesTests
{
    /// <summary>Starts a device on address:502 and scans 127.0.0.0/24 on the scan page; the found device's id.</summary>
    private static (Device Device, string Id) Scan(Host host, string address)
    {
        var device = Fixture.StartDevice("--address", address, "--tcp", "502", "--units", "1,5,9");
        Assert.Contains("127.0.0.1", host.Get("scan").GetProperty("IpAddresses").EnumerateArray().Select(a => a.GetProperty("IpAddress").GetString()));
        host.Post("scan", "SelectIpAddress?ipAddress=127.0.0.1&selected=true");
        host.Post("scan", "StartDeviceScan");
        var page = host.Until("scan", p => !p.GetProperty("DeviceScannerActive").GetBoolean());
        // Single fails the test if the address is found zero times or more than once.
        var found = page.GetProperty("Devices").EnumerateArray().Single(d => d.GetProperty("Parameters").GetProperty("IPAddress").GetString() == address);
        return (device, found.GetProperty("Id").GetString()!);
    }

    [Fact]
    public void StartLogsExtensionsAndScanPageFindsAndStops()
    {
        using var host = new Host();
        foreach (var name in new[] { "FormControls", "AppDialog", "Mermaid" })
            Assert.Contains($"Stonehenge extension {name}", host.Log.Lines);
        // Disposing the Device field stops the process when the test ends.
        using var device = Scan(host, "127.0.0.241").Device;

        // 64 hosts that never take the connection keep a scan going for a second at least.
        var stalls = Enumerable.Range(150, 64).Select(i => Fixture.Stall($"127.0.0.{i}")).ToList();
        host.Post("scan", "StartDeviceScan");
        // Stop is posted right after start, while the stalled hosts still hold the scan open, so
        // the returned state cannot show a finished scan.
        var page = host.Post("scan", "StopDeviceScan");
        // The stalls are released only after the stop, so the scan cannot end on its own first.
        stalls.ForEach(s => s.Dispose());
        Assert.False(page.GetProperty("DeviceScannerActive").GetBoolean());
        // Progress below 100 shows the scan was cut short.
        Assert.InRange(page.GetProperty("Progress").GetInt32(), 0, 99);
    }

    [Fact]
    public void AddDevicePutsItIntoExplorer()
    {
        using var host = new Host();
        var (device, id) = Scan(host, "127.0.0.242");
        // Deconstruction does not dispose the device, so it is bound here for disposal.
        using var _ = device;
        var page = host.Post("scan", $"AddDevice?deviceId={id}");
        Assert.Equal("ExplorerVm", page.GetProperty("Page").GetString());
        Assert.Contains(id, page.GetProperty("Devices").EnumerateArray().Select(d => d.GetProperty("Id").GetString()));
    }

    [Fact]
    public void UnitScanLogsTheServedUnits()
    {
        using var host = new Host();
        var (device, id) = Scan(host, "127.0.0.243");
        using var _ = device;
        host.Post("scan", $"SelectDevice?deviceId={id}");
        host.Post("scan", "StartUnitScan");
        // The unit scan reports through log lines. The pattern keeps only this test's address, and
        // Order makes the check independent of the order of the answers.
        var units = host.Log.Lines.Select(l => Regex.Match(l, @"127\.0\.0\.243:502 unit (\d+) answers")).Where(m => m.Success);
        Assert.Equal([1, 5, 9], units.Select(m => int.Parse(m.Groups[1].Value)).Order());
    }

    [Fact]
    public void PeekShowsWordsAndTypedValues()
    {
        using var host = new Host();
        var (device, id) = Scan(host, "127.0.0.244");
        using var _ = device;
        host.Post("scan", $"SelectDevice?deviceId={id}");
        var page = host.Post("scan", "PeekValue");
        Assert.Equal(("PeekVm", "TCP 127.0.0.244:502"), (page.GetProperty("Page").GetString(), page.GetProperty("DeviceName").GetString()));

        // Posts the body to the peek page and returns its Registers text and Message.
        string[] Read(object body)
        {
            var state = host.Post("peek", "ReadHoldingRegister", body);
            return [state.GetProperty("Registers").GetString()!, state.GetProperty("Message").GetString()!];
        }
        Assert.Equal(["0001", "1"], Read(new { UnitId = "1", Address = "100", Type = (int)ModbusDataType.UInt16 }));
        // Size 2 reads two registers, shown as hex words; the message is their ASCII bytes 0x41 to
        // 0x44.
        Assert.Equal(["4142, 4344", "ABCD"], Read(new { Address = "200", Type = (int)ModbusDataType.String, Size = "2" }));
        // A unit id of 300 does not fit a byte, so no registers are shown.
        Assert.Equal(["", "Invalid Unit ID"], Read(new { UnitId = "300" }));
        Assert.Equal("ExplorerVm", host.Post("peek", "Close").GetProperty("Page").GetString());
    }

    [Fact]
    public void OssPageListsTheBomComponents()
    {
        // As in the program, the entry assembly is ModbusExplorer (here it would be the test host).
        Assembly.SetEntryAssembly(typeof(ViewModels.OssVm).Assembly);
        using var host = new Host();
        var components = host.Get("oss").GetProperty("Components").EnumerateArray().ToArray();
        var names = components.Select(c => c.GetProperty("Name").GetString()!).ToArray();
        // The raw JSON pins the property order and the exact name, version and license of one
        // component.
        Assert.Contains(components, c => c.GetRawText() == """{"Name":"Microsoft.Extensions.Logging","Version":"10.0.8","License":"MIT"}""");
        Assert.DoesNotContain(names, n => n.StartsWith("System."));
        // The names must already be in sorted order.
        Assert.Equal(names.Order(), names);
    }
}
