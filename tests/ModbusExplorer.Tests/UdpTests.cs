/*
 * Checks the UDP client against a device process, and the UDP server serving ModbusUnits. In the
 * serving test the server's unit 1 wraps a TCP ConnectedUnit, so each UDP request is carried out
 * over TCP on the device process, and the server's change events are recorded. The list test
 * starts a server over MemoryData for each option set and reads one register through it.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using QuateLin.Modbus;
using QuateLin.Modbus.Udp;

namespace ModbusExplorer.Tests;

/// <summary>The UDP client against the stand-in, and the UDP server serving units.</summary>
public class UdpTests
{
    // Answers come through thread-pool callbacks, late while parallel tests block the pool: a
    // generous timeout; the test that expects no answer sets it short.
    static ConnectedUnit Connect(int port, byte id)
    {
        var unit = new ModbusUdpClient(NullLogger.Instance, new ModbusClientOptions { Retries = 1 }, "u")
            .Connect(new ModbusConnectionParameters(IPAddress.Loopback, (ushort)port, ModbusType.UDP), id);
        unit.ResponseTimeoutMs = 3000;
        return unit;
    }

    [Fact]
    public void ClientOperationsGiveTheDeviceValues()
    {
        using var device = Fixture.StartDevice("--udp", "0");
        // UDP has no connection to hold open, so the unit is used as Connect returns it.
        TcpClientTests.AssertOperations(Connect(device.UdpPort, 1));
    }

    [Fact]
    public void ServerAnswersThroughItsUnits()
    {
        using var device = Fixture.StartDevice("--tcp", "0");
        using var tcp = TcpClientTests.Connect(Fixture.Tcp(device.TcpPort));
        var port = Fixture.FreePort();
        using var server = new ModbusUdpServer("s", NullLogger.Instance, [new ModbusUnit(tcp, 1)],
            new ModbusUdpServerOptions { ServerAddress = IPAddress.Loopback, Port = (ushort)port });
        var changes = new List<string>();
        server.UnitRegistersChanged += (u, a) => changes.Add($"R{u}:{a}");
        server.UnitCoilsChanged += (u, a) => changes.Add($"C{u}:{a}");
        Assert.True(server.Start());

        // a datagram too short for a request is dropped, and the server goes on serving
        using (var junk = new System.Net.Sockets.UdpClient()) junk.Send([1, 2, 3], 3, new IPEndPoint(IPAddress.Loopback, port));
        var unit = Connect(port, 1);
        // The read arrives after the junk datagram, which shows the server kept serving.
        Assert.Equal([1, 2, 3, 0x1234], unit.ReadHoldingRegisters(100, 4).Registers);
        Assert.True(unit.IsConnected);
        Assert.True(unit.WriteRegisters(300, [5, 6]).Success);
        Assert.True(unit.WriteCoils(20, [true, true]).Success);
        Assert.Equal([5, 6], unit.ReadHoldingRegisters(300, 2).Registers);
        Assert.Equal([true, true, false], unit.ReadCoils(20, 3).Coils);
        // There is one event per write, with its start address, on unit 1.
        Assert.Equal(["R1:300", "C1:20"], changes);

        var stranger = Connect(port, 9).ReadHoldingRegisters(100, 1);
        Assert.False(stranger.Success);
        Assert.NotEqual(ModbusResult.NoResponse(), stranger);

        server.Terminate();
        unit.ResponseTimeoutMs = 300;
        // After Terminate no answer comes, so the timeout is cut to 300 ms to keep the wait short.
        Assert.Equal(ModbusResult.NoResponse(), unit.ReadHoldingRegisters(100, 1));
    }

    [Fact]
    public void ServerAnswersOnlyTheHostsItsListsAllow()
    {
        var options = new ModbusUdpServerOptions { ServerAddress = IPAddress.Loopback, Port = (ushort)Fixture.FreePort() };
        // Each call starts and disposes its own server on the same port, so the cases cannot
        // answer for one another.
        ModbusResult Read(ModbusUdpServerOptions listed, int timeout)
        {
            using var server = new ModbusUdpServer("s", NullLogger.Instance, [new ModbusUnit(new MemoryData(), 1)], listed);
            Assert.True(server.Start());
            var unit = Connect(options.Port, 1);
            unit.ResponseTimeoutMs = timeout;
            return unit.ReadHoldingRegisters(0, 1);
        }

        Assert.True(Read(options with { AllowList = [IPAddress.Loopback] }, 3000).Success);
        Assert.Equal(ModbusResult.NoResponse(), Read(options with { AllowList = [IPAddress.Parse("127.0.0.2")] }, 300));
        // A deny entry overrides an allow entry for the same address.
        Assert.Equal(ModbusResult.NoResponse(), Read(options with { AllowList = [IPAddress.Loopback], DenyList = [IPAddress.Loopback] }, 300));
    }
}
