/*
 * Holds a fixed-size array of value-type items addressed from zero; reading an index past the end
 * yields the type's default and writing past the end is silently dropped instead of throwing.
 */
namespace QuateLin.Modbus;

public class InMemoryDataBlock<TData> where TData : struct
{
    private readonly TData[] _data;
    private ushort _offset;

    public InMemoryDataBlock(ushort offset, ushort size)
    {
        _offset = offset;
        _data = new TData[size];
    }

    public TData this[ushort index]
    {
        get
        {
            if (index >= _data.Length)
            {
                return default;
            }
            return _data[index];
        }
        set
        {
            if (index >= _data.Length)
            {
                return;
            }
            _data[index] = value;
        }
    }

    public int Length => _data.Length;
}
