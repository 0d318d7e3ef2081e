/*
 * Creates UDP units for a Modbus client. It picks a free local UDP port once at construction and
 * passes that same port to every unit that Connect creates, and each unit binds its own socket to
 * it.
 */
using QuateLin.Framework.Network;
using Microsoft.Extensions.Logging;

namespace QuateLin.Modbus.Udp;

public class ModbusUdpClient : ModbusClient
{
    private readonly ILogger _logger;
    private readonly ModbusClientOptions _clientOptions;
    private readonly ushort _clientPort;

    public ModbusUdpClient(ILogger logger, ModbusClientOptions clientOptions, string name) 
        : base(logger, clientOptions, name)
    {
        _logger = logger;
        _clientOptions = clientOptions;
        _clientPort = (ushort)NetworkInfo.GetFreeLocalUdpPort();
    }
    
    public override ConnectedUnit Connect(ModbusConnectionParameters parameters, byte unitId) 
        => new ConnectedUdpUnit(_logger, this, _clientOptions, _clientPort, parameters, unitId);
}
