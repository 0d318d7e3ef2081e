/* Stand-in Modbus device for tests and tries: one in-memory device served over
   Modbus TCP, UDP, TCP+TLS and RTU (serial). Own code, written from the Modbus spec. */
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace ModbusDevice;

public sealed class Device : IDisposable
{
    static readonly string[] Options = ["address", "tcp", "udp", "tls", "cert", "key", "serial", "units", "size", "registers", "server-id", "id"];
    readonly Server server;
    readonly HashSet<byte> units = [];
    readonly HashSet<IDisposable> open = [];
    volatile bool stopped;

    /// <summary>Ports actually bound (useful with port 0); 0 when the transport is off.</summary>
    public int TcpPort { get; private set; }
    public int UdpPort { get; private set; }
    public int TlsPort { get; private set; }

    Device(Server server) => this.server = server;

    /// <summary>Parses the command-line arguments, starts the listeners, returns once they listen.</summary>
    public static Device Start(string[] args)
    {
        var o = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--") || !Options.Contains(args[i][2..])) throw new ArgumentException($"unknown argument '{args[i]}'");
            if (i + 1 >= args.Length) throw new ArgumentException($"missing value for {args[i]}");
            o[args[i][2..]] = args[i + 1];
        }
        string? Get(string k, string? d = null) => o.TryGetValue(k, out var v) ? v : d;
        int Port(string k) => Server.Num(o[k]) is var p && p <= 65535 ? p : throw new ArgumentException($"bad port for --{k}");
        int size = Server.Num(Get("size", "65536")!);
        if (size < 1 || size > 65536) throw new ArgumentException("--size must be 1..65536");
        if (!IPAddress.TryParse(Get("address", "127.0.0.1"), out var ip)) throw new ArgumentException("bad --address");
        if (!new[] { "tcp", "udp", "tls", "serial" }.Any(o.ContainsKey)) throw new ArgumentException("give at least one of --tcp, --udp, --tls, --serial");
        if (o.ContainsKey("tls") && (Get("cert") is null || Get("key") is null)) throw new ArgumentException("--tls needs --cert and --key");

