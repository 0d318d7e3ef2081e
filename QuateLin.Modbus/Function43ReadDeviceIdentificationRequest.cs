namespace QuateLin.Modbus;

/// <summary>
/// Read Device Identification Request (MEI type 0x0E) for a read code and the object id to start
/// from.
/// </summary>
public class Function43ReadDeviceIdentificationRequest : ModbusRequest
{
    public const byte MeiType = 0x0E;

    public Function43ReadDeviceIdentificationRequest(ModbusReadDeviceIdCode readDeviceIdCode, byte objectId)
        : base(ModbusFunctionCode.ReadDeviceIdentification)
    {
        AddPayload((byte)FunctionCode);
        AddPayload(MeiType);
        AddPayload((byte)readDeviceIdCode);
        AddPayload(objectId);
    }
}
