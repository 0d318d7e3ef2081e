namespace QuateLin.Modbus;

/// <summary>
/// Reads the big-endian fields of a Modbus frame; the end of the stream throws.
/// </summary>
public static class StreamParser
{
    public static byte GetByte(Stream stream)
    {
        var value = stream.ReadByte();
        return value < 0 ? throw new EndOfStreamException() : (byte)value;
    }

    public static ushort GetWord(Stream stream)
    {
        return (ushort)((GetByte(stream) << 8) | GetByte(stream));
    }
}
