/* Stand-in for the maker's Stonehenge web framework: only what the project calls. */
namespace QuateLin.Stonehenge.Extensions;

/// <summary>Marker for extension packages; StonehengeHost.Start logs every implementation it finds.</summary>
public interface IStonehengeExtension
{
}
