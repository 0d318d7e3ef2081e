/*
 * Handles the Write Multiple Coils function from both sides. The client constructor packs the bool
 * array after the function code, address, count and byte count. On the serving side, Parse checks
 * the count and byte count, then unpacks the bits. Execute writes the values to the unit, signals
 * the change and answers with the address and count only.
 */
namespace QuateLin.Modbus;

/// <summary>
/// Write Multiple Coils Request: the values go eight to a byte, the lowest address in bit 0.
/// </summary>
public class Function15WriteMultipleCoilsRequest : ModbusAddressCountRequest
{
    public bool[] Values { get; private set; } = [];

    public Function15WriteMultipleCoilsRequest() : base(ModbusFunctionCode.WriteMultipleCoils)
    {
    }

    public Function15WriteMultipleCoilsRequest(ushort offset, bool[] values) : base(ModbusFunctionCode.WriteMultipleCoils)
    {
        Address = offset;
        Count = (ushort)values.Length;
        Values = values;

        AddPayload((byte)FunctionCode);
        AddPayload(Address);
        AddPayload(Count);
        // The byte count rounds up, so 10 values give (10+7)/8 = 2 bytes.
        AddPayload((byte)((Count + 7) / 8));
        for (var pos = 0; pos < values.Length; pos += 8)
        {
            byte value = 0;
            for (var bit = 0; bit < 8 && pos + bit < values.Length; bit++)
            {
                // For example, values true, false, true give a first byte of 0x05. Bits past the
                // end of the array stay zero.
                value |= (byte)(values[pos + bit] ? 1 << bit : 0);
            }
            AddPayload(value);
        }
    }

    protected override void Parse(Stream stream)
    {
        base.Parse(stream);
        var countBytes = StreamParser.GetByte(stream);
        // The count must be 1 to 1968 (0x7B0), and the byte count must match it exactly, so a
        // Count of 9 needs 2. On a mismatch nothing more is read and Values stays empty.
        if (Count < 1 || Count > 0x7B0 || countBytes != (Count + 7) / 8)
        {
            ExceptionCode = ModbusExceptionCode.IllegalDataValue;
            return;
        }

        var values = new bool[Count];
        for (var pos = 0; pos < Count; pos += 8)
        {
            var bits = StreamParser.GetByte(stream);
            for (var bit = 0; bit < 8 && pos + bit < Count; bit++)
            {
                // Padding bits in the last byte are read but ignored.
                values[pos + bit] = (bits & (1 << bit)) != 0;
            }
        }
        Values = values;
    }

    public override ModbusResponse Execute(ModbusUnit modbusUnit)
    {
        var result = modbusUnit.WriteCoils(Address, Values);
        if (!result.Success)
        {
            return new ModbusExceptionResponse(FunctionCode, result.ModbusExceptionCode, result.Errors);
        }

        modbusUnit.SignalCoilsChanged(Address);
        var response = new ModbusResponse(FunctionCode);
        response.AddPayload(Address);
        response.AddPayload(Count);
        // The reply echoes the address and count but not the coil values.
        return response;
    }
}
