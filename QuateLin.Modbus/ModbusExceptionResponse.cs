namespace QuateLin.Modbus;

/// <summary>
/// An error reply: the function code with its high bit set, then the exception code.
/// </summary>
public class ModbusExceptionResponse : ModbusResponse
{
    public ModbusExceptionCode ExceptionCode { get; }
    public string Errors { get; }

    public ModbusExceptionResponse(ModbusFunctionCode functionCode, ModbusExceptionCode exceptionCode, string errors)
        : base(ModbusException.GetExceptionFunctionCode(functionCode))
    {
        ExceptionCode = exceptionCode;
        Errors = errors;
        AddPayload((byte)exceptionCode);
    }
}
