using System.Text;

namespace QuateLin.Modbus;

/// <summary>
/// Read Device Identification Response: MEI type, read code, conformity level, more follows, next
/// object id and the number of objects, then each object as id, length and text.
/// </summary>
public class Function43ReadDeviceIdentificationResponse : ModbusResponse
{
    public List<DeviceIdentification> DeviceIdentifications { get; } = [];

    protected override void Parse(ModbusRequest request, Stream stream)
    {
        var header = new byte[6];
        stream.ReadExactly(header);
        for (var i = 0; i < header[5]; i++)
        {
            var objectId = StreamParser.GetByte(stream);
            var value = new byte[StreamParser.GetByte(stream)];
            stream.ReadExactly(value);
            DeviceIdentifications.Add(new DeviceIdentification { ObjectId = objectId, Value = Encoding.ASCII.GetString(value) });
        }
        Count = (ushort)DeviceIdentifications.Count;
    }
}
