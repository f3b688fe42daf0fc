using System.Collections.Immutable;

namespace PidLab.Core.Preview;

/// <summary>Display-only compressor instance preserving stable device identity.</summary>
public sealed record PreviewCompressor(
    string DeviceId,
    int Number,
    int CircuitNumber,
    PreviewCompressorFamily Family,
    string Model,
    string Refrigerant,
    string BehaviorIdentity,
    PreviewValue BaseCoolingCapacityKw,
    PreviewValue ElectricalPowerKw,
    PreviewValue StartOrder,
    PreviewValue StopOrder,
    PreviewBehaviorAsset Behavior,
    ImmutableArray<PreviewLimit> Limits);
