namespace QuateLin.Modbus;

/// <summary>
/// Common options for all Modbus servers on all protocols
/// </summary>
public record ModbusServerOptions
{
    /// <summary>
    /// Maximum number of concurrently opened connections.
    /// </summary>
    public ushort MaxConnections { get; set; } = 0;
}
