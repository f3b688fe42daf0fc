/*
 * Holds mutable values for one node: an initialized flag, numeric and boolean slots, an optional
 * UTC timestamp, a memory value and an array of thermal values.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class ReusableNodeState
{
    public bool Initialized { get; set; }
    public double Value { get; set; }
    public double Auxiliary { get; set; }
    public bool Boolean { get; set; }
    public DateTime? TimestampUtc { get; set; }
    public ReusableSignalValue? MemoryValue { get; set; }
    public double[]? ThermalValues { get; set; }
}
