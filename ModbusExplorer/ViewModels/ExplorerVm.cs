/*
 * The explorer page: lists the session's devices and hosts the new-device dialog, whose device it
 * adds to the session. Its statics give the next free unit offset and discover SunSpec models.
 */
using Microsoft.Extensions.Logging;
using QuateLin.Framework.IniFile;
using QuateLin.Modbus;
using QuateLin.Modbus.Models;
using QuateLin.Modbus.Tcp;
using QuateLin.Stonehenge.Core;
using QuateLin.Stonehenge.ViewModel;

namespace ModbusExplorer.ViewModels;

public class ExplorerVm : ActiveViewModel
{
    public List<ModbusDeviceModel> Devices => Session["Devices"] as List<ModbusDeviceModel> ?? [];
    public NewDeviceDlg NewDevice { get; }

    public ExplorerVm(ILogger logger, AppSession session, Profile userSettings)
        : base(session)
    {
        NewDevice = new NewDeviceDlg(logger, userSettings);
        NewDevice.OnNewDeviceAdded += device => Devices.Add(device);
    }

    public override void OnLoad()
    {
        // Created here so the dialog and ScanVm.AddDevice work on the same list.
        if (Session["Devices"] is not List<ModbusDeviceModel>)
        {
            Session["Devices"] = new List<ModbusDeviceModel>();
        }
    }

    [ActionMethod]
    public void AddNewDevice() => NewDevice.Show();

    public static ushort GetNextUnitOffset(ModbusUnitModel[] units)
    {
        if (units.Length == 0)
        {
            return 40002;
        }
        // Clamped so that a huge model cannot wrap around to low addresses.
        var end = units.Max(u => u.Offset + u.Items.Select(i => i.Address + i.Size).DefaultIfEmpty(0).Max());
        return (ushort)Math.Min(end, ushort.MaxValue);
    }

    /// <summary>
    /// Reads the SunSpec model header (ID, L) at offset from unit 1; null when nothing answers or
    /// at the end marker 0xFFFF.
    /// </summary>
    public static ModbusUnitModel? CreateSunSpecUnit(ILogger logger, ModbusConnectionParameters parameters, ushort offset)
    {
        using var client = new ModbusTcpClient(logger, new ModbusClientOptions { Retries = 1 }, "SunSpec");
        using var unit = client.Connect(parameters, 1);
        if (!unit.IsConnected)
        {
            return null;
        }
        var header = unit.ReadHoldingRegisters(offset, 2);
        if (!header.Success || header.Registers is not [var id, var length, ..] || id == 0xFFFF)
        {
            return null;
        }
        DeviceProfileItem[] items =
        [
            new() { Name = "ID", Address = 0, Size = 1 },
            new() { Name = "L", Address = 1, Size = 1 },
            new() { Name = "Model", Address = 2, Size = length }
        ];
        return new ModbusUnitModel(items) { Id = 1, Name = $"SunSpec model {id}", Offset = offset };
    }
}
