namespace QuateLin.Modbus;

/// <summary>
/// Read/Write Multiple Registers Response: a byte count and the registers read.
/// </summary>
public class Function23ReadWriteMultipleRegistersResponse : ModbusResponse
{
    protected override void Parse(ModbusRequest request, Stream stream)
    {
        Count = (ushort)(StreamParser.GetByte(stream) / 2);
        for (var i = 0; i < Count; i++)
        {
            Registers.Add(StreamParser.GetWord(stream));
        }
    }
}
