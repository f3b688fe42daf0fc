/*
 * Builds the fixed startup threshold definitions for each compressor type and works out the ushort
 * value each register should hold. GetDefinitions picks a list by a case-insensitive type string.
 * Resolve then checks sources in order: an override from the simulation table, then a matching
 * register default from the profile, then, for register 42037 only, the table's positive minimum
 * running RPM. If none of these applies, it returns the definition's built-in default.
 */
namespace TelteRex.Services;

public sealed record CompressorStartupThreshold(
    int Register,
    string Variable,
    string Name,
    string Unit,
    ushort DefaultValue);

public static class CompressorStartupThresholdService
{
    private static readonly CompressorStartupThreshold[] Tt =
    [
        new(42037, "ActualSpeedRPM", "Minimum speed", "RPM", 18000)
    ];

    private static readonly CompressorStartupThreshold[] Vt =
    [
        new(43976, "ActualSpeedRPM", "Start speed", "RPM", 7800),
        new(43977, "ActualPowerKW", "Minimum startup power", "kW", 40)
    ];

    /// <summary>
    /// Any other type string, including null, gets an empty list.
    /// </summary>
    public static IReadOnlyList<CompressorStartupThreshold> GetDefinitions(string type) =>
        string.Equals(type, "TT", StringComparison.OrdinalIgnoreCase)
            ? Tt
            : string.Equals(type, "VT", StringComparison.OrdinalIgnoreCase)
                ? Vt
                : [];

    /// <summary>
    /// A value that is not finite becomes 0, and the result is clamped before rounding: 70000 gives
    /// 65535, and 12.5 gives 13.
    /// </summary>
    public static ushort Normalize(double value) =>
        (ushort)Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, 0, 65535), MidpointRounding.AwayFromZero);

    public static ushort Resolve(
        CompressorStartupThreshold definition,
        Models.StateSimulationTableSet? table,
        Models.CompressorModelProfile? profile)
    {
        // An override that is not finite or is out of range is skipped rather than clamped, so the
        // next source is used.
        if (table?.StartupRegisterOverrides is { } overrides &&
            overrides.TryGetValue(definition.Register, out var value) &&
            double.IsFinite(value) &&
            value is >= 0 and <= 65535)
        {
            return Normalize(value);
        }

        // The first profile entry whose address matches wins, and its value is returned without
        // normalization.
        var profileDefault = profile?.RegisterDefaults.FirstOrDefault(r => r.ModbusAddress == definition.Register);
        if (profileDefault != null)
        {
            return profileDefault.Value;
        }

        if (definition.Register == 42037)
        {
            var configuration = table?.Configuration;
            if (configuration != null && double.IsFinite(configuration.MinimumRunningRPM) && configuration.MinimumRunningRPM > 0)
            {
                return Normalize(configuration.MinimumRunningRPM);
            }
        }

        return definition.DefaultValue;
    }
}
