/*
 * Backs the add-device dialog, which collects the settings for a network or serial Modbus
 * connection, checks them and turns them into a device model for the session. Show refills the
 * recent-name list and OnLoad fills the choice lists, and both restore the last-used settings from
 * the blank-named " " section of the user profile. LoadRecent fills the fields from the section of
 * the chosen recent name. Validate is the shared gate for IdentifyDevice and Ok: it parses the
 * fields, stores them as JSON under the defaults section and the named section, and rejects
 * duplicates. Ok then builds the ModbusDeviceModel and hands it to OnNewDeviceAdded subscribers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuateLin.Framework.Resource;
using QuateLin.Modbus;
using QuateLin.Modbus.Models;
using QuateLin.Modbus.Rtu;
using QuateLin.Modbus.Tcp;
using QuateLin.Modbus.Udp;
using ModbusExplorer.Services;
using QuateLin.Framework.IniFile;
using QuateLin.Stonehenge.Types;
using QuateLin.Stonehenge.ViewModel;
using Microsoft.Extensions.Logging;
using QuateLin.Stonehenge.Forms.ViewModels;

namespace ModbusExplorer.ViewModels;

public class NewDeviceDlg : StonehengeComponent
{
    private readonly ILogger _logger;
    /// <summary>
    /// Each recent connection is a section named after the device; the section named " " holds the
    /// last-used values.
    /// </summary>
    private readonly Profile _userSettings;
    private readonly ProfileSection _defaultSection;

    /// <summary>
    /// Filled by ParseFormat from the three-character Format text and read by Validate when it
    /// builds serial parameters.
    /// </summary>
    private int _dataBits;
    private System.IO.Ports.Parity _parity;
    private System.IO.Ports.StopBits _stopBits;

    public string Caption => "Add New Device";

    public bool Visible { get; private set; }

    public SelectionValue[] Types { get; private set; }
    public ModbusType ConnectionType { get; private set; } = ModbusType.TCP;
    public DropEdit Name { get; set; } = new();
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }

    public string CertFile { get; set; } = string.Empty;
    public string CertPass { get; set; } = string.Empty;

    public DropEdit SerialPort { get; set; } = new([]);
    public DropEdit BaudRate { get; set; } = new([]);
    public DropEdit Format { get; set; } = new([]) { Value = "8N1" };

    public ushort Offset { get; set; }

    public string Profile { get; set; } = string.Empty;
    public string[] AvailableProfiles { get; set; } = [];

    public bool IsSunSpecDevice => Profile.StartsWith("SunSpec", StringComparison.InvariantCultureIgnoreCase);
    public bool AddSunSpecModels { get; set; } = false;

    public string Info { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The devices already in the session, taken in OnLoad; Validate compares against them to
    /// refuse duplicates.
    /// </summary>
    private List<ModbusDeviceModel> _devices = [];
    private readonly JsonSerializerOptions _jsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    public NewDeviceDlg(ILogger logger, Profile userSettings)
    {
        SupportsEvents = false;

        _logger = logger;
        _userSettings = userSettings;
        _dataBits = 8;
        _defaultSection = _userSettings[" "];

        // Only enum members whose numeric value is above zero become choices, keyed by their
        // integer value so ChangeType can cast back.
        Types = Enum.GetValues<ModbusType>()
            .Where(t => (int)t > 0)
            .Select(t => new SelectionValue((int)t, t.GetDisplayText()))
            .ToArray();
    }

    public void Show()
    {
        Visible = true;

        // The old handler is unhooked before disposal so the discarded DropEdit no longer calls
        // LoadRecent.
        Name.OnChange -= LoadRecent;
        Name.Dispose();
        Name = new DropEdit();
        // The " " defaults section is left out so that only real device names appear as recent
        // entries, sorted alphabetically.
        var names = _userSettings.Sections
            .Where(s => s.Name != " ")
            .Select(s => s.Name)
            .OrderBy(n => n)
            .ToArray();
        Name.SetValues(names);
        Name.Value = _defaultSection.Get<string>("Name") ?? string.Empty;
        Name.OnChange += LoadRecent;

        // Only Visible is announced here; the new Name instance reaches the view through the
        // component's normal update.
        NotifyPropertyChanged(nameof(Visible));
    }

    [ActionMethod]
    public void Cancel()
    {
        Visible = false;
    }

    public event Action<ModbusDeviceModel>? OnNewDeviceAdded;

    public override void OnLoad()
    {
        // Falls back to an empty list when the session has no device list yet, so the duplicate
        // check in Validate always has a list to search.
        _devices = Session["Devices"] as List<ModbusDeviceModel> ?? [];
        AvailableProfiles = DeviceProfileLoader.GetAvailableProfileNames();
        var ports = System.IO.Ports.SerialPort.GetPortNames();
        SerialPort.SetValues(ports);
        var speeds = new[] { "115200", "57600", "38400", "28800", "19200", "9600", "4800", "2400" };
        BaudRate.SetValues(speeds);
        // One format per line of the embedded text resource; blank lines are dropped.
        var formats = ResourceLoader
            .LoadString("ModbusExplorer.ViewModels.AvailableFormats.txt")
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Format.SetValues(formats);

        if (string.IsNullOrEmpty(Profile))
        {
            // When no profile is set, the first profile name containing "without" is preselected,
            // or none if no name contains it.
            Profile = AvailableProfiles.FirstOrDefault(p => p.Contains("without")) ?? string.Empty;
        }

        var parameters = _defaultSection.Get<string>("Parameters") ?? string.Empty;
        // No stored parameters, or JSON that deserializes to null, gives a default
        // ModbusConnectionParameters instead of failing.
        var prm = !string.IsNullOrEmpty(parameters)
            ? JsonSerializer.Deserialize<ModbusConnectionParameters>(parameters, _jsonOptions) ??
            new ModbusConnectionParameters()
            : new ModbusConnectionParameters();
        ConnectionType = prm.ConnectionType;
        Address = prm.IPAddress;
        Port = prm.IPPort;

        SerialPort.Value = prm.SerialPort;
        BaudRate.Value = prm.BaudRate.ToString();
        // Rebuilds the three-character format text, e.g. 8 data bits, Parity.None and StopBits.One
        // give "8N1"; any stop-bit value other than Two is shown as 1.
        Format.Value = $"{prm.DataBits}{prm.Parity.ToString().First()}{(prm.StopBits == System.IO.Ports.StopBits.Two ? 2 : 1)}";

        CertFile = prm.CertificateFilename;
        CertPass = prm.CertificatePassword;

        Profile = _defaultSection.Get<string>("Profile") ?? Profile;
    }

    [ActionMethod]
    public void ChangeType(int connectionType)
    {
        ConnectionType = (ModbusType)connectionType;
        // ASCII can be chosen, but the message warns at once, and IdentifyDevice throws for that
        // type.
        Message = ConnectionType == ModbusType.ASC ? "Modbus type ASCII not supported" : string.Empty;
    }

    /// <summary>
    /// Event entry point from the Name drop-down: it takes the chosen name and then loads that
    /// section.
    /// </summary>
    public void LoadRecent(string name)
    {
        Name.Value = name;
        LoadRecent();
    }

    public void LoadRecent()
    {
        // An unknown name, such as one typed in fresh, leaves the current fields untouched.
        if (_userSettings.Sections.All(s => s.Name != Name.Value))
        {
            return;
        }
        var section = _userSettings[Name.Value];

        var parameters = section.Get<string>("Parameters") ?? string.Empty;
        var prm = !string.IsNullOrEmpty(parameters)
                    ? JsonSerializer.Deserialize<ModbusConnectionParameters>(parameters, _jsonOptions) ??
                    new ModbusConnectionParameters()
                    : new ModbusConnectionParameters();
        ConnectionType = prm.ConnectionType;
        Address = prm.IPAddress;
        Port = prm.IPPort;

        SerialPort.Value = prm.SerialPort;
        BaudRate.Value = prm.BaudRate.ToString();
        Format.Value = $"{prm.DataBits}{prm.Parity.ToString().First()}{(prm.StopBits == System.IO.Ports.StopBits.Two ? 2 : 1)}";
        CertFile = prm.CertificateFilename;
        CertPass = prm.CertificatePassword;

        Profile = section.Get<string>("Profile") ?? string.Empty;
    }

    /// <summary>
    /// Returns null with Message set on the first failed check, in this order: address, port,
    /// format, duplicate, profile. Info and Message are cleared first so older text never survives
    /// a new attempt.
    /// </summary>
    internal ModbusConnectionParameters? Validate()
    {
        Info = string.Empty;
        Message = string.Empty;

        if (!System.Net.IPAddress.TryParse(Address, out var ipAddress))
        {
            Message = "Invalid address";
            return null;
        }

        // Port 0 and anything above 65535 are refused, so the later ushort cast cannot wrap.
        if (Port is < 1 or > ushort.MaxValue)
        {
            Message = "Invalid port. Valid range is 1..65535";
            return null;
        }

        if (!ParseFormat())
        {
            return null;
        }

        // The entered values are saved as defaults before the duplicate and profile checks, so
        // they are remembered even when those checks reject the device.
        _defaultSection.Set("Name", Name.Value);

        ModbusConnectionParameters parameters = ConnectionType switch
        {
            ModbusType.TCP => new ModbusConnectionParameters(ipAddress, (ushort)Port, ModbusType.TCP),

            ModbusType.TLS => new ModbusConnectionParameters(ipAddress, (ushort)Port, ModbusType.TLS)
            {
                UseTLS = true,
                CertificateFilename = CertFile,
                CertificatePassword = CertPass
            },

            ModbusType.UDP => new ModbusConnectionParameters(ipAddress, (ushort)Port, ModbusType.UDP),
            ModbusType.RTU => new ModbusConnectionParameters(SerialPort.Value, int.Parse(BaudRate.Value), _parity, _dataBits, _stopBits),
            ModbusType.ASC => new ModbusConnectionParameters(SerialPort.Value, int.Parse(BaudRate.Value), _parity, _dataBits, _stopBits),
            _ => throw new ArgumentOutOfRangeException()
        };

        var modbusParameters = JsonSerializer.Serialize(parameters, _jsonOptions);
        _defaultSection.Set("Parameters", modbusParameters);
        _defaultSection.Set("Profile", Profile);

        // Only a non-empty name creates or updates a recent-device section; unnamed entries live
        // only in the defaults.
        if (!string.IsNullOrEmpty(Name.Value))
        {
            var deviceSection = _userSettings[Name.Value];
            deviceSection.Set("Parameters", modbusParameters);
            deviceSection.Set("Profile", Profile);
        }

        // A match stops the add, and the message names the existing device when it has a name.
        var existing = _devices.FirstOrDefault(d => d.Parameters == parameters);
        if (existing != null)
        {
            Message = string.IsNullOrEmpty(existing.Name) ? "Device already exists" : "Device already exists as " + existing.Name;
            return null;
        }

        // The profile is loaded here only to surface load errors through LastError before anything
        // is added.
        DeviceProfileLoader.Load(Profile);

        Message = DeviceProfileLoader.LastError;
        if (!string.IsNullOrEmpty(Message))
        {
            return null;
        }

        return parameters;
    }

    /// <summary>
    /// Connects with unit id 1 and three retries and writes the device identity, or an error, into
    /// Message.
    /// </summary>
    [ActionMethod]
    public void IdentifyDevice()
    {
        var parameters = Validate();
        if (!string.IsNullOrEmpty(Message) || parameters == null)
        {
            Info = "Error";
            return;
        }

        Info = "Device Info";

        var options = new ModbusClientOptions { Retries = 3 };

        using ModbusClient client = parameters.ConnectionType switch
        {
            ModbusType.TCP => new ModbusTcpClient(_logger, options, "Explorer"),
            ModbusType.TLS => new ModbusTcpClient(_logger, options, "Explorer"),
            ModbusType.UDP => new ModbusUdpClient(_logger, options, "Explorer"),
            ModbusType.RTU => new ModbusRtuClient(_logger, options, "Explorer"),
            ModbusType.ASC => throw new NotSupportedException("Modbus type ASCII not supported"),
            _ => throw new ArgumentOutOfRangeException()
        };

        // When the connection fails, the connection error is shown, or the client error if the
        // connection gave none.
        using var connection = client.Connect(parameters, 1);
        if (!connection.IsConnected)
        {
            Message = connection.LastError;
            if (string.IsNullOrEmpty(Message))
            {
                Message = client.LastError;
            }
        }
        else
        {
            var ret = connection.ReadDeviceIdentification(ModbusReadDeviceIdCode.Basic, 0);
            if (ret.Success)
            {
                // Keeps object ids below 0x07 and drops entries that are empty after trimming,
                // e.g. "ID = VendorX, Model1".
                Message = "ID = " + string.Join(", ",
                    ret.DeviceIdentifications
                        .Where(di => di.ObjectId < 0x07)
                        .Select(di => di.Value.Trim())
                        .Where(di => !string.IsNullOrEmpty(di)));
            }
            else
            {
                Message = ret.Errors;
            }

            // For RTU, a successful identification read is followed by Report Server ID, whose
            // result replaces the message.
            if (ret.Success && parameters.ConnectionType == ModbusType.RTU)
            {
                ret = connection.ReportServerId();
                Message = ret.Success
                            ? $"ID = {ret.ServerId}"
                            : ret.Errors;
            }
        }

        if (string.IsNullOrEmpty(Message))
        {
            Message = "unknown";
        }

        // Anything not beginning with "ID =" is an error, including the "unknown" placeholder.
        if (!Message.StartsWith("ID ="))
        {
            Message = "ERROR: " + Message;
        }
    }

    [ActionMethod]
    public void Ok()
    {
        var parameters = Validate();
        if (!string.IsNullOrEmpty(Message) || parameters == null)
        {
            Info = "Error";
            return;
        }

        Visible = false;

        var device = GetModbusDeviceModel(parameters);
        Session["SelectedDeviceId"] = device.Id;
        OnNewDeviceAdded?.Invoke(device);

        Cancel();
    }

    /// <summary>
    /// The profile's units are copied with the dialog's Offset. For SunSpec profiles, extra units
    /// can also be discovered over the connection.
    /// </summary>
    internal ModbusDeviceModel GetModbusDeviceModel(ModbusConnectionParameters parameters)
    {
        var device = new ModbusDeviceModel
        {
            Name = Name.Value,
            Parameters = parameters
        };

        // Without a profile the device gets no units at all.
        if (string.IsNullOrEmpty(Profile))
        {
            return device;
        }

        device.Profile = DeviceProfileLoader.Load(Profile);
        foreach (var unit in device.Profile.Units)
        {
            var unitModel = new ModbusUnitModel(unit.Items)
            {
                Id = unit.Id,
                Name = unit.Name,
                Offset = Offset,
                ResponseTimeout = unit.ResponseTimeout,
                PreRequestDelay = unit.PreRequestDelay
            };
            device.Units.Add(unitModel);
        }

        if (IsSunSpecDevice && AddSunSpecModels)
        {
            // SunSpec units use unit id 1
            while (true)
            {
                var unitOffset = ExplorerVm.GetNextUnitOffset(device.Units.ToArray());
                var unitModel = ExplorerVm.CreateSunSpecUnit(_logger, parameters, unitOffset);

                if (unitModel == null)
                {
                    break;
                }

                unitModel.Id = 1;
                unitModel.Offset = unitOffset;
                device.Units.Add(unitModel);
            }
        }
        return device;
    }

    private bool ParseFormat()
    {
        // Normalised in place, so the field shows the trimmed upper-case text even when a later
        // check fails.
        Format.Value = Format.Value.Trim().ToUpper();
        if (Format.Value.Length != 3)
        {
            Message = "Format has to be three characters";
            return false;
        }
        if (Format.Value[0] is < '5' or > '8')
        {
            Message = "Data bits has to be 5 .. 8";
            return false;
        }
        // Converts the digit character to its value, e.g. '8' gives 8.
        _dataBits = Format.Value[0] - '0';

        var parity = Format.Value[1];
        if (!"NOEMS".Contains(parity))
        {
            Message = "Parity should be N, O, E, M or S";
            return false;
        }
        // Picks the first Parity member whose name starts with the letter: N to None, O to Odd, E
        // to Even, M to Mark, S to Space.
        _parity = Enum.GetValues<System.IO.Ports.Parity>().First(p => p.ToString().StartsWith(parity));

        if (!"12".Contains(Format.Value[2]))
        {
            Message = "Stop bits should be 1 or 2";
            return false;
        }
        _stopBits = Format.Value[2] == '1' ? System.IO.Ports.StopBits.One : System.IO.Ports.StopBits.Two;

        return true;
    }
}
