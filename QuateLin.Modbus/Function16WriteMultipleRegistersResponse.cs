namespace QuateLin.Modbus;

/// <summary>
/// Write Multiple Registers Response: the address and count written.
/// </summary>
public class Function16WriteMultipleRegistersResponse : ModbusResponse
{
    public ushort Address { get; private set; }

    protected override void Parse(ModbusRequest request, Stream stream)
    {
        Address = StreamParser.GetWord(stream);
        Count = StreamParser.GetWord(stream);
    }
}
