/*
 * Holds injection run results: per-check verdicts with reasons, and an event result that gathers
 * those checks with sample count, largest gap and reach and release times.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed record InjectionCheckResult(
    string Check,
    InjectionVerdict Verdict,
    string Reason,
    bool Required = true,
    double? ObservedSeconds = null);

public sealed record InjectionEventResult(
    string SchemaVersion,
    string RunId,
    DateTime EvaluatedUtc,
    bool Applied,
    InjectionVerdict Verdict,
    long SamplesRead,
    double MaximumGapSeconds,
    double? TargetReachedSeconds,
    double? ReleasedSeconds,
    IReadOnlyList<InjectionCheckResult> Checks,
    string EvidenceError = "");
