using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuateLin.Framework.IniFile;
using QuateLin.Stonehenge;
using QuateLin.Modbus;
using ModbusDevice;

// The classes run one after another: each blocks threads while it waits for devices, and many at
// once would starve the shared thread pool that socket completions need.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusExplorer.Tests;

/// <summary>
/// Test helpers: the device stand-in on loopback, a socat pty pair, an openssl certificate, a
/// logger that keeps its lines, and an in-memory IDataAccess for server-side tests.
/// </summary>
public static class Fixture
{
    public const string Registers = """
        H 100 1 2 3 0x1234
        H 200 0x4142 0x4344
        I 10 7 8
        C 5 1 0 1
        D 3 1 1
        F 1 0 11 22 33
        H 40000 0x5375 0x6e53 1 66
        H 40070 103 50
        H 40122 0xFFFF 0
        """;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The device stand-in with the registers above; more arguments as its command line takes them.
    /// </summary>
    public static Device StartDevice(params string[] args)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, Registers);
        return Device.Start(["--registers", file, "--server-id", "DEV-7", "--id", "Vendor|Product|1.2", .. args]);
    }

    public static ModbusConnectionParameters Tcp(int port, string address = "127.0.0.1") =>
        new(IPAddress.Parse(address), (ushort)port, ModbusType.TCP);

    /// <summary>
    /// A pty pair under /dev made by socat; the device takes the first path, the client the second.
    /// </summary>
    public static Process PtyPair(string name)
    {
        // A killed socat leaves its links behind.
        File.Delete($"/dev/{name}0");
        File.Delete($"/dev/{name}1");
        var socat = Process.Start("socat", $"pty,raw,echo=0,link=/dev/{name}0 pty,raw,echo=0,link=/dev/{name}1")!;
        for (var i = 0; i < 50 && !File.Exists($"/dev/{name}1"); i++) Thread.Sleep(100);
        return socat;
    }

    /// <summary>
    /// A self-signed certificate made by openssl: PEM certificate and key, and a PKCS#12 file with
    /// the password "secret".
    /// </summary>
    public static (string Cert, string Key, string Pfx) Certificate()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {dir}/k.pem -out {dir}/c.pem -subj /CN=localhost -days 2");
        Run("openssl", $"pkcs12 -export -out {dir}/c.pfx -inkey {dir}/k.pem -in {dir}/c.pem -passout pass:secret");
        return ($"{dir}/c.pem", $"{dir}/k.pem", $"{dir}/c.pfx");
    }

    /// <summary>
    /// A listener on address:502 whose accept queue is full, so that connecting to it hangs.
    /// </summary>
    public static Socket Stall(string address)
    {
        var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Parse(address), 502));
        listener.Listen(0);
        using var filler = new TcpClient(address, 502);
        return listener;
    }

    private static void Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        process.WaitForExit();
    }
}

/// <summary>
/// The program's Stonehenge host in-process on a free port with its own logger and profile file,
/// driven as a browser does: GET a page, POST an action with a body of property paths.
/// </summary>
public sealed class Host : IDisposable
{
    public ListLogger Log { get; } = new();
    public string Ini { get; }
    private readonly StonehengeHost _host;
    private readonly HttpClient _http = new();

    public Host(string? ini = null)
    {
        _ = typeof(ModbusExplorer.ViewModels.ExplorerVm).Assembly;
        Ini = ini ?? Path.GetTempFileName();
        _host = new StonehengeHost(Log, Log, new Profile(Ini));
        _host.Start(Fixture.FreePort());
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_host.Port}/ViewModel/");
    }

    public JsonElement Get(string page) => Read(_http.GetAsync(page).Result);

    public JsonElement Post(string page, string action, object? body = null) =>
        Read(_http.PostAsync($"{page}/{action}", new StringContent(JsonSerializer.Serialize(body ?? new { }))).Result);

    /// <summary>GETs the page until the condition holds (an answer failing meanwhile is retried).</summary>
    public JsonElement Until(string page, Func<JsonElement, bool> condition)
    {
        for (var i = 0; i < 300; i++, Thread.Sleep(50))
        {
            try { if (Get(page) is var state && condition(state)) return state; }
            catch (HttpRequestException) { }
        }
        throw new TimeoutException(page);
    }

    private static JsonElement Read(HttpResponseMessage response) =>
        JsonDocument.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement;

    public void Dispose()
    {
        _host.Dispose();
        _http.Dispose();
    }
}

public class ListLogger : ILogger
{
    public List<string> Lines { get; } = [];
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Lines) Lines.Add(formatter(state, exception));
    }
}

/// <summary>
/// Registers and coils in memory, as a served unit's data.
/// </summary>
public class MemoryData : IDataAccess
{
    public ushort[] Holding { get; } = new ushort[1000];
    public bool[] Coils { get; } = new bool[1000];
    public int FailAt { get; set; } = -1;
    public bool IsConnected => true;
    public void Connect() { }
    public ModbusResult ReadCoils(ushort offset, ushort count) =>
        offset + count > Coils.Length ? ModbusResult.Failed(ModbusExceptionCode.IllegalDataAddress) : ModbusResult.Ok(Coils[offset..(offset + count)]);
    public ModbusResult ReadInputDiscretes(ushort offset, ushort count) => ReadCoils(offset, count);
    public ModbusResult ReadHoldingRegisters(ushort offset, ushort count) =>
        offset == FailAt || offset + count > Holding.Length ? ModbusResult.Failed(ModbusExceptionCode.IllegalDataAddress) : ModbusResult.Ok(Holding[offset..(offset + count)]);
    public ModbusResult ReadInputRegisters(ushort offset, ushort count) => ReadHoldingRegisters(offset, count);
    public ModbusResult WriteCoils(ushort offset, bool[] values) { values.CopyTo(Coils, offset); return ModbusResult.Ok(); }
    public ModbusResult WriteRegisters(ushort offset, ushort[] values) { values.CopyTo(Holding, offset); return ModbusResult.Ok(); }
    public ModbusResult ReportServerId() => ModbusResult.Failed();
    public ModbusResult ReadDeviceIdentification(ModbusReadDeviceIdCode readDeviceIdCode, byte objectId) => ModbusResult.Failed();
    public ModbusResult ReadFileRecord(ushort fileNumber, ushort startOffset, ushort length) => ModbusResult.Failed();
    public ModbusResult WriteFileRecord(ushort fileNumber, ushort startOffset, ushort length, ushort[] data) => ModbusResult.Failed();
    public ModbusResult ReadWriteRegisters(ushort readOffset, ushort readCount, ushort writeOffset, ushort[] writeValues) => ModbusResult.Failed();
}
