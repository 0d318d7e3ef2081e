/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
using System.Reflection;

namespace QuateLin.Framework.Resource;

public static class ResourceLoader
{
    /// <summary>The manifest resource as text, or string.Empty when it is missing.</summary>
    public static string LoadString(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name);
        if (stream == null) return string.Empty;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Searches every loaded assembly (not only the entry one, which may be a test host).</summary>
    public static string LoadString(string name)
    {
        var assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => !a.IsDynamic && a.GetManifestResourceNames().Contains(name));
        return assembly == null ? string.Empty : LoadString(assembly, name);
    }
}
