/*
 * Serializes a serial frame as the address byte, then Data, then the CRC; GetBytes uses Crc as
 * stored, so call CalculateCrc first.
 */
namespace QuateLin.Modbus.Rtu;

public record ModbusSerialPdu : ModbusPdu
{
  public byte Address { get; init; }
  
  public ushort Crc { get; set; }
  
  public byte[] GetBytes()
  {
    var bytes = new List<byte> { Address };
    bytes.AddRange(Data);
    // The CRC goes low byte first, so 0x1234 is written as 0x34 and then 0x12.
    bytes.Add((byte)(Crc & 0xFF));
    bytes.Add((byte)((Crc >> 8) & 0xFF));
    return bytes.ToArray();
  }

  public void CalculateCrc()
  {
    Crc = Checksum.CalculateCrc(this);
  }
}
