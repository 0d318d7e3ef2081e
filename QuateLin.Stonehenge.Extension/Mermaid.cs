/*
 * Implements the extension interface, exposing only a fixed, hard-coded version string.
 */
using QuateLin.Stonehenge.Extensions;

namespace QuateLin.Stonehenge.Extension;

public partial class Mermaid : IStonehengeExtension
{
    public string Version => "11.12.2";

    public Mermaid()
    {
    }
}
