/*
 * Turns plant test run records into display rows. Diagnostics, criterion results and live samples
 * each get a sealed wrapper that exposes localized text, formatted numbers and a hex brush colour
 * for the view. Criterion results carry their expected and observed values as text, so that
 * wrapper uses regular expressions to rewrite the temperature numbers inside those strings before
 * localizing them. Live sample rows compute phase elapsed and remaining time once, at
 * construction.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestDiagnosticItem(PlantTestDiagnostic diagnostic)
{
    public PlantTestDiagnostic Diagnostic { get; } = diagnostic;
    public string Severity => IntegrationDisplayText.Localize(Diagnostic.Severity.ToString());
    public string Code => Diagnostic.Code;
    public string Message => IntegrationDisplayText.Localize(Diagnostic.Message);
    public string Brush => Diagnostic.Severity switch
    {
        PlantTestDiagnosticSeverity.Warning => "#ED6C02",
        PlantTestDiagnosticSeverity.Error => "#C62828",
        _ => "#1565C0"
    };
}

public sealed class PlantTestCriterionResultItem
{
    private readonly SystemPointDisplayUnitSystem _unitSystem;

    public PlantTestCriterionResultItem(PlantTestCriterionResult result,
        SystemPointDisplayUnitSystem unitSystem = SystemPointDisplayUnitSystem.Engineering)
    {
        Result = result;
        _unitSystem = unitSystem;
    }

    public PlantTestCriterionResult Result { get; }
    public string Name => IntegrationDisplayText.Localize(Result.Name);
    public string Scope => Result.Scope;
    public string Outcome => IntegrationDisplayText.Localize(Result.Outcome.ToString());
    public string Severity => IntegrationDisplayText.Localize(Result.Severity.ToString());
    /// <summary>
    /// Unit conversion runs on the raw text before localization, so the localized string already
    /// holds the converted number.
    /// </summary>
    public string Expected => IntegrationDisplayText.Localize(FormatExpected(Result.Expected));
    public string Observed => IntegrationDisplayText.Localize(FormatObserved(Result.Observed));
    /// <summary>
    /// The counts use the culture's group separators; for example, 1200 of 1250 at 96 percent reads
    /// "1,200/1,250 · 96%" in an English culture.
    /// </summary>
    public string Samples => $"{Result.PassedSamples:N0}/{Result.EvaluatedSamples:N0} · {Result.PassPercent:0.##}%";
    public string Brush => Result.Outcome switch
    {
        PlantTestOutcome.Pass => "#2E7D32",
        PlantTestOutcome.Fail => "#C62828",
        PlantTestOutcome.Watch => "#ED6C02",
        _ => "#607D8B"
    };

    /// <summary>
    /// Converts in every unit system, because the tolerance in the text is a kelvin difference;
    /// text for other kinds is returned as is.
    /// </summary>
    private string FormatExpected(string value)
    {
        if (!IsTemperatureCriterion(Result.Kind)) return value;

        // Matches a signed number with dot or comma decimals after "Tolerance ±", so "Tolerance
        // ±0.5" becomes the converted value with up to three decimals, followed by the unit's
        // difference symbol.
        return Regex.Replace(value, @"Tolerance ±(?<value>-?\d+(?:[.,]\d+)?)",
            match =>
            {
                var storedKelvin = ParseDisplayNumber(match.Groups["value"].Value);
                var display = SystemPointDisplayFormatter.TemperatureDifferenceFromKelvin(
                    storedKelvin, _unitSystem);
                return $"Tolerance ±{display:0.###} {SystemPointDisplayFormatter.TemperatureDifferenceSymbol(_unitSystem)}";
            }, RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Only imperial display changes the observed text, because the patterns below look for Celsius
    /// and kelvin units already in the string.
    /// </summary>
    private string FormatObserved(string value)
    {
        if (_unitSystem != SystemPointDisplayUnitSystem.Imperial || !IsTemperatureCriterion(Result.Kind))
            return value;

        // Leaving-temperature text holds both an error, which is a difference, and an LWT reading,
        // which is an absolute temperature, so each gets its own conversion.
        if (Result.Kind == PlantTestCriterionKind.LeavingTemperatureWithinBand)
        {
            // The lookbehind keeps "error " in place and replaces only the number and its °C unit
            // with a Δ°F value.
            value = Regex.Replace(value, @"(?<=error )(?<value>-?\d+(?:[.,]\d+)?) °C",
                match =>
                {
                    double deltaC = ParseDisplayNumber(match.Groups["value"].Value);
                    double deltaF = SystemPointDisplayFormatter.TemperatureDifferenceFromKelvin(deltaC, _unitSystem);
                    return $"{deltaF:0.###} Δ°F";
                }, RegexOptions.CultureInvariant);

            // Runs on the text already rewritten above; the LWT reading is absolute, so the
            // Celsius temperature conversion applies rather than the difference one.
            return Regex.Replace(value, @"(?<=LWT )(?<value>-?\d+(?:[.,]\d+)?) °C",
                match =>
                {
                    double celsius = ParseDisplayNumber(match.Groups["value"].Value);
                    double fahrenheit = SystemPointDisplayFormatter.TemperatureFromCelsius(celsius, _unitSystem);
                    return $"{fahrenheit:0.###} °F";
                }, RegexOptions.CultureInvariant);
        }

        // Other temperature kinds report differences with a K suffix, and each one is converted to
        // Δ°F.
        return Regex.Replace(value, @"(?<value>-?\d+(?:[.,]\d+)?) K",
            match =>
            {
                double kelvin = ParseDisplayNumber(match.Groups["value"].Value);
                double delta = SystemPointDisplayFormatter.TemperatureDifferenceFromKelvin(
                    kelvin, _unitSystem);
                return $"{delta:0.###} Δ°F";
            }, RegexOptions.CultureInvariant);
    }

    private static bool IsTemperatureCriterion(PlantTestCriterionKind kind) =>
        kind is PlantTestCriterionKind.EwtSetpointTracking
            or PlantTestCriterionKind.LeavingTemperatureWithinBand
            or PlantTestCriterionKind.CondenserDeltaWithinBand
            or PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand;

    /// <summary>
    /// Tries the current culture, then the invariant one. Under an English culture "1,5" fails
    /// both, since the float style allows no group separators, and the final fallback reads it as
    /// 1.5.
    /// </summary>
    private static double ParseDisplayNumber(string value)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var localized))
            return localized;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant))
            return invariant;
        return double.Parse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}

public sealed class PlantTestLiveSampleItem
{
    private readonly SystemPointDisplayUnitSystem _unitSystem;

    public PlantTestLiveSampleItem(PlantTestSample sample,
        SystemPointDisplayUnitSystem unitSystem = SystemPointDisplayUnitSystem.Engineering,
        double phaseDurationSeconds = 0)
    {
        Sample = sample;
        _unitSystem = unitSystem;
        PhaseElapsed = FormatDuration(sample.PhaseElapsedSeconds);
        // Clamped at zero, so a sample past the phase end, or one built with the default duration
        // of zero, shows "0:00".
        PhaseRemaining = FormatDuration(Math.Max(0, phaseDurationSeconds - sample.PhaseElapsedSeconds));
    }

    public PlantTestSample Sample { get; }
    public string Time => TimeSpan.FromSeconds(Sample.ElapsedSeconds).ToString(@"m\:ss");
    public string PhaseElapsed { get; }
    public string PhaseRemaining { get; }
    public string Phase => IntegrationDisplayText.Localize(Sample.PhaseName);
    public string Load => $"{Sample.LoadPercent:0.#}%";
    /// <summary>
    /// Converted from Celsius into the current unit system, with up to two decimals and no unit
    /// symbol.
    /// </summary>
    public string Ewt => $"{SystemPointDisplayFormatter.TemperatureFromCelsius(Sample.EvaporatorEnteringCelsius, _unitSystem):0.##}";
    public string Lwt => $"{SystemPointDisplayFormatter.TemperatureFromCelsius(Sample.EvaporatorLeavingCelsius, _unitSystem):0.##}";
    public string Flow => $"{Sample.EvaporatorFlowPercent:0.#}% · " +
                           $"{SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(Sample.EvaporatorFlowKgPerSecond, _unitSystem):0.##} " +
                           SystemPointDisplayFormatter.MassFlowSymbol(_unitSystem);
    public string Ready => IntegrationDisplayText.Localize(Sample.ChillerReady ? "Ready" : "Waiting");

    /// <summary>
    /// Negative input is clamped to zero; from one hour on, total hours are prefixed, so 3725
    /// seconds reads "1:02:05" and 125 seconds reads "2:05".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return seconds >= 3600 ? (long)time.TotalHours + time.ToString(@"\:mm\:ss") : time.ToString(@"m\:ss");
    }
}
