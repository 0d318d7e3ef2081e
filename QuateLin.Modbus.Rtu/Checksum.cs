/*
 * Computes the Modbus RTU CRC-16 over the address byte followed by the data bytes. It starts from
 * 0xFFFF and, for each bit, shifts right and applies the reflected polynomial 0xA001.
 */
using System.Linq;

namespace QuateLin.Modbus.Rtu;

public static class Checksum
{
    public static ushort CalculateCrc(ModbusSerialPdu pdu)
    {
        var crcbytes = new[] { pdu.Address }.Concat(pdu.Data).ToArray();
        ushort crc = 0xFFFF;

        for (var index = 0; index < crcbytes.Length; index++)
        {
            crc ^= crcbytes[index];

            for (var i = 8; i != 0; i--)
            {
                var isLsbSet = (crc & 0x0001) != 0;
                crc >>= 1;

                if (isLsbSet)
                {
                    crc ^= 0xA001;
                }
            }
        }

        return crc;
    }
}
