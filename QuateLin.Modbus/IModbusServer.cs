namespace QuateLin.Modbus;

/// <summary>
/// A server that serves ModbusUnits to clients.
/// </summary>
public interface IModbusServer
{
    string Name { get; }
    string Endpoint { get; }
    DateTime LastAccess { get; }
    bool IsConnected { get; }
    ModbusUnit[] GetAllUnits();
    IConnectedClient[] GetConnectedClients();
    ModbusUnit? GetUnitById(byte id);
    bool Start();
    void Terminate();
    event Action<byte, ushort>? UnitCoilsChanged;
    event Action<byte, ushort>? UnitRegistersChanged;
    event Action<string, bool>? ConnectionChanged;
}

/// <summary>
/// A client connected to a server.
/// </summary>
public interface IConnectedClient;
