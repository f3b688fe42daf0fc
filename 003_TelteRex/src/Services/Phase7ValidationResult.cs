using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Represents minimum complete results of Phase 7 validation.
/// </summary>
/// <param name="CapturedUtc">Collection time.</param>
/// <param name="Passed">Global result of validation.</param>
/// <param name="PerformanceNodes">Number of read nodes during performance mock.</param>
/// <param name="PerformanceCycles">Number of bench cycles performed.</param>
/// <param name="PerformanceMeanMilliseconds">Average duration of a cycle in ms.</param>
/// <param name="PerformanceP95Milliseconds">Ninety-fifth percentile of the cycle durations in ms.</param>
/// <param name="PerformanceMaximumMilliseconds">Maximum duration observed in ms.</param>
/// <param name="ScreenshotPath">Relative path of the generated dark screenshot.</param>
/// <param name="Checks">Detailed business assertions.</param>
/// <param name="Failures">Detected failure messages for operator reports.</param>
public sealed record Phase7ValidationResult(
    DateTime CapturedUtc,
    bool Passed,
    int PerformanceNodes,
    int PerformanceCycles,
    double PerformanceMeanMilliseconds,
    double PerformanceP95Milliseconds,
    double PerformanceMaximumMilliseconds,
    string ScreenshotPath,
    IReadOnlyList<Phase7ValidationCheck> Checks,
    IReadOnlyList<string> Failures);
