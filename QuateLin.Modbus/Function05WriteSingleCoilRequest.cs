/*
 * Handles the Write Single Coil function from both sides. The client constructor writes the
 * function code, the address and the encoded state. On the serving side, Parse reads the address
 * and value back and checks the value. Execute writes one coil to the unit, signals the change and
 * echoes the request.
 */
namespace QuateLin.Modbus;

/// <summary>
/// Write Single Coil Request: 0xFF00 turns the coil on, 0x0000 off.
/// </summary>
public class Function05WriteSingleCoilRequest : ModbusRequest
{
    public ushort Address { get; private set; }
    public ushort Value { get; private set; }

    public Function05WriteSingleCoilRequest() : base(ModbusFunctionCode.WriteSingleCoil)
    {
    }

    public Function05WriteSingleCoilRequest(ushort offset, bool value) : base(ModbusFunctionCode.WriteSingleCoil)
    {
        Address = offset;
        Value = value ? (ushort)0xFF00 : (ushort)0x0000;

        AddPayload((byte)FunctionCode);
        AddPayload(Address);
        AddPayload(Value);
    }

    protected override void Parse(Stream stream)
    {
        Address = StreamParser.GetWord(stream);
        Value = StreamParser.GetWord(stream);
        // Any other value, such as 0x1234, marks IllegalDataValue, while Address and Value keep
        // what was read.
        if (Value != 0xFF00 && Value != 0x0000)
        {
            ExceptionCode = ModbusExceptionCode.IllegalDataValue;
        }
    }

    public override ModbusResponse Execute(ModbusUnit modbusUnit)
    {
        // Only 0xFF00 counts as on here, and it is passed to the multi-coil write as a one-element
        // array.
        var result = modbusUnit.WriteCoils(Address, [Value == 0xFF00]);
        if (!result.Success)
        {
            return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
        }

        // The change is signalled only after a successful write, because a failure returns
        // earlier.
        modbusUnit.SignalCoilsChanged(Address);
        // The answer echoes the request.
        var response = new ModbusResponse(FunctionCode);
        response.AddPayload(Address);
        response.AddPayload(Value);
        return response;
    }
}
