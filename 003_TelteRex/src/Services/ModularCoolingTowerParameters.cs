/*
 * Boolean checks on cooling-tower parameter values that return false instead of throwing.
 */
namespace TelteRex.Services;

internal static class ModularCoolingTowerParameters
{
    internal static bool Percent(double value) => double.IsFinite(value) && value >= 0 && value <= 100;

    /// <summary>
    /// Missing keys, NaN and infinities fail; approach may be zero, but conductance and maximum
    /// rejection must exceed zero.
    /// </summary>
    internal static bool Valid(IReadOnlyDictionary<string, double> parameters) =>
        new[] { "ConductanceKwPerK", "MaximumRejectionKw" }.All(key => parameters.TryGetValue(key, out var value) && double.IsFinite(value) && value > 0) &&
        parameters.TryGetValue("ApproachK", out var approach) && double.IsFinite(approach) && approach >= 0;
}
