/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
namespace QuateLin.Framework.Types;

/// <summary>An int turned into a member of T; undefined values give T's first member.</summary>
public class ValidatedEnum<T> where T : struct, Enum
{
    public ValidatedEnum(int value)
    {
        var member = (T)Enum.ToObject(typeof(T), value);
        Enumeration = Enum.IsDefined(member) ? member : Enum.GetValues<T>().FirstOrDefault();
    }

    public T Enumeration { get; }
}

public static class UniversalConverter
{
    public static object? ConvertToType(object? value, Type type, IFormatProvider provider)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null)
            return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
        if (target.IsInstanceOfType(value)) return value;
        if (target.IsEnum)
            return value is string name
                ? Enum.Parse(target, name, true)
                : Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), provider));
        if (target == typeof(char[])) return (Convert.ToString(value, provider) ?? string.Empty).ToCharArray();
        if (target == typeof(string)) return Convert.ToString(value, provider);
        return Convert.ChangeType(value, target, provider);
    }
}
