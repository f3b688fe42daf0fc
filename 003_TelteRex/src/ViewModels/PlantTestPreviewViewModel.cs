/*
 * Tracks whether a plant-test preview's edited inputs differ from the set last applied, by
 * flattening every editor field, the controller switches, the phases and the actions into a string
 * map and comparing it with a stored snapshot. MarkPreviewApplied stores that snapshot, and
 * RefreshApplyState compares the current map against it to set the pending flags, per-field
 * markers and status texts. Capacity commands keep only controller bindings for the current system
 * and captured control group before attaching one to the selected action. Completed results are
 * scanned for applied and released actions to report temperature rise and controller recovery, and
 * compressor start and stop order editors are built over the equipment fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;
using PidLab.Core.Preview;

namespace TelteRex.ViewModels;

public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Snapshot taken by ReadEditorValues at the last apply. While it is null, RefreshApplyState
    /// treats every editable field as pending.
    /// </summary>
    private Dictionary<string, string>? appliedEditorValues;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasEdits;
    [ObservableProperty] private bool hasPendingPreviewChanges;
    [ObservableProperty] private bool sourceChanged;
    [ObservableProperty] private bool reloadPending;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private double calculationProgress;
    [ObservableProperty] private double panSeconds, cursorSeconds;
    [ObservableProperty] private PreviewResult? result, comparison;
    [ObservableProperty] private PreviewInput? resultInput;
    [ObservableProperty] private bool derivativeEnabled;
    [ObservableProperty] private PlantTestPhaseItem? selectedPhase;
    [ObservableProperty] private PreviewActionEditor? selectedAction;
    [ObservableProperty] private PreviewRecommendation? recommendation;
    [ObservableProperty] private PlantTestCapacityControllerIdentity? selectedCapacityBinding;
    private int contributionRunIndex;
    private int recommendationGeneration;
    private DisplayCheckpoint? recommendationDisplay;
    private bool recommendationTuningApplied, recommendationPhasesApplied;
    private PreviewResult? assessedResult, assessedComparison;
    private ResponseCheck resultResponse, comparisonResponse;
    private readonly IPlantTestPreviewService service;
    private readonly Func<SystemIntegrationProjectPackage?> projectProvider;
    private readonly Func<PlantTestPlan?> planProvider;
    private SystemIntegrationProjectPackage? project;
    private PlantTestPlan? plan;
    private PreviewInput? captured;
    private CancellationTokenSource? cancellation;
    private int generation;
    private bool loading, disposed;
    private DateTime lastSourceCheck = DateTime.UtcNow;
    private double playbackPosition;
    private int editorErrorCount;
    private SystemPointDisplayUnitSystem unitSystem;

    public string ApplyStateText => IsBusy
        ? T("Preview_Applying", "Calculating edited inputs…")
        : HasPendingPreviewChanges
            ? T("Preview_PendingApply", "Changes not applied — Apply & Test")
            : T("Preview_InputsApplied", "Inputs applied to displayed test");

    /// <summary>
    /// Stays empty unless a result is shown that no longer matches the edited inputs.
    /// </summary>
    public string DisplayedResultNotice => HasPendingPreviewChanges && HasResult
        ? T("Preview_PreviousResult", "Previous result — edited inputs are not applied. Press Apply & Test to recalculate.")
        : "";

    [RelayCommand] private Task ApplyAndTest() => CalculateAsync(false);

    /// <summary>
    /// Keys carry a collection prefix, so the same key in Inputs and Equipment cannot collide.
    /// Valid numbers are written in round-trip "R" invariant format, so the comparison is exact and
    /// does not depend on culture. Unparsable text is stored with an "invalid:" prefix, so it can
    /// never equal a number's text, and a change between two invalid texts still counts as an edit.
    /// </summary>
    private Dictionary<string, string> ReadEditorValues()
    {
        Dictionary<string, string> values = [];
        foreach ((string prefix, ObservableCollection<PreviewNumberEditor> fields) in new[]
        {
            ("Input/", Inputs), ("PID/", NativePoints), ("Equipment/", Equipment)
        })
            foreach (PreviewNumberEditor field in fields)
                values[prefix + field.Key] = field.TryValue(out double value)
                    ? value.ToString("R", CultureInfo.InvariantCulture) : "invalid:" + field.Text;
        // The switches are folded into one fingerprint, so toggling any one of them changes the
        // single "Switches" entry.
        values["Switches"] = PreviewFingerprint.Compute(new
        {
            Profile, ProportionalEnabled, IntegralEnabled, DerivativeEnabled, ForwardActing,
            AntiWindupEnabled, TrackSelectedOutput
        });
        values["Reason"] = AssumptionReason;
        values["Phases"] = PreviewFingerprint.Compute(Phases.Select(p => p.ToModel()).ToArray());
        values["Actions"] = PreviewFingerprint.Compute(Actions.Select(a => a.DraftIdentity).ToArray());
        return values;
    }

    private void MarkPreviewApplied()
    {
        appliedEditorValues = ReadEditorValues();
        RefreshApplyState();
    }

    private void RefreshApplyState()
    {
        PreviewNumberEditor? stageUp = Inputs.FirstOrDefault(field => field.Key == "StageUpPercent");
        PreviewNumberEditor? stageDown = Inputs.FirstOrDefault(field => field.Key == "StageDownRemainingPercent");
        if (stageUp is not null && stageDown is not null)
        {
            // A conflict is flagged only when both fields parse. If either is unparsable, both
            // constraint errors are cleared here.
            bool conflict = stageUp.TryValue(out double up) && stageDown.TryValue(out double down)
                && TelteRex.Services.PlantTestPreviewProjectAdapter.StageThresholdsOutOfOrder(up, down);
            stageUp.SetConstraintError(conflict);
            stageDown.SetConstraintError(conflict);
        }
        Dictionary<string, string> current = ReadEditorValues();
        // A key counts as changed when there is no snapshot, when the snapshot lacks that key
        // (such as a field that appeared after the apply), or when the texts differ under an
        // ordinal comparison.
        bool Changed(string key) => appliedEditorValues is null
            || !appliedEditorValues.TryGetValue(key, out string? applied)
            || !string.Equals(current[key], applied, StringComparison.Ordinal);
        // Nothing is pending without a draft. Otherwise a source change, any editor error, a
        // missing snapshot, a different key count (such as a field removed since the apply) or any
        // changed value makes the preview pending.
        HasPendingPreviewChanges = HasDraft && (SourceChanged || editorErrorCount > 0
            || appliedEditorValues is null || current.Count != appliedEditorValues.Count
            || current.Keys.Any(Changed));
        foreach ((string prefix, ObservableCollection<PreviewNumberEditor> fields) in new[]
        {
            ("Input/", Inputs), ("PID/", NativePoints), ("Equipment/", Equipment)
        })
            foreach (PreviewNumberEditor field in fields)
                field.IsPending = !field.IsReadOnly && Changed(prefix + field.Key);
        // These computed texts depend on HasPendingPreviewChanges and IsBusy, so change
        // notifications are raised for them by hand.
        OnPropertyChanged(nameof(ApplyStateText));
        OnPropertyChanged(nameof(DisplayedResultNotice));
        RefreshGuidance();
    }

    public Func<IReadOnlyList<PlantTestCapacityControllerIdentity>>? CapacityBindingsProvider { get; set; }

    [RelayCommand]
    private void DiscoverCapacityBindings()
    {
        // The list and the selection are cleared first, so a denied access or an empty provider
        // leaves nothing stale to select.
        CapacityBindings.Clear();
        SelectedCapacityBinding = null;
        if (!HasAccess)
        {
            CapacityBindingStatus = AccessMessage;
            return;
        }
        foreach (PlantTestCapacityControllerIdentity binding in CapacityBindingsProvider?.Invoke()
            ?? Array.Empty<PlantTestCapacityControllerIdentity>())
        {
            // A binding is offered only when both its system id and its scope match the loaded
            // project and the captured control group.
            if (binding.SystemId == project?.System.Id && binding.ScopeId == captured?.Identity.ControlGroupId)
                CapacityBindings.Add(binding);
        }
        CapacityBindingStatus = CapacityBindings.Count == 0
            ? "Preview only: no supported controller is registered for this System and scope. External Kiltech protection inputs need a verified mapping."
            : "Select the controller and bind the selected action. The saved Plan still requires current readback and ownership at Start.";
    }

    [RelayCommand]
    private void BindCapacityAction()
    {
        // The system and scope are checked again when binding, because the project or the captured
        // input may have changed since discovery.
        if (!HasAccess || IsBusy || SelectedAction is null || SelectedCapacityBinding is not { } id
            || id.SystemId != project?.System.Id || id.ScopeId != captured?.Identity.ControlGroupId) return;
        SelectedAction.SetBinding(id.ScopeId, id.Binding);
    }

    [RelayCommand]
    private void ClearCapacityBinding()
    {
        if (HasAccess && !IsBusy && SelectedAction is not null)
            SelectedAction.SetBinding(captured?.Identity.ControlGroupId ?? "", PreviewCapacityBinding.Unavailable);
    }

    [RelayCommand]
    private void AddProtectionHold()
    {
        // At least one phase is needed, because the new hold defaults to the selected phase, or
        // else to the first phase.
        if (!HasAccess || IsBusy || Phases.Count == 0) return;
        SelectedAction = new PreviewActionEditor
        {
            PhaseId = SelectedPhase?.Id ?? Phases[0].Id,
            Mode = PreviewCapacityMode.HoldLast,
            Duration = "20"
        };
        Actions.Add(SelectedAction);
        Message = "20-second protective demand hold added. Choose a loaded phase and offset, then compare Legacy / Enhanced. Thermal load continues during the hold.";
    }

    public string CapacityRecoveryObservation
    {
        get
        {
            // Only completed results among Result and Comparison contribute. Each applied action
            // yields one line.
            return string.Join("\n", new[] { Result, Comparison }.Where(r => r?.Completed == true)
                .SelectMany(r => RecoveryObservations(r!)));
        }
    }

    private IEnumerable<string> RecoveryObservations(PreviewResult r)
    {
        foreach (PreviewEvent applied in r.Events.Where(e => e.State == "Applied"))
        {
            // The release is the first Released event of the same action at or after the time it
            // was applied. An earlier Released event for that action is ignored.
            PreviewEvent? release = r.Events.FirstOrDefault(e => e.ActionId == applied.ActionId && e.State == "Released" && e.Seconds >= applied.Seconds);
            string profile = KiltechProfiles.Name(r.EffectiveNativePid) + " · "
                + (Phases.FirstOrDefault(p => p.Id == applied.PhaseId)?.Name ?? applied.PhaseId);
            if (release is null)
            {
                yield return profile + ": release was not observed within the preview.";
                continue;
            }
            // The span runs from apply to release inclusive. The after set holds control-scan
            // samples from the release onward and stops at the first sample that carries a
            // capacity action id, so the observation ends when another action begins.
            PreviewSample[] span = r.Samples.Where(s => s.Seconds >= applied.Seconds && s.Seconds <= release.Seconds).ToArray();
            PreviewSample[] after = r.Samples.Where(s => s.ControlScan && s.Seconds >= release.Seconds).TakeWhile(s => string.IsNullOrEmpty(s.CapacityActionId)).ToArray();
            PreviewSample? auto = after.FirstOrDefault(s => KiltechProfiles.StateName(s.ControllerState) == "AUTO");
            PreviewSample? hand = after.FirstOrDefault(s => KiltechProfiles.StateName(s.ControllerState) == "HAND");
            // AUTO takes precedence. HAND is reported only if no AUTO sample occurs, and its
            // duration runs to the last observed sample, which exists because a HAND sample was
            // found.
            string recovery = auto is not null ? $"AUTO after {auto.Seconds - release.Seconds:0.##} s"
                : hand is not null ? $"HAND persists through {after.Last().Seconds - release.Seconds:0.##} s of observation"
                : "AUTO recovery not observed";
            // The rise is the peak leaving temperature in the span minus the first sample's value,
            // with missing readings counted as 0. For example, a start of 7.0 and a peak of 9.5
            // give 2.5 K, and Imperial scales that by 1.8 to 4.5 °F. No 32° offset applies,
            // because the value is a difference.
            double rise = span.Length == 0 ? 0 : span.Max(s => s.LeavingCelsius ?? 0) - (span[0].LeavingCelsius ?? 0);
            rise *= unitSystem == SystemPointDisplayUnitSystem.Imperial ? 1.8 : 1;
            yield return $"{profile}: applied {applied.Seconds:0.##} s, released {release.Seconds:0.##} s · LWT rise {rise:0.##} {(unitSystem == SystemPointDisplayUnitSystem.Imperial ? "°F" : "K")} · {recovery}.";
        }
    }
    public IEnumerable<PreviewNumberEditor> GeneralInputs => Inputs.Where(f => f.Key != "InitialCompressors");
    public IEnumerable<PreviewNumberEditor> EquipmentRatings => Equipment.Where(f => !f.Key.EndsWith("Order", StringComparison.Ordinal));
    /// <summary>
    /// At least one choice is offered even when there are no compressors.
    /// </summary>
    public IEnumerable<int> InitialCompressorChoices => Enumerable.Range(1, Math.Max(1, CompressorOrders.Count));
    private PreviewNumberEditor? InitialCountField => Inputs.FirstOrDefault(f => f.Key == "InitialCompressors");
    public bool CanEditInitialCount => HasAccess && InitialCountField is { IsReadOnly: false };
    public int? InitialCompressorCount
    {
        get
        {
            PreviewNumberEditor? countField = InitialCountField;
            return countField is null ? null : PreviewCompressorOrderEditor.Rank(countField);
        }
        set
        {
            // A value is accepted only if the count is editable and falls within 1 to the number
            // of compressors. It is written in the current culture, like text a user types.
            if (CanEditInitialCount && value is >= 1 and int rank && rank <= CompressorOrders.Count)
                InitialCountField!.Text = value.Value.ToString(CultureInfo.CurrentCulture);
        }
    }
    /// <summary>
    /// Each order lists the compressor labels sorted by rank. Compressors with no valid rank sort
    /// last through int.MaxValue.
    /// </summary>
    public string CompressorOrderSummary => string.Join("\n", new[] { "StartOrder", "StopOrder" }.Select(kind =>
        T(kind == "StartOrder" ? "Preview_Field_StartOrder" : "Preview_Field_StopOrder", kind) + ": "
        + string.Join(" → ", CompressorOrders.OrderBy(r => PreviewCompressorOrderEditor.Rank(r.Field(kind)) ?? int.MaxValue).Select(r => r.Label))));
    private void BuildCompressorOrderEditors()
    {
        CompressorOrders.Clear();
        // Single requires exactly one StartOrder and one StopOrder equipment field per compressor
        // device id, and it throws otherwise.
        foreach (PidLab.Core.Preview.PreviewCompressor c in captured?.Compressors ?? System.Collections.Immutable.ImmutableArray<PidLab.Core.Preview.PreviewCompressor>.Empty)
            CompressorOrders.Add(new PreviewCompressorOrderEditor(c.Number, c.Model,
                Equipment.Single(f => f.Key == c.DeviceId + "/StartOrder"),
                Equipment.Single(f => f.Key == c.DeviceId + "/StopOrder"),
                MoveCompressorRank, EditableRanks));
    }
    /// <summary>
    /// Returns the ranks 1 to N minus those held by read-only fields, so locked compressors keep
    /// their positions. For example, with three compressors where one is locked at rank 2, the
    /// result is [1, 3]. A locked field without a valid rank removes 0, which is outside the range,
    /// so it removes nothing.
    /// </summary>
    private int[] EditableRanks(string kind)
    {
        return Enumerable.Range(1, CompressorOrders.Count)
            .Except(CompressorOrders.Where(r => r.Field(kind).IsReadOnly)
                .Select(r => PreviewCompressorOrderEditor.Rank(r.Field(kind)) ?? 0))
            .ToArray();
    }
}
