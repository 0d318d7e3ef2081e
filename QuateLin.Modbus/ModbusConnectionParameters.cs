/*
 * Holds the settings for either a network link (TCP or UDP) or a serial RTU link. Each constructor
 * sets ConnectionType and fills only the settings for that link type. The other link type's
 * settings keep their defaults. ToString checks ConnectionType and formats only the settings that
 * apply to that type.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;

namespace QuateLin.Modbus;

/// <summary>
/// Connection settings for communication
/// </summary>
public record ModbusConnectionParameters
{
    public ModbusType ConnectionType { get; init; } = ModbusType.TCP;
    public bool CheckConnection { get; init; } = true;

    //  TCP / TLS
    public string IPAddress { get; init; } = "127.0.0.1";
    public ushort IPPort { get; init; } = 502;
    public bool UseTLS { get; init; }
    public string CertificateFilename { get; init; } = string.Empty;
    public string CertificatePassword { get; init; } = string.Empty;

    //  RTU
    public string SerialPort { get; init; } = string.Empty;
    public int BaudRate { get; init; } = 9600;
    public Parity Parity { get; init; } = Parity.Even;
    public int DataBits { get; init; } = 8;
    public StopBits StopBits { get; init; } = StopBits.One;

    public ModbusConnectionParameters()
    {
    }

    //  TCP and UDP
    public ModbusConnectionParameters(IPAddress ipAddress, ushort ipPort, ModbusType connectionType)
    {
        ConnectionType = connectionType;
        // The address is kept as its text form rather than as an IPAddress object.
        IPAddress = ipAddress.ToString();
        IPPort = ipPort;
    }

    //  RTU
    public ModbusConnectionParameters(string serialPort, int baudRate)
    {
        ConnectionType = ModbusType.RTU;
        SerialPort = serialPort;
        BaudRate = baudRate;
    }

    public ModbusConnectionParameters(string serialPort, int baudRate,
        Parity parity, int dataBits, StopBits stopBits)
        : this(serialPort, baudRate)
    {
        // This is already set by the chained two-argument constructor. After that, only the
        // framing values are applied.
        ConnectionType = ModbusType.RTU;
        Parity = parity;
        DataBits = dataBits;
        StopBits = stopBits;
    }

    public override string ToString()
    {
        if (ConnectionType == ModbusType.RTU)
        {
            // This takes the first letter of the enum name, so Parity.Even becomes 'E' and
            // Parity.None becomes 'N'.
            var parText = Parity.ToString().First();
            // Any StopBits value not listed in the switch is shown as "0".
            var stopText = StopBits switch
            {
                StopBits.None => "0",
                StopBits.One => "1",
                StopBits.OnePointFive => "1.5",
                StopBits.Two => "2",
                _ => "0"
            };

            // With port "COM3" and the defaults, this gives "COM3:9600,8E1".
            return $"{SerialPort}:{BaudRate},{DataBits}{parText}{stopText}";
        }

        return $"{ConnectionType.ToString().ToUpper()} {IPAddress}:{IPPort}";
    }
}
