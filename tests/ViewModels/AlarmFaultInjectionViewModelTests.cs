using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

/// <summary>
/// The injection wizard is an Engineering Tuning feature. Without it the wizard neither opens nor
/// changes the plan; its graph of the defined timing can still be framed and zoomed.
/// </summary>
public class AlarmFaultInjectionViewModelTests
{
    private readonly List<AlarmFaultInjectionDraft> _saved = [];

    private AlarmFaultInjectionViewModel Wizard() => new(new TestLicenseService(),
        () => new AlarmFaultInjectionContext("project", "signature", true, []), () => _saved,
        draft => { _saved.Add(draft); return ""; }, _ => true, () => true, () => { });

    [Fact]
    public void Without_engineering_tuning_the_wizard_does_not_open_save_or_move_markers()
    {
        var wizard = Wizard();

        wizard.Open();
        wizard.Step = 4;
        wizard.AddDraftCommand.Execute(null);
        wizard.Graph.BeginEdit(InjectionGraphMarker.HoldEnd);
        wizard.Graph.MoveMarker(100);
        wizard.Graph.EndEdit(false);

        Assert.False(wizard.IsOpen);
        Assert.Empty(_saved);
        Assert.Equal("15", wizard.HoldSeconds);
        Assert.False(wizard.CanStartNow);
    }

    [Fact]
    public void The_defined_graph_fits_the_timing_with_a_margin_and_zooms_about_its_centre()
    {
        var graph = Wizard().Graph;

        // The default draft ramps in for 5 s, holds 15 s and returns in 5 s, so it ends at 25 s.
        graph.FitCommand.Execute(null);
        Assert.Equal(0, graph.WindowStart);
        Assert.Equal(27, graph.WindowSpan, 9);

        graph.ZoomInCommand.Execute(null);
        Assert.Equal(13.5, graph.WindowSpan, 9);
        Assert.Equal(6.75, graph.WindowStart, 9);
        Assert.Equal(20, graph.MarkerTime(InjectionGraphMarker.HoldEnd));
    }
}
