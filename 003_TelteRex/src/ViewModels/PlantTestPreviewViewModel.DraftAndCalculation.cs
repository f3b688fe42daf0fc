/*
 * Builds a temporary, editable copy of the open System project and its Plant Test Plan, turns the
 * edited rows into a preview input, and runs the preview calculation once or twice (to compare
 * profiles). LoadCurrentDraft copies the project and plan and fingerprints the sources. It then
 * creates editor rows for general inputs, native PID points, compressor ratings and phases, each
 * wired to EditorChanged. Every edit goes through Edited, which cancels running work and marks the
 * result stale. CalculateAsync reads the rows through CaptureInput and hands them to the service,
 * and a shared generation counter, bumped by CancelWork, makes any late async completion discard
 * itself. The cursor properties read samples from the current result at the playback position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;
using PidLab.Core.Preview;

namespace TelteRex.ViewModels;

/// <summary>Unsavable, temporary System and Plant Test draft state.</summary>
public partial class PlantTestPreviewViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rebuilds the draft from the current project and plan, discarding every preview edit;
    /// KeepDraft only dismisses the reload prompt.
    /// </summary>
    [RelayCommand]
    private void ConfirmReload() => LoadCurrentDraft();

    [RelayCommand]
    private void KeepDraft() => ReloadPending = false;

    private void LoadCurrentDraft()
    {
        // Cancelling first bumps the generation, so a calculation still running for the old draft
        // cannot write its result into the rebuilt one.
        CancelWork();
        ReloadPending = false;
        var currentProject = projectProvider();
        if (currentProject is null)
        {
            Message = T("Preview_OpenProject", "Open a System project and prepare its Plant Test Plan.");
            State = "Unavailable";
            return;
        }
        try
        {
            // Edited and EditorChanged return early while loading is true, so creating and filling
            // the editors below does not mark the draft as edited; the finally block always resets
            // the flag.
            loading = true;
            // Working on copies keeps the open project and plan untouched; the project hash comes
            // from the live project, while the plan hash is taken from the copy.
            project = ProjectSystemDesignService.Copy(currentProject);
            plan = ProjectSystemDesignService.Copy(planProvider());
            sourceProjectHash = PreviewFingerprint.Compute(currentProject);
            sourcePlanHash = PreviewFingerprint.Compute(plan);
            // Capturing with no preparation yields the parameters, compressors and diagnostics as
            // the project and plan define them, before any preview assumption is applied.
            captured = PlantTestPreviewProjectAdapter.Capture(project, plan, null);
            Inputs.Clear(); NativePoints.Clear(); Equipment.Clear(); Phases.Clear(); Actions.Clear(); Diagnostics.Clear();
            editorErrorCount = 0;
            foreach (var phase in plan.Phases) Phases.Add(new PreviewPhaseEditor(phase));
            foreach (var item in captured.Parameters)
            {
                // The design target gets no editor here: it is shown in TargetCaption and can only
                // come from the project. The Tt and Vt startup points appear only when the plant
                // has those compressors. Project-owned values are read-only.
                if (item.Key is PreviewParameter.TargetCelsius) continue;
                if (item.Key == PreviewParameter.TtStartupPercent && !HasTt) continue;
                if (item.Key == PreviewParameter.VtStartupPercent && !HasVt) continue;
                // An editor is read-only exactly when its value came from the project, and it
                // starts with that value and its recorded source.
                var editor = new PreviewNumberEditor(item.Key.ToString(), Caption(item.Key), Unit(item.Key), Group(item.Key),
                    item.Value.Value, item.Value.Origin == PreviewValueOrigin.Project, item.Value.Source);
                editor.PropertyChanged += EditorChanged;
                Inputs.Add(editor);
            }
            // Native PID point editors start empty and editable; StartTime is in calls,
            // MaxSlewRate in %/call, DerivativeFilterSeconds in seconds and the rest in native
            // units. Each key must match a KiltechSettings property, because UseLabAssumptions
            // reads that property by this name.
            foreach (var name in new[] { "PBand", "IntegralGain", "DerivativeGain", "InputMultiplier", "DeadBand", "MinimumOutput",
                "MaximumOutput", "MaxSlewRate", "StartPosition", "StartTime", "DerivativeFilterSeconds" })
            {
                var editor = new PreviewNumberEditor(name, name, name == "StartTime" ? "calls" : name == "MaxSlewRate" ? "%/call" : name == "DerivativeFilterSeconds" ? "s" : "native",
                    "PID", null, false, "Preview assumption · native CPID points");
                editor.PropertyChanged += EditorChanged;
                NativePoints.Add(editor);
            }
            foreach (var compressor in captured.Compressors)
            {
                // Each compressor gets four editors keyed "DeviceId/Name", for example
                // "C1dev/StartOrder"; UseLabAssumptions and CaptureInput look them up with Single
                // on that exact key, so the format must stay in step.
                foreach (var item in new[] { ("Capacity", compressor.BaseCoolingCapacityKw, "kW"), ("Electrical", compressor.ElectricalPowerKw, "kW"),
                    ("StartOrder", compressor.StartOrder, "rank"), ("StopOrder", compressor.StopOrder, "rank") })
                {
                    var editor = new PreviewNumberEditor(compressor.DeviceId + "/" + item.Item1, $"C{compressor.Number} {compressor.Model} · {item.Item1}",
                        item.Item3, "Equipment", item.Item2.Value, item.Item2.Origin == PreviewValueOrigin.Project, item.Item2.Source);
                    editor.PropertyChanged += EditorChanged;
                    Equipment.Add(editor);
                }
            }
            // The environment model rows live in Inputs but start empty and editable; CaptureInput
            // later reads all three with Required.
            foreach (var name in new[] { "RatedEnvironment", "CoolingSlope", "ElectricalSlope" })
            {
                var editor = new PreviewNumberEditor(name, name == "RatedEnvironment" ? "Rated environment" : name == "CoolingSlope" ? "Cooling change" : "Electrical change",
                    name == "RatedEnvironment" ? "°C" : "%/K", "Environment model", null, false, "Explicit linear model assumption; zero slope means fixed ratings");
                editor.PropertyChanged += EditorChanged; Inputs.Add(editor);
            }
            BuildCompressorOrderEditors();
            // Clearing AssumptionReason means CaptureInput refuses to run until a reason is
            // entered again for this draft.
            Profile = "Enhanced"; AssumptionReason = ""; HasEdits = false; SourceChanged = false; RestorePreparation(); TransferReview = string.Empty; reviewedTransferFingerprint = string.Empty;
            SetUnitSystem(unitSystem);
            appliedEditorValues = null;
            // Any earlier result, comparison, playback position, zoom and recommendation belong to
            // the old draft and are reset.
            Result = Comparison = null; ResultInput = null; SetPosition(0); Zoom = 1; PanSeconds = 0; Recommendation = null; recommendationDisplay = null; ComparisonCaption = "";
            // Information-level diagnostics from the capture are not shown; warnings and errors
            // are.
            foreach (var diagnostic in captured.Diagnostics.Where(d => d.Severity != PreviewDiagnosticSeverity.Information)) Diagnostics.Add(diagnostic);
            State = "NotCalculated"; Message = "";
        }
        catch (Exception ex) { State = "Unavailable"; Message = ex.Message; }
        finally { loading = false; NotifyPresentation(); }
    }

    [RelayCommand]
    private void UseLabAssumptions()
    {
        // Seeds lab starting values through each editor's Suggest; it needs access and a captured
        // draft.
        if (!HasAccess || captured is null) return;
        // The initial water temperature follows the design's evaporator entering temperature, or
        // 14 when the project has no system design.
        var values = new Dictionary<PreviewParameter, double>
        {
            [PreviewParameter.InitialWaterCelsius] = project?.SystemDesign?.Basis.EvaporatorEnteringCelsius ?? 14,
            [PreviewParameter.WaterVolumeLitres] = 20000, [PreviewParameter.ScanSeconds] = 1,
            [PreviewParameter.TtStartupPercent] = 35, [PreviewParameter.VtStartupPercent] = 50, [PreviewParameter.MinimumRunningPercent] = 15,
            [PreviewParameter.RisePercentPerSecond] = 1, [PreviewParameter.FallPercentPerSecond] = 5, [PreviewParameter.InitialCompressors] = 1,
            [PreviewParameter.MinimumOnSeconds] = 180, [PreviewParameter.MinimumOffSeconds] = 60,
            [PreviewParameter.StartupSeconds] = 120, [PreviewParameter.StageUpSeconds] = 180,
            [PreviewParameter.StageDownSeconds] = 180, [PreviewParameter.SettlingSeconds] = 90, [PreviewParameter.StageUpPercent] = 75,
            [PreviewParameter.StageDownRemainingPercent] = 25, [PreviewParameter.ActuatorSeconds] = 4, [PreviewParameter.SensorSeconds] = 1, [PreviewParameter.MaximumPullDownKelvinPerMinute] = .8,
            [PreviewParameter.TemperatureMarginKelvin] = 1, [PreviewParameter.MinimumTemperatureCelsius] = 2
        };
        // The power limit is seeded only when a positive design load exists. Otherwise the editor
        // keeps its current value.
        if (captured.Parameters[PreviewParameter.DesignLoadKw].Value is { } load && load > 0)
            values[PreviewParameter.PowerLimitKw] = load;
        // Only Inputs whose key parses as a PreviewParameter present in the dictionary receive a
        // suggestion; the rest keep their values.
        foreach (var editor in Inputs)
            if (Enum.TryParse(editor.Key, out PreviewParameter parameter) && values.TryGetValue(parameter, out var value)) editor.Suggest(value);

        // Native points come from the Legacy or Enhanced profile applied to default settings. The
        // reflection lookup throws if an editor key has no matching KiltechSettings property.
        var recommendation = Profile == "Legacy" ? KiltechProfiles.Legacy(new KiltechSettings()) : KiltechProfiles.Enhanced(new KiltechSettings());
        foreach (var editor in NativePoints)
            editor.Suggest(Convert.ToDouble(typeof(KiltechSettings).GetProperty(editor.Key)!.GetValue(recommendation), CultureInfo.InvariantCulture));
        ProportionalEnabled = IntegralEnabled = ForwardActing = true;
        DerivativeEnabled = false;
        // Output tracking and anti-windup are on for every profile except Legacy.
        TrackSelectedOutput = AntiWindupEnabled = Profile != "Legacy";
        // Start ranks follow capture order from 1, and stop ranks reverse it: with three
        // compressors, starts are 1, 2, 3 and stops are 3, 2, 1, so the first started is the last
        // stopped.
        for (var index = 0; index < captured.Compressors.Length; index++)
        {
            Equipment.Single(f => f.Key == captured.Compressors[index].DeviceId + "/StartOrder").Suggest(index + 1);
            Equipment.Single(f => f.Key == captured.Compressors[index].DeviceId + "/StopOrder").Suggest(captured.Compressors.Length - index);
        }
        // The rated environment is seeded from the ambient temperature for air-cooled plants and
        // from the condenser entering temperature otherwise; it is left alone when that value is
        // missing.
        if (captured.Parameters[captured.CoolingType == PreviewCoolingType.AirCooled ? PreviewParameter.AmbientCelsius : PreviewParameter.CondenserEnteringCelsius].Value is { } rating)
            Inputs.Single(f => f.Key == "RatedEnvironment").Suggest(rating);
        // Zero slopes mean ratings that do not vary with the environment.
        Inputs.Single(f => f.Key == "CoolingSlope").Suggest(0);
        Inputs.Single(f => f.Key == "ElectricalSlope").Suggest(0);
        // A reason the user already wrote is kept; the seeded text only fills an empty one.
        if (string.IsNullOrWhiteSpace(AssumptionReason)) AssumptionReason = T("Preview_AssumptionSeed",
            "Lab starting assumptions for an offline estimate; review the inventory, timing and fixed-rating model.");
        // Called explicitly so the draft is marked edited and any running calculation is
        // cancelled, whatever the individual suggestions reported.
        Edited();
    }

    /// <summary>Captures the pure child model without writing any saved project field.</summary>
    public PreviewInput CaptureInput(IEnumerable<PlantTestPhaseDefinition>? phases = null)
    {
        // Both a loaded draft and a non-blank assumption reason are required; the reason is
        // attached to every assumption built below.
        if (project is null || plan is null) throw new InvalidOperationException("Open a System draft first.");
        if (string.IsNullOrWhiteSpace(AssumptionReason)) throw new ArgumentException(T("Preview_ReasonRequired", "Describe the preview assumptions before calculating."));
        // The plan is copied again so the chosen phases can replace its list without changing the
        // draft plan. Callers may pass their own phases; otherwise the phase editor rows are used.
        var previewPlan = ProjectSystemDesignService.Copy(plan);
        var effectivePhases = phases?.ToList() ?? Phases.Select(p => p.ToModel()).ToList();
        // Single throws when a native key is missing or duplicated, so the NativePoints keys must
        // stay unique.
        double Native(string key) => NativePoints.Single(f => f.Key == key).Required();
        previewPlan.Phases = effectivePhases;
        var assumptions = ImmutableDictionary.CreateBuilder<PreviewParameter, PreviewValue>();
        // Only editable Inputs with a PreviewParameter key and non-blank text become assumptions;
        // blank or project-owned rows leave the adapter's own values in place.
        foreach (var editor in Inputs.Where(f => !f.IsReadOnly && Enum.TryParse<PreviewParameter>(f.Key, out _)))
            if (!string.IsNullOrWhiteSpace(editor.Text)) assumptions[Enum.Parse<PreviewParameter>(editor.Key)] = PreviewValue.Assumption(editor.Required(), AssumptionReason);
        var start = Native("StartTime");
        // StartTime must be a whole number of calls in 0..600, so 12.5 fails the Truncate test and
        // 601 fails the range; after the check, the int cast loses nothing.
        if (start != Math.Truncate(start) || start < 0 || start > 600) throw new ArgumentException("StartTime must be a whole number of calls from 0 to 600.");
        // The recovery mode follows the chosen profile: Legacy selects the temperature gate, and
        // any other profile selects automatic release.
        var settings = new KiltechSettings { RecoveryMode = Profile == "Legacy" ? KiltechRecoveryMode.LegacyTemperatureGate : KiltechRecoveryMode.EnhancedAutoRelease,
            PBand = Native("PBand"), IntegralGain = Native("IntegralGain"), DerivativeGain = Native("DerivativeGain"), InputMultiplier = Native("InputMultiplier"),
            DeadBand = Native("DeadBand"), MinimumOutput = Native("MinimumOutput"), MaximumOutput = Native("MaximumOutput"), MaxSlewRate = Native("MaxSlewRate"),
            StartPosition = Native("StartPosition"), StartTime = (int)start, DerivativeFilterSeconds = Native("DerivativeFilterSeconds"),
            ProportionalEnabled = ProportionalEnabled, IntegralEnabled = IntegralEnabled, DerivativeEnabled = DerivativeEnabled,
            ForwardActing = ForwardActing, AntiWindupEnabled = AntiWindupEnabled, TrackSelectedOutput = TrackSelectedOutput };
        var equipment = ImmutableDictionary.CreateBuilder<string, PreviewEquipmentAssumption>();
        foreach (var compressor in captured.Compressors)
        {
            // Project-owned ratings stay with the project; only editable ones become assumptions.
            PreviewValue? Eq(string name) => Equipment.Single(f => f.Key == compressor.DeviceId + "/" + name) is { IsReadOnly: false } f
                ? PreviewValue.Assumption(f.Required(), AssumptionReason) : null;
            equipment[compressor.DeviceId] = new PreviewEquipmentAssumption(Eq("Capacity"), Eq("Electrical"), Eq("StartOrder"), Eq("StopOrder"));
        }
        var preparation = new PreviewPreparation { ThermalPidProjection = true, NativePid = settings, PidAssumptionReason = AssumptionReason,
            Assumptions = assumptions.ToImmutable(), Equipment = equipment.ToImmutable(),
            ThermalModel = new PreviewThermalModel(Inputs.Single(f => f.Key == "RatedEnvironment").Required(), Inputs.Single(f => f.Key == "CoolingSlope").Required(),
                Inputs.Single(f => f.Key == "ElectricalSlope").Required(), AssumptionReason),
            CapacityActions = Actions.Select(a => a.Capture(project.System.Id)).ToImmutableArray() };
        return PlantTestPreviewProjectAdapter.Capture(project, previewPlan, preparation);
    }

    [RelayCommand]
    private Task Calculate() => CalculateAsync(false);

    [RelayCommand]
    private Task CompareProfiles() => CalculateAsync(true);

    public async Task CalculateAsync(bool compare)
    {
        // The source state is checked here and again after the awaits, so a change to the live
        // project during calculation causes the result to be dropped.
        CheckSourceState(true);
        if (!CanCalculate) { Message = HasAccess ? T("Preview_ReloadFirst", "Reload the current System/Plan draft before calculating.") : AccessMessage; return; }
        DismissRecommendation();
        CancelWork();
        // CancelWork, a reload, an edit or Dispose increments generation, which makes this run
        // stale; the progress handler, catch and finally compare against this captured value.
        var currentGeneration = generation;
        // Stored in the field so CancelWork can cancel it; the finally block disposes it whether
        // the run succeeded or not.
        var cts = cancellation = new CancellationTokenSource();
        IsBusy = true; State = "Calculating"; Message = ""; CalculationProgress = 0;
        PausePlayback(); Diagnostics.Clear();
        try
        {
            var input = CaptureInput();
            // Stops before any calculation when validation rejects the captured input.
            if (!ValidateCapturedInput(input)) return;
            // Progress is the share of simulated time: 30 of 120 seconds gives 25; a zero total
            // gives 0. Reports from stale runs are ignored.
            var progress = new Progress<PreviewProgress>(p =>
            { if (currentGeneration == generation && IsBusy) CalculationProgress = p.TotalSeconds > 0 ? p.SimulatedSeconds / p.TotalSeconds * 100 : 0; });
            var result = await service.CalculateAsync(input, cts.Token, progress);
            PreviewResult? comparison = null;
            if (compare && result.Completed && !cts.IsCancellationRequested)
            {
                // The comparison run uses the other profile built from the same native settings: a
                // Legacy temperature gate is compared with Enhanced, and anything else with
                // Legacy.
                var otherSettings = input.Preparation.NativePid.RecoveryMode == KiltechRecoveryMode.LegacyTemperatureGate
                    ? KiltechProfiles.Enhanced(input.Preparation.NativePid) : KiltechProfiles.Legacy(input.Preparation.NativePid);
                var otherInput = input with { Preparation = input.Preparation with { NativePid = otherSettings } };
                // The fingerprint is recomputed because the settings changed, so the comparison
                // input's identity matches its own contents.
                otherInput = otherInput with { Identity = otherInput.Identity with { InputFingerprint = PreviewFingerprint.ForInput(otherInput) } };
                comparison = await service.CalculateAsync(otherInput, cts.Token, progress);
            }
            CheckSourceState(true);
            // Nothing is published if the view model was disposed, a newer run started, this run
            // was cancelled or the source project changed meanwhile.
            if (disposed || currentGeneration != generation || cts.IsCancellationRequested || SourceChanged) return;
            // Distinct stops a diagnostic reported by both runs from being listed twice.
            foreach (var diagnostic in result.Diagnostics.Concat(comparison?.Diagnostics ?? []).Distinct()) Diagnostics.Add(diagnostic);
            // If either required run did not complete, the state shows Cancelled or Unavailable
            // and the previous Result stays in place.
            if (!result.Completed || (compare && comparison?.Completed != true))
            {
                State = result.Cancelled || comparison?.Cancelled == true ? "Cancelled" : "Unavailable";
                return;
            }
            ResultInput = input; Result = result; Comparison = comparison; ComparisonCaption = ""; Zoom = 1; PanSeconds = 0; State = "Current";
            SetPosition(1); CalculationProgress = 100; MarkPreviewApplied(); NotifyPresentation();
        }
        catch (Exception ex) { if (currentGeneration == generation) { State = "Unavailable"; Message = ex.Message; } }
        finally
        {
            // Only the run that still owns the current generation clears IsBusy and the field,
            // because a newer run may have replaced them.
            if (currentGeneration == generation) { IsBusy = false; cancellation = null; }
            cts.Dispose();
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        CancelWork();
        State = "Cancelled";
        RestoreReviewAfterCancellation();
    }

    /// <summary>
    /// Increments the generation before cancelling, so awaits that finish afterwards see themselves
    /// as stale; disposing the token source is left to CalculateAsync.
    /// </summary>
    private void CancelWork()
    { generation++; cancellation?.Cancel(); cancellation = null; IsBusy = false; PausePlayback(); RefreshRecommendation(); }

    private void Edited()
    {
        // Ignored during LoadCurrentDraft, when editors are being filled rather than edited.
        if (loading) return;
        // Any edit invalidates the transfer review, which must be repeated for the new values.
        TransferReview = string.Empty; reviewedTransferFingerprint = string.Empty;
        HasEdits = true; CancelWork(); State = SourceChanged ? "NeedsRefresh" : "NeedsRecalculation";
        RefreshApplyState();
        RefreshGuidance();
        // When the edits bring the values back to those of the shown result, with no
        // recommendation pending and the source unchanged, the state returns to Current.
        if (!HasPendingPreviewChanges && HasResult && !HasRecommendation && !SourceChanged) State = "Current";
        OnPropertyChanged(nameof(DurationSeconds)); OnPropertyChanged(nameof(PhaseIds));
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to IsInvalid and IsPending are validation state, not user edits, so they do not
        // count as changes.
        if (loading || e.PropertyName is nameof(PreviewNumberEditor.IsInvalid) or nameof(PreviewNumberEditor.IsPending)) return;
        // Order ranks and the initial compressor count affect the compressor editors, so those are
        // refreshed before the edit is recorded.
        if (sender is PreviewNumberEditor editor && (editor.Key.EndsWith("Order", StringComparison.Ordinal) || editor.Key == "InitialCompressors"))
            RefreshCompressorEditors();
        Edited();
    }

    /// <summary>
    /// Handlers are detached from removed rows and attached to added ones, so removed rows stop
    /// raising edits. New phase rows take the current unit system, and every added item must
    /// implement INotifyPropertyChanged or the cast throws.
    /// </summary>
    private void RowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (INotifyPropertyChanged item in e.OldItems) item.PropertyChanged -= EditorChanged;
        if (e.NewItems is not null)
            foreach (INotifyPropertyChanged item in e.NewItems)
            {
                if (item is PreviewPhaseEditor phase) phase.SetUnitSystem(unitSystem);
                item.PropertyChanged += EditorChanged;
            }
        Edited();
    }

    [RelayCommand]
    private void AddPhase()
    {
        if (!HasAccess || !HasDraft) return;
        // A GUID in "N" format keeps new phase ids unique among the draft's phases.
        Phases.Add(new PreviewPhaseEditor(new PlantTestPhaseDefinition { Id = "preview-phase-" + Guid.NewGuid().ToString("N"), Name = "New phase", DurationSeconds = 60, LoadStartPercent = 50, LoadEndPercent = 50 }));
    }

    [RelayCommand]
    private void RemovePhase()
    { if (HasAccess && SelectedPhase is not null) Phases.Remove(SelectedPhase); }

    [RelayCommand]
    private void AddAction()
    { if (HasAccess && Phases.Count > 0) Actions.Add(new PreviewActionEditor { PhaseId = SelectedPhase?.Id ?? Phases[0].Id }); }

    [RelayCommand]
    private void RemoveAction() { if (HasAccess && SelectedAction is not null) Actions.Remove(SelectedAction); }

    /// <summary>
    /// Access changes may arrive on another thread; the update is posted to the UI dispatcher when
    /// needed and runs inline otherwise.
    /// </summary>
    private void AccessChanged(object? sender, EventArgs e)
    {
        void Update()
        {
            // Losing access stops any running calculation and shows why.
            if (!HasAccess) { CancelWork(); Message = AccessMessage; if (State == "Calculating") State = "Cancelled"; }
            OnPropertyChanged(nameof(HasAccess)); OnPropertyChanged(nameof(AccessMessage)); OnPropertyChanged(nameof(CanCalculate));
            RefreshRecommendation();
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(Update);
        else Update();
    }

    /// <summary>
    /// Refreshes derived state and raises change notifications for every computed property that
    /// depends on the draft or the result.
    /// </summary>
    private void NotifyPresentation()
    {
        RefreshApplyState();
        RefreshContributions();
        RefreshCompressorEditors();
        OnPropertyChanged(nameof(GeneralInputs)); OnPropertyChanged(nameof(EquipmentRatings)); RefreshTransfer();
        foreach (var name in new[] { nameof(HasDraft), nameof(HasTt), nameof(HasVt), nameof(CanCalculate), nameof(HasResult), nameof(ProjectCaption), nameof(TargetCaption),
            nameof(DurationSeconds), nameof(MaximumPan), nameof(ResultProfiles), nameof(Observation), nameof(CapacityRecoveryObservation), nameof(PhaseIds),
            nameof(CursorText), nameof(CursorTimers), nameof(CursorCompressors) }) OnPropertyChanged(name);
    }

    /// <summary>
    /// Samples are taken as 0.05 s apart. The index is the rounded time step clamped to the array,
    /// so 1.23 s gives 24.6, which rounds to index 25; negative times give the first sample and
    /// late times give the last.
    /// </summary>
    public PreviewSample? SampleAt(PreviewResult? result, double seconds)
    {
        if (result is null || result.Samples.IsEmpty) return null;
        var index = (int)Math.Clamp(Math.Round(seconds / .05), 0, result.Samples.Length - 1);
        return result.Samples[index];
    }
    public string CursorText { get
    {
        // The cursor is capped at RevealedSeconds so the text never shows a sample past what
        // playback has revealed.
        var sample = SampleAt(Result, Math.Min(CursorSeconds, RevealedSeconds));
        if (sample is null) return "";
        // The comparison is sampled at the primary sample's time, so both series describe the same
        // instant.
        var other = SampleAt(Comparison, sample.Seconds);
        // A missing leaving temperature is shown as 0 °C converted to the display unit.
        return $"{sample.Seconds:0.00} s · {sample.PhaseId} · {PrimarySeriesLabel}: {Temperature(sample.LeavingCelsius ?? 0):0.##} {TemperatureUnit} · {sample.RequestedDemandPercent:0.#}% → {sample.SelectedDemandPercent:0.#}% · {sample.ControllerState} · {sample.LimitingReason}" +
            (other is null ? "" : $" | {ComparisonSeriesLabel}: {Temperature(other.LeavingCelsius ?? 0):0.##} {TemperatureUnit} · {other.SelectedDemandPercent:0.#}% · {other.ControllerState}");
    } }

    public IEnumerable<PreviewCompressorSample> CursorCompressors =>
        SampleAt(Result, Math.Min(CursorSeconds, RevealedSeconds))?.Compressors ?? ImmutableArray<PreviewCompressorSample>.Empty;

    public string CursorTimers { get
    {
        var sample = SampleAt(Result, Math.Min(CursorSeconds, RevealedSeconds));
        // Staging timers are shown only when the sample carries staging data.
        if (sample?.Staging is not { } staging) return "";
        return $"{sample.HoldReason} · Start {staging.NextStart} / stop {staging.NextStop} · startup {staging.Startup.Remaining:0.#} s · stage ↑ {staging.StageUp.Remaining:0.#} s / ↓ {staging.StageDown.Remaining:0.#} s · settling {staging.Settling.Remaining:0.#} s · min on {staging.MinimumOn.Remaining:0.#} s / off {staging.MinimumOff.Remaining:0.#} s";
    } }

    /// <summary>
    /// Setting disposed first makes a calculation still awaiting discard its result.
    /// </summary>
    public void Dispose()
    { disposed = true; CancelWork(); service.AccessChanged -= AccessChanged; }
}
