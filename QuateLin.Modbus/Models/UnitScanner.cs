using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuateLin.Modbus.Tcp;

namespace QuateLin.Modbus.Models;

/// <summary>
/// Probes the unit ids 1..247 of a Modbus TCP device and logs those that answer. An exception
/// answer counts too; only a unit that gives no response is absent.
/// </summary>
public class UnitScanner
{
    private readonly ILogger _logger;

    public UnitScanner(ILogger logger)
    {
        _logger = logger;
    }

    public void ScanUnits(IPAddress address, ushort port)
    {
        var parameters = new ModbusConnectionParameters(address, port, ModbusType.TCP);
        using var client = new ModbusTcpClient(NullLogger.Instance, new ModbusClientOptions { Retries = 1 }, "UnitScanner");
        // Sixteen probes at a time, each on a thread of its own: a probe blocks while it waits.
        var probes = Enumerable.Range(1, 16).Select(first => new Thread(() =>
        {
            for (var id = first; id < 248; id += 16)
            {
                using var unit = client.Connect(parameters, (byte)id);
                unit.ResponseTimeoutMs = 200;
                var result = unit.ReadHoldingRegisters(0, 1);
                if (result.ModbusExceptionCode != ModbusExceptionCode.GatewayTargetDeviceFailedToRespond)
                {
                    _logger.LogInformation("UnitScanner: {Address}:{Port} unit {UnitId} answers", address, port, id);
                }
            }
        })).ToList();
        probes.ForEach(probe => probe.Start());
        probes.ForEach(probe => probe.Join());
    }
}
