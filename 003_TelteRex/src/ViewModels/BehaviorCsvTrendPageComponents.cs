/*
 * Data carriers for a CSV trend preview. A raw row keeps its X value alongside the unparsed line,
 * and the preview object bundles the header, rows, axis settings and channel groups.
 */
using System.Collections.Generic;

namespace TelteRex.ViewModels;

internal sealed record BehaviorCsvTrendRawRow(double X, string RawLine);

internal sealed class BehaviorCsvTrendPreviewData
{
    public BehaviorCsvTrendPreviewData()
    {
    }

    public string RoleDisplay { get; init; } = string.Empty;

    public bool UsesDemandAxis { get; init; }

    public string XAxisTitle { get; init; } = string.Empty;

    public int CompressorNumber { get; init; } = 1;

    public string HeaderLine { get; init; } = string.Empty;

    public List<BehaviorCsvTrendRawRow> RawRows { get; init; } = new();

    public int RowCount { get; init; }

    public int TrendColumnCount { get; init; }

    public double XAxisMinimum { get; init; }

    /// <summary>
    /// The maximum defaults to 1, so a default instance has a 0..1 axis span.
    /// </summary>
    public double XAxisMaximum { get; init; } = 1;

    public List<BehaviorCsvTrendGroupVm> Groups { get; init; } = new();
}
