namespace QuateLin.Modbus;

/// <summary>
/// Base of the ways a server lays out its data tables.
/// </summary>
public abstract record DataModel;

/// <summary>
/// A range of Size entries starting at Offset.
/// </summary>
public record DataBlock
{
    public ushort Offset { get; set; }
    public ushort Size { get; set; }
}
