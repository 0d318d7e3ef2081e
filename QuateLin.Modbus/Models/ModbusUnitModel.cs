namespace QuateLin.Modbus.Models;

/// <summary>
/// One unit of a device. An item's register is the unit's Offset plus the item's Address.
/// </summary>
public class ModbusUnitModel
{
    public byte Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ushort Offset { get; set; }
    public int ResponseTimeout { get; set; }
    public int PreRequestDelay { get; set; }
    public List<DeviceProfileItem> Items { get; }

    public ModbusUnitModel(IEnumerable<DeviceProfileItem> items)
    {
        Items = items.ToList();
    }
}
