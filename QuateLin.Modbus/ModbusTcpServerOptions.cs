using System;
using System.Net;

namespace QuateLin.Modbus;

//! Modbus TCP server options
/// <remarks>
/// The server will accept connections from any IP address on port 502 if no restrictions are set
/// by AllowList and DenyList.
/// AllowList given: Only listed IP address are allowed
/// DenyList given: Only IP address other than listed are allowed
/// </remarks>
// ReSharper disable once HeapView.BoxingAllocation
public record ModbusTcpServerOptions : ModbusServerOptions
{
    /// <summary>
    /// IP address to bind to. Default Any. Null or empty disables TCP server.
    /// </summary>
    public IPAddress? ServerAddress { get; init; } = IPAddress.Loopback;

    /// <summary>
    /// IP port to bind to. Default 502. Must be a valid TCP port or server is disabled.
    /// </summary>
    public ushort Port { get; init; }

    /// <summary>
    /// IP addresses that ARE allowed to connect to the server.
    /// Default empty - any IP address allowed.
    /// </summary>
    public IPAddress?[]? AllowList { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// IP addresses that ARE denied to connect to the server.
    /// Default empty - no IP address denied but AllowList.
    /// Explicit adding an IP address in DenyList has higher priority than AllowList.
    /// </summary>
    public IPAddress?[]? DenyList { get; init; } = Array.Empty<IPAddress>();

    /// <summary>
    /// Each read builds a fresh instance, so one caller's `with` copy never affects another's. A
    /// plain `new()` keeps ServerAddress at Loopback and Port at 0, so this sets both: every local
    /// address, and 502, the standard Modbus TCP port.
    /// </summary>
    public static ModbusTcpServerOptions Default =>
        new()
        {
            ServerAddress = IPAddress.Any,
            Port = 502
        };
}
