using System.Collections.Generic;
using System.Linq;

namespace TelteRex.ViewModels;

/// <summary>
/// Counts of the fault/warning limit rows by the attention state each row reports.
/// </summary>
public sealed record CompressorLimitSummary(
    int ActiveFaultCount,
    int ActiveWarningCount,
    int OutsideLimitCount,
    int NearLimitCount)
{
    public static CompressorLimitSummary FromItems(IEnumerable<CompressorLimitSummaryItem> items)
    {
        var rows = items.ToList();
        return new CompressorLimitSummary(
            rows.Count(item => item.IsActiveFault),
            rows.Count(item => item.IsActiveWarning),
            rows.Count(item => item.IsOutsideLimit),
            rows.Count(item => item.IsNearLimit));
    }
}
