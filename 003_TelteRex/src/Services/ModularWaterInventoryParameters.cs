/*
 * Accepts a water inventory only with a finite initial temperature and a positive, finite mass
 * whose product with 4.186 is also finite, so a mass large enough to overflow is rejected.
 */
namespace TelteRex.Services;

internal static class ModularWaterInventoryParameters
{
    internal static bool Valid(IReadOnlyDictionary<string, double> parameters) =>
        parameters.TryGetValue("WaterMassKg", out var mass) && double.IsFinite(mass) && mass > 0 && double.IsFinite(mass * 4.186) &&
        parameters.TryGetValue("InitialTemperatureC", out var initial) && double.IsFinite(initial);
}
