namespace QuateLin.Modbus;

/// <summary>
/// Outcome of one operation: the data read on success, else the exception code and an error text.
/// An unanswered request fails with GatewayTargetDeviceFailedToRespond, the code that means no
/// response came from the device.
/// </summary>
public record ModbusResult
{
    public bool Success { get; private init; }
    public bool[] Coils { get; private init; } = [];
    public ushort[] Registers { get; private init; } = [];
    public string ServerId { get; private init; } = string.Empty;
    public DeviceIdentification[] DeviceIdentifications { get; private init; } = [];
    public ModbusExceptionCode ModbusExceptionCode { get; private init; }
    public string Errors { get; private init; } = string.Empty;

    public static ModbusResult Ok() => new() { Success = true };
    public static ModbusResult Ok(bool[] coils) => new() { Success = true, Coils = coils };
    public static ModbusResult Ok(ushort[] registers) => new() { Success = true, Registers = registers };
    public static ModbusResult Ok(string serverId) => new() { Success = true, ServerId = serverId };
    public static ModbusResult Ok(DeviceIdentification[] identifications) => new() { Success = true, DeviceIdentifications = identifications };

    public static ModbusResult Failed() => new() { Errors = "Invalid response" };
    public static ModbusResult Failed(string errors) => new() { Errors = errors };
    public static ModbusResult Failed(ModbusExceptionCode code) => new() { ModbusExceptionCode = code, Errors = code.ToString() };

    public static ModbusResult NoResponse() => new()
    {
        ModbusExceptionCode = ModbusExceptionCode.GatewayTargetDeviceFailedToRespond,
        Errors = "No response"
    };
}
