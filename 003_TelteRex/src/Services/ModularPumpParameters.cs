/*
 * Checks a component's parameters by its type string and returns false for bad values, while any
 * unrecognised type passes unconditionally.
 */
namespace TelteRex.Services;

internal static class ModularPumpParameters
{
    internal static bool Valid(string type, IReadOnlyDictionary<string, double> parameters)
    {
        return type switch
        {
            "WaterPump" => Positive("DesignFlowKgPerSecond") && NonNegative("StartSeconds") && NonNegative("StopSeconds"),
            "WaterFlowProof" => Positive("MinimumFlowKgPerSecond") && NonNegative("ProofDelaySeconds"),
            "WaterIsolationValve" => NonNegative("TravelSeconds") && Positive("OpenThresholdPercent") && parameters["OpenThresholdPercent"] <= 100 && NonNegative("InitialPositionPercent") && parameters["InitialPositionPercent"] <= 100,
            _ => true
        };

        // Both local functions read the captured dictionary; Positive rejects zero, NonNegative
        // accepts it.
        bool Positive(string key) => parameters.TryGetValue(key, out var value) && double.IsFinite(value) && value > 0;
        bool NonNegative(string key) => parameters.TryGetValue(key, out var value) && double.IsFinite(value) && value >= 0;
    }
}
