/* Stand-in for the maker's Stonehenge web framework: only what the project calls. */
using System.Collections.Concurrent;

namespace QuateLin.Stonehenge.Core;

/// <summary>State shared by the pages of the host; a missing key reads as null.</summary>
public class AppSession
{
    private readonly ConcurrentDictionary<string, object?> _values = new();

    public object? this[string key]
    {
        get => _values.TryGetValue(key, out var value) ? value : null;
        set => _values[key] = value;
    }

    // The real framework pushes changes to the browser here. This host has no push channel:
    // clients read the current state with their next GET, so these two do nothing.
    public void UpdatePropertiesImmediately() { }

    public void UpdatePropertyImmediately(string name) { }
}
