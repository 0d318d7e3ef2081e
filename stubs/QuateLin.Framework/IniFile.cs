/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
using System.Globalization;
using QuateLin.Framework.Types;

namespace QuateLin.Framework.IniFile;

/// <summary>
/// An INI file: "[Section]" lines and "key=value" lines split at the first '='. Names and values
/// are kept as written (a section may be named " "). Every ProfileSection.Set rewrites the file.
/// </summary>
public class Profile
{
    private readonly string _fileName;
    private readonly List<ProfileSection> _sections = [];
    internal readonly Lock Sync = new();

    public Profile(string fileName)
    {
        _fileName = fileName;
        if (!File.Exists(fileName)) return;
        ProfileSection? section = null;
        foreach (var line in File.ReadAllLines(fileName))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = this[line[1..^1]];
            else if (section != null && line.IndexOf('=') is var at and > 0)
                section.Values[line[..at]] = line[(at + 1)..];
        }
    }

    public IEnumerable<ProfileSection> Sections { get { lock (Sync) return _sections.ToArray(); } }

    /// <summary>The named section; a missing one is created in memory (written with the next Set).</summary>
    public ProfileSection this[string name]
    {
        get
        {
            lock (Sync)
            {
                var section = _sections.FirstOrDefault(s => s.Name == name);
                if (section == null) _sections.Add(section = new ProfileSection(this, name));
                return section;
            }
        }
    }

    internal void Save()
    {
        lock (Sync)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(_fileName));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(_fileName, _sections.SelectMany(s =>
                s.Values.Select(v => $"{v.Key}={v.Value}").Prepend($"[{s.Name}]").Append(string.Empty)));
        }
    }
}

public class ProfileSection
{
    private readonly Profile _profile;

    internal ProfileSection(Profile profile, string name)
    {
        _profile = profile;
        Name = name;
    }

    internal Dictionary<string, string> Values { get; } = new();

    public string Name { get; }

    /// <summary>The stored text converted to T; a missing key gives default.</summary>
    public T? Get<T>(string key)
    {
        lock (_profile.Sync)
        {
            if (!Values.TryGetValue(key, out var text)) return default;
            return (T?)UniversalConverter.ConvertToType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public void Set(string key, object? value)
    {
        lock (_profile.Sync)
        {
            Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            _profile.Save();
        }
    }
}
