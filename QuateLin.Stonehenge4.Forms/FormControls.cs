/*
 * Declares an empty class implementing the Stonehenge extension interface, with no members of its
 * own.
 */
using QuateLin.Stonehenge.Extensions;

namespace QuateLin.Stonehenge4.Forms;

public class FormControls : IStonehengeExtension
{
}
