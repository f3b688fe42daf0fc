/*
 * Immutable record that holds a seconds value, a long offset and a long number.
 */
using System.CodeDom.Compiler;
namespace TelteRex.Models;
public sealed record InjectionHistoryIndex(double Seconds, long Offset, long Number)
{
}
