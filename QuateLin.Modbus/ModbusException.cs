/*
 * Tests, clears and sets the 0x80 exception bit of a Modbus function code, and looks up the
 * constant name of a device-identification object id by reflection.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuateLin.Modbus;

public static class ModbusException
{
    private const byte ExceptionFlag = 0x80;

    public static bool IsException(ModbusFunctionCode code)
    {
        return (code & (ModbusFunctionCode)ExceptionFlag) != 0;
    }
    public static ModbusFunctionCode GetFunctionCode(ModbusFunctionCode code)
    {
        // Clearing the bit maps 0x83 back to 0x03; a code without the bit comes back unchanged.
        return (ModbusFunctionCode)((byte)code & ~ExceptionFlag);
    }
    public static ModbusFunctionCode GetExceptionFunctionCode(ModbusFunctionCode code)
    {
        return (ModbusFunctionCode)((byte)code | ExceptionFlag);
    }
}

public class ModbusObjectIds
{
    public const byte VendorName = 0x00;
    public const byte ProductCode = 0x01;
    public const byte MajorMinorRevision = 0x02;
    public const byte VendorUrl = 0x03;
    public const byte ProductName = 0x04;
    public const byte ModelName = 0x05;
    public const byte UserApplicationName = 0x06;

    public static string GetName(byte objectId)
    {
        var fields = typeof(ModbusObjectIds).GetFields();
        foreach (var f in fields)
        {
            var fieldValue = (byte)f.GetValue(null)!;
            if (objectId == fieldValue)
            {
                return f.Name;
            }
        }
        // An id matching no constant, such as 0x07, yields an empty name.
        return string.Empty;
    }
}
