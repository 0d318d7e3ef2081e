/*
 * Runs the TCP client against a device process, plain and over TLS with and without a client
 * certificate, and checks how failures are reported. AssertOperations holds every client operation
 * together with the values the device process serves. RtuClientTests and UdpTests call it as well,
 * so its steps depend on their order: each write is read back, and later reads see earlier writes.
 * Connect gives answers a generous timeout and retries the connect once when the first attempt
 * fails.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QuateLin.Modbus;
using QuateLin.Modbus.Tcp;

namespace ModbusExplorer.Tests;

/// <summary>The TCP client, also over TLS, against the device stand-in.</summary>
public class TcpClientTests
{
    /// <summary>Every operation on the stand-in's values (see Fixture.Registers), writes read back.</summary>
    internal static void AssertOperations(ConnectedUnit u)
    {
        Assert.Equal([true, false, true], u.ReadCoils(5, 3).Coils);
        Assert.Equal([true, true], u.ReadInputDiscretes(3, 2).Coils);
        Assert.Equal([1, 2, 3, 0x1234], u.ReadHoldingRegisters(100, 4).Registers);
        Assert.Equal([7, 8], u.ReadInputRegisters(10, 2).Registers);
        // 20 is written alone, then 21 to 23, so the next read sees 20 to 23 as true, true, false,
        // true.
        Assert.True(u.WriteCoils(20, [true]).Success && u.WriteCoils(21, [true, false, true]).Success);
        Assert.Equal([true, true, false, true], u.ReadCoils(20, 4).Coils);
        Assert.True(u.WriteRegisters(300, [9]).Success && u.WriteRegisters(301, [10, 11]).Success);
        Assert.Equal([9, 10, 11], u.ReadHoldingRegisters(300, 3).Registers);
        Assert.Equal("DEV-7", u.ReportServerId().ServerId);
        Assert.Equal(["Vendor", "Product", "1.2"], u.ReadDeviceIdentification(ModbusReadDeviceIdCode.Basic, 0).DeviceIdentifications.Select(d => d.Value));
        Assert.Equal([11, 22, 33], u.ReadFileRecord(1, 0, 3).Registers);
        // Reads 200 to 201 while writing 4 and 5 at 310 to 311, which the next line reads back.
        Assert.Equal([0x4142, 0x4344], u.ReadWriteRegisters(200, 2, 310, [4, 5]).Registers);
        Assert.Equal([4, 5], u.ReadHoldingRegisters(310, 2).Registers);
        // more than RegisterLimit (the device takes at most 125 at once): chunks, joined
        var all = u.ReadHoldingRegisters(100, 250).Registers;
        Assert.Equal(250, all.Length);
        // Entries 100, 200 and 210 are registers 200, 300 and 310. They come from later chunks and
        // hold the values read or written above.
        Assert.Equal([1, 2, 3, 0x1234, 0x4142, 9, 4], [all[0], all[1], all[2], all[3], all[100], all[200], all[210]]);
    }

    // A busy machine can pass the first connect's 1 s: once more with the generous timeout that
    // answers get; short where none comes.
    internal static ConnectedUnit Connect(ModbusConnectionParameters p, byte id = 1, int timeout = 3000)
    {
        var unit = new ModbusTcpClient(NullLogger.Instance, new ModbusClientOptions { Retries = 2 }, "t").Connect(p, id);
        unit.ResponseTimeoutMs = timeout;
        if (!unit.IsConnected) unit.Connect();
        return unit;
    }

    [Fact]
    public void OperationsGiveTheDeviceValues()
    {
        // Port 0 lets the device pick a port, which TcpPort reports.
        using var device = Fixture.StartDevice("--tcp", "0");
        using var unit = Connect(Fixture.Tcp(device.TcpPort));
        AssertOperations(unit);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void OperationsWorkOverTls(bool clientCertificate)
    {
        var (cert, key, pfx) = Fixture.Certificate();
        using var device = Fixture.StartDevice("--tls", "0", "--cert", cert, "--key", key);
        var p = Fixture.Tcp(device.TlsPort) with { UseTLS = true };
        using var unit = Connect(clientCertificate ? p with { CertificateFilename = pfx, CertificatePassword = "secret" } : p);
        Assert.True(unit.IsConnected, unit.LastError);
        AssertOperations(unit);
    }

    [Fact]
    public void FailuresAreReported()
    {
        using var device = Fixture.StartDevice("--tcp", "0", "--size", "1000");
        using var unit = Connect(Fixture.Tcp(device.TcpPort));
        var illegal = unit.ReadHoldingRegisters(5000, 1);
        Assert.False(illegal.Success);
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, illegal.ModbusExceptionCode);

        // Unit 9 is not served, so the read ends in NoResponse after the short 300 ms timeout.
        using var stranger = Connect(Fixture.Tcp(device.TcpPort), 9, 300);
        Assert.Equal(ModbusResult.NoResponse(), stranger.ReadHoldingRegisters(100, 1));

        var client = new ModbusTcpClient(NullLogger.Instance, new ModbusClientOptions(), "t");
        // A free port has no listener, so the connect fails, and the unit and client report the
        // same error.
        using var closed = client.Connect(Fixture.Tcp(Fixture.FreePort()), 1);
        Assert.False(closed.IsConnected);
        Assert.NotEmpty(closed.LastError);
        Assert.Equal(closed.LastError, client.LastError);
    }
}
