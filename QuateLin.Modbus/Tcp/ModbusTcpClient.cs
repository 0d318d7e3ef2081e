using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Tcp;

/// <summary>
/// Modbus TCP client; with UseTLS in the parameters the connection runs over TLS.
/// </summary>
public class ModbusTcpClient : ModbusClient
{
    public ModbusTcpClient(ILogger logger, ModbusClientOptions options, string name)
        : base(logger, options, name)
    {
    }

    /// <summary>
    /// Always returns the unit. When the connection failed, IsConnected is false and LastError of
    /// both says why.
    /// </summary>
    public override ConnectedUnit Connect(ModbusConnectionParameters parameters, byte unitId)
    {
        var unit = new ConnectedTcpUnit(Logger, this, ClientOptions, parameters, unitId);
        unit.Connect();
        LastError = unit.LastError;
        return unit;
    }
}
