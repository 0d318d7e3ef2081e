namespace QuateLin.Modbus.Models;

/// <summary>
/// A device as the explorer lists it: its connection, its profile and the units read from it.
/// </summary>
public class ModbusDeviceModel
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public ModbusConnectionParameters Parameters { get; set; } = new();
    public string Info => string.IsNullOrEmpty(Name) ? Parameters.ToString() : $"{Name} ({Parameters})";
    public bool IsSelected { get; private set; }
    public DeviceProfile Profile { get; set; } = new();
    public List<ModbusUnitModel> Units { get; } = [];

    public void Select(bool selected)
    {
        IsSelected = selected;
    }
}
