/*
 * Declares an extension type whose only member is a fixed version string.
 */
using QuateLin.Stonehenge.Extensions;

namespace QuateLin.Stonehenge.Extension
{
    public partial class AppDialog : IStonehengeExtension
    {
        public string Version => "1.0.0";
    }
}
