/*
 * Loads device profiles: JSON files (a serialized DeviceProfile) in the Profiles folder beside the
 * program. A failed load gives an empty profile and a LastError text.
 */
using System.Text.Json;
using QuateLin.Modbus.Models;

namespace ModbusExplorer.Services;

/// <summary>
/// Folder is fixed once, under the program's base directory rather than the working directory, so
/// profiles are found only beside the executable. Options allow any letter case in the JSON
/// property names.
/// </summary>
public static class DeviceProfileLoader
{
    private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Profiles");
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Load clears this at its start. Every failure path also returns a new DeviceProfile, so this
    /// text is the only sign that a returned profile came from a failed load.
    /// </summary>
    public static string LastError { get; private set; } = string.Empty;

    /// <summary>
    /// The names are the file names without ".json", sorted, which is the form Load takes. A
    /// missing folder gives an empty array, not an exception.
    /// </summary>
    public static string[] GetAvailableProfileNames() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.json").Select(f => Path.GetFileNameWithoutExtension(f)).Order().ToArray()
        : [];

    public static DeviceProfile Load(string name)
    {
        LastError = string.Empty;
        // A null or empty name is not treated as an error, so LastError stays empty.
        if (string.IsNullOrEmpty(name))
        {
            return new DeviceProfile();
        }
        var file = Path.Combine(Folder, name + ".json");
        if (!File.Exists(file))
        {
            LastError = $"Profile not found: {name}";
            return new DeviceProfile();
        }
        try
        {
            // A file holding the JSON literal null deserializes to null, which this turns into an
            // empty profile.
            var profile = JsonSerializer.Deserialize<DeviceProfile>(File.ReadAllText(file), Options) ?? new DeviceProfile();
            // Units may be missing from the JSON, and this gives it an empty collection so later
            // code can enumerate it without a null check.
            profile.Units ??= [];
            return profile;
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing, such as malformed JSON or an IO error, ends
            // up here with its message.
            LastError = $"Profile {name} unreadable: {ex.Message}";
            return new DeviceProfile();
        }
    }
}
