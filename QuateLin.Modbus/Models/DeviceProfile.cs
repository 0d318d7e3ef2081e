namespace QuateLin.Modbus.Models;

/// <summary>
/// The units a kind of device offers, as a profile file describes them.
/// </summary>
public class DeviceProfile
{
    public List<DeviceProfileUnit> Units { get; set; } = [];
}

public class DeviceProfileUnit
{
    public byte Id { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public List<DeviceProfileItem> Items { get; set; } = [];
    public int ResponseTimeout { get; set; }
    public int PreRequestDelay { get; set; }
}

/// <summary>
/// A block of Size registers at Address, relative to the unit's offset.
/// </summary>
public class DeviceProfileItem
{
    public string Name { get; set; } = string.Empty;
    public ushort Address { get; set; }
    public ushort Size { get; set; } = 1;
}
