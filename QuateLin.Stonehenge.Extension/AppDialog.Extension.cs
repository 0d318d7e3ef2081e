using QuateLin.Stonehenge.Extensions;

namespace QuateLin.Stonehenge.Extension;

/// <summary>
/// Empty class implementing IStonehengeExtension; adds no members of its own.
/// </summary>
public partial class AppDialog : IStonehengeExtension
{
}
