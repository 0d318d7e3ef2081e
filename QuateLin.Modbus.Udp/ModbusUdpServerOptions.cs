/*
 * Holds the settings for a UDP Modbus server, adding a bind address, port, and IP allow and deny
 * lists to the shared server options; Default binds every interface on port 502.
 */
using System.Collections.Generic;
using System.Net;

namespace QuateLin.Modbus.Udp;

public record ModbusUdpServerOptions : ModbusServerOptions
{
    public required IPAddress ServerAddress { get; init; } = IPAddress.Loopback;
    public required ushort Port { get; init; }

    /// <summary>
    /// Both lists start empty and, unlike the init-only address and port, can be replaced after
    /// construction.
    /// </summary>
    public List<IPAddress> AllowList { get; set; } = [];
    public List<IPAddress> DenyList { get; set; } = [];

    /// <summary>
    /// Every local address, on 502, the standard Modbus port.
    /// </summary>
    public static ModbusUdpServerOptions Default => new()
    {
        ServerAddress = IPAddress.Any,
        Port = 502
    };
}
