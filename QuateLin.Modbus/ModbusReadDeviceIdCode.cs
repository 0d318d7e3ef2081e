/*
 * Read codes, sent as the third byte of a device identification request.
 */
namespace QuateLin.Modbus;

public enum ModbusReadDeviceIdCode : byte
{
    Basic = 0x01,
    Regular = 0x02,
    Extended = 0x03,
    Specific = 0x04
}
