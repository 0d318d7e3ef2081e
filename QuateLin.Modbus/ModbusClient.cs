using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus;

/// <summary>
/// Base of the protocol clients; Connect gives a unit to talk to, which must be checked with
/// IsConnected.
/// </summary>
public abstract class ModbusClient : IDisposable
{
    protected readonly ILogger Logger;
    protected readonly ModbusClientOptions ClientOptions;

    public string Name { get; }
    public string LastError { get; protected set; } = string.Empty;

    protected ModbusClient(ILogger logger, ModbusClientOptions options, string name)
    {
        Logger = logger;
        ClientOptions = options;
        Name = name;
    }

    public abstract ConnectedUnit Connect(ModbusConnectionParameters parameters, byte unitId);

    public virtual void Dispose()
    {
    }
}
