/*
 * Keeps the plant test workspace's design-side editors in step with the plan: building flow
 * estimates, per-circuit and flash tank sizing rows, unit-converted sizing labels and values, the
 * switch between standalone and assembly test runners, and alarm/fault injection drafts. Sizing
 * rows are rebuilt from the current topology, then copied into the design sizing and onto the plan
 * before the design calculation delegate runs on that plan. Switching assemblies stores the
 * current plan as a clone and loads the target's plan, so each runner keeps its own plan.
 * Injection draft edits need the licence feature and edit rights, and they keep the schema version
 * tied to whether any drafts exist.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Besides the property notifications, the estimate command's CanExecute is re-queried so its
    /// button follows the current building state.
    /// </summary>
    private void NotifyBuildingFlowProperties()
    {
        OnPropertyChanged(nameof(CanEditBuildingMachineFlow));
        OnPropertyChanged(nameof(CanEstimateBuildingFlows));
        OnPropertyChanged(nameof(BuildingFlowEstimateSummary));
        OnPropertyChanged(nameof(BuildingFlowSetupReview));
        EstimateBuildingFlowsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps _buildingFlowPhases as a mirror of Phases so that each phase carries one
    /// OnBuildingFlowPhaseChanged subscription, and removed phases stop raising review updates.
    /// </summary>
    private void InitializeBuildingFlowEditor()
    {
        Phases.CollectionChanged += (_, _) =>
        {
            // The removal query is copied with ToArray because it reads _buildingFlowPhases while
            // the loop removes from it.
            foreach (var old in _buildingFlowPhases.Where(p => !Phases.Contains(p)).ToArray())
            {
                old.PropertyChanged -= OnBuildingFlowPhaseChanged;
                _buildingFlowPhases.Remove(old);
            }
            foreach (var phase in Phases.Where(p => !_buildingFlowPhases.Contains(p)))
            {
                phase.PropertyChanged += OnBuildingFlowPhaseChanged;
                _buildingFlowPhases.Add(phase);
            }
            OnPropertyChanged(nameof(BuildingFlowSetupReview));
        };
    }

    /// <summary>
    /// Only these three phase properties feed the setup review, so other phase edits raise nothing
    /// here.
    /// </summary>
    private void OnBuildingFlowPhaseChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PlantTestPhaseItem.OtherChillersStartPercent)
            or nameof(PlantTestPhaseItem.OtherChillersEndPercent)
            or nameof(PlantTestPhaseItem.Interpolation))
            OnPropertyChanged(nameof(BuildingFlowSetupReview));
    }

    [RelayCommand(CanExecute = nameof(CanEstimateBuildingFlows))]
    private void EstimateBuildingFlows()
    {
        // The guard repeats the CanExecute check because the method can also be called directly.
        if (!CanEstimateBuildingFlows) return;
        // The two flows are sized separately, one from the design load and one from the other
        // chillers' capacity, using the same machine design.
        PlantTestBuildingDesignService.TryEstimateFlow(
            BuildingEnvironment!.DesignLoadKw, BuildingMachineDesign,
            out double coolingFlow);
        PlantTestBuildingDesignService.TryEstimateFlow(
            BuildingEnvironment.OtherChillersCapacityKw, BuildingMachineDesign,
            out double otherFlow);
        BuildingEnvironment.FlowKgPerSecond = coolingFlow;
        BuildingEnvironment.OtherChillersFlowKgPerSecond = otherFlow;
        BuildingEnvironment.InitializeFromMachineDesign = false;
        RaiseBuildingProperties();
    }

    private bool SizingImperial => SelectedUnitSystem == SystemPointDisplayUnitSystem.Imperial;
    public string SizingDensityLabel => SizingImperial ? "Fluid density (lb/ft³)" : "Fluid density (kg/m³)";
    public string SizingVolumeFlowLabel => SizingImperial ? "Evaporator US GPM (0 = size from capacity)" : "Evaporator L/s (0 = size from capacity)";
    public string SizingDutyLabel => "Cooling duty (" + SystemPointDisplayFormatter.PowerSymbol(SelectedUnitSystem) + ")";
    public string SizingEffectLabel => SizingImperial ? "Refrigerating effect (Btu/lb)" : "Refrigerating effect (kJ/kg)";
    public string SizingLiquidFlowLabel => "Liquid outlet (" + SystemPointDisplayFormatter.MassFlowSymbol(SelectedUnitSystem) + ")";

    /// <summary>
    /// Density is stored in kg/m³. Imperial display multiplies by the conversion factor and the
    /// setter divides by it, so a value shown and written back is stored unchanged.
    /// </summary>
    public double SizingDensityDisplay
    {
        get => DesignSizing.WaterDensityKgPerM3 * (SizingImperial ? PoundsPerCubicFootPerKgPerM3 : 1.0);
        set => DesignSizing.WaterDensityKgPerM3 = value / (SizingImperial ? PoundsPerCubicFootPerKgPerM3 : 1.0);
    }

    /// <summary>
    /// Volume flow is stored in US GPM, so the imperial view shows it directly and the metric view
    /// converts it to L/s. A value of 0 stays 0 in both views and keeps the size-from-capacity
    /// meaning.
    /// </summary>
    public double SizingVolumeFlowDisplay
    {
        get => DesignSizing.EvaporatorFlowUsGpm * (SizingImperial ? 1.0 : LitresPerSecondPerUsGpm);
        set => DesignSizing.EvaporatorFlowUsGpm = value / (SizingImperial ? 1.0 : LitresPerSecondPerUsGpm);
    }

    /// <summary>
    /// Each read wraps the same rows in new display items for the current unit system.
    /// </summary>
    public IEnumerable<PlantTestCircuitSizingDisplayItem> CircuitSizingDisplay =>
        CircuitSizing.Select(r => new PlantTestCircuitSizingDisplayItem(r, SelectedUnitSystem));
    public IEnumerable<PlantTestFlashSizingDisplayItem> FlashTankSizingDisplay =>
        FlashTankSizing.Select(r => new PlantTestFlashSizingDisplayItem(r, SelectedUnitSystem));
    public string DesignCalculationSummaryDisplay => FormatSizingSummary(DesignCalculationSummary, SelectedUnitSystem);
    /// <summary>
    /// Metric reports are returned unchanged. Imperial reports get every "n kg/s" converted, "n kW"
    /// converted only after the two known prefixes, and one label renamed.
    /// </summary>
    internal static string FormatSizingSummary(string report, SystemPointDisplayUnitSystem units)
    {
        if (units != SystemPointDisplayUnitSystem.Imperial) return report;
        // Numbers may use either '.' or ',' as the decimal mark; for example "12.5 kg/s" becomes
        // the converted value with up to three decimals followed by " lb/s".
        report = Regex.Replace(report, "(?<value>[-+]?\\d+(?:[.,]\\d+)?) kg/s", m => SystemPointDisplayFormatter
            .MassFlowFromKilogramsPerSecond(ParseC(m.Groups["value"].Value), units).ToString("0.###") + " lb/s");
        // Other kW figures in the report are not matched and stay in kW.
        report = Regex.Replace(report, "(?<prefix>Generated cooling model calibrated to |Entered GPM implies )(?<value>[-+]?\\d+(?:[.,]\\d+)?) kW",
            m => m.Groups["prefix"].Value + SystemPointDisplayFormatter.PowerFromKilowatts(ParseC(m.Groups["value"].Value), units)
                .ToString("0.###") + " TR");
        // Only the label text changes here; the enthalpy numbers on that line are not converted by
        // this method.
        return report.Replace("h(out) − h(in) in kJ/kg", "h(out) − h(in) in Btu/lb", StringComparison.Ordinal);
    }
    /// <summary>
    /// Covers every display property that depends on the unit system or on the sizing rows.
    /// </summary>
    private void RaiseSizingDisplayProperties()
    {
        foreach (var p in new[] { nameof(SizingDensityLabel), nameof(SizingVolumeFlowLabel), nameof(SizingDutyLabel), nameof(SizingEffectLabel), nameof(SizingLiquidFlowLabel),
            nameof(SizingDensityDisplay), nameof(SizingVolumeFlowDisplay), nameof(CircuitSizingDisplay), nameof(FlashTankSizingDisplay), nameof(DesignCalculationSummaryDisplay) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Gets the plan and the stage flag and returns the summary text; when nothing is attached,
    /// CalculateDesignCore shows a fallback message instead.
    /// </summary>
    public Func<PlantTestPlan, bool, string> DesignCalculationRequested { get; set; }
    public Action ReviewSystemRequested { get; set; }

    [RelayCommand]
    private void ReviewSystemDesign() => ReviewSystemRequested?.Invoke();

    private void LoadDesignSizing(PlantTestPlan plan)
    {
        // A plan without sizing starts from a new default sizing object.
        DesignSizing = plan.Design.Sizing ?? new PlantTestDesignSizing();
        CircuitSizing.Clear();
        FlashTankSizing.Clear();
        foreach (var row in DesignSizing.Circuits) CircuitSizing.Add(row);
        foreach (var row in DesignSizing.FlashTanks) FlashTankSizing.Add(row);
        RefreshDesignSizingRows();
    }

    private void RefreshDesignSizingRows()
    {
        // Without a topology the loaded rows are kept as they are and only the display is
        // refreshed.
        if (_topology is null)
        {
            RaiseSizingDisplayProperties();
            return;
        }
        var topology = _topology.Current;
        // Rows for circuits that no longer exist are dropped, using a snapshot so the collection
        // can be changed during the loop.
        foreach (var stale in CircuitSizing
            .Where(r => !topology.Circuits.Any(c => c.Number == r.CircuitNumber)).ToArray())
            CircuitSizing.Remove(stale);
        double totalCapacity = topology.Compressors.Sum(c =>
            PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model));
        foreach (var circuit in topology.Circuits)
        {
            // Only circuits without a row get a default duty, so duties already entered are kept.
            // The duty is FullLoadCapacityKw times the circuit's share of rated compressor
            // capacity: compressors of 300 and 100 kW with 300 on this circuit and 800 kW full
            // load give 600 kW. A total of 0 gives 0 and avoids a division by zero.
            if (!CircuitSizing.Any(r => r.CircuitNumber == circuit.Number))
                CircuitSizing.Add(new PlantTestCircuitSizing
                {
                    CircuitNumber = circuit.Number,
                    CoolingDutyKw = totalCapacity > 0
                        ? FullLoadCapacityKw * topology.Compressors.Where(c => c.CircuitNumber == circuit.Number)
                            .Sum(c => PlantIntegrationGraphComposer.ResolveRatedCapacityKw(c.Model)) / totalCapacity
                        : 0
                });
            // Matching on the type string is exact, and a row is added only for flash tank slots
            // that have none yet.
            foreach (var tank in circuit.Economizers.Where(e => e.Type == "FlashTank"))
                if (!FlashTankSizing.Any(r => r.CircuitNumber == circuit.Number && r.Slot == tank.Slot))
                    FlashTankSizing.Add(new PlantTestFlashTankSizing { CircuitNumber = circuit.Number, Slot = tank.Slot });
        }
        // Drops tank rows whose circuit is gone or whose slot no longer holds a flash tank.
        foreach (var stale in FlashTankSizing.Where(r => !topology.Circuits.Any(c =>
            c.Number == r.CircuitNumber && c.Economizers.Any(e => e.Slot == r.Slot && e.Type == "FlashTank"))).ToArray())
            FlashTankSizing.Remove(stale);
        RaiseSizingDisplayProperties();
    }

    [RelayCommand] private void CalculateDesign() => CalculateDesignCore(false);
    [RelayCommand] private void StageCalculatedDesign() => CalculateDesignCore(true);
    /// <summary>
    /// The order matters: rows are refreshed, editor values are pushed into the plan, and the
    /// sizing is attached to it before the delegate receives the plan.
    /// </summary>
    private void CalculateDesignCore(bool stage)
    {
        if (!CanEdit) { Status = EditLockedMessage; return; }
        // Any earlier validation is cleared first, so a failed calculation also requires
        // validating again.
        InvalidateDesignValidation();
        try
        {
            RefreshDesignSizingRows();
            ApplyEditorToPlan();
            // ToList stores snapshots, so later row additions or removals do not reach the plan's
            // lists until the next calculation.
            DesignSizing.Circuits = CircuitSizing.ToList();
            DesignSizing.FlashTanks = FlashTankSizing.ToList();
            _plan.Design.Sizing = DesignSizing;
            DesignCalculationSummary = DesignCalculationRequested?.Invoke(_plan, stage)
                ?? "Open Plant Test through System Integration to calculate and stage the System design.";
            if (stage)
            {
                // When staging, the flows are read back from the plan after the delegate has run
                // on it.
                EvaporatorFlowKgPerSecond = _plan.Design.EvaporatorFlowKgPerSecond;
                CondenserFlowKgPerSecond = _plan.Design.CondenserFlowKgPerSecond;
            }
            OnPropertyChanged(nameof(CircuitSizing));
            OnPropertyChanged(nameof(FlashTankSizing));
            Status = stage ? "Design staging finished. Review calculation and compilation details below."
                : "Design preview calculated. Review the results below.";
        }
        catch (Exception ex) { DesignCalculationSummary = Status = "Design calculation failed: " + ex.Message; }
    }

    private void InvalidateDesignValidation()
    {
        _lastValidation = null;
        ValidationSummary = "Validate the test against the activated System design before starting.";
        OnPropertyChanged(nameof(ValidationStateDisplay));
        OnPropertyChanged(nameof(ValidationStatusBrush));
    }

    public bool IsAssemblyTest => _runner is AssemblyPlantTestRunner;
    public AssemblyOptimizationViewModel AssemblyAnalysis { get; }
    public PlantCompositionViewModel OperatingPlant => _assemblyPlant;
    public string AssemblyTestNotice =>
        "Module schedules command only PlantTest-owned enables. Manual, linked and external enables keep their selected owner. Independent water uses each module's own load, return mass and target below; connected water uses the common load phases. Stop test releases only test-owned enables.";
    public string AssemblyStartSummary
    {
        get
        {
            // Empty when no assembly plant is in use.
            if (_assemblyPlant is null) return "";
            // With explicit controls there is one line per module, for example "M1 enable: ON ·
            // module local" when the module has no authority.
            if (_explicitAssemblyControls)
                return string.Join("\n", _assemblyPlant.AssemblyRun.ModuleStates.Select((s, i) =>
                    $"M{i + 1} enable: {(s.EnableActive is null ? "unavailable" : s.EnableActive.Value ? "ON" : "OFF")} · {s.Authority?.ToString() ?? "module local"}"));
            var signal = (_runner as AssemblyPlantTestRunner)?.CaptureSignals()
                .FirstOrDefault(s => s.SignalId == EnablePointId);
            // The enable is shown as closed or open only when the signal has Good quality and a
            // value; any nonzero value counts as closed.
            string state = signal is not null && signal.Quality == SystemPointQuality.Good && signal.Value is not null
                ? (Convert.ToDouble(signal.Value) != 0 ? "Closed · start requested" : "Open · waiting for start") : "Unavailable · check enable mapping";
            return $"Plant enable: {signal?.DisplayName ?? EnablePointId} · {state}";
        }
    }

    public void UseAssembly(PlantCompositionViewModel plant)
    {
        // Selecting the same plant again does nothing, so the current runner and plan are kept.
        if (ReferenceEquals(plant, _assemblyPlant)) return;
        if (_runner is AssemblyPlantTestRunner old)
        {
            // Leaving an assembly stores a clone of its plan under that assembly's id, then
            // disposes the runner and detaches it from the plant.
            ApplyEditorToPlan(); _assemblyPlans[_assemblyPlanId] = _plans.Clone(_plan); old.Dispose();
            _assemblyPlant.TestRunner = null;
        }
        else
        {
            // Leaving standalone mode stores the runner, a clone of the plan and its path so they
            // can be restored when no plant is selected.
            ApplyEditorToPlan(); _standaloneRunner = _runner; _standalonePlan = _plans.Clone(_plan); _standalonePath = PlanPath;
        }
        _assemblyPlant = plant;
        if (plant is not null)
        {
            var runner = new AssemblyPlantTestRunner(plant); _runner = runner; plant.TestRunner = runner;
            string id = _assemblyPlanId = plant.Session.Capture().Id;
            // A plan stored for this session id is reused; otherwise the new runner creates one.
            LoadPlan(_assemblyPlans.TryGetValue(id, out var p) ? p : runner.CreatePlan(), "", false);
        }
        else { _runner = _standaloneRunner; LoadPlan(_standalonePlan, _standalonePath, false); }
        // The last rendered sample time is reset to default because it belongs to the previous
        // runner's samples.
        _lastRenderedSampleUtc = default;
        RefreshKeyedSignalOptions(); Refresh(); OnPropertyChanged(nameof(IsAssemblyTest)); OnPropertyChanged(nameof(OperatingPlant));
    }
    /// <summary>
    /// Each chart frame is 10 units taller than its chart.
    /// </summary>
    public double TemperatureChartFrameHeight => TemperatureChartHeight + 10;
    public double LoadChartFrameHeight => LoadChartHeight + 10;
    public double MonitorChartFrameHeight => MonitorChartHeight + 10;

    public event EventHandler TrendDataUpdated;
    public event EventHandler InjectionDraftsChanged;
    /// <summary>
    /// Each read returns a new array of record copies made with 'with', so callers cannot replace
    /// entries in the plan's list.
    /// </summary>
    public IReadOnlyList<AlarmFaultInjectionDraft> InjectionDrafts =>
        _plan.InjectionDrafts.Select(x => x with { }).ToArray();

    public PlantTestProcessViewModel Process { get; }
    public bool HasModuleEnableReadback => ModuleEnableReadback.Length != 0;
    public bool HasEquipmentNotice => !IsPreview && EquipmentNotice.Length > 0;

    private void RefreshEquipmentNotice() =>
        EquipmentNotice = (_runner as PlantTestRunnerService)?.StoppedEquipment() is { Length: > 0 } stopped
            ? LocalizationResourceHelper.Format("PlantTest_EquipmentNotice",
                "Plant check — communications are stopped for {0}. Choose Start communications in Live Equipment.", stopped)
            : "";
    /// <summary>
    /// Returns an empty string on success and a message on refusal. It checks edit rights and the
    /// licence feature, then an ordinal match against the trimmed required project id (the draft's
    /// id is not trimmed), then the 100-draft limit.
    /// </summary>
    internal string AddInjectionDraft(AlarmFaultInjectionDraft draft)
    {
        if (!_license.HasFeature("EngineeringTuning") || !CanEdit) return EditLockedMessage;
        if (!string.Equals(RequiredProjectId.Trim(), draft.ProjectId, StringComparison.Ordinal)) return Text("Injection_PlanMismatch","Open a Plant Test for this activated System Project before adding an injection draft.");
        if (_plan.InjectionDrafts.Count >= 100) return Text("Injection_DraftLimit","A plan can contain at most 100 injection drafts.");
        _plan.InjectionDrafts.Add(draft with { });
        // Adding drafts moves a 10.0 plan to 10.1. Other versions are left as they are, and
        // RemoveInjectionDraft reverses the change when the last draft goes.
        if (_plan.SchemaVersion == "10.0") _plan.SchemaVersion = "10.1";
        InjectionDraftsChanged?.Invoke(this, EventArgs.Empty); ValidatePlan(); return string.Empty;
    }
    internal string ReplaceInjectionDraft(AlarmFaultInjectionDraft draft)
    {
        if (!_license.HasFeature("EngineeringTuning") || !CanEdit) return EditLockedMessage;
        // An unknown id gets the same mismatch message as a wrong project.
        var index = _plan.InjectionDrafts.FindIndex(x => x.Id == draft.Id);
        if (index < 0 || !string.Equals(RequiredProjectId.Trim(), draft.ProjectId, StringComparison.Ordinal)) return Text("Injection_PlanMismatch","Open a Plant Test for this activated System Project before adding an injection draft.");
        _plan.InjectionDrafts[index] = draft with { }; if (_plan.SchemaVersion == "10.0") _plan.SchemaVersion = "10.1";
        InjectionDraftsChanged?.Invoke(this, EventArgs.Empty); ValidatePlan(); return string.Empty;
    }
    internal bool RemoveInjectionDraft(string id)
    {
        if (!_license.HasFeature("EngineeringTuning") || !CanEdit) return false;
        // Every draft with this id is removed; false means nothing matched.
        if (_plan.InjectionDrafts.RemoveAll(x => x.Id == id) == 0) return false;
        if (_plan.InjectionDrafts.Count == 0 && _plan.SchemaVersion == "10.1") _plan.SchemaVersion = "10.0";
        InjectionDraftsChanged?.Invoke(this, EventArgs.Empty); ValidatePlan(); return true;
    }
}
