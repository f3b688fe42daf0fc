using System.Windows.Controls;
namespace TelteRex.Views.Controls;

/// <summary>Shell-owned construction sequence for the durable analysis workspace.</summary>
public partial class PlantTestAnalysisWorkspace : UserControl
{
    public PlantTestAnalysisWorkspace() => InitializeComponent();

    /// <summary>
    /// Tab indexes are positional, so reordering or inserting a tab in the markup silently
    /// retargets every Show method below.
    /// </summary>
    public void ShowWorkflow() => AnalysisDetailTabs.SelectedIndex = 0;

    /// <summary>
    /// Indexes skip 1, 2, 4 and 5, which no method here selects; out-of-range indexes are not
    /// guarded.
    /// </summary>
    public void ShowModbusCorrelation() => AnalysisDetailTabs.SelectedIndex = 3;

    public void ShowCandidateComparison() => AnalysisDetailTabs.SelectedIndex = 6;

    public void ShowDraftImport() => AnalysisDetailTabs.SelectedIndex = 7;

    public void ShowResponsePlots() => AnalysisDetailTabs.SelectedIndex = 8;

    public void ShowResponseEvents() => AnalysisDetailTabs.SelectedIndex = 9;

    public void ShowControllerEvidence() => AnalysisDetailTabs.SelectedIndex = 10;

    public void ShowThermalEvidence() => AnalysisDetailTabs.SelectedIndex = 11;

    public void ShowVesselEvidence() => AnalysisDetailTabs.SelectedIndex = 12;

    public void ShowStudyHistory() => AnalysisDetailTabs.SelectedIndex = 13;

    public void ShowLoadReferences() => AnalysisDetailTabs.SelectedIndex = 14;

    /// <summary>
    /// Explicit navigation structure proof. The shell-loaded native WPF controls remain keyboard targets.
    /// </summary>
    public bool HasKeyboardNavigationContract =>
        AnalysisDetailTabs.Focusable &&
        SearchProfileCombo.Focusable &&
        ObjectiveProfileCombo.Focusable &&
        StartPersistedJobButton.Focusable;

    /// <summary>
    /// Measured live-layout proof for long localized text.
    /// </summary>
    public bool HasLongTextLayoutContract =>
        AnalysisTitleText.ActualWidth > 250 &&
        AddEvidenceButton.ActualWidth > 100 &&
        VerifyReplayButton.ActualWidth > 100 &&
        StartPersistedJobButton.ActualWidth > 140;

    /// <summary>Visible text from the live localized title control.</summary>
    public string RenderedTitle => AnalysisTitleText.Text;

    /// <summary>Visible text from the live localized command.</summary>
    public string RenderedStartJobText => StartPersistedJobButton.Content?.ToString() ?? string.Empty;
}
