/*
 * Reads a block of holding registers from the session's selected device and shows them as raw hex
 * words and as one typed value. The user picks the data type and format from lists built from the
 * enums. The target comes from OnLoad, which takes the device stored in the session; without one,
 * a default empty model is used.
 */
using QuateLin.Framework.Types;
using QuateLin.Modbus;
using QuateLin.Modbus.Models;
using QuateLin.Modbus.Tcp;
using QuateLin.Stonehenge.Core;
using QuateLin.Stonehenge.ViewModel;
using Microsoft.Extensions.Logging;

namespace ModbusExplorer.ViewModels;

public class PeekVm : ActiveViewModel
{
    private readonly ILogger _logger;

    public string Registers { get; private set; } = string.Empty;
    public string Message { get; private set; } = string.Empty;

    public string UnitId { get; set; } = "1";
    public string Address { get; set; } = "40000";
    public string Size { get; set; } = "8";

    public string DeviceName { get; private set; } = string.Empty;
    private ModbusDeviceModel _selectedDevice = new();

    public bool IsString => Type == (int)ModbusDataType.String;
    public SelectionValue[] AvailableTypes { get; private set; }
    public SelectionValue[] AvailableFormats { get; private set; }
    public int Type { get; set; }
    public int Format { get; set; }


    public PeekVm(ILogger logger, AppSession session)
        : base(session)
    {
        _logger = logger;
        AvailableTypes = Enum.GetValues<ModbusDataType>()
                            .Select(e => new SelectionValue((int)e, e.ToString()))
                            .ToArray();
        AvailableFormats = Enum.GetValues<ModbusDataFormat>()
                            .Select(e => new SelectionValue((int)e, e.ToString()))
                            .ToArray();
    }

    public override void OnLoad()
    {
        if (Session["SelectedDevice"] is not ModbusDeviceModel deviceModel)
        {
            return;
        }

        // Device name text for the page, taken from the model's Info.
        _selectedDevice = deviceModel;
        DeviceName = _selectedDevice.Info;
    }

    [ActionMethod]
    public void ReadHoldingRegister()
    {
        Registers = string.Empty;
        // Unit ids above 254 are refused, as are texts that do not parse.
        if (!ushort.TryParse(UnitId, out var unitId) || unitId > 254)
        {
            Message = "Invalid Unit ID";
            return;
        }

        // Parsed as ulong so that large numbers fail the range test instead of the parse; 65535
        // and above are refused.
        if (!ulong.TryParse(Address, out var address) || address > 65534)
        {
            Message = "Invalid Address";
            return;
        }

        if (!ushort.TryParse(Size, out var size) || size > 64)
        {
            Message = "Invalid Size";
            return;
        }

        var type = new ValidatedEnum<ModbusDataType>(Type).Enumeration;
        var format = new ValidatedEnum<ModbusDataFormat>(Format).Enumeration;
        // Only strings use the entered size; any other type reads exactly the register count that
        // type needs, whatever Size says.
        size = IsString ? size : ModbusValue.GetSize(type);

        var options = new ModbusClientOptions { Retries = 1 };
        // Always connects with the TCP client and a single retry, whatever connection type the
        // device's parameters hold.
        using var client = new ModbusTcpClient(_logger, options, "Peek");

        using var connection = client.Connect(_selectedDevice.Parameters, (byte)unitId);
        var ret = connection.ReadHoldingRegisters((ushort)address, size);
        if (ret.Success)
        {
            // Each register is shown as four hex digits, e.g. 26 becomes "001A".
            Registers = string.Join(", ", ret.Registers.Select(r => $"{r:X4}"));
            Message = ModbusValue.Format(ret.Registers, type, format, new Dictionary<string, long>());
        }
        else
        {
            // On failure only the Modbus exception code is shown, and Registers stays empty.
            Message = ret.ModbusExceptionCode.ToString();
        }
    }

    [ActionMethod]
    public void TypeChanged()
    {
    }

    [ActionMethod]
    public void Close()
    {
        NavigateTo("explorer");
    }
}
