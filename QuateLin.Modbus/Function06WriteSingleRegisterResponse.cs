namespace QuateLin.Modbus;

/// <summary>
/// Write Single Register Response: the echo of the address and value written.
/// </summary>
public class Function06WriteSingleRegisterResponse : ModbusResponse
{
    public ushort Address { get; private set; }
    public ushort Value { get; private set; }

    protected override void Parse(ModbusRequest request, Stream stream)
    {
        Address = StreamParser.GetWord(stream);
        Value = StreamParser.GetWord(stream);
    }
}
