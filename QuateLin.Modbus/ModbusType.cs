namespace QuateLin.Modbus;

/// <summary>
/// Transport of a Modbus connection. None is no connection type and is never offered as a choice.
/// </summary>
public enum ModbusType
{
    None = 0,
    TCP,
    TLS,
    UDP,
    RTU,
    ASC
}
