namespace QuateLin.Modbus;

/// <summary>
/// A request: its payload (function code and data, as RTU sends it), the MBAP header that TCP and
/// UDP put in front, and the response that answers it. Servers build requests from received frames
/// with FromData and answer them with Execute.
/// </summary>
public class ModbusRequest : IDisposable
{
    private readonly List<byte> _payload = [];
    private readonly object _sync = new();

    public ModbusFunctionCode FunctionCode { get; }
    public MbapHeader Header { get; set; } = new();
    public int Retry { get; set; }
    public ModbusResponse? Response { get; private set; }
    public ModbusExceptionCode ExceptionCode { get; protected set; }
    public bool Success => ExceptionCode == ModbusExceptionCode.None;

    public ModbusRequest(ModbusFunctionCode functionCode)
    {
        FunctionCode = functionCode;
    }

    public void Dispose()
    {
        // Nothing is held: a late answer to a finished request is taken and dropped.
    }

    public void AddPayload(byte value) => _payload.Add(value);

    public void AddPayload(ushort value)
    {
        _payload.Add((byte)(value >> 8));
        _payload.Add((byte)value);
    }

    public byte[] GetPayload() => _payload.ToArray();

    /// <summary>
    /// The frame as TCP and UDP send it: MBAP header, then the payload.
    /// </summary>
    public byte[] GetData() => GetFrame(Header, GetPayload());

    internal static byte[] GetFrame(MbapHeader header, byte[] pdu)
    {
        // The length counts the unit byte and the PDU.
        var length = pdu.Length + 1;
        return
        [
            (byte)(header.TransactionIdentifier >> 8), (byte)header.TransactionIdentifier,
            (byte)(header.ProtocolIdentifier >> 8), (byte)header.ProtocolIdentifier,
            (byte)(length >> 8), (byte)length, header.UnitIdentifier, ..pdu
        ];
    }

    public void SetResponse(ModbusResponse response)
    {
        lock (_sync)
        {
            Response = response;
            Monitor.PulseAll(_sync);
        }
    }

    /// <summary>
    /// True when a response is there or arrives within the timeout.
    /// </summary>
    public bool WaitResponse(int timeoutMs)
    {
        lock (_sync)
        {
            if (Response == null)
            {
                Monitor.Wait(_sync, timeoutMs);
            }
            return Response != null;
        }
    }

    /// <summary>
    /// Server side: reads the request's fields that follow the function code.
    /// </summary>
    protected virtual void Parse(Stream stream)
    {
    }

    /// <summary>
    /// Server side: carries the request out on the unit and gives the answer.
    /// </summary>
    public virtual ModbusResponse Execute(ModbusUnit modbusUnit)
    {
        return new ModbusExceptionResponse(FunctionCode, ModbusExceptionCode.IllegalFunction, "Function not supported");
    }

    /// <summary>
    /// Server side: the request in a received PDU. An unknown function comes back unsuccessful with
    /// IllegalFunction, a PDU too short for its function with IllegalDataValue.
    /// </summary>
    public static ModbusRequest FromData(MbapHeader header, Stream stream)
    {
        var functionCode = (ModbusFunctionCode)StreamParser.GetByte(stream);
        var request = functionCode switch
        {
            ModbusFunctionCode.ReadCoils => new Function01ReadCoilsRequest(),
            ModbusFunctionCode.ReadDiscreteInputs => new Function02ReadDiscreteInputsRequest(),
            ModbusFunctionCode.ReadHoldingRegisters => new Function03ReadHoldingRegistersRequest(),
            ModbusFunctionCode.ReadInputRegisters => new Function04ReadInputRegistersRequest(),
            ModbusFunctionCode.WriteSingleCoil => new Function05WriteSingleCoilRequest(),
            ModbusFunctionCode.WriteSingleRegister => new Function06WriteSingleRegisterRequest(),
            ModbusFunctionCode.WriteMultipleCoils => new Function15WriteMultipleCoilsRequest(),
            ModbusFunctionCode.WriteMultipleRegisters => new Function16WriteMultipleRegistersRequest(),
            _ => new ModbusRequest(functionCode) { ExceptionCode = ModbusExceptionCode.IllegalFunction }
        };
        request.Header = header;
        if (request.Success)
        {
            try
            {
                request.Parse(stream);
            }
            catch (EndOfStreamException)
            {
                request.ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            }
        }
        return request;
    }
}
