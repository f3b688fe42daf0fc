/*
 * Holds display metadata for chart variables (labels, units, value kinds and default Y-axis
 * maxima) in a fixed table and converts plotted values and threshold limits between stored and
 * displayed units. Every public lookup goes through Get, which returns a made-up Scalar entry for
 * an unknown name, so callers never get an exception for a name that is missing from the table.
 * Value conversions switch on ValueKind and treat stored temperatures as °C and pressures as PSI.
 * Limit conversions switch on ThresholdKind and treat stored limits as Imperial, converting them
 * only when Metric is shown.
 */
using System.Collections.ObjectModel;
using TelteRex.ViewModels;

namespace TelteRex.Services;

/// <summary>
/// Temperature, Pressure and Superheat are the only kinds any conversion changes; values of every
/// other kind pass through unchanged.
/// </summary>
public enum CompressorChartValueKind
{
    Scalar,
    Temperature,
    Pressure,
    Superheat,
    Voltage,
    Current,
    Power,
    Percent,
    Rpm,
}

/// <summary>
/// GetDefaultYMax picks one of the three DefaultYMax values from the compressor type string.
/// StartsAtZeroOnStarting is read back unchanged by the method of the same name.
/// </summary>
public sealed record CompressorChartVariableMetadata(
    string VariableName,
    string MetricLabel,
    string ImperialLabel,
    string MetricUnit,
    string ImperialUnit,
    CompressorChartValueKind ValueKind,
    CompressorChartValueKind ThresholdKind,
    double DefaultYMaxTt,
    double DefaultYMaxVt,
    double DefaultYMaxDefault,
    bool StartsAtZeroOnStarting = false);

public sealed class CompressorChartMetadataRegistry
{
    /// <summary>
    /// Dividing by this turns PSI into bar, for example 145.038 PSI / 14.5038 = 10 bar.
    /// </summary>
    private const double PsiPerBar = 14.5038d;

