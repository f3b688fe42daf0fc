/*
 * Edits the assembly-test scenario, moves accepted Preview results into the Plan with a one-step
 * undo checkpoint, tracks unsaved Plant Test changes by plan fingerprint, and sizes the trend
 * charts. TransferPreview and UndoPreviewTransfer both swap the plan through InstallPreviewPlan
 * and then call RefreshPreviewPlanState. That refresh recomputes the dirty flag against the hash
 * stored by MarkProjectPlanSaved and re-raises the dependent bindings. Undo stays available only
 * while fingerprints of the current plan and of the System project still match those recorded at
 * transfer. The trend setters store new layout sizes and then redraw through UpdateTrends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.ViewModels;
public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    private void SaveAssemblyScenario()
    {
        // Only assembly tests carry a scenario, so other test kinds leave _plan.AssemblyTest
        // untouched.
        if (!IsAssemblyTest) return;
        AssemblyTestControlPlan? controls = CaptureAssemblyControls();
        // Captured controls force schema "10.5" unless the plan is already at "10.6".
        if (controls is not null && _plan.SchemaVersion != "10.6") _plan.SchemaVersion = "10.5";
        // With no faults, no sequences and no captured controls, the scenario is cleared to null
        // instead of saving an empty block.
        _plan.AssemblyTest = ModuleFaults.Count + ModuleSequences.Count == 0 && controls is null ? null : new()
        {
            Faults = ModuleFaults.ToList(),
            Sequences = ModuleSequences.Select(s => s.ToModel()).ToList(),
            Controls = controls
        };
    }

    [RelayCommand]
    private void AddModuleFault()
    {
        // Faults are capped at 100 entries.
        if (!CanEdit || !IsAssemblyTest || ModuleFaults.Count >= 100) return;
        // The target list is reloaded from the runner so the default fault uses current signals.
        Replace(ModuleFaultTargets, ((AssemblyPlantTestRunner)_runner).FaultTargets);
        AssemblyTestSignalTarget? first = ModuleFaultTargets.FirstOrDefault();
        PlantTestKeyedSignalValue? captured = ((AssemblyPlantTestRunner)_runner).CaptureSignals().FirstOrDefault(s => s.SignalId == first?.SignalId);
        // The default value inverts a boolean that currently reads nonzero, so a true signal gets
        // 0 and every other case gets 1. With no targets, the fault gets SignalId "" and Value 1.
        ModuleFaults.Add(new() { SignalId = first?.SignalId ?? "", Value = first?.IsBoolean == true && captured?.Value is not null && Convert.ToDouble(captured.Value) != 0 ? 0 : 1 });
    }
    [RelayCommand] private void RemoveModuleFault(AssemblyTestFault fault)
    {
        if (CanEdit && fault is not null) ModuleFaults.Remove(fault);
    }

    [RelayCommand]
    private void AddModuleSequence()
    {
        if (!CanEdit || !IsAssemblyTest || ModuleSequences.Count >= 100) return;
        // A new sequence covers every active module and ends at the total phase duration, capped
        // at 120 s. Phases of 90 s and 60 s give 120; a single 45 s phase gives 45.
        ModuleSequences.Add(new(new()
        {
            ModuleIds = OperatingPlant.ActiveContext.Modules.Select(m => m.Id).ToList(),
            EndSeconds = Math.Min(120, Phases.Sum(p => p.DurationSeconds))
        }, OperatingPlant.ActiveContext));
    }
    [RelayCommand] private void RemoveModuleSequence(AssemblySequenceItem sequence)
    {
        if (CanEdit && sequence is not null) ModuleSequences.Remove(sequence);
    }

    public event Action<bool>? ProjectPlanDirtyChanged;
    /// <summary>
    /// Reports false until MarkProjectPlanSaved has stored a baseline hash.
    /// </summary>
    public bool HasUnsavedProjectPlan => savedProjectPlanHash.Length > 0 &&
                                         PidLab.Core.Preview.PreviewFingerprint.Compute(CapturePreviewPlan()) != savedProjectPlanHash;
    public bool HasPreviewPreparation => _plan.PreviewPreparation is not null;
    public PlantTestPreviewPreparation? AcceptedPreviewPreparation => _plan.PreviewPreparation;
    /// <summary>
    /// Empty without an accepted preparation; otherwise it joins fixed notices for capacity
    /// actions, schedule drift and unsaved changes.
    /// </summary>
    public string PreviewPreparationSummary =>
        _plan.PreviewPreparation is not { } preparation ? "" :
        $"Accepted {(preparation.Settings.NativePid is { } p ? PidLab.Core.KiltechProfiles.Name(p) : "PID")} estimate · {preparation.Source.ProjectName}. Controller tuning unverified. " +
        (_plan.CapacityActions.Count > 0 ? $"{_plan.CapacityActions.Count} capacity actions · " + (_lastValidation?.Succeeded == true ? "controller binding passed preflight; checked again at Start. " : "execution requires supported controller binding and preflight. ") : "") +
        (preparation.ScheduleFingerprint != PlantTestPreviewContract.ScheduleHash(CapturePreviewPlan()) ? "Plan changed since estimate; recalculate Preview. " : "") +
        (HasUnsavedProjectPlan ? "System project has unsaved Plant Test changes." : "");
    public IEnumerable<string> PlanCapacityActionDetails => _plan.CapacityActions.Select(a =>
        $"{a.PhaseId} · +{a.OffsetSeconds:G} s for {a.DurationSeconds:G} s · {(a.Mode == PidLab.Core.Preview.PreviewCapacityMode.HoldLast ? "Hold last (capture at entry)" : $"{(a.Mode == PidLab.Core.Preview.PreviewCapacityMode.Cap ? "Cap" : "Hold set")}: {a.DemandPercent:G}% of installed capacity")} · {a.ScopeId} · {(a.Binding.Execution == PidLab.Core.Preview.PreviewCapacityExecution.PreviewOnly ? "Preview only" : a.Binding.RequestPointId + " (requires preflight)")}");
    /// <summary>
    /// Any edit to the Plan or the System project after transfer changes a fingerprint and disables
    /// undo, as do losing edit rights or Preview access.
    /// </summary>
    public bool CanUndoPreviewTransfer => previewUndo is not null && CanEdit && Preview.HasAccess && PidLab.Core.Preview.PreviewFingerprint.Compute(CapturePreviewPlan()) == previewUndoTargetHash && SystemProjectProvider?.Invoke() is { } p && PidLab.Core.Preview.PreviewFingerprint.Compute(p) == previewUndoProjectHash;

    public void MarkProjectPlanSaved()
    {
        // The current plan fingerprint becomes the baseline that HasUnsavedProjectPlan compares
        // against.
        savedProjectPlanHash = PidLab.Core.Preview.PreviewFingerprint.Compute(CapturePreviewPlan());
        RefreshPreviewPlanState();
    }

    private void RefreshPreviewPlanState()
    {
        bool dirty = HasUnsavedProjectPlan;
        // The event fires only when the dirty state flips, not on every refresh.
        if (dirty != lastProjectPlanDirty) { lastProjectPlanDirty = dirty; ProjectPlanDirtyChanged?.Invoke(dirty); }
        foreach (string name in new[] { nameof(HasUnsavedProjectPlan), nameof(HasPreviewPreparation), nameof(AcceptedPreviewPreparation), nameof(PreviewPreparationSummary), nameof(PlanCapacityActionDetails), nameof(CanUndoPreviewTransfer), nameof(CanStart) })
            OnPropertyChanged(name);
        Preview?.RefreshTransfer();
    }

    /// <summary>Transfers the reviewed Preview phases and PID estimate settings into the Plan without saving.</summary>
    private void TransferPreview(PidLab.Core.Preview.PreviewInput input,
                                 PidLab.Core.Preview.PreviewResult result, IReadOnlyList<PlantTestPhaseDefinition> phases,
                                 string projectHash, string planHash)
    {
        SystemIntegrationProjectPackage project = SystemProjectProvider?.Invoke()
            ?? throw new InvalidOperationException("Open the selected System project first.");

        // The plan as it was before the transfer is kept as the undo checkpoint.
        PlantTestPlan current = CapturePreviewPlan();
        var transfer = new PlantTestPreviewTransferService(_license);
        PlantTestPlan accepted = transfer.Prepare(project, current, projectHash, planHash,
            input, result, phases, CanEdit && !IsActive);
        var phaseRows = accepted.Phases.Select(p => new PlantTestPhaseItem(p)).ToArray();

        previewUndo = current;
        previewUndoProjectHash = projectHash;
        InstallPreviewPlan(accepted, phaseRows);
        // The hash is taken after install, so later edits make CanUndoPreviewTransfer false.
        previewUndoTargetHash = PidLab.Core.Preview.PreviewFingerprint.Compute(CapturePreviewPlan());
        RefreshPreviewPlanState();

        Status = "Preview phases and PID estimate settings transferred to Plan and Plant Overview. Save through System or the existing test save command. Controller tuning remains unverified.";
    }

    [RelayCommand]
    private void UndoPreviewTransfer()
    {
        if (!CanUndoPreviewTransfer)
        {
            Status = "Undo unavailable: the System or Plan changed, a test is active, or Engineering access expired.";
            return;
        }

        PlantTestPlan restored = ProjectSystemDesignService.Copy(previewUndo!);
        var rows = restored.Phases.Select(p => new PlantTestPhaseItem(p)).ToArray();
        InstallPreviewPlan(restored, rows);
        // Clearing the checkpoint allows only one undo per transfer.
        previewUndo = null;
        RefreshPreviewPlanState();
        // The Preview is marked edited and its source invalidated, so the restored plan is not
        // treated as matching the earlier estimate.
        Preview.HasEdits = true;
        Preview.InvalidateSource();
        Status = "Restored the Plan checkpoint from before Preview transfer. Existing results remain available.";
    }

    [RelayCommand] private void OpenTransferredPreview()
    {
        SelectedStageIndex = 1;
    }

    private void InstallPreviewPlan(PlantTestPlan plan, PlantTestPhaseItem[] rows)
    {
        // installingPreview stays set while the plan and its collections are replaced, and the
        // finally block clears it even if a step throws.
        installingPreview = true;
        try
        {
            _plan = plan;
            Replace(Phases, rows);
            InvalidateDesignValidation();
            Diagnostics.Clear();
            // Diagnostics are rebuilt from the new plan rather than kept from the previous one.
            foreach (PlantTestDiagnostic diagnostic in PlantTestPreviewContract.Diagnostics(plan)) Diagnostics.Add(new(diagnostic));
            OnPropertyChanged(nameof(PlanDuration));
            OnPropertyChanged(nameof(HasDiagnostics));
            // The process draft is rebuilt from the new phase rows together with the existing
            // injection drafts.
            Process.UpdateDraft(Phases.Select(p => new PlantTestProcessPhase(p.Id, p.Name, p.DurationSeconds, p.LoadStartPercent, p.LoadEndPercent)).ToArray(), InjectionDrafts);
            SelectedStageIndex = 0;
        }
        finally { installingPreview = false; }
    }

    internal double TrendViewStartSeconds { get; set; }
    internal double TrendFirstSeconds => _trendFirstElapsedSeconds;
    /// <summary>
    /// The span is floored at 1 second, so an empty or zero-length trend cannot divide by zero.
    /// </summary>
    internal double TrendPixelsPerSecond => TrendContentWidth /
        Math.Max(1, _trendSpanElapsedSeconds);
    /// <summary>
    /// TrendZoom is a base-10 exponent: 1.5 gives about 31.6 s, and 2 gives 100 s.
    /// </summary>
    public double TrendWindowSeconds => Math.Pow(10, TrendZoom);
    /// <summary>
    /// Windows under a minute display in seconds, otherwise in minutes: 100 s shows "1.7 min".
    /// </summary>
    public string TrendWindowText => Math.Round(TrendWindowSeconds, 2) < 60
        ? $"{TrendWindowSeconds:0.#} s"
        : $"{TrendWindowSeconds / 60:0.#} min";
    public string TrendFollowText => TelteRex.Helpers.LocalizationResourceHelper.GetString(
        TrendFollowingLive ? "TrendWorkspace_Live" : "TrendWorkspace_History",
        TrendFollowingLive ? "Live" : "History");

    internal void SetTrendViewportWidth(double width)
    {
        // Non-finite widths, widths under 100, and changes of less than one pixel are ignored to
        // avoid redundant redraws.
        if (!double.IsFinite(width) || width < 100 || Math.Abs(width - _trendViewportWidth) < 1) return;
        _trendViewportWidth = width;
        UpdateTrends(_displayTrendSamples, _displayTrendSignals);
    }

    internal void SetTrendPlotHeight(double availableHeight)
    {
        if (!double.IsFinite(availableHeight)) return;
        // The chart heights are sized for a 352-pixel area and only grow from there. At 704 the
        // scale is 2, giving heights of 340, 152 and 212.
        double scale = Math.Max(1, availableHeight / 352);
        double temperatureHeight = Math.Floor(170 * scale);
        // All three heights share one scale, so an unchanged temperature height means no redraw is
        // needed.
        if (Math.Abs(temperatureHeight - TemperatureChartHeight) < 1) return;

        TemperatureChartHeight = temperatureHeight;
        LoadChartHeight = Math.Floor(76 * scale);
        MonitorChartHeight = Math.Floor(106 * scale);
        foreach (string name in new[] { nameof(TemperatureChartHeight), nameof(LoadChartHeight), nameof(MonitorChartHeight), nameof(TemperatureChartFrameHeight), nameof(LoadChartFrameHeight), nameof(MonitorChartFrameHeight) })
            OnPropertyChanged(name);
        UpdateTrends(_displayTrendSamples, _displayTrendSignals);
    }
    /// <summary>
    /// Raising TrendDataUpdated makes listeners redraw at the live edge at once.
    /// </summary>
    [RelayCommand] private void ReturnTrendLive() { TrendFollowingLive = true; TrendDataUpdated?.Invoke(this, EventArgs.Empty); }
}
