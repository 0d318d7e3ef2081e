namespace QuateLin.Modbus;

/// <summary>
/// Common options for all Modbus clients on all protocols
/// </summary>
public record ModbusClientOptions
{
    /// <summary>
    /// Number of times a request is sent before it counts as unanswered.
    /// </summary>
    public int Retries { get; init; } = 3;
}
