/*
 * Defines the JSON-mapped shape of a plant test plan: phases with start and end values, pass
 * criteria tied to a signal, evidence sampling settings, and records for diagnostics and
 * validation results. Each property carries an explicit camelCase JSON name, so the serialized
 * names stay fixed even if a C# property is renamed. Property initializers supply the value
 * whenever a JSON document omits a field. The types hold data only, and no member here checks or
 * enforces another.
 */
namespace TelteRex.Models;

/// <summary>
/// Each quantity has a start and end value. The load pairs fall back to 0 when absent, while the
/// condenser-entering and ambient pairs are nullable, so a missing value stays distinct from 0 °C.
/// Duration defaults to 300 seconds and interpolation to Ramp.
/// </summary>
public sealed class PlantTestPhaseDefinition
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("durationSeconds")] public double DurationSeconds { get; set; } = 300.0;
    [System.Text.Json.Serialization.JsonPropertyName("enableRequest")] public bool EnableRequest { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("loadStartPercent")] public double LoadStartPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("loadEndPercent")] public double LoadEndPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("otherChillersStartPercent")] public double OtherChillersStartPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("otherChillersEndPercent")] public double OtherChillersEndPercent { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("condenserEnteringStartCelsius")] public double? CondenserEnteringStartCelsius { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("condenserEnteringEndCelsius")] public double? CondenserEnteringEndCelsius { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("ambientStartCelsius")] public double? AmbientStartCelsius { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("ambientEndCelsius")] public double? AmbientEndCelsius { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("interpolation")] public PlantTestInterpolation Interpolation { get; set; } = PlantTestInterpolation.Ramp;
    [System.Text.Json.Serialization.JsonPropertyName("notes")] public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// A criterion defaults to enabled, Fail severity, good quality required and a 95 percent pass
/// share. Minimum, Maximum and Tolerance are nullable, so each bound can be left unset on its own.
/// PhaseIds starts as an empty list rather than null, so code iterating it needs no null check.
/// </summary>
public sealed class PlantTestCriterionDefinition
{
    [System.Text.Json.Serialization.JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("kind")] public PlantTestCriterionKind Kind { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("severity")] public PlantTestCriterionSeverity Severity { get; set; } = PlantTestCriterionSeverity.Fail;
    [System.Text.Json.Serialization.JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("signalId")] public string SignalId { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("requireGoodQuality")] public bool RequireGoodQuality { get; set; } = true;
    [System.Text.Json.Serialization.JsonPropertyName("minimum")] public double? Minimum { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("maximum")] public double? Maximum { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tolerance")] public double? Tolerance { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("requiredPassPercent")] public double RequiredPassPercent { get; set; } = 95.0;
    [System.Text.Json.Serialization.JsonPropertyName("phaseIds")] public System.Collections.Generic.List<string> PhaseIds { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("settlingSeconds")] public double SettlingSeconds { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("minimumLoadPercent")] public double MinimumLoadPercent { get; set; }
}

/// <summary>
/// With the defaults, a flush happens every 10 samples, which is every 10 seconds at one sample per
/// second. The 1200-sample UI limit equals 20 minutes at that rate.
/// </summary>
public sealed class PlantTestEvidenceDefinition
{
    [System.Text.Json.Serialization.JsonPropertyName("sampleIntervalSeconds")] public double SampleIntervalSeconds { get; set; } = 1.0;
    [System.Text.Json.Serialization.JsonPropertyName("flushIntervalSamples")] public int FlushIntervalSamples { get; set; } = 10;
    [System.Text.Json.Serialization.JsonPropertyName("maximumUiSamples")] public int MaximumUiSamples { get; set; } = 1200;
    [System.Text.Json.Serialization.JsonPropertyName("autoGenerateReport")] public bool AutoGenerateReport { get; set; } = true;
}

/// <summary>
/// As a positional record it is immutable after construction, and equality compares Severity, Code
/// and Message by value.
/// </summary>
public sealed record PlantTestDiagnostic(
    PlantTestDiagnosticSeverity Severity,
    string Code,
    string Message);

/// <summary>
/// Succeeded is a separate flag set by whoever builds the result; nothing here derives it from the
/// Diagnostics list. The capacity and heat-rejection values are in kilowatts, and the difference is
/// a percentage.
/// </summary>
public sealed record PlantTestPlanValidationResult(
    bool Succeeded,
    double CalculatedEvaporatorCapacityKw,
    double EvaporatorCapacityDifferencePercent,
    double CalculatedCondenserHeatRejectionKw,
    System.Collections.Generic.IReadOnlyList<PlantTestDiagnostic> Diagnostics);