    /// <summary>
    /// The order of this table sets the order returned by GetDefaultVariableNames. Each
    /// VariableName must be unique, because ToDictionary throws on a duplicate key while the
    /// registry is being constructed.
    /// </summary>
    private static readonly CompressorChartVariableMetadata[] DefaultVariables =
    [
        new("ActualSpeedRPM", "Speed (RPM)", "Speed (RPM)", "RPM", "RPM", CompressorChartValueKind.Rpm, CompressorChartValueKind.Scalar, 30000d, 24000d, 28000d, StartsAtZeroOnStarting: true),
        new("SurgeSpeed", "Surge Speed (RPM)", "Surge Speed (RPM)", "RPM", "RPM", CompressorChartValueKind.Rpm, CompressorChartValueKind.Scalar, 30000d, 24000d, 28000d),
        new("ChokeSpeed", "Choke Speed (RPM)", "Choke Speed (RPM)", "RPM", "RPM", CompressorChartValueKind.Rpm, CompressorChartValueKind.Scalar, 30000d, 24000d, 28000d),
        new("ActualPowerKW", "Actual Power (kW)", "Actual Power (kW)", "kW", "kW", CompressorChartValueKind.Power, CompressorChartValueKind.Power, 100d, 60d, 80d, StartsAtZeroOnStarting: true),
        new("RequestedPower", "Requested Power (kW)", "Requested Power (kW)", "kW", "kW", CompressorChartValueKind.Power, CompressorChartValueKind.Power, 100d, 60d, 80d, StartsAtZeroOnStarting: true),
        new("DischargePressure", "Discharge Pressure (bar)", "Discharge Pressure (PSIG)", "bar", "PSI", CompressorChartValueKind.Pressure, CompressorChartValueKind.Pressure, 15d, 15d, 15d),
        new("SuctionPressure", "Suction Pressure (bar)", "Suction Pressure (PSIG)", "bar", "PSI", CompressorChartValueKind.Pressure, CompressorChartValueKind.Pressure, 5d, 5d, 5d),
        new("DischargeTemperature", "Discharge Temp (°C)", "Discharge Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 150d, 150d, 150d),
        new("SuctionTemperature", "Suction Temp (°C)", "Suction Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 60d, 60d, 60d),
        new("SuctionSuperheat", "Suction Superheat (K)", "Suction Superheat (R)", "K", "R", CompressorChartValueKind.Superheat, CompressorChartValueKind.Superheat, 50d, 50d, 50d),
        new("DischargeSuperheat", "Discharge Superheat (K)", "Discharge Superheat (R)", "K", "R", CompressorChartValueKind.Superheat, CompressorChartValueKind.Superheat, 100d, 100d, 100d),
        new("MainVoltage", "Voltage (V)", "Voltage (V)", "V", "V", CompressorChartValueKind.Voltage, CompressorChartValueKind.Voltage, 500d, 500d, 500d),
        new("Amps", "Current (A)", "Current (A)", "A", "A", CompressorChartValueKind.Current, CompressorChartValueKind.Current, 200d, 200d, 200d, StartsAtZeroOnStarting: true),
        new("IGV", "IGV Position (%)", "IGV Position (%)", "%", "%", CompressorChartValueKind.Percent, CompressorChartValueKind.Percent, 100d, 100d, 100d),
        new("Stepper1", "Stepper Position (%)", "Stepper Position (%)", "%", "%", CompressorChartValueKind.Percent, CompressorChartValueKind.Percent, 100d, 100d, 100d),
        new("DCBus", "DC Bus (V)", "DC Bus (V)", "V", "V", CompressorChartValueKind.Voltage, CompressorChartValueKind.Voltage, 30d, 30d, 30d),
        new("InverterTemperature", "Inverter Temp (°C)", "Inverter Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 100d, 100d, 100d),
        new("BearingTemperature", "Bearing Temp (°C)", "Bearing Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 185d, 185d, 185d),
        new("MotorTemperature", "Motor Temp (°C)", "Motor Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 248d, 240d, 248d),
        new("CavityTemperature", "Cavity Temp (°C)", "Cavity Temp (°F)", "°C", "°F", CompressorChartValueKind.Temperature, CompressorChartValueKind.Temperature, 100d, 100d, 100d),
    ];

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "amps" misses the "Amps" entry and
    /// gets the fallback metadata from Get.
    /// </summary>
    private readonly ReadOnlyDictionary<string, CompressorChartVariableMetadata> _metadataByVariable =
        new(DefaultVariables.ToDictionary(item => item.VariableName, StringComparer.Ordinal));

    /// <summary>
    /// Of the 20 table entries, the two Superheat variables and Stepper1 are left out, which leaves
    /// 17 names in table order. The excluded names still resolve through Get and keep their own
    /// metadata.
    /// </summary>
    public IReadOnlyList<string> GetDefaultVariableNames()
        => DefaultVariables
            .Where(item => item.ValueKind != CompressorChartValueKind.Superheat && !string.Equals(item.VariableName, "Stepper1", StringComparison.Ordinal))
            .Select(item => item.VariableName)
            .ToArray();

    /// <summary>
    /// A new collection is built on each call, with one status item per default variable name.
    /// </summary>
    public ObservableCollection<VariableStatusItem> CreateVariableStatusItems()
        => new(GetDefaultVariableNames().Select(name => new VariableStatusItem(name)));

    /// <summary>
    /// On a miss, a new fallback entry is built on each call and is not stored. It uses the raw
    /// name as both labels, empty units, Scalar kinds and 100 for every Y maximum, so the value
    /// passes through unchanged.
    /// </summary>
    public CompressorChartVariableMetadata Get(string variableName)
        => _metadataByVariable.TryGetValue(variableName, out var metadata)
            ? metadata
            : new CompressorChartVariableMetadata(
                variableName,
                variableName,
                variableName,
                string.Empty,
                string.Empty,
                CompressorChartValueKind.Scalar,
                CompressorChartValueKind.Scalar,
                100d,
                100d,
                100d);

    public double GetDefaultYMax(string variableName, string compressorType)
    {
        var metadata = Get(variableName);
        // Only an exact "TT" or "VT" match selects a type-specific maximum. For example,
        // MotorTemperature gives 240 for "VT" but 248 for "tt" or any other string.
        return (compressorType) switch
        {
            "TT" => metadata.DefaultYMaxTt,
            "VT" => metadata.DefaultYMaxVt,
            _ => metadata.DefaultYMaxDefault,
        };
    }

    public bool StartsAtZeroOnStarting(string variableName) => Get(variableName).StartsAtZeroOnStarting;

    public string GetDisplayUnit(string variableName, bool isMetric)
    {
        var metadata = Get(variableName);
        return isMetric ? metadata.MetricUnit : metadata.ImperialUnit;
    }

    public string GetVariableLabel(string variableName, bool isMetric)
    {
        var metadata = Get(variableName);
        return isMetric ? metadata.MetricLabel : metadata.ImperialLabel;
    }

    /// <summary>
    /// Converts a stored value to the selected display unit: temperatures from
    /// °C to °F and superheat from K to R for Imperial, pressures from PSI to
    /// bar for Metric; other values pass through unchanged.
    /// </summary>
    public double ConvertValueForDisplay(string variableName, bool isMetric, double value)
    {
        var metadata = Get(variableName);
        // With Imperial shown, 100 °C becomes 212 °F. With Metric shown, a stored pressure of
        // 29.0076 PSI becomes 2 bar. Superheat is scaled by 1.8 with no offset.
        return metadata.ValueKind switch
        {
            CompressorChartValueKind.Temperature => isMetric ? value : (value * 9.0d / 5.0d) + 32.0d,
            CompressorChartValueKind.Pressure => isMetric ? value / PsiPerBar : value,
            CompressorChartValueKind.Superheat => isMetric ? value : value * 1.8d,
            _ => value,
        };
    }

    public double ConvertValueFromDisplay(string variableName, bool isMetric, double value)
    {
        var metadata = Get(variableName);
        // This inverts ConvertValueForDisplay, for example 212 °F becomes 100 and 2 bar becomes
        // 29.0076 PSI. A round trip returns the original value, apart from floating-point
        // rounding.
        return metadata.ValueKind switch
        {
            CompressorChartValueKind.Temperature => isMetric ? value : (value - 32.0d) * 5.0d / 9.0d,
            CompressorChartValueKind.Pressure => isMetric ? value * PsiPerBar : value,
            CompressorChartValueKind.Superheat => isMetric ? value : value / 1.8d,
            _ => value,
        };
    }

    /// <summary>
    /// Unlike value conversion, the input here is a stored Imperial limit, and the branch is chosen
    /// by ThresholdKind rather than ValueKind.
    /// </summary>
    public double ConvertLimitToDisplayUnits(string variableName, bool isMetric, double imperialValue)
    {
        var metadata = Get(variableName);
        if (metadata.ThresholdKind == CompressorChartValueKind.Superheat)
        {
            return isMetric ? imperialValue : imperialValue * 1.8d;
        }

        // For kinds other than Superheat, the Imperial display shows the stored limit as it is.
        // Only a Metric display converts it below.
        if (!isMetric)
        {
            return imperialValue;
        }

        // A 212 °F limit shows as 100 °C, and a 145.038 PSI limit shows as 10 bar. Every other
        // kind is returned unchanged.
        return metadata.ThresholdKind switch
        {
            CompressorChartValueKind.Temperature => (imperialValue - 32.0d) * 5.0d / 9.0d,
            CompressorChartValueKind.Pressure => imperialValue / PsiPerBar,
            _ => imperialValue,
        };
    }

    /// <summary>
    /// This turns an edited display limit back into stored Imperial units.
    /// </summary>
    public double ConvertDisplayLimitToImperial(string variableName, bool isMetric, double displayValue)
    {
        var metadata = Get(variableName);
        if (metadata.ThresholdKind == CompressorChartValueKind.Superheat)
        {
            return isMetric ? displayValue : displayValue / 1.8d;
        }

        if (!isMetric)
        {
            return displayValue;
        }

        // This inverts the Metric conversions above, so 100 °C becomes 212 °F and 10 bar becomes
        // 145.038 PSI.
        return metadata.ThresholdKind switch
        {
            CompressorChartValueKind.Temperature => (displayValue * 9.0d / 5.0d) + 32.0d,
            CompressorChartValueKind.Pressure => displayValue * PsiPerBar,
            _ => displayValue,
        };
    }
}
