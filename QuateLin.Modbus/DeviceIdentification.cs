namespace QuateLin.Modbus;

/// <summary>
/// Device identification object
/// </summary>
public record DeviceIdentification
{
    /// <summary>
    /// Init-only, so it is fixed after creation; a with expression gives a changed copy.
    /// </summary>
    public byte ObjectId { get; init; }

    public string Value { get; init; } = string.Empty;
}
