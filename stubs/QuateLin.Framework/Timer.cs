/* Stand-in for the maker's framework (QuateLin.Framework): only what the project calls. */
using System.Diagnostics;

namespace QuateLin.Framework.Timer;

public class PassiveTimer
{
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private readonly int _milliseconds;

    public PassiveTimer(int milliseconds) => _milliseconds = milliseconds;

    public bool Timeout => _watch.ElapsedMilliseconds >= _milliseconds;
}
