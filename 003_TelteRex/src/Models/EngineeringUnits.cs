/*
 * Builds a fixed catalog of engineering units, each described by an id, a display symbol and a
 * dimension name, and exposes each one as a shared static instance. FromLegacySymbol turns short
 * unit strings into entries from this catalog. Blank input becomes Unitless. Any other unknown
 * string gets a new definition built on the spot.
 */
namespace TelteRex.Models;

/// <summary>
/// IsCanonical defaults to true. In the catalog only DegreesFahrenheit sets it to false, and the
/// unknown-symbol fallback in FromLegacySymbol also sets it to false.
/// </summary>
public sealed record EngineeringUnitDefinition(
    string Id,
    string Symbol,
    string Dimension,
    bool IsCanonical = true);

public static class EngineeringUnits
{
    public static EngineeringUnitDefinition Unitless { get; } =
        new("unitless", string.Empty, "None", IsCanonical: true);

    public static EngineeringUnitDefinition Boolean { get; } =
        new("boolean", string.Empty, "Boolean", IsCanonical: true);

    public static EngineeringUnitDefinition Enumeration { get; } =
        new("enumeration", string.Empty, "Enumeration", IsCanonical: true);

    public static EngineeringUnitDefinition Bitfield { get; } =
        new("bitfield", string.Empty, "Bitfield", IsCanonical: true);

    public static EngineeringUnitDefinition Percent { get; } =
        new("percent", "%", "Ratio", IsCanonical: true);

    public static EngineeringUnitDefinition Ratio { get; } =
        new("ratio", string.Empty, "Ratio", IsCanonical: true);

    public static EngineeringUnitDefinition RevolutionsPerMinute { get; } =
        new("rpm", "RPM", "RotationalSpeed", IsCanonical: true);

    public static EngineeringUnitDefinition PoundsPerSquareInchGauge { get; } =
        new("psig", "PSIG", "Pressure", IsCanonical: true);

    public static EngineeringUnitDefinition DegreesCelsius { get; } =
        new("degC", "°C", "Temperature", IsCanonical: true);

    /// <summary>
    /// Shares the Temperature dimension with DegreesCelsius but is marked non-canonical.
    /// </summary>
    public static EngineeringUnitDefinition DegreesFahrenheit { get; } =
        new("degF", "°F", "Temperature", IsCanonical: false);

    /// <summary>
    /// This is a temperature difference, not an absolute temperature, so the legacy symbol "K" maps
    /// to the TemperatureDifference dimension rather than Temperature.
    /// </summary>
    public static EngineeringUnitDefinition KelvinDifference { get; } =
        new("deltaK", "K", "TemperatureDifference", IsCanonical: true);

    public static EngineeringUnitDefinition Kilowatt { get; } =
        new("kW", "kW", "Power", IsCanonical: true);

    public static EngineeringUnitDefinition Ampere { get; } =
        new("A", "A", "ElectricCurrent", IsCanonical: true);

    public static EngineeringUnitDefinition Volt { get; } =
        new("V", "V", "ElectricPotential", IsCanonical: true);

    public static EngineeringUnitDefinition Second { get; } =
        new("s", "s", "Time", IsCanonical: true);

    public static EngineeringUnitDefinition KilogramsPerSecond { get; } =
        new("kg_s", "kg/s", "MassFlow", IsCanonical: true);

    public static EngineeringUnitDefinition Kilogram { get; } =
        new("kg", "kg", "Mass", IsCanonical: true);

    public static EngineeringUnitDefinition Count { get; } =
        new("count", string.Empty, "Count", IsCanonical: true);

    /// <summary>
    /// Matching is exact and case-sensitive, so "rpm" is not matched and reaches the fallback. For
    /// example, "C" returns DegreesCelsius, whose symbol is "°C". Known symbols return the same
    /// shared instance on every call.
    /// </summary>
    public static EngineeringUnitDefinition FromLegacySymbol(string symbol)
        => symbol switch
        {
            "%" => Percent,
            "RPM" => RevolutionsPerMinute,
            "PSIG" => PoundsPerSquareInchGauge,
            "C" => DegreesCelsius,
            "F" => DegreesFahrenheit,
            "K" => KelvinDifference,
            "kW" => Kilowatt,
            "A" => Ampere,
            "V" => Volt,
            "s" => Second,
            "kg/s" => KilogramsPerSecond,
            "kg" => Kilogram,
            "count" => Count,
            "bool" => Boolean,
            "enum" => Enumeration,
            "word" => Bitfield,
            "ratio" => Ratio,
            _ when string.IsNullOrWhiteSpace(symbol) => Unitless,
            _ => new EngineeringUnitDefinition(symbol, symbol, "Other", IsCanonical: false)
        };
}