        var server = new Server(size, Get("server-id", "ModbusDevice")!, Get("id", "StandIn|ModbusDevice|1.0")!);
        if (Get("registers") is { } file) server.Load(file);
        var d = new Device(server);
        foreach (var u in Get("units", "1")!.Split(',', StringSplitOptions.TrimEntries))
            d.units.Add(Server.Num(u) is var n && n <= 255 ? (byte)n : throw new ArgumentException($"bad unit id '{u}'"));
        try
        {
            if (o.ContainsKey("tcp")) d.TcpPort = d.ListenTcp(ip, Port("tcp"), null);
            if (o.ContainsKey("tls")) d.TlsPort = d.ListenTcp(ip, Port("tls"), LoadCert(o["cert"], o["key"]));
            if (o.ContainsKey("udp")) d.UdpPort = d.ListenUdp(ip, Port("udp"));
            if (Get("serial") is { } path) d.OpenSerial(path);
        }
        catch { d.Dispose(); throw; }
        return d;
    }

    static X509Certificate2 LoadCert(string cert, string key)
    {
        using var pem = X509Certificate2.CreateFromPemFile(cert, key);
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null); // usable by SslStream everywhere
    }

    public void Dispose()
    {
        stopped = true;
        IDisposable[] all;
        lock (open) { all = [.. open]; open.Clear(); }
        foreach (var x in all) try { x.Dispose(); } catch { }
    }

    T Track<T>(T x) where T : IDisposable
    {
        lock (open) if (!stopped) { open.Add(x); return x; }
        x.Dispose();
        throw new ObjectDisposedException(nameof(Device));
    }

    void Untrack(IDisposable x) { lock (open) open.Remove(x); x.Dispose(); }

    void Run(string name, Action body) => new Thread(() =>
    {
        try { body(); }
        catch (Exception e) when (!stopped && e is not (IOException or SocketException or ObjectDisposedException)) { Console.WriteLine($"{name}: {e.Message}"); }
        catch { }
    }) { IsBackground = true, Name = name }.Start();

    /// <summary>Checks the unit id, answers the PDU (null: no answer) and logs one line.</summary>
    byte[]? Answer(string from, byte unit, byte[] pdu)
    {
        // Unit 0, the Modbus broadcast address, is ignored unless it is listed in --units, and
        // then it is answered. A Modbus serial server instead carries out a broadcast without
        // replying.
        if (!units.Contains(unit) || pdu.Length == 0) { Console.WriteLine($"{from} unit {unit}: ignored"); return null; }
        var a = server.Handle(pdu);
        Console.WriteLine($"{from} unit {unit} fc {pdu[0]}" + (a[0] >= 0x80 ? $" -> exception {a[1]}" : ""));
        return a;
    }

    static byte[] Mbap(byte[] head, byte[] pdu)
    {
        var r = new byte[7 + pdu.Length];
        Array.Copy(head, r, 4); // transaction id, protocol id
        r[4] = (byte)(pdu.Length + 1 >> 8); r[5] = (byte)(pdu.Length + 1); r[6] = head[6];
        pdu.CopyTo(r, 7);
        return r;
    }

    int ListenTcp(IPAddress ip, int port, X509Certificate2? cert)
    {
        var l = Track(new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp));
        if (cert != null) Track(cert);
        l.Bind(new IPEndPoint(ip, port));
        l.Listen(16);
        var kind = cert == null ? "tcp" : "tls";
        Console.WriteLine($"{kind} listening on {l.LocalEndPoint}");
        Run(kind, () =>
        {
            while (!stopped)
            {
                var c = Track(l.Accept());
                c.NoDelay = true;
                Run(kind, () => { try { Serve(c, cert, $"{kind} {c.RemoteEndPoint}"); } finally { Untrack(c); } });
            }
        });
        return ((IPEndPoint)l.LocalEndPoint!).Port;
    }

    void Serve(Socket c, X509Certificate2? cert, string from)
    {
        using Stream s = cert == null ? new NetworkStream(c, true) : new SslStream(new NetworkStream(c, true), false, (_, _, _, _) => true);
        if (s is SslStream ssl) // client certificate asked for, but any (or none) accepted
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = cert, ClientCertificateRequired = true });
        var head = new byte[7];
        while (!stopped)
        {
            s.ReadExactly(head);
            int len = head[4] << 8 | head[5];
            if (len < 2 || len > 254) return; // broken framing: drop the connection
            var pdu = new byte[len - 1];
            s.ReadExactly(pdu);
            if (head[2] != 0 || head[3] != 0) continue; // not Modbus
            if (Answer(from, head[6], pdu) is { } a) { s.Write(Mbap(head, a)); s.Flush(); }
        }
    }

    int ListenUdp(IPAddress ip, int port)
    {
        var u = Track(new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp));
        u.Bind(new IPEndPoint(ip, port));
        Console.WriteLine($"udp listening on {u.LocalEndPoint}");
        Run("udp", () =>
        {
            var buf = new byte[300];
            while (!stopped)
            {
                EndPoint from = new IPEndPoint(ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int n;
                try { n = u.ReceiveFrom(buf, ref from); }
                catch (SocketException) when (!stopped) { continue; }
                if (n < 8 || buf[2] != 0 || buf[3] != 0 || (buf[4] << 8 | buf[5]) != n - 6) continue;
                if (Answer($"udp {from}", buf[6], buf[7..n]) is { } a) u.SendTo(Mbap(buf, a), from);
            }
        });
        return ((IPEndPoint)u.LocalEndPoint!).Port;
    }

    void OpenSerial(string path)
    {
        // The baud rate is fixed at 9600; no argument changes it.
        var p = Track(new SerialPort(path, 9600, Parity.Even, 8, StopBits.One));
        try { p.Open(); }
        catch (ArgumentException) { Untrack(p); p = Track(new SerialPort(path, 9600, Parity.None, 8, StopBits.One)); p.Open(); } // a pty may refuse parity
        p.DiscardInBuffer();
        Console.WriteLine($"rtu listening on {path}");
        Run("rtu", () =>
        {
            var frame = new List<byte>();
            var clock = Stopwatch.StartNew();
            long last = 0;
            while (!stopped)
            {
                int n = p.BytesToRead;
                if (n > 0)
                {
                    var b = new byte[n];
                    n = p.Read(b, 0, n);
                    frame.AddRange(b.AsSpan(0, n));
                    last = clock.ElapsedMilliseconds;
                }
                else if (frame.Count > 0 && clock.ElapsedMilliseconds - last >= 5) // silence: frame complete
                {
                    if (Rtu([.. frame]) is { } a) { p.Write(a, 0, a.Length); p.BaseStream.Flush(); }
                    frame.Clear();
                }
                else Thread.Sleep(1);
            }
        });
    }

    byte[]? Rtu(byte[] f)
    {
        if (f.Length < 4 || Crc(f.AsSpan(0, f.Length - 2)) != (f[^2] | f[^1] << 8)) { Console.WriteLine($"rtu: dropped {f.Length} bytes (bad frame)"); return null; }
        if (Answer("rtu", f[0], f[1..^2]) is not { } a) return null;
        var r = new byte[a.Length + 3];
        r[0] = f[0];
        a.CopyTo(r, 1);
        ushort crc = Crc(r.AsSpan(0, r.Length - 2));
        r[^2] = (byte)crc; r[^1] = (byte)(crc >> 8);
        return r;
    }

    static ushort Crc(ReadOnlySpan<byte> data)
    {
        int c = 0xFFFF;
        foreach (var b in data)
        {
            c ^= b;
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? c >> 1 ^ 0xA001 : c >> 1;
        }
        return (ushort)c;
    }
}
