/*
 * Records describing a plant test run: a header of run configuration with derived cooling and load
 * values, a run pairing that header with its samples and state, and a capture that adds a sample
 * count, elapsed time and evidence directory. The header's derived members read other header
 * fields or a passed sample, so they need no call order.
 */
using TelteRex.Services;

namespace TelteRex.Models;

public sealed record OverviewRunHeader
{
    public int Version { get; init; } = 1;

    public IoTemperatureProfile TemperatureProfile { get; init; }

    public OverviewPidSettings PidEstimateSettings { get; init; }

    public bool RecordsExternalWrites { get; init; }

    public string RunId { get; init; } = "";

    public string Name { get; init; } = "";

    public string PlantName { get; init; } = "";

    public string Signature { get; init; } = "";

    public DateTime StartedUtc { get; init; }

    public double? InstalledCapacityKw { get; init; }

    public double? DesignCapacityKw { get; init; }

    public bool? IsCampusTest { get; init; }

    public double? PhaseLoadBasisKw { get; init; }

    /// <summary>
    /// Design capacity wins when set; installed capacity is used only if design is null, and the
    /// result is null when both are.
    /// </summary>
    public double? CoolingBasisKw =>
        DesignCapacityKw ?? InstalledCapacityKw;

    /// <summary>
    /// A true IsCampusTest reads campus machine cooling, giving null for a sample without campus
    /// data; null or false IsCampusTest uses the sample's LoadKw.
    /// </summary>
    public double? MachineLoadKw(OverviewSample sample) =>
        (IsCampusTest ?? false)
            ? sample.Campus?.RequiredMachineCoolingKw
            : sample.LoadKw;

    public double SampleIntervalSeconds { get; init; } = 1.0;

    public OverviewCompressorDefinition[] Compressors { get; init; } = [];

    public OverviewModuleDefinition[] Modules { get; init; } = [];

    public string SelectedModuleId { get; init; } = "";

    public bool HasWaterSideCooling { get; init; }

    public PlantTestProcessPhase[] Phases { get; init; } = [];

    /// <summary>
    /// Sums every phase duration, so an empty Phases array gives zero.
    /// </summary>
    public double PlannedSeconds =>
        Phases.Sum(p => p.DurationSeconds);
}

public sealed record OverviewRun(
    OverviewRunHeader Header,
    IReadOnlyList<OverviewSample> Samples,
    PlantTestRunState State,
    string SourcePath = "",
    bool Legacy = false);

public sealed record OverviewCapture(
    OverviewRunHeader Header,
    OverviewSample[] Samples,
    int Count,
    PlantTestRunState State,
    double ElapsedSeconds,
    string EvidenceDirectory);
