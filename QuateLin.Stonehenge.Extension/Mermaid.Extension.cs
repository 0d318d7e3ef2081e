using QuateLin.Stonehenge.Extensions;

namespace QuateLin.Stonehenge.Extension;

/// <summary>
/// Empty on purpose: implementing IStonehengeExtension alone registers the extension.
/// </summary>
public partial class Mermaid : IStonehengeExtension
{
}
