/*
 * Immutable records carrying per-machine module availability samples and independent load samples,
 * where a load sample can carry an optional balance breakdown of requested versus transferred
 * power.
 */
namespace TelteRex.Models;

public sealed record AssemblyModuleSample(
    string MachineId,
    string EnablePointId,
    AssemblyEnableAuthority? Authority,
    bool? EnableActive,
    bool? Running,
    int? AvailableCount,
    int? RunningCount,
    bool MaximumCapacity,
    SystemPointQuality Quality,
    string Reason,
    DateTime TimestampUtc,
    IReadOnlyList<AssemblyCompressorAvailability> Compressors);

public sealed record AssemblyIndependentLoadSample(
    string MachineId,
    double LoadKw,
    double ReturnMassKg,
    double ReturnCelsius,
    double LeavingSetpointCelsius,
    double ResidualKj,
    SystemPointQuality Quality,
    DateTime TimestampUtc)
{
    /// <summary>
    /// When Balance is null, the property is left out of the serialized JSON rather than written as
    /// null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public AssemblyLoadBalance? Balance { get; init; }
}

public sealed record AssemblyLoadBalance(
    double RequestedKw,
    double TransferredKw,
    double CoolingKw,
    double SourceCelsius,
    double FlowKgPerSecond,
    double ReturnCelsius,
    double ResidualKj)
{
    /// <summary>
    /// Derived on each read, never stored. For example, 120 kW requested and 90 kW transferred
    /// gives 30 kW unmet. The value goes negative when more is transferred than requested.
    /// </summary>
    public double UnmetKw => RequestedKw - TransferredKw;
}
