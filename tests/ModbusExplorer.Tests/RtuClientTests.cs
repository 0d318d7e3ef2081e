/*
 * Runs the RTU client over a pty pair: the device process serves one end as its serial port, and
 * the client opens the other end. The client uses 9600 baud, even parity, 8 data bits and one stop
 * bit for unit 1, then runs the shared TCP operation checks. Also checks CRC rejection on a
 * hand-built frame, and that a missing port leaves the unit unconnected.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging.Abstractions;
using QuateLin.Modbus;
using QuateLin.Modbus.Rtu;

namespace ModbusExplorer.Tests;

/// <summary>The RTU client over a socat pty pair, the stand-in on the other end.</summary>
public class RtuClientTests
{
    static ConnectedUnit Connect(string port) => new ModbusRtuClient(NullLogger.Instance, new ModbusClientOptions())
        .Connect(new ModbusConnectionParameters(port, 9600, Parity.Even, 8, StopBits.One), 1);

    [Fact]
    public void OperationsGiveTheDeviceValues()
    {
        var socat = Fixture.PtyPair("ttyRtuT");
        try
        {
            using var device = Fixture.StartDevice("--serial", "/dev/ttyRtuT0");
            using var unit = Connect("/dev/ttyRtuT1");
            Assert.True(unit.IsConnected);
            TcpClientTests.AssertOperations(unit);
        }
        finally { socat.Kill(); socat.WaitForExit(); }
    }

    [Fact]
    public void FrameWithBadCrcIsNoAnswer()
    {
        using var request = new Function03ReadHoldingRegistersRequest(100, 2);
        byte[] frame = [1, 3, 4, 0, 1, 0, 2, 0x2B, 0x32];
        Assert.Null(ModbusResponse.FromRtuData(request, 1, new MemoryStream(frame)));
        // Changing byte 7 gives the matching CRC, so registers 1 and 2 are returned.
        frame[7] = 0x2A;
        Assert.Equal([1, 2], ModbusResponse.FromRtuData(request, 1, new MemoryStream(frame))!.Registers);
    }

    [Fact]
    public void MissingPortLeavesUnconnected() => Assert.False(Connect("/dev/ttyRtuNone").IsConnected);
}
