namespace QuateLin.Modbus;

/// <summary>
/// Protocol data unit: the function code and the bytes that go with it on the wire.
/// </summary>
public record ModbusPdu
{
    public ModbusFunctionCode FunctionCode { get; init; }
    public byte[] Data { get; init; } = [];
}
