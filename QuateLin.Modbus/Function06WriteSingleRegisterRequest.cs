/*
 * Handles the Write Single Register function from both sides. The client constructor lays out the
 * function code, the address and the 16-bit value. On the serving side, Parse reads the two words
 * back. Execute stores the value in the unit and answers with the same address and value.
 */
namespace QuateLin.Modbus;

/// <summary>
/// Write Single Register Request.
/// </summary>
public class Function06WriteSingleRegisterRequest : ModbusRequest
{
    public ushort Address { get; private set; }
    public ushort Value { get; private set; }

    public Function06WriteSingleRegisterRequest() : base(ModbusFunctionCode.WriteSingleRegister)
    {
    }

    public Function06WriteSingleRegisterRequest(ushort offset, ushort value) : base(ModbusFunctionCode.WriteSingleRegister)
    {
        Address = offset;
        Value = value;

        AddPayload((byte)FunctionCode);
        AddPayload(Address);
        AddPayload(Value);
    }

    /// <summary>
    /// There is no range check, because every 16-bit word is a valid register value.
    /// </summary>
    protected override void Parse(Stream stream)
    {
        Address = StreamParser.GetWord(stream);
        Value = StreamParser.GetWord(stream);
    }

    public override ModbusResponse Execute(ModbusUnit modbusUnit)
    {
        // The single value goes to the unit's multi-register write as a one-element array. The
        // change signal follows only on success.
        var result = modbusUnit.WriteRegisters(Address, [Value]);
        if (!result.Success)
        {
            return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
        }

        modbusUnit.SignalRegistersChanged(Address);
        // The answer echoes the request.
        var response = new ModbusResponse(FunctionCode);
        response.AddPayload(Address);
        response.AddPayload(Value);
        return response;
    }
}
