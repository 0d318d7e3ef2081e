namespace QuateLin.Modbus;

/// <summary>
/// How a value lies in registers: integers and floats of 16, 32 and 64 bits, a String whose size
/// the caller gives, and STR32, a string of 32 characters in 16 registers.
/// </summary>
public enum ModbusDataType
{
    Int16,
    UInt16,
    Int32,
    UInt32,
    Int64,
    UInt64,
    Float,
    Double,
    String,
    STR32
}

/// <summary>
/// Word order of values that span several registers; the bytes of a register are always
/// big-endian.
/// </summary>
public enum ModbusDataFormat
{
    HighWordFirst,
    LowWordFirst
}

/// <summary>
/// Marks a field that ModbusRegisterMapper maps to registers.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class ModbusDataAttribute(ModbusDataType type, ModbusDataFormat format = ModbusDataFormat.HighWordFirst) : Attribute
{
    public ModbusDataType Type { get; } = type;
    public ModbusDataFormat Format { get; } = format;
}
