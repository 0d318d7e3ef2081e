using System.Globalization;
using System.Text;

namespace QuateLin.Modbus;

/// <summary>
/// Converts values to and from registers. Numbers are written from and read to their invariant
/// text form; strings are ASCII, two characters to a register, the first in the high byte.
/// </summary>
public static class ModbusValue
{
    /// <summary>
    /// Registers a value of the type takes; a String's size is the caller's, at least one register.
    /// </summary>
    public static ushort GetSize(ModbusDataType type) => type switch
    {
        ModbusDataType.Int32 or ModbusDataType.UInt32 or ModbusDataType.Float => 2,
        ModbusDataType.Int64 or ModbusDataType.UInt64 or ModbusDataType.Double => 4,
        ModbusDataType.STR32 => 16,
        _ => 1
    };

    /// <summary>
    /// An empty text gives zero for numbers; a String takes as many registers as its text needs.
    /// </summary>
    public static ushort[] GetData(string value, ModbusDataType type, ModbusDataFormat format)
    {
        if (type is ModbusDataType.String or ModbusDataType.STR32)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            Array.Resize(ref bytes, type == ModbusDataType.STR32 ? 32 : bytes.Length + bytes.Length % 2);
            return Enumerable.Range(0, bytes.Length / 2).Select(i => (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1])).ToArray();
        }

        var culture = CultureInfo.InvariantCulture;
        var text = string.IsNullOrWhiteSpace(value) ? "0" : value;
        var bits = type switch
        {
            ModbusDataType.Float => (uint)BitConverter.SingleToInt32Bits(float.Parse(text, culture)),
            ModbusDataType.Double => (ulong)BitConverter.DoubleToInt64Bits(double.Parse(text, culture)),
            ModbusDataType.UInt16 or ModbusDataType.UInt32 or ModbusDataType.UInt64 => ulong.Parse(text, culture),
            _ => (ulong)long.Parse(text, culture)
        };
        var size = GetSize(type);
        var words = Enumerable.Range(0, size).Select(i => (ushort)(bits >> (16 * (size - 1 - i))));
        return (format == ModbusDataFormat.LowWordFirst ? words.Reverse() : words).ToArray();
    }

    /// <summary>
    /// The value as its .NET type (short, ushort, int, uint, long, ulong, float, double or string);
    /// strings end at their first trailing zero bytes.
    /// </summary>
    public static object GetValue(ushort[] registers, ModbusDataType type, ModbusDataFormat format)
    {
        if (type is ModbusDataType.String or ModbusDataType.STR32)
        {
            var bytes = registers.SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
            return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
        }

        var words = registers.Take(GetSize(type));
        var bits = (format == ModbusDataFormat.LowWordFirst ? words.Reverse() : words)
            .Aggregate(0UL, (value, word) => (value << 16) | word);
        return type switch
        {
            ModbusDataType.Int16 => (short)bits,
            ModbusDataType.UInt16 => (ushort)bits,
            ModbusDataType.Int32 => (int)bits,
            ModbusDataType.UInt32 => (uint)bits,
            ModbusDataType.Int64 => (long)bits,
            ModbusDataType.Float => BitConverter.Int32BitsToSingle((int)bits),
            ModbusDataType.Double => BitConverter.Int64BitsToDouble((long)bits),
            _ => bits
        };
    }

    /// <summary>
    /// The value as invariant text, or its name where the names give one for it.
    /// </summary>
    public static string Format(ushort[] registers, ModbusDataType type, ModbusDataFormat format, Dictionary<string, long> names)
    {
        var text = Convert.ToString(GetValue(registers, type, format), CultureInfo.InvariantCulture) ?? string.Empty;
        return names.FirstOrDefault(n => n.Value.ToString(CultureInfo.InvariantCulture) == text).Key ?? text;
    }
}
