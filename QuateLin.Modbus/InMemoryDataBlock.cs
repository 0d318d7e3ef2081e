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

    /// <summary>
    /// The index is relative to the block start. Reads beyond the size give default(TData), and
    /// writes beyond it are dropped without an exception.
    /// </summary>
    public TData this[ushort offset1]
    {
        get
        {
            if (offset1 >= _data.Length)
            {
                return default;
            }
            return _data[offset1];
        }
        set
        {
            if (offset1 >= _data.Length)
            {
                return;
            }
            _data[offset1] = value;
        }
    }

    public int Length => _data.Length;
}
