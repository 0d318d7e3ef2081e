/* Stand-in for the maker's Stonehenge web framework: only what the project calls. */
using System.ComponentModel;
using System.Reflection;

namespace QuateLin.Stonehenge.Types;

public static class EnumExtensions
{
    /// <summary>The member's [Description] text, else its name.</summary>
    public static string GetDisplayText(this Enum value)
    {
        var name = value.ToString();
        return value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
    }
}
