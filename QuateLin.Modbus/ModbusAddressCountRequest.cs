namespace QuateLin.Modbus;

/// <summary>
/// A request for Count entries starting at Address.
/// </summary>
public class ModbusAddressCountRequest : ModbusRequest
{
    public ushort Address { get; set; }
    public ushort Count { get; set; }

    public ModbusAddressCountRequest(ModbusFunctionCode functionCode) : base(functionCode)
    {
    }

    protected override void Parse(Stream stream)
    {
        Address = StreamParser.GetWord(stream);
        Count = StreamParser.GetWord(stream);
    }
}
