/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
namespace QuateLin.Framework.AppUtils;

public enum Platform { Windows, Linux, MacOS, Unknown }

public static class SystemInfo
{
    public static Platform Platform { get; } =
        OperatingSystem.IsWindows() ? Platform.Windows
        : OperatingSystem.IsLinux() ? Platform.Linux
        : OperatingSystem.IsMacOS() ? Platform.MacOS
        : Platform.Unknown;
}
