/*
 * Builds a Read/Write Multiple Registers request payload: the function code, the read range, the
 * write start and count, a byte count, then each value to write as two big-endian bytes.
 */
namespace QuateLin.Modbus;

/// <summary>
/// Read/Write Multiple Registers Request: the device writes first, then reads.
/// </summary>
public class Function23ReadWriteMultipleRegistersRequest : ModbusRequest
{
    public Function23ReadWriteMultipleRegistersRequest(ushort readOffset, ushort readCount, ushort writeOffset, ushort[] writeValues)
        : base(ModbusFunctionCode.ReadWriteMultipleRegisters)
    {
        AddPayload((byte)FunctionCode);
        AddPayload(readOffset);
        AddPayload(readCount);
        AddPayload(writeOffset);
        AddPayload((ushort)writeValues.Length);
        // Two bytes per register, so three values give 6.
        AddPayload((byte)(writeValues.Length * 2));
        foreach (var value in writeValues)
        {
            AddPayload(value);
        }
    }
}
