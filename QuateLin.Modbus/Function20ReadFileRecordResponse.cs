namespace QuateLin.Modbus;

/// <summary>
/// Read File Record Response: a data length, then per sub-request its length, the reference type
/// and its registers, which are all collected in Registers.
/// </summary>
public class Function20ReadFileRecordResponse : ModbusResponse
{
    protected override void Parse(ModbusRequest request, Stream stream)
    {
        var dataLength = StreamParser.GetByte(stream);
        for (var read = 0; read < dataLength;)
        {
            var length = StreamParser.GetByte(stream);
            StreamParser.GetByte(stream);
            for (var i = 0; i < (length - 1) / 2; i++)
            {
                Registers.Add(StreamParser.GetWord(stream));
            }
            read += length + 1;
        }
        Count = (ushort)Registers.Count;
    }
}
