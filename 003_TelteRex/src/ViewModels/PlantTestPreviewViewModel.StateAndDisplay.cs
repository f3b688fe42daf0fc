/*
 * Supplies the display and state side of the plant test preview: which run the PID contribution
 * readout shows, series labels, playback and zoom, unit and culture refresh, compressor start and
 * stop rank editing, and detection of changes to the source project and plan. Most displayed
 * values are computed properties, so the Refresh methods raise change notifications for them by
 * name whenever their inputs move. Playback position is kept in the range 0 to 1, and SetPosition
 * pushes the revealed time into CursorSeconds. Bulk rewrites of editor values run with the shared
 * loading flag raised. CheckSourceState compares fingerprints of the current project and plan with
 * the hashes stored at load and moves State between NeedsRefresh and NeedsRecalculation.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core.Preview;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    public ObservableCollection<PlantTestCapacityControllerIdentity> CapacityBindings { get; } = new();
    [ObservableProperty] private string _capacityBindingStatus = "Discover supported controllers after activating the matching System. Preview calculation sends no controller commands.";

    public ObservableCollection<PreviewCompressorOrderEditor> CompressorOrders { get; } = new();
    [ObservableProperty] private bool _showCompressorStarts = true;
    [ObservableProperty] private bool _showPidContributions = true;
    /// <summary>
    /// Starts with one entry for the primary run; RefreshContributions adds or removes a second
    /// entry so the list length matches whether a comparison result exists.
    /// </summary>
    public ObservableCollection<PreviewContributionRunChoice> ContributionRunChoices { get; } = new() { new() };
    /// <summary>
    /// Index 0 selects the primary result and 1 the comparison; 1 is accepted only while Comparison
    /// is set. Out-of-range or unchanged values are dropped without notification, e.g. setting 1
    /// with no comparison leaves the index at 0.
    /// </summary>
    public int ContributionRunIndex
    {
        get => contributionRunIndex;
        set
        {
            var available = Comparison is null ? 0 : 1;
            if (value < 0 || value > available || value == contributionRunIndex)
                return;
            contributionRunIndex = value;
            OnPropertyChanged(nameof(ContributionRunIndex));
            RefreshContributions();
        }
    }
    /// <summary>
    /// Falls back to Result when index 1 is still stored but the comparison is gone.
    /// </summary>
    public PreviewResult? ContributionResult => contributionRunIndex == 1 && Comparison is not null ? Comparison : Result;
    public string ContributionSeriesLabel => contributionRunIndex == 1 && Comparison is not null ? ComparisonSeriesLabel : PrimarySeriesLabel;
    /// <summary>
    /// Reads the sample at the earlier of cursor and revealed time so the readout never runs ahead
    /// of playback; cursor 80 s with 50 s revealed reads the 50 s sample.
    /// </summary>
    public PreviewSample? ContributionSample => SampleAt(ContributionResult, Math.Min(CursorSeconds, RevealedSeconds));
    /// <summary>
    /// Empty when the chosen result has no effective native PID; the 100-point span is the
    /// effective band in kelvin passed through Delta, so it follows the difference unit.
    /// </summary>
    public string? ContributionSettings => ContributionResult?.EffectiveNativePid is { } n ? string.Format(CultureInfo.CurrentCulture, T("Preview_AppliedPidPoints", "Applied {0} · PBand {1:G} (100-point span {2:0.###} {3}) · I divisor {4:G} · D divisor {5:G} · scan {6:G} s"), ContributionSeriesLabel, n.PBand, Delta(PreviewRecommender.EffectiveBandKelvin(n)), DifferenceUnit, n.IntegralGain, n.DerivativeGain, ResultInput?.Parameters[PreviewParameter.ScanSeconds].Value) : "";
    public string? ContributionReadout => ContributionSample is { } s ? $"{s.Seconds:0.00} s · {ResultInput?.Phases.FirstOrDefault(p => p.Id == s.PhaseId)?.Name ?? s.PhaseId} · {ContributionSeriesLabel} · {(s.ControllerState == "Run" ? "AUTO" : s.ControllerState.ToUpperInvariant())}\n" + $"P {s.P:+0.##;-0.##;0} · I {s.I:+0.##;-0.##;0} · D {s.D:+0.##;-0.##;0} · {T("Preview_Bias", "Bias")} {s.Bias:0.##} · {T("Preview_PidRequest", "PID request")} {s.RawRequestPercent:0.##}% · {T("Preview_Selected", "Selected")} {s.SelectedDemandPercent:0.##}%" : "";
    public string? ContributionModeNote => ContributionSample is { } s ? (s.ControllerState == "Hand" ? T("Preview_TermsHand", "HAND: held demand controls output. I can track that demand; it is not normal AUTO integration.") : T("Preview_TermsLimits", "Recorded P/I/D and bias are output percentage points. Tracking, deadband and limits can make the PID request differ from their sum.")) : "";
    /// <summary>
    /// Resets the index to 0 before trimming the choice list when the comparison disappears,
    /// relabels the entries, then notifies every contribution-derived property because none of them
    /// has a backing field.
    /// </summary>
    private void RefreshContributions() { if (Comparison is null && contributionRunIndex != 0) { contributionRunIndex = 0; OnPropertyChanged(nameof(ContributionRunIndex));} ContributionRunChoices[0].Label = PrimarySeriesLabel; if (Comparison is null) { if (ContributionRunChoices.Count > 1) ContributionRunChoices.RemoveAt(1); } else { if (ContributionRunChoices.Count == 1) ContributionRunChoices.Add(new PreviewContributionRunChoice()); ContributionRunChoices[1].Label = ComparisonSeriesLabel; } OnPropertyChanged(nameof(ContributionRunIndex)); foreach (var name in new[] { nameof(ContributionResult), nameof(ContributionSeriesLabel), nameof(ContributionSettings), nameof(ContributionReadout), nameof(ContributionModeNote) }) OnPropertyChanged(name); }
    /// <summary>
    /// A cursor move changes only the sample, so only the two sample-based texts need notifying.
    /// </summary>
    private void RefreshContributionCursor() { OnPropertyChanged(nameof(ContributionReadout)); OnPropertyChanged(nameof(ContributionModeNote)); }
    /// <summary>
    /// Fingerprints of the project and plan taken when the draft was loaded; CheckSourceState
    /// compares against them.
    /// </summary>
    private string sourceProjectHash = "";
    private string sourcePlanHash = "";
    public ObservableCollection<PreviewNumberEditor> Inputs { get; } = new();
    public ObservableCollection<PreviewNumberEditor> NativePoints { get; } = new();
    public ObservableCollection<PreviewNumberEditor> Equipment { get; } = new();
    public ObservableCollection<PlantTestPhaseItem> Phases { get; } = new();
    public ObservableCollection<PreviewActionEditor> Actions { get; } = new();
    public ObservableCollection<PreviewDiagnostic> Diagnostics { get; } = new();
    public string[] Profiles { get; } = new[] { "Legacy", "Enhanced" };
    public PlantTestInterpolation[] Interpolations { get; } = Enum.GetValues<PlantTestInterpolation>();
    public PreviewCapacityMode[] ActionModes { get; } = Enum.GetValues<PreviewCapacityMode>();
    [ObservableProperty] private string _state = "NotCalculated";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private double _zoom = 1;
    [ObservableProperty] private string _profile = "Enhanced";
    [ObservableProperty] private string _assumptionReason = "";
    [ObservableProperty] private bool _proportionalEnabled = true;
    [ObservableProperty] private bool _integralEnabled = true;
    [ObservableProperty] private bool _forwardActing = true;
    [ObservableProperty] private bool _antiWindupEnabled = true;
    [ObservableProperty] private bool _trackSelectedOutput = true;
    [ObservableProperty] private bool _includeStaging = true;
    [ObservableProperty] private string _comparisonCaption = "";
    private ImmutableArray<PidLab.Core.Preview.PreviewPhaseProposal> appliedPhaseProposals = ImmutableArray<PidLab.Core.Preview.PreviewPhaseProposal>.Empty;
    [ObservableProperty] private string _transferReview = "";
    private string reviewedTransferFingerprint = "";

    /// <summary>
    /// Subscribes to service access changes, to row changes in Phases and Actions, and to
    /// diagnostic changes that recompute guidance.
    /// </summary>
    public PlantTestPreviewViewModel(IPlantTestPreviewService service, Func<SystemIntegrationProjectPackage?> projectProvider,
        Func<PlantTestPlan?> planProvider)
    {
        this.service = service;
        this.projectProvider = projectProvider;
        this.planProvider = planProvider;
        service.AccessChanged += AccessChanged;
        Phases.CollectionChanged += RowsChanged; Actions.CollectionChanged += RowsChanged;
        Diagnostics.CollectionChanged += (_, _) => RefreshGuidance();
    }
    public IEnumerable<string> PhaseIds => Phases.Select(p => p.Id);
    public bool HasAccess => service.HasAccess;
    public bool HasDraft => project is not null;
    public bool HasTt => captured?.HasTt == true;
    public bool HasVt => captured?.HasVt == true;
    /// <summary>
    /// Calculation needs access, a loaded draft, no running work, an unchanged source and no editor
    /// reporting a numeric error.
    /// </summary>
    public bool CanCalculate => HasAccess && HasDraft && !IsBusy && !SourceChanged && editorErrorCount == 0;
    /// <summary>
    /// Editors report +1 or -1 deltas; the count is clamped at zero, so a surplus decrement (count
    /// 1, change -2) gives 0 rather than a negative count that would block calculation.
    /// </summary>
    public void ChangeEditorErrorCount(int change)
    {
        editorErrorCount = Math.Max(0, editorErrorCount + change);
        Edited();
        OnPropertyChanged(nameof(CanCalculate));
        if (editorErrorCount > 0) Message = "Correct the highlighted numeric phase fields before calculating.";
    }
    public bool HasResult => Result?.Completed == true;
    public string AccessMessage => HasAccess ? T("Preview_Offline", "Offline estimate · no controller commands") : T("Preview_License", "A valid Engineering license or Engineering trial is required. Existing results remain available.");
    /// <summary>
    /// Revision shows as 0 when the project has no system design.
    /// </summary>
    public string ProjectCaption => project is null
        ? T("Preview_OpenProject", "Open a System project and prepare its Plant Test Plan.")
        : $"{project.System.Name} · r{project.SystemDesign?.Revision ?? 0} · {captured?.Compressors.Length ?? 0} compressors · {(HasTt ? "TT " : "")}{(HasVt ? "VT" : "")}";
    public string TargetCaption => captured?.Parameters[PreviewParameter.TargetCelsius].Value is { } target
        ? $"{T("Preview_Target", "Inherited target")}: {Temperature(target):0.##} {TemperatureUnit}"
        : T("Preview_TargetMissing", "Set the design target in System.");
    /// <summary>
    /// The localization key is built from the state name, and the raw state is the fallback text.
    /// </summary>
    public string StateText => T("Preview_State_" + State, State);
    public string PlaybackText => $"{RevealedSeconds:0.0} / {DurationSeconds:0.0} s {T("Preview_Simulated", "simulated")} · {PlaybackPosition * 100d:0}%";
    /// <summary>
    /// The largest deviation uses Celsius differences with missing values taken as 0; imperial
    /// output multiplies by 1.8 without the 32 offset because it is a difference, so 2 K reads 3.6
    /// °F.
    /// </summary>
    public string Observation => Result?.Completed == true ? $"{T("Preview_EstimateOnly", "Model estimate, not Plant Test acceptance")}. {Result.Samples.Count(s => s.ControlScan)} scans · {Result.Events.Count(e => e.State == "Applied")} capacity events · {T("Preview_MaxError", "maximum target deviation")} {Result.Samples.Max(s => Math.Abs((s.LeavingCelsius ?? 0) - (s.TargetCelsius ?? 0))) * (unitSystem == SystemPointDisplayUnitSystem.Imperial ? 1.8 : 1):0.##} {(unitSystem == SystemPointDisplayUnitSystem.Imperial ? "°F" : "K")}." : T("Preview_NoEstimate", "Calculate to inspect the complete phase schedule.");
    /// <summary>
    /// Uses the last sample time when a result exists, otherwise the sum of phase durations with
    /// negative durations counted as 0.
    /// </summary>
    public double DurationSeconds => Result?.Samples.LastOrDefault()?.Seconds ?? Phases.Sum(p => Math.Max(0, p.DurationSeconds));
    public double RevealedSeconds => DurationSeconds * PlaybackPosition;
    /// <summary>
    /// The visible window is Duration / Zoom, with zoom below 1 treated as 1; 600 s at zoom 4 shows
    /// 150 s, so panning can reach 450 s.
    /// </summary>
    public double MaximumPan => Math.Max(0, DurationSeconds - DurationSeconds / Math.Max(1, Zoom));
    public string TemperatureUnit => unitSystem == SystemPointDisplayUnitSystem.Imperial ? "°F" : "°C";
    /// <summary>
    /// Absolute conversion with offset, e.g. 20 °C becomes 68 °F.
    /// </summary>
    public double Temperature(double celsius) => unitSystem == SystemPointDisplayUnitSystem.Imperial ? celsius * 1.8 + 32 : celsius;
    /// <summary>
    /// External writes pause playback first; AdvancePlayback calls SetPosition directly so a
    /// running playback keeps going.
    /// </summary>
    public double PlaybackPosition { get => playbackPosition; set { PausePlayback(); SetPosition(value); } }
    public string PrimarySeriesLabel => SeriesLabel(Result, comparison: false);
    public string ComparisonSeriesLabel => SeriesLabel(Comparison, comparison: true);
    public string ResultProfiles => PrimarySeriesLabel + (Comparison is null ? "" : " / " + ComparisonSeriesLabel);
    /// <summary>
    /// Empty when the result has no native PID; the current or recommended suffix appears only
    /// while a comparison caption is set.
    /// </summary>
    private string SeriesLabel(PidLab.Core.Preview.PreviewResult? result, bool comparison) => result?.EffectiveNativePid is { } n ? PidLab.Core.KiltechProfiles.Name(n) + (ComparisonCaption.Length == 0 ? "" : " · " + T(comparison ? "Preview_RecommendedSettings" : "Preview_CurrentSettings", comparison ? "recommended settings" : "current settings")) : "";
    private void RefreshSeriesLabels() { RefreshContributions(); foreach (var name in new[] { nameof(PrimarySeriesLabel), nameof(ComparisonSeriesLabel), nameof(ResultProfiles), nameof(CursorText) }) OnPropertyChanged(name); }
    private void SetPosition(double value)
    {
        // Non-finite input resets to the start instead of reaching the clamp.
        playbackPosition = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
        OnPropertyChanged(nameof(PlaybackPosition));
        OnPropertyChanged(nameof(RevealedSeconds));
        OnPropertyChanged(nameof(PlaybackText));
        // Moving the position also moves the cursor to the newly revealed time.
        CursorSeconds = RevealedSeconds;
    }
    /// <summary>
    /// A full run always takes 20 seconds of wall time whatever the simulated duration: a 0.5 s
    /// tick adds 0.025. Reaching the end stops playback.
    /// </summary>
    public void AdvancePlayback(double elapsedSeconds)
    {
        if (!IsPlaying || !HasResult || !double.IsFinite(elapsedSeconds) || elapsedSeconds < 0)
            return;
        SetPosition(PlaybackPosition + elapsedSeconds / 20);
        if (PlaybackPosition >= 1)
            IsPlaying = false;
    }
    public void PausePlayback() => IsPlaying = false;
    [RelayCommand] private void Play() { if (HasResult) { SetPosition(0); IsPlaying = true; } }
    /// <summary>
    /// Playback cannot resume once at the end; Play restarts from position 0.
    /// </summary>
    [RelayCommand] private void TogglePlayback() { if (HasResult) IsPlaying = !IsPlaying && PlaybackPosition < 1; }
    [RelayCommand] private void ShowAll() { PausePlayback(); SetPosition(1); }
    [RelayCommand] private void ResetZoom() { Zoom = 1; PanSeconds = 0; }
    public void SetUnitSystem(SystemPointDisplayUnitSystem units)
    {
        unitSystem = units;
        // The previous loading value is restored instead of cleared, so a call made during a load
        // leaves the flag raised.
        var was = loading;
        loading = true;
        try
        {
            foreach (var editor in Inputs.Concat(NativePoints).Concat(Equipment)) editor.SetUnitSystem(units);
            foreach (var editor in Phases.OfType<PreviewPhaseEditor>()) editor.SetUnitSystem(units);
        }
        finally { loading = was; }
        // Unit changes alter only unit-dependent texts, so only these names are notified before
        // the apply state and recommendation are recomputed.
        foreach (var name in new[] { nameof(TemperatureUnit), nameof(TargetCaption), nameof(Observation), nameof(CapacityRecoveryObservation), nameof(CursorText) }) OnPropertyChanged(name);
        RefreshApplyState();
        RefreshRecommendation();
    }
    public void RefreshText()
    {
        var was = loading;
        loading = true;
        try
        {
            foreach (var editor in Inputs.Concat(NativePoints).Concat(Equipment)) editor.RefreshCulture();
            foreach (var editor in Actions) editor.RefreshCulture();
            foreach (var editor in Phases.OfType<PreviewPhaseEditor>()) editor.RefreshDisplay();
        }
        finally { loading = was; }
        RefreshCompressorEditors();
        RefreshApplyState();
        foreach (var name in new[] { nameof(DisplayLanguage), nameof(AccessMessage), nameof(ProjectCaption), nameof(TargetCaption), nameof(StateText), nameof(Observation), nameof(CapacityRecoveryObservation), nameof(PlaybackText), nameof(CursorText) }) OnPropertyChanged(name);
        RefreshRecommendation();
    }
    public XmlLanguage DisplayLanguage => XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
    private static string T(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);
    /// <summary>
    /// kind names the rank field, StartOrder or StopOrder. Nothing moves while loading, without
    /// access, for a read-only row or when the rank already equals the target. All ranks must lie
    /// between 1 and the row count with no duplicates before reordering.
    /// </summary>
    private void MoveCompressorRank(PreviewCompressorOrderEditor row, string kind, int target)
    {
        if (loading || !HasAccess || row.Field(kind).IsReadOnly || PreviewCompressorOrderEditor.Rank(row.Field(kind)) == target) return;
        var values = CompressorOrders.Select(r => PreviewCompressorOrderEditor.Rank(r.Field(kind))).ToArray();
        if (values.Any(v => !v.HasValue || v < 1 || v > CompressorOrders.Count) || values.Distinct().Count() != values.Length)
        { Message = T("Preview_OrderRepair", "Use Reset order to repair missing or duplicate ranks, then select the required order."); row.Refresh(); return; }
        // The target must be one of the rank values EditableRanks yields for this kind; its
        // position in that array becomes the insertion slot.
        var slots = EditableRanks(kind); var slot = Array.IndexOf(slots, target); if (slot < 0) return;
        var ordered = CompressorOrders.Where(r => !r.Field(kind).IsReadOnly).OrderBy(r => PreviewCompressorOrderEditor.Rank(r.Field(kind))).ToList();
        // Editable rows keep their current relative order and the moved row is inserted at the
        // slot, then the slot values are written back in order. With slots [1,2,4] and rows A=1,
        // B=2, C=4, moving C to 1 gives C=1, A=2, B=4.
        ordered.Remove(row); ordered.Insert(slot, row);
        loading = true; try { for (var i = 0; i < ordered.Count; i++) ordered[i].Field(kind).Text = slots[i].ToString(CultureInfo.CurrentCulture); } finally { loading = false; }
        Message = ""; RefreshCompressorEditors();
        Edited();
    }
        [RelayCommand] private void ResetCompressorOrder()
    {
        if (!HasAccess) return;
        foreach (var kind in new[] { "StartOrder", "StopOrder" })
        {
            var locked = CompressorOrders.Where(r => r.Field(kind).IsReadOnly).Select(r => PreviewCompressorOrderEditor.Rank(r.Field(kind))).ToArray();
            if (locked.Any(v => !v.HasValue || v < 1 || v > CompressorOrders.Count) || locked.Distinct().Count() != locked.Length)
            { Message = T("Preview_OrderProjectInvalid", "Correct the read-only compressor order in the System project, then reload Preview."); return; }
        }
        // Editable rows fill the editable slots by compressor number: ascending for start order,
        // descending for stop order, so the first compressor started is the last one stopped.
        loading = true; try { foreach (var kind in new[] { "StartOrder", "StopOrder" }) { var ordered = CompressorOrders.Where(r => !r.Field(kind).IsReadOnly).OrderBy(r => kind == "StartOrder" ? r.Number : -r.Number).ToArray(); var slots = EditableRanks(kind); for (var i = 0; i < ordered.Length; i++) ordered[i].Field(kind).Text = slots[i].ToString(CultureInfo.CurrentCulture); } }
        finally { loading = false; }
        Message = ""; RefreshCompressorEditors();
        Edited();
    }
    private void RefreshCompressorEditors() { foreach (var row in CompressorOrders) row.Refresh(); foreach (var name in new[] { nameof(InitialCompressorCount), nameof(InitialCompressorChoices), nameof(CanEditInitialCount), nameof(CompressorOrderSummary) }) OnPropertyChanged(name); }
    /// <summary>
    /// Complete input passes straight through; otherwise the diagnostics are replaced with the
    /// input's own and State becomes Unavailable.
    /// </summary>
    private bool ValidateCapturedInput(PreviewInput input)
    {
        if (input.InputsComplete) return true;
        Diagnostics.Clear();
        foreach (var diagnostic in input.Diagnostics) Diagnostics.Add(diagnostic);
        State = "Unavailable";
        return false;
    }
    /// <summary>
    /// The first entry loads a draft; later entries force a source check that skips the one-second
    /// throttle.
    /// </summary>
    public void Enter() { if (!HasDraft) Reload(); else CheckSourceState(true); RefreshText(); }
    /// <summary>
    /// Cancels running work but keeps the draft and results until a reload.
    /// </summary>
    public void InvalidateSource()
    {
        if (!HasDraft) return;
        SourceChanged = true; CancelWork(); State = "NeedsRefresh";
        Message = T("Preview_SourceChanged", "The System project or Plan changed. Reload to prepare a new preview; the previous draft and results are retained until then.");
    }
    public void CheckSourceState(bool force = false)
    {
        // Unless forced, checks run at most once per second.
        if (!HasDraft || disposed || !force && (DateTime.UtcNow - lastSourceCheck).TotalSeconds < 1) return;
        lastSourceCheck = DateTime.UtcNow;
        try
        {
            var current = projectProvider();
            // A missing project counts as a change.
            var changed = current is null ||
                PreviewFingerprint.Compute(current) != sourceProjectHash ||
                PreviewFingerprint.Compute(planProvider()) != sourcePlanHash;
            // A source that returns to its loaded content clears the flag but asks for
            // recalculation instead of restoring the previous state.
            if (changed && !SourceChanged) InvalidateSource();
            else if (!changed && SourceChanged) { SourceChanged = false; State = "NeedsRecalculation"; Message = ""; }
        }
        catch (Exception e) { InvalidateSource(); Message = e.Message; }
    }
    [RelayCommand]
    private void Reload()
    {
        // Unsaved edits are never discarded here; the reload is only marked pending.
        if (HasDraft && HasEdits) { ReloadPending = true; return; }
        LoadCurrentDraft();
    }
}
