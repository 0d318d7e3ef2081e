/*
 * Handles the Write Multiple Registers function from both sides. The client constructor writes the
 * function code, the address, the count, a byte count and then each value as a word. On the
 * serving side, Parse checks the count against its byte count and reads the words. Execute writes
 * them to the unit, signals the change and answers with the address and count.
 */
namespace QuateLin.Modbus;

/// <summary>
/// Write Multiple Registers Request.
/// </summary>
public class Function16WriteMultipleRegistersRequest : ModbusAddressCountRequest
{
    public ushort[] Values { get; private set; } = [];

    public Function16WriteMultipleRegistersRequest() : base(ModbusFunctionCode.WriteMultipleRegisters)
    {
    }

    public Function16WriteMultipleRegistersRequest(ushort offset, ushort[] values) : base(ModbusFunctionCode.WriteMultipleRegisters)
    {
        Address = offset;
        Count = (ushort)values.Length;
        Values = values;

        AddPayload((byte)FunctionCode);
        AddPayload(Address);
        AddPayload(Count);
        // The byte count is two per register, so 3 values give 6, and 123 values give 246, which
        // still fits in a byte.
        AddPayload((byte)(Count * 2));
        foreach (var value in values)
        {
            AddPayload(value);
        }
    }

    protected override void Parse(Stream stream)
    {
        base.Parse(stream);
        var countBytes = StreamParser.GetByte(stream);
        // The count must be 1 to 123, and the byte count must be exactly twice it, so 5 registers
        // need 10. Otherwise Values stays empty.
        if (Count < 1 || Count > 123 || countBytes != Count * 2)
        {
            ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            return;
        }

        // ToArray forces the reads at once, so the words are taken from the stream in order before
        // Parse returns.
        Values = Enumerable.Range(0, Count).Select(_ => StreamParser.GetWord(stream)).ToArray();
    }

    public override ModbusResponse Execute(ModbusUnit modbusUnit)
    {
        var result = modbusUnit.WriteRegisters(Address, Values);
        if (!result.Success)
        {
            return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
        }

        modbusUnit.SignalRegistersChanged(Address);
        var response = new ModbusResponse(FunctionCode);
        response.AddPayload(Address);
        response.AddPayload(Count);
        return response;
    }
}
