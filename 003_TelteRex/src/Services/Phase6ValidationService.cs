/*
 * Defines immutable records for one validation run's outcome: a pass flag, a block definition
 * count, timing statistics in milliseconds, a screenshot path, named checks and failure messages.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Services;

public sealed record Phase6ValidationResult(
    DateTime CapturedUtc,
    bool Passed,
    int BlockDefinitionCount,
    int PerformanceCycles,
    double PerformanceMeanMilliseconds,
    double PerformanceP95Milliseconds,
    double PerformanceMaximumMilliseconds,
    string ScreenshotPath,
    IReadOnlyList<Phase6ValidationCheck> Checks,
    IReadOnlyList<string> Failures);

/// <summary>
/// One named check, with its own pass flag and a details text.
/// </summary>
public sealed record Phase6ValidationCheck(string Name, bool Passed, string Details);
