namespace QuateLin.Modbus;

/// <summary>
/// Read File Record Request for one sub-request of reference type 6.
/// </summary>
public class Function20ReadFileRecordRequest : ModbusRequest
{
    public Function20ReadFileRecordRequest(ushort fileNumber, ushort startOffset, ushort length) : base(ModbusFunctionCode.ReadFileRecord)
    {
        AddPayload((byte)FunctionCode);
        // Byte count of the one sub-request: reference type, file, record and length.
        AddPayload((byte)7);
        AddPayload((byte)6);
        AddPayload(fileNumber);
        AddPayload(startOffset);
        AddPayload(length);
    }
}
