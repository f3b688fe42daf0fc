/*
 * Immutable snapshot of one compressor module, holding its command and timestamps, current state,
 * and samples keyed by name, plus init-only extras.
 */
using System;
using System.Collections.Generic;
namespace TelteRex.Models;
public sealed record ModularCompressorSnapshot( string DeviceId, string ModuleId, string DisplayPath, string BehaviorSha256, ModularCompressorTestInput Command, DateTime? CommandTimestampUtc, DateTime? TimestampUtc, CompressorState? State, double? TimeInStateSeconds, TableOrigin Origin, IReadOnlyDictionary<string, ModularCompressorSample> Values) {
public ModularCompressorTestInput EffectiveCommand { get; init; }
/// <summary>
/// Quality stays Disabled unless it is set at initialization.
/// </summary>
public SystemPointQuality Quality { get; init; } = SystemPointQuality.Disabled;
public string NativeCommandChannel { get; init; }
/// <summary>
/// Defaults to an empty map rather than null when it is not set.
/// </summary>
public IReadOnlyDictionary<string, string> CommandSources { get; init; } = new Dictionary<string, string>(); };
