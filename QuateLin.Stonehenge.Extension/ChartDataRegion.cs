/*
 * Holds a series name, untyped start and end values, and a style string.
 */
namespace QuateLin.Stonehenge.Extension;

public class ChartDataRegion
{
    /// <summary>
    /// Other properties stay null unless an object initializer sets them.
    /// </summary>
    public ChartDataRegion(string series)
    {
        Series = series;
    }

    public string Series { get; init; }
    public object StartValue { get; init; }
    public object EndValue { get; init; }
    public string Style { get; init; }
}
