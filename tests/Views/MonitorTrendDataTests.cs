using TelteRex.Models;

namespace Tests.Views;

/// <summary>
/// The reduction the monitor and overview trend plots draw through.
/// </summary>
public class MonitorTrendDataTests
{
    [Fact]
    public void ReduceKeepsEachPixelsEndsAndExtremesAndEveryPointOfAGap()
    {
        // Ten samples a second over 0..10 s into 2 pixels: 0..5 s and 5..10 s, plus the first
        // sample past the end and one before the start.
        var samples = Enumerable.Range(-1, 112).Select(i => new MonitorTrendSample(i / 10.0, i == 23 ? 50 : i == 37 ? -50 : 1)).ToList();
        samples[80] = samples[80] with { Value = double.NaN };

        var reduced = MonitorTrendData.Reduce(samples, 0, 10, 2);

        // The neighbour before the window and the sample after it both reach the edges.
        Assert.Equal(-0.1, reduced[0].Time, 6);
        Assert.Equal(10.0, reduced[^1].Time, 6);
        // The first pixel keeps its ends and both spikes, in time order.
        Assert.Contains(reduced, s => s.Value == 50);
        Assert.Contains(reduced, s => s.Value == -50);
        Assert.Equal(reduced.Select(s => s.Time).Order(), reduced.Select(s => s.Time));
        // The pixel holding a missing value is kept sample by sample, so the line breaks there.
        Assert.Equal(50, reduced.Count(s => s.Time >= 5 - 1e-9 && s.Time < 10 - 1e-9));
        Assert.Contains(reduced, s => double.IsNaN(s.Value));
        Assert.Empty(MonitorTrendData.Reduce(samples, 10, 10, 2));
    }
}
