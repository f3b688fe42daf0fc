/*
 * Turns system point values into display text and a unit label for a chosen unit system, and
 * builds the diagnostic details shown for one point. Format handles null, boolean, enumeration and
 * numeric values, converting Celsius, kelvin differences, kilowatts and kg/s for imperial display
 * and psig and Fahrenheit for metric. The paired From/To helpers convert both ways, so an edited
 * display value can be turned back. FormatKnownEngineeringText rewrites numbers with units inside
 * free text through the generated regexes and ParseDisplayNumber, which reads numbers back in the
 * form FormatNumber writes them. CreateAdvancedDetails joins a snapshot entry with its Modbus
 * binding to show a canonical value and an estimated raw register value.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public static partial class SystemPointDisplayFormatter
{
    /// <summary>
    /// Kilowatts in one refrigeration ton, so 1000 kW shows as about 284.35 TR.
    /// </summary>
    public const double KilowattsPerRefrigerationTon = 3.5168528420667;
    public const double PoundsPerKilogram = 2.2046226218488;
    /// <summary>
    /// Multiplier from kJ/kg·K to Btu/lb·°F, so 4.18 kJ/kg·K shows as about 1.0 Btu/lb·°F.
    /// </summary>
    public const double BtuPerPoundFahrenheitPerKjPerKgK = 0.238845896627;

    /// <summary>
    /// Only these two local ids get spelled-out names; every other point keeps its own DisplayName.
    /// </summary>
    public static string GetEngineeringDisplayName(SystemPointDefinition definition) => definition.LocalPointId switch
    {
        "EnteringWaterTemperature" => "Entering Water Temperature",
        "LeavingWaterTemperature" => "Leaving Water Temperature",
        _ => definition.DisplayName,
    };

    public static (string Value, string Unit) Format(
        SystemPointDefinition definition,
        object? value,
        SystemPointDisplayUnitSystem unitSystem)
    {
        // A definition without an engineering unit falls back to Unitless, so the overload below
        // always gets a unit to read a symbol from.
        return Format(
            definition.DataType,
            definition.EngineeringUnit ?? EngineeringUnits.Unitless,
            value,
            unitSystem);
    }

    public static (string Value, string Unit) Format(
        SystemPointDataType dataType,
        EngineeringUnitDefinition unit,
        object? value,
        SystemPointDisplayUnitSystem unitSystem)
    {
        if (value == null)
        {
            // A missing reading still carries its unit symbol, so the column layout stays the
            // same.
            return ("—", unit.Symbol);
        }

        if (dataType == SystemPointDataType.Boolean)
        {
            // Booleans drop the unit entirely.
            return (Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "Yes" : "No", string.Empty);
        }

        if (dataType is SystemPointDataType.Enumeration or SystemPointDataType.Bitfield)
        {
            return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? "—", unit.Symbol);
        }

        // Values that are not numbers, or are NaN or infinite, are shown as text with no unit
        // conversion.
        if (!TryToDouble(value, out var number))
        {
            return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? "—", unit.Symbol);
        }

        // Metric converts only psig and Fahrenheit sources, e.g. 30 psig becomes "206.84" kPa(g)
        // and 212 °F becomes "100.0" °C; every other unit falls through unchanged.
        if (unitSystem == SystemPointDisplayUnitSystem.Metric)
        {
            if (unit.Id == EngineeringUnits.PoundsPerSquareInchGauge.Id)
            {
                return (FormatNumber(number * 6.89476), "kPa(g)");
            }

            if (unit.Id == EngineeringUnits.DegreesFahrenheit.Id)
            {
                return (FormatNumber((number - 32d) * 5d / 9d), "°C");
            }
        }
        else if (unitSystem == SystemPointDisplayUnitSystem.Imperial)
        {
            if (unit.Id == EngineeringUnits.DegreesCelsius.Id)
            {
                // For example, 20 °C becomes 68 and is written "68.0".
                return (FormatNumber(TemperatureFromCelsius(number, unitSystem)), "°F");
            }

            if (unit.Id == EngineeringUnits.KelvinDifference.Id)
            {
                return (FormatNumber(TemperatureDifferenceFromKelvin(number, unitSystem)), "Δ°F");
            }

            if (unit.Id == EngineeringUnits.Kilowatt.Id)
            {
                return (FormatNumber(PowerFromKilowatts(number, unitSystem)), "TR");
            }

            if (unit.Id == EngineeringUnits.KilogramsPerSecond.Id)
            {
                return (FormatNumber(MassFlowFromKilogramsPerSecond(number, unitSystem)), "lb/s");
            }
        }

        // Engineering display, and any unit not matched above, keeps the stored number and its own
        // symbol.
        return (FormatNumber(number), unit.Symbol);
    }

    /// <summary>
    /// Each From/To pair is an exact inverse and converts only for Imperial; Metric and Engineering
    /// return the value unchanged.
    /// </summary>
    public static double TemperatureFromCelsius(double celsius, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? celsius * 9d / 5d + 32d
            : celsius;

    public static double TemperatureToCelsius(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? (displayValue - 32d) * 5d / 9d
            : displayValue;

    public static double TemperatureDifferenceFromKelvin(double kelvin, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? kelvin * 9d / 5d
            : kelvin;

    public static double TemperatureDifferenceToKelvin(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? displayValue * 5d / 9d
            : displayValue;

    public static double PowerFromKilowatts(double kilowatts, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? kilowatts / KilowattsPerRefrigerationTon
            : kilowatts;

    public static double PowerToKilowatts(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? displayValue * KilowattsPerRefrigerationTon
            : displayValue;

    public static double MassFlowFromKilogramsPerSecond(double kilogramsPerSecond, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? kilogramsPerSecond * PoundsPerKilogram
            : kilogramsPerSecond;

    public static double MassFlowToKilogramsPerSecond(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? displayValue / PoundsPerKilogram
            : displayValue;

    public static double SpecificHeatFromKjPerKgK(double value, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? value * BtuPerPoundFahrenheitPerKjPerKgK
            : value;

    public static double SpecificHeatToKjPerKgK(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial
            ? displayValue / BtuPerPoundFahrenheitPerKjPerKgK
            : displayValue;

    /// <summary>
    /// Pressure is keyed on Metric instead, so Imperial and Engineering both keep psig; 6.89476 is
    /// kPa per psi.
    /// </summary>
    public static double PressureFromPsig(double psig, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Metric
            ? psig * 6.89476
            : psig;

    public static double PressureToPsig(double displayValue, SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Metric
            ? displayValue / 6.89476
            : displayValue;

    /// <summary>
    /// Symbols match what the helpers return, so any non-imperial system, Engineering included,
    /// gets the SI symbol.
    /// </summary>
    public static string TemperatureSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "°F" : "°C";

    public static string TemperatureDifferenceSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "Δ°F" : "K";

    public static string PowerSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "TR" : "kW";

    public static string MassFlowSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "lb/s" : "kg/s";

    public static string SpecificHeatSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "Btu/lb·°F" : "kJ/kg·K";

    public static string PressureSymbol(SystemPointDisplayUnitSystem unitSystem)
        => unitSystem == SystemPointDisplayUnitSystem.Metric ? "kPa(g)" : "PSIG";

    /// <summary>
    /// Rewrites unit-tagged numbers inside free text, e.g. "Supply 7.5 °C" becomes "Supply 45.5 °F"
    /// under Imperial.
    /// </summary>
    public static string FormatKnownEngineeringText(string value, SystemPointDisplayUnitSystem unitSystem)
    {
        if (unitSystem == SystemPointDisplayUnitSystem.Engineering || string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (unitSystem == SystemPointDisplayUnitSystem.Metric)
        {
            // Metric rewrites only psig text, e.g. "150 PSIG" becomes "1,034 kPa(g)" in a culture
            // that groups with commas; Celsius text is left as it is.
            return PsigTextRegex().Replace(value, match =>
                FormatNumber(PressureFromPsig(ParseDisplayNumber(match.Groups["value"].Value), unitSystem)) + " kPa(g)");
        }

        // Each pass writes a unit ("°F", "Δ°F", "TR", "lb/s") that none of the later patterns
        // match, so one number is never converted twice.
        var converted = CelsiusTextRegex().Replace(value, match =>
            FormatNumber(TemperatureFromCelsius(ParseDisplayNumber(match.Groups["value"].Value), unitSystem)) + " °F");
        converted = KelvinDifferenceTextRegex().Replace(converted, match =>
            FormatNumber(TemperatureDifferenceFromKelvin(ParseDisplayNumber(match.Groups["value"].Value), unitSystem)) + " Δ°F");
        converted = KilowattTextRegex().Replace(converted, match =>
            FormatNumber(PowerFromKilowatts(ParseDisplayNumber(match.Groups["value"].Value), unitSystem)) + " TR");
        return KilogramsPerSecondTextRegex().Replace(converted, match =>
            FormatNumber(MassFlowFromKilogramsPerSecond(ParseDisplayNumber(match.Groups["value"].Value), unitSystem)) + " lb/s");
    }

    /// <summary>
    /// Tries the current culture first, then the grouped form, then invariant, then a comma taken
    /// as decimal point. For example, in a culture that groups with commas, "7,5" fails every
    /// earlier attempt and reads as 7.5 in the last step.
    /// </summary>
    private static double ParseDisplayNumber(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var currentCulture))
        {
            return currentCulture;
        }

        // A single group separator followed by three digits is read as grouping, as FormatNumber
        // writes values of 1000 or more.
        var groupSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
        var separatorIndex = value.IndexOf(groupSeparator, StringComparison.Ordinal);
        if (separatorIndex > 0
            && value.Length - separatorIndex - groupSeparator.Length == 3
            && double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var grouped))
        {
            return grouped;
        }

        // Covers a dot decimal in a culture whose own decimal is a comma, e.g. "7.5".
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant))
        {
            return invariant;
        }

        // The regex groups hold only digits with one optional '.' or ',' separator, so this last
        // parse sees a plain number.
        return double.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the advanced diagnostics view of one point. The canonical value uses the invariant
    /// culture, so it reads the same whatever the display culture.
    /// </summary>
    internal static SystemPointAdvancedDetails CreateAdvancedDetails(SystemPointSnapshotEntry entry, SystemPointRegistry registry)
    {
        string canonicalValue;
        if (entry.State.Value == null)
        {
            canonicalValue = Convert.ToString(entry.State.Value, CultureInfo.InvariantCulture) ?? "—";
        }
        else if (TryToDouble(entry.State.Value, out var numeric))
        {
            // Numbers keep at most three decimals, e.g. 12.34567 becomes "12.346".
            canonicalValue = numeric.ToString("0.###", CultureInfo.InvariantCulture);
        }
        else
        {
            canonicalValue = Convert.ToString(entry.State.Value, CultureInfo.InvariantCulture) ?? "—";
        }

        // A point without a Modbus binding leaves the register, bit, raw value and encoding fields
        // unset.
        if (!registry.TryGetModbusBinding(entry.Definition.Id, out var binding))
        {
            return new SystemPointAdvancedDetails
            {
                StableId = entry.Definition.Id.Value,
                CanonicalValue = canonicalValue,
                LastWriter = entry.State.LastWriter,
                Version = entry.State.SystemVersion,
            };
        }

        return new SystemPointAdvancedDetails
        {
            StableId = entry.Definition.Id.Value,
            CanonicalValue = canonicalValue,
            RegisterAddress = binding.RegisterAddress.ToString(CultureInfo.InvariantCulture),
            BitIndex = binding.BitIndex?.ToString(CultureInfo.InvariantCulture) ?? "—",
            RawValue = CalculateRawValue(entry.State.Value, binding),
            Encoding = FormatEncoding(binding.Encoding),
            LastWriter = entry.State.LastWriter,
            Version = entry.State.SystemVersion,
        };
    }

    /// <summary>
    /// Maps quality to a hex colour; any quality not listed is grey.
    /// </summary>
    public static string GetQualityBrush(SystemPointQuality quality) => quality switch
    {
        SystemPointQuality.Good => "#2E7D32",
        SystemPointQuality.Stale => "#ED6C02",
        SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError => "#C62828",
        _ => "#757575",
    };

    public static string Humanize(string value)
    {
        // Puts a space before each capital except the first character, e.g. "ScaledBy10" becomes
        // "Scaled By10".
        return WordBoundaryRegex().Replace(value, " $1").Trim();
    }

    /// <summary>
    /// Known encoding codes get readable text; any other code is split into words by Humanize.
    /// </summary>
    private static string FormatEncoding(string encoding) => encoding switch
    {
        "PressurePsiToKpaAbsoluteTimes10" => "psi(g) → kPa(a) × 10",
        "TemperatureCelsiusToKelvinTimes10" => "°C → K × 10",
        "TemperatureCelsiusTimes10" => "°C × 10",
        "ScaledBy10" => "Value × 10",
        "ScaledBy100" => "Value × 100",
        "ScaledBy1000" => "Value × 1000",
        "PercentToRaw920" => "Percent → raw 0–920",
        "EngineeringToRawLinear" => "Engineering value → linear raw",
        "CelsiusToRawPolynomial" => "°C → thermistor polynomial raw",
        "Bit" => "Packed register bit",
        _ => Humanize(encoding),
    };

    /// <summary>
    /// Estimates the register value the engineering value would encode to, rounded to a whole
    /// number with the invariant culture; bit encodings give "1" or "0".
    /// </summary>
    private static string CalculateRawValue(object? value, ModbusPointBinding binding)
    {
        if (value == null)
        {
            return "—";
        }

        if (binding.Encoding == "Bit")
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
        }

        if (!TryToDouble(value, out var number))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "—";
        }

        // Examples: 0 psig under PressurePsiToKpaAbsoluteTimes10 gives 1013.25, shown as 1013. 25
        // °C under TemperatureCelsiusToKelvinTimes10 gives 2981.5, which Math.Round rounds to
        // even, 2982. PercentToRaw920 clamps to 0–100 first, so 50 gives 460. Unknown encodings
        // pass the number through.
        var raw = binding.Encoding switch
        {
            "ScaledBy10" => number * 10d,
            "ScaledBy100" => number * 100d,
            "ScaledBy1000" => number * 1000d,
            "PressurePsiToKpaAbsoluteTimes10" => (number + 14.696) * 6.89476 * 10d,
            "TemperatureCelsiusToKelvinTimes10" => (number + 273.15) * 10d,
            "TemperatureCelsiusTimes10" => number * 10d,
            "PercentToRaw920" => Math.Clamp(number, 0d, 100d) / 100d * 920d,
            "EngineeringToRawLinear" => 6.6631 * Math.Clamp(number, 0d, 100d) + 166.51,
            "CelsiusToRawPolynomial" => EvaluateTemperaturePolynomial(number),
            _ => number,
        };

        return Math.Round(raw).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// For example, 25 °C evaluates to about 608.01, so the raw value shown is 608.
    /// </summary>
    private static double EvaluateTemperaturePolynomial(double celsius)
        => -0.000003 * Math.Pow(celsius, 4) + 0.0009 * Math.Pow(celsius, 3)
            - 0.0508 * Math.Pow(celsius, 2) - 7.8535 * celsius + 823.21;

    /// <summary>
    /// Strings are parsed with the invariant culture. Values that cannot convert give false, and so
    /// do NaN and infinity.
    /// </summary>
    private static bool TryToDouble(object? value, out double number)
    {
        try
        {
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return double.IsFinite(number);
        }
        catch (Exception) when (value != null)
        {
            number = 0;
            return false;
        }
    }

    private static string FormatNumber(double value)
    {
        // Values of magnitude 1000 or more get group separators and no decimals, e.g. 1234.56
        // becomes "1,235" in a culture that groups with commas. Smaller values keep one or two
        // decimals, e.g. 2 becomes "2.0".
        return value.ToString(Math.Abs(value) >= 1000 ? "N0" : "0.0#", CultureInfo.CurrentCulture);
    }

    [GeneratedRegex("(?<!^)([A-Z])", RegexOptions.CultureInvariant)]
    private static partial Regex WordBoundaryRegex();

    /// <summary>
    /// The "value" group takes a signed number with an optional '.' or ',' decimal part, which is
    /// the form ParseDisplayNumber reads.
    /// </summary>
    [GeneratedRegex(@"(?<value>-?\d+(?:[.,]\d+)?)\s*°C", RegexOptions.CultureInvariant)]
    private static partial Regex CelsiusTextRegex();

    /// <summary>
    /// The word boundary after K stops a K that runs into further letters from matching; Δ is
    /// optional.
    /// </summary>
    [GeneratedRegex(@"(?<value>-?\d+(?:[.,]\d+)?)\s*(?:Δ)?K\b", RegexOptions.CultureInvariant)]
    private static partial Regex KelvinDifferenceTextRegex();

    [GeneratedRegex(@"(?<value>-?\d+(?:[.,]\d+)?)\s*kW", RegexOptions.CultureInvariant)]
    private static partial Regex KilowattTextRegex();

    [GeneratedRegex(@"(?<value>-?\d+(?:[.,]\d+)?)\s*kg/s", RegexOptions.CultureInvariant)]
    private static partial Regex KilogramsPerSecondTextRegex();

    /// <summary>
    /// Case-insensitive, so "psig" and "Psig" also match.
    /// </summary>
    [GeneratedRegex(@"(?<value>-?\d+(?:[.,]\d+)?)\s*PSIG\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PsigTextRegex();
}

/// <summary>
/// One entry in a setup workflow list: its title, the command and parameter it runs, and whether it
/// is the selected step.
/// </summary>
public sealed record SetupWorkflowStep(string Title, System.Windows.Input.ICommand Command, object Parameter, bool IsSelected);
