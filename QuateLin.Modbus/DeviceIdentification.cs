namespace QuateLin.Modbus;

/// <summary>
/// Device identification object
/// </summary>
public record DeviceIdentification
{
    private readonly byte objectId;

    /// <summary>
    /// Init-only, so it is fixed after creation; a with expression gives a changed copy.
    /// </summary>
    public byte ObjectId
    {
        get => objectId;
        init => objectId = value;
    }

    public string Value { get; init; } = string.Empty;

    public DeviceIdentification()
    {
        Value = string.Empty;
    }
}
