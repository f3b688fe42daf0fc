/*
 * Pairs an integer capacity with a label and shows both as one display string.
 */
namespace TelteRex.Models;

public sealed record VtCapacityOption(int Value, string Label)
{
    public string Display => $"{Value} — {Label}";
}
