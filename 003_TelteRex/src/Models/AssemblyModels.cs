/*
 * Holds the data for a tuning study and for a diagram. A study lists candidates, and each
 * candidate carries a calibration replay result and a validation replay result. Each replay result
 * keeps summary error and energy figures plus a time series of trend samples, both as one overall
 * list and split per module. The diagram types are plain position-bearing records for nodes and
 * for edges drawn along point lists.
 */
using PidLab.Core;

namespace TelteRex.Models;

/// <summary>
/// One trend sample at a given elapsed time in seconds, pairing temperatures with cooling and power
/// readings.
/// </summary>
public sealed record AssemblyReplayTrend(
    double Seconds, double SupplyCelsius, double ReturnCelsius,
    double TargetCelsius, double CoolingKw, double PowerKw, int Running);

/// <summary>
/// Mutable so a replay can fill its fields step by step; Verified decides whether
/// ValidationErrorText shows a number.
/// </summary>
public sealed class AssemblyReplayResult
{
    public bool Verified { get; set; }
    public string Status { get; set; } = "";
    public int ComparedCheckpoints { get; set; }
    public double MeanErrorKelvin { get; set; }
    public double PeakErrorKelvin { get; set; }
    public double OutsideBandSeconds { get; set; }
    public double EnergyKwh { get; set; }
    public int CompressorStarts { get; set; }
    public bool PhysicalChecksPassed { get; set; }
    public List<AssemblyReplayTrend> Trend { get; set; } = new();

    /// <summary>Per-module projection of the replay.</summary>
    public Dictionary<string, List<AssemblyReplayTrend>> ModuleTrends { get; set; } = new();
}

/// <summary>One optimiser outcome and its validation verdict.</summary>
public sealed class AssemblyTuningCandidate
{
    public string Name { get; set; } = "";
    public Dictionary<string, double> Values { get; set; } = new();
    public AssemblyReplayResult Calibration { get; set; } = new();
    public AssemblyReplayResult Validation { get; set; } = new();
    public bool Eligible { get; set; }
    public string Verdict { get; set; } = "";
    /// <summary>
    /// Excluded from System.Text.Json output because it is derived. With a verified mean error of
    /// 0.12345 it gives "0.123", and with 0.5 it gives "0.5", in the current culture's decimal
    /// separator. An unverified validation gives "—".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ValidationErrorText => Validation.Verified
        ? Validation.MeanErrorKelvin.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : "—";
}

/// <summary>Complete tuning attempt.</summary>
public sealed class AssemblyTuningStudy
{
    public string Algorithm { get; set; } = "assembly-bounded-model-screen-1";
    public string CalibrationRunId { get; set; } = "";
    public string ValidationRunId { get; set; } = "";
    public string ValidationEvidenceDirectory { get; set; } = "";
    public string ConfigurationHash { get; set; } = "";
    public string Status { get; set; } = "";
    public List<AssemblyTuningCandidate> Candidates { get; set; } = new();
}

public sealed record AssemblyDiagramPoint(double X, double Y);

/// <summary>
/// IsError and Selected default to false, so callers may leave them out.
/// </summary>
public sealed record AssemblyDiagramNode(
    string Id, string MachineId, string Kind, double X, double Y, double Width, double Height,
    string Title, string Detail, string Status, bool IsError = false, bool Selected = false);

/// <summary>
/// Dashed defaults to false, and Points gives the edge's path in order.
/// </summary>
public sealed record AssemblyDiagramEdge(
    string Id, string Source, string Target, string Kind, IReadOnlyList<AssemblyDiagramPoint> Points, bool Dashed = false);
