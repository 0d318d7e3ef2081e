/*
 * Tests the explorer page's new-device dialog through the in-process Host. Each test opens the
 * dialog with AddNewDevice, fills its fields by POSTing bodies of "NewDevice."-prefixed property
 * paths, calls its actions and reads the dialog back from the JSON the host answers. The first
 * test reaches a test device over TCP, TLS, UDP and a socat serial pair and checks the validation
 * messages. The second test adds a device, checks the duplicate message, and restarts the host on
 * the same profile file to see the saved values come back.
 */
using System.Text.Json;

namespace ModbusExplorer.Tests;

/// <summary>
/// The new-device dialog of the explorer page, as the host serves it.
/// </summary>
public class NewDeviceDlgTests
{
    /// <summary>
    /// The prefix makes the host set properties of the page's NewDevice object rather than of the
    /// page, so ("Port", 502) becomes "NewDevice.Port": 502.
    /// </summary>
    private static Dictionary<string, object> Body(params (string Path, object Value)[] values) =>
        values.ToDictionary(v => "NewDevice." + v.Path, v => v.Value);

    private static JsonElement Dialog(JsonElement page) => page.GetProperty("NewDevice");

    private static string Message(JsonElement page) => Dialog(page).GetProperty("Message").GetString()!;

    /// <summary>
    /// List entries come either as plain strings or as objects with a Text member, as
    /// SelectionValue serializes, and both give their text.
    /// </summary>
    private static IEnumerable<string?> Texts(JsonElement list) => list.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetProperty("Text").GetString());

    private static JsonElement Show(Host host)
    {
        // The GET opens the explorer page, and the POST calls AddNewDevice on that same open page.
        host.Get("explorer");
        var dialog = Dialog(host.Post("explorer", "AddNewDevice"));
        Assert.True(dialog.GetProperty("Visible").GetBoolean());
        return dialog;
    }

    [Fact]
    public void ShowFillsTheListsAndIdentifyReachesEveryTransport()
    {
        // The finally block kills socat whatever the outcome, so the pty pair does not outlive the
        // test.
        var socat = Fixture.PtyPair("ndd");
        try
        {
            var (cert, key, pfx) = Fixture.Certificate();
            // The device takes /dev/ndd0, and the client below uses /dev/ndd1; ports are read back
            // from the device as TcpPort, TlsPort and UdpPort.
            using var device = Fixture.StartDevice("--tcp", "0", "--udp", "0", "--tls", "0", "--cert", cert, "--key", key, "--serial", "/dev/ndd0");
            using var host = new Host();
            var dialog = Show(host);
            Assert.Equal(["TCP", "TLS", "UDP", "RTU", "ASC"], Texts(dialog.GetProperty("Types")));
            Assert.Contains("9600", Texts(dialog.GetProperty("BaudRate").GetProperty("Values")));
            Assert.Contains("7E1", Texts(dialog.GetProperty("Format").GetProperty("Values")));
            Assert.Contains("SunSpec Common Model", Texts(dialog.GetProperty("AvailableProfiles")));

            // connectionType counts from 1 in the order of Types, so 1 is TCP and 5 is ASC.
            string Identify(int type, params (string, object)[] values)
            {
                host.Post("explorer", $"NewDevice.ChangeType?connectionType={type}");
                return Message(host.Post("explorer", "NewDevice.IdentifyDevice", Body(values)));
            }
            Assert.Equal("ID = Vendor, Product, 1.2", Identify(1, ("Address", "127.0.0.1"), ("Port", device.TcpPort)));
            Assert.Equal("ID = Vendor, Product, 1.2", Identify(2, ("Port", device.TlsPort), ("CertFile", pfx), ("CertPass", "secret")));
            Assert.Equal("ID = Vendor, Product, 1.2", Identify(3, ("Port", device.UdpPort)));
            // The serial answer shows the --server-id the device was started with, not its
            // identification.
            Assert.Equal("ID = DEV-7", Identify(4, ("SerialPort.Value", "/dev/ndd1"), ("BaudRate.Value", "9600"), ("Format.Value", "8E1")));

            Assert.Equal("Invalid address", Identify(1, ("Address", "127.0.0.300")));
            // The address is set back to a valid one so that the check reaches the format, whose 9
            // data bits are out of range.
            Assert.Equal("Data bits has to be 5 .. 8", Identify(1, ("Address", "127.0.0.1"), ("Format.Value", "9N1")));
            // For ASCII, ChangeType alone sets the message.
            Assert.Equal("Modbus type ASCII not supported", Message(host.Post("explorer", "NewDevice.ChangeType?connectionType=5")));
        }
        finally { socat.Kill(); socat.WaitForExit(); }
    }

    [Fact]
    public void OkAddsTheSunSpecDeviceAndTheSettingsOutliveARestart()
    {
        using var device = Fixture.StartDevice("--tcp", "0");
        // Both Ok calls post this same body, so the second one hits the duplicate check.
        var body = Body(("Name.Value", "inverter"), ("Address", "127.0.0.1"), ("Port", device.TcpPort), ("Profile", "SunSpec Common Model"), ("AddSunSpecModels", true));
        // Declared outside the using block, so that the second host reads the profile the first
        // one wrote.
        string ini;
        using (var host = new Host())
        {
            ini = host.Ini;
            Show(host);
            var page = host.Post("explorer", "NewDevice.Ok", body);
            Assert.False(Dialog(page).GetProperty("Visible").GetBoolean());
            var added = Assert.Single(page.GetProperty("Devices").EnumerateArray());
            Assert.Equal("inverter", added.GetProperty("Name").GetString());
            Assert.Equal(["SunSpec Common", "SunSpec model 103"], added.GetProperty("Units").EnumerateArray().Select(u => u.GetProperty("Name").GetString()));

            Show(host);
            Assert.Equal("Device already exists as inverter", Message(host.Post("explorer", "NewDevice.Ok", body)));
            // An unnamed try leaves other last-used values behind.
            host.Post("explorer", "NewDevice.IdentifyDevice", Body(("Name.Value", ""), ("Port", 1), ("Profile", "")));
            Assert.False(Dialog(host.Post("explorer", "NewDevice.Cancel")).GetProperty("Visible").GetBoolean());
        }

        // The new host reads only the profile file, so everything checked on it was saved there.
        using var again = new Host(ini);
        var dialog = Show(again);
        Assert.Contains("inverter", Texts(dialog.GetProperty("Name").GetProperty("Values")));
        // Port 1 comes from the unnamed try, so the last-used port is saved even without a name.
        Assert.Equal(1, dialog.GetProperty("Port").GetInt32());
        // Choosing the saved name brings back that device's port and profile in place of the
        // last-used ones.
        dialog = Dialog(again.Post("explorer", "NewDevice.Name.ValueChanged?value=inverter"));
        Assert.Equal((device.TcpPort, "SunSpec Common Model"), (dialog.GetProperty("Port").GetInt32(), dialog.GetProperty("Profile").GetString()));
    }
}
