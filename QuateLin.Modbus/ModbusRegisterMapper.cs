/*
 * Copies the public instance fields that carry a ModbusDataAttribute to and from consecutive
 * registers, in the order reflection returns the fields. Writing turns each field into a string,
 * encodes it with ModbusValue.GetData and writes it at a running offset. Reading creates a new
 * instance, takes ModbusValue.GetSize registers per field from an IDataAccess or from an array,
 * decodes them with ModbusValue.GetValue and converts the result to the field type. Writing and
 * reading stay aligned only while both see the same field order and the same attribute types.
 */
using System.Globalization;
using System.Reflection;
using QuateLin.Framework.Types;

namespace QuateLin.Modbus;

public static class ModbusRegisterMapper
{
    public static void RegistersFromType(IDataAccess registers, ushort offset, object data)
    {
        var fields = data.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        foreach (var f in fields)
        {
            var attr = f.GetCustomAttribute<ModbusDataAttribute>();
            if (attr != null)
            {
                var fieldValue = f.GetValue(data);
                // A null field is encoded from an empty string rather than skipped.
                var strValue = string.Empty;
                if (fieldValue != null)
                {
                    if (attr.Type == ModbusDataType.STR32)
                    {
                        if (fieldValue is char[] cArr)
                        {
                            strValue = new string(cArr);
                        }
                        else if (fieldValue is string s)
                        {
                            strValue = s;
                        }
                        else
                        {
                            throw new NotSupportedException($"STR32 from {fieldValue.GetType().Name}");
                        }
                    }
                    else
                    {
                        // Enums are written as their integer value, so a member with value 3
                        // becomes "3" instead of its name.
                        strValue = !f.FieldType.IsEnum
                            ? fieldValue.ToString() ?? string.Empty
                            : Convert.ToInt32(fieldValue, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    }
                }
                var regs = ModbusValue.GetData(strValue, attr.Type, attr.Format);
                registers.WriteRegisters(offset, regs);
                // The next field starts right after this one: a 2-register field at offset 10 puts
                // the following field at 12.
                offset += (ushort)regs.Length;
            }
        }
    }

    public static TData? TypeFromRegisters<TData>(IDataAccess registers, ushort offset) where TData : class
    {
        return TypeFromRegisters(typeof(TData), registers, offset) as TData;
    }

    public static object? TypeFromRegisters(Type dataType, IDataAccess registers, ushort offset)
    {
        // Activator.CreateInstance needs a public parameterless constructor and throws without
        // one.
        var data = Activator.CreateInstance(dataType);
        if (data == null)
        {
            return null;
        }

        var fields = data.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        foreach (var f in fields)
        {
            var attr = f.GetCustomAttribute<ModbusDataAttribute>();
            if (attr != null)
            {
                var size = ModbusValue.GetSize(attr.Type);
                var answer = registers.ReadHoldingRegisters(offset, size);
                // A failed read leaves the field at its default, but the offset still advances
                // below so later fields keep their positions.
                if (answer.Success)
                {
                    var regs = answer.Registers;
                    var val = ModbusValue.GetValue(regs, attr.Type, attr.Format);
                    try
                    {
                        // Any conversion error is swallowed and the field keeps its default value.
                        var convert = UniversalConverter.ConvertToType(val, f.FieldType, CultureInfo.InvariantCulture);
                        f.SetValue(data, convert);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }

                offset += size;
            }
        }

        return data;
    }

    public static TData? TypeFromData<TData>(ushort[] registers) where TData : class
    {
        return TypeFromData(typeof(TData), registers) as TData;
    }

    public static object? TypeFromData(Type dataType, ushort[] registers)
    {
        // An empty array yields null instead of an object whose fields are all defaults.
        if (registers.Length == 0)
        {
            return null;
        }

        var data = Activator.CreateInstance(dataType);
        if (data == null)
        {
            return null;
        }

        var fields = data.GetType()
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        ushort offset = 0;
        foreach (var f in fields)
        {
            var attr = f.GetCustomAttribute<ModbusDataAttribute>();
            if (attr != null)
            {
                var size = ModbusValue.GetSize(attr.Type);
                // Slice throws ArgumentOutOfRangeException when the array holds fewer registers
                // than the marked fields need in total.
                var regs = registers.AsSpan().Slice(offset, size).ToArray();
                var val = ModbusValue.GetValue(regs, attr.Type, attr.Format);
                try
                {
                    var convert = UniversalConverter.ConvertToType(val, f.FieldType, CultureInfo.InvariantCulture);
                    f.SetValue(data, convert);
                }
                catch (Exception)
                {
                    // ignored
                }

                offset += (ushort)regs.Length;
            }
        }

        return data;
    }
}
