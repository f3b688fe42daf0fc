/*
 * One recorded replay sample: its timestamp, elapsed seconds, phase id, injection factors, and the
 * input and expected output signal values at that moment. Input and output names match ignoring
 * case; injection factor keys do not.
 */
namespace TelteRex.Models;

public sealed class PlantTestReplayFrame
{
    public DateTime TimestampUtc { get; set; }
    public double ElapsedSeconds { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public Dictionary<string, double> InjectionFactors { get; set; } = new();
    public Dictionary<string, PlantTestReplaySignalValue> Inputs { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PlantTestReplaySignalValue> ExpectedOutputs { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}
