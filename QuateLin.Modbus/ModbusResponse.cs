namespace QuateLin.Modbus;

/// <summary>
/// A response: parsed by a client from a received frame (FromTcpData, FromRtuData), or built by a
/// server with AddPayload and sent as GetData gives it.
/// </summary>
public class ModbusResponse
{
    private readonly List<byte> _payload = [];

    public ModbusFunctionCode FunctionCode { get; private set; }
    public MbapHeader Header { get; set; } = new();
    public List<bool> Coils { get; } = [];
    public List<ushort> Registers { get; } = [];
    public ushort Count { get; protected set; }

    public ModbusResponse()
    {
    }

    public ModbusResponse(ModbusFunctionCode functionCode)
    {
        FunctionCode = functionCode;
    }

    public void AddPayload(byte value) => _payload.Add(value);

    public void AddPayload(ushort value)
    {
        _payload.Add((byte)(value >> 8));
        _payload.Add((byte)value);
    }

    public void AddPayload(IEnumerable<ushort> values)
    {
        foreach (var value in values)
        {
            AddPayload(value);
        }
    }

    /// <summary>
    /// The frame as TCP and UDP send it: MBAP header, function code, payload.
    /// </summary>
    public byte[] GetData() => ModbusRequest.GetFrame(Header, [(byte)FunctionCode, .._payload]);

    /// <summary>
    /// Reads the fields that follow the function code.
    /// </summary>
    protected virtual void Parse(ModbusRequest request, Stream stream)
    {
    }

    /// <summary>
    /// The response in the PDU that follows a received MBAP header; null when it answers another
    /// function.
    /// </summary>
    public static ModbusResponse? FromTcpData(ModbusRequest request, MbapHeader header, Stream stream)
    {
        var response = FromPdu(request, stream);
        if (response != null)
        {
            response.Header = header;
        }
        return response;
    }

    /// <summary>
    /// The response in an RTU frame: unit address, PDU, CRC low byte first. Null when the address
    /// or the CRC is wrong, or when it answers another function.
    /// </summary>
    public static ModbusResponse? FromRtuData(ModbusRequest request, byte unitId, Stream stream)
    {
        var frame = new byte[stream.Length - stream.Position];
        stream.ReadExactly(frame);
        if (frame.Length < 4 || frame[0] != unitId || Crc(frame.AsSpan(0, frame.Length - 2)) != (frame[^2] | (frame[^1] << 8)))
        {
            return null;
        }
        using var pdu = new MemoryStream(frame, 1, frame.Length - 3);
        return FromPdu(request, pdu);
    }

    private static ModbusResponse? FromPdu(ModbusRequest request, Stream stream)
    {
        var functionCode = (ModbusFunctionCode)StreamParser.GetByte(stream);
        if (ModbusException.GetFunctionCode(functionCode) != request.FunctionCode)
        {
            return null;
        }
        if (ModbusException.IsException(functionCode))
        {
            var code = (ModbusExceptionCode)StreamParser.GetByte(stream);
            return new ModbusExceptionResponse(request.FunctionCode, code, code.ToString());
        }

        ModbusResponse response = functionCode switch
        {
            ModbusFunctionCode.ReadCoils => new Function01ReadCoilsResponse(),
            ModbusFunctionCode.ReadDiscreteInputs => new Function02ReadDiscreteInputsResponse(),
            ModbusFunctionCode.ReadHoldingRegisters => new Function03ReadHoldingRegistersResponse(),
            ModbusFunctionCode.ReadInputRegisters => new Function04ReadInputRegistersResponse(),
            ModbusFunctionCode.WriteSingleCoil => new Function05WriteSingleCoilResponse(),
            ModbusFunctionCode.WriteSingleRegister => new Function06WriteSingleRegisterResponse(),
            ModbusFunctionCode.WriteMultipleCoils => new Function15WriteMultipleCoilsResponse(),
            ModbusFunctionCode.WriteMultipleRegisters => new Function16WriteMultipleRegistersResponse(),
            ModbusFunctionCode.ReportServerId => new Function17ReportServerIdResponse(),
            ModbusFunctionCode.ReadFileRecord => new Function20ReadFileRecordResponse(),
            ModbusFunctionCode.ReadWriteMultipleRegisters => new Function23ReadWriteMultipleRegistersResponse(),
            ModbusFunctionCode.ReadDeviceIdentification => new Function43ReadDeviceIdentificationResponse(),
            _ => new ModbusResponse()
        };
        response.FunctionCode = functionCode;
        response.Parse(request, stream);
        return response;
    }

    /// <summary>
    /// CRC-16 of an RTU frame: reflected polynomial 0xA001, initial value 0xFFFF.
    /// </summary>
    private static ushort Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
        }
        return (ushort)crc;
    }
}
