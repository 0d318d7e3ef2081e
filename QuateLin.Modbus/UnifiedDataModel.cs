namespace QuateLin.Modbus;

/// <summary>
/// Defines a unified data model
/// </summary>
public record UnifiedDataModel : DataModel
{
    /// <summary>
    /// Register list
    /// </summary>
    public DataBlock Registers { get; set; }

    /// <inheritdoc />
    public UnifiedDataModel(ushort offset, ushort size)
    {
        // All addressing comes from this single block; equality and printed text depend on it
        // alone.
        Registers = new() {Offset = offset, Size = size};
    }
}
