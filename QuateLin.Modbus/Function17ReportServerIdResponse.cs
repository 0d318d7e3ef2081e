using System.Text;

namespace QuateLin.Modbus;

/// <summary>
/// Report Server ID Response: a byte count, the device specific server id, then the run indicator
/// status byte, which is not part of the id.
/// </summary>
public class Function17ReportServerIdResponse : ModbusResponse
{
    public string ServerId { get; private set; } = string.Empty;

    protected override void Parse(ModbusRequest request, Stream stream)
    {
        var data = new byte[StreamParser.GetByte(stream)];
        stream.ReadExactly(data);
        ServerId = data.Length > 1 ? Encoding.ASCII.GetString(data, 0, data.Length - 1) : string.Empty;
    }
}
