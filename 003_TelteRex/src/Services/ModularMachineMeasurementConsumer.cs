/*
 * Declares positional records for compressor samples with their command entries, plus internal
 * records pairing point and energy definitions with extra fields; it holds data only.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed record MachineCompressorCommandSample(
    string Role,
    string Kind,
    string Id,
    bool Inverted,
    double? Value,
    SystemPointQuality Quality,
    DateTime? SourceTimeUtc,
    string Writer);

/// <summary>
/// Record equality compares Commands by list reference, not by contents, so two samples with equal
/// command lists built separately are not equal.
/// </summary>
public sealed record MachineCompressorSample(
    string DeviceId,
    string AssetSha256,
    string State,
    string Origin,
    double? SpeedRpm,
    double? PowerKw,
    SystemPointQuality Quality,
    DateTime? SampleTimeUtc,
    DateTime? FeedbackConsumedTimeUtc,
    SystemPointQuality FeedbackConsumedQuality,
    IReadOnlyList<MachineCompressorCommandSample> Commands);

/// <summary>
/// Internal records like this one and the next are visible only within this assembly.
/// </summary>
internal sealed record AssemblyNativePoint(
    SystemPointDefinition Definition,
    int Offset,
    string Encoding,
    int? Bit);

internal sealed record ScopedCompressorEnergyProbe(
    ModularCompressorEnergyDefinition Definition,
    string Cooling,
    string Power,
    string Evaporator,
    string Condenser);
