/*
 * Creates serial Modbus units. Connect builds a ConnectedRtuUnit and tries to open its port,
 * logging and swallowing any failure, so a unit is returned either way and callers must check
 * IsConnected.
 */
using System;
using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Rtu;

public class ModbusRtuClient : ModbusClient
{
    public ModbusRtuClient(ILogger logger, ModbusClientOptions options, string name)
        : base(logger, options, name)
    {
    }

    /// <summary>
    /// Without a name, the base client receives an empty string.
    /// </summary>
    public ModbusRtuClient(ILogger logger, ModbusClientOptions options)
        : base(logger, options, string.Empty)
    {
    }

    public override ConnectedUnit Connect(ModbusConnectionParameters parameters, byte unitId)
    {
        var device = new ConnectedRtuUnit(Logger, this, ClientOptions, parameters, unitId);
        try
        {
            device.Connect();
            Logger.LogInformation("ModbusRtuClient: Connecting to device {Parameters}", parameters);
        }
        catch (Exception ex)
        {
            Logger.LogError("Connect device ({Parameters}) failed: {Message}", parameters, ex.Message);
        }
        return device;
    }
}
