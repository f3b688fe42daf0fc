/*
 * Moves a plant test between saved project packages, the editor and the run views. LoadProjectPlan
 * and ImportLegacyPlan put a plan into the editor. CapturePreviewPlan reads the editor back into a
 * copy of _plan. Incoming samples feed the summary indicators, mini trends and trend cursor
 * readouts. Assembly runs also get their own controls, sequences and fault editors. Most computed
 * properties here have no setters, so each refresh method raises their change notifications
 * itself. The shared state includes _plan, _resultSnapshot, _explicitAssemblyControls and
 * _cursorSeries.
 */
using PidLab.Core.Preview;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject 
{
    /// <summary>
    /// Restores the test stored in the package, or builds an empty draft when there is none. It
    /// then loads the result into the editor, records the baselines and clears diagnostics and
    /// design validation. The status line tells the user which of the two cases happened.
    /// </summary>
    public void LoadProjectPlan(SystemIntegrationProjectPackage package, string path, bool resetSavedBaseline = true)
    {
        // Only a .quavodor file path becomes the active project location; other paths leave the
        // workspace paths unchanged.
        if (!string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetExtension(path), ".quavodor", StringComparison.OrdinalIgnoreCase))
            _runner.WorkspacePaths.UseProject(path);

        // RestoreTest returning null is the "no usable test" case, which the block below handles
        // by building a draft.
        var plan = ProjectSystemDesignService.RestoreTest(package);
        if (plan is null)
        {
            // This fallback plan is kept only if RestoreTest still returns null for the draft
            // package below.
            plan = new PlantTestPlan { Name = "New plant test", RequiredIntegrationProjectId = package.Integration.ProjectId };
            var draftPackage = ProjectSystemDesignService.Copy(package);
            // The copy gets an empty ProjectPlantTest tied to the package's system id, so
            // RestoreTest has a test to build the draft from.
            draftPackage.PlantTest = new ProjectPlantTest { SystemId = package.System.Id };
            plan = ProjectSystemDesignService.RestoreTest(draftPackage) ?? plan;
            // Whichever path produced the plan, it is reset to a fresh id, the default name and no
            // phases or criteria. The "N" format gives 32 hex digits with no hyphens.
            plan.Id = "plant-test-" + Guid.NewGuid().ToString("N");
            plan.Name = "New plant test";
            plan.Phases.Clear();
            plan.AcceptanceCriteria.Clear();
            plan.RequiredIntegrationProjectId = package.Integration.ProjectId;
        }
        LoadPlan(plan, path, false);
        // Runs before the hash on the next line, so the empty-test baseline is taken after the
        // editor has been applied to _plan.
        ApplyEditorToPlan();
        // A baseline hash is kept only when the package had no saved test; otherwise it is cleared
        // to null.
        _emptyProjectTestBaseline = package.PlantTest is null ? ProjectSystemDesignService.Hash(_plan) : null;
        // Passing false keeps the previous saved marker, so unsaved changes still count as unsaved
        // after the reload.
        if (resetSavedBaseline)
            MarkProjectPlanSaved();
        Diagnostics.Clear();
        InvalidateDesignValidation();
        Status = package.PlantTest is null
            ? "System project loaded. No saved test was included; prepare a test scenario after reviewing the System design."
            : "System design and Plant Test restored together as drafts. Review and activate the System before validating the test.";
    }
    [RelayCommand]
    private void ImportLegacyPlan()
    {
        // A locked editor reports the lock message and opens no dialog.
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Import legacy Plant Test into this System project",
            Filter = "Plant Test (*.modbustest)|*.modbustest|JSON (*.json)|*.json",
            InitialDirectory = _runner.WorkspacePaths.ProjectDirectory
        };
        // ShowDialog returns bool?, so a cancelled or closed dialog returns without changing
        // anything.
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // The plan is loaded before UseTestPlan runs. If loading throws, the workspace's test
            // plan path is not switched to the failed file.
            LoadPlan(_plans.Load(dialog.FileName), dialog.FileName, false);
            _runner.WorkspacePaths.UseTestPlan(dialog.FileName);
            // The system design is refreshed only when a provider exists and returns a project;
            // otherwise the current design is kept.
            var project = SystemProjectProvider?.Invoke();
            if (project is not null)
                RefreshSystemDesign(project);
            InvalidateDesignValidation();
            Status = "Legacy test imported as a draft. The System design was retained. Review the timeline and mappings, then save the complete System project.";
        }
        catch (Exception ex)
        {
            // Only the status shows the failure; any state changed before the exception stays as
            // it is.
            Status = "Test import failed: " + ex.Message;
        }
    }
    /// <summary>
    /// For each cursor series, a binary search finds the first point whose X is at least contentX,
    /// then value and Y are interpolated linearly from the point before it. Example: with X = 0,
    /// 10, 20 and contentX 15, the search ends at index 2, left is 1 and the ratio is 0.5, giving
    /// the midpoint. An exact hit at X = 10 sets left equal to right, so the span is 0, the ratio
    /// is 0 and the stored value is used.
    /// </summary>
    public IReadOnlyList<PlantTestTrendCursorValue> GetTrendCursorValues(double contentX)
    {
        var values = new List<PlantTestTrendCursorValue>();
        foreach (var series in _cursorSeries)
        {
            if (series.Points.Count == 0 || !double.IsFinite(contentX)) continue;
            // Outside a series' X range no value is reported; nothing is extrapolated.
            if (contentX < series.Points[0].X || contentX > series.Points[^1].X) continue;
            int low = 0, high = series.Points.Count - 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (series.Points[mid].X < contentX) low = mid + 1;
                else high = mid;
            }
            int right = low;
            int left = right == 0 || series.Points[right].X == contentX ? right : right - 1;
            double span = series.Points[right].X - series.Points[left].X;
            double ratio = span <= 0 ? 0 : (contentX - series.Points[left].X) / span;
            // The series is skipped when either neighbouring value is non-finite, so a gap never
            // shows a mixed reading.
            if (!double.IsFinite(series.Values[left]) || !double.IsFinite(series.Values[right])) continue;
            double value = series.Values[left] + ((series.Values[right] - series.Values[left]) * ratio);
            double y = series.Points[left].Y + ((series.Points[right].Y - series.Points[left].Y) * ratio);
            // The label shows at most two decimals, e.g. 6.4567 becomes "6.46", followed by the
            // series unit.
            if (double.IsFinite(y)) values.Add(new(series.Chart, y, $"{value:0.##} {series.Unit}", series.Brush));
        }
        return values;
    }
    public string GetTrendCursorTime(double contentX)
    {
        // contentX maps proportionally across the trend width, clamped to 0..1. Example: width
        // 800, x 200, first 30 s and span 600 s give 30 + 150 = 180 s, shown as "3:00".
        double ratio = TrendContentWidth <= 0 ? 0 : Math.Clamp(contentX / TrendContentWidth, 0, 1);
        return FormatDuration(_trendFirstElapsedSeconds + (ratio * _trendSpanElapsedSeconds));
    }
    private static SolidColorBrush CreateBrush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush cannot be modified and can be shared across threads, which WPF requires
        // for use off the UI thread.
        brush.Freeze();
        return brush;
    }
    private void RefreshLicenseAccess()
    {
        AssemblyAnalysis.RefreshAccess();
        // Engineering access needs both the EngineeringTuning feature and CanAuthorPreparation;
        // report export needs only its feature.
        HasEngineeringAccess = _license.HasFeature("EngineeringTuning") && _license.CanAuthorPreparation;
        HasReportExportAccess = _license.HasFeature("ReportExport");
        Process.Rebuild();
    }
    private static string FormatDuration(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Negative input clamps to 0, giving "0:00". Below one hour the form is m:ss, so 3599
        // gives "59:59". From 3600 s the whole hours are prefixed, so 3725 gives "1:02:05" and
        // 90000 gives "25:00:00".
        return seconds >= 3600 ? (long)span.TotalHours + span.ToString("\\:mm\\:ss") : span.ToString("m\\:ss");
    }
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        // Clearing and then adding one by one raises a reset followed by one add notification per
        // item.
        target.Clear();
        foreach (var value in values) target.Add(value);
    }
    /// <summary>
    /// Has no setter, so UpdateSummaryIndicators raises its change notification.
    /// </summary>
    public string LoadIndicatorPercent => double.IsFinite(CurrentLoadPercent) ? $"{CurrentLoadPercent:0.#}%" : "—";
    /// <summary>
    /// A null sample turns every reading into NaN and the flow text into a dash. Only LWT carries a
    /// target, the leaving setpoint.
    /// </summary>
    private void UpdateSummaryIndicators(PlantTestSample? sample)
    {
        _summarySample = sample;
        EvaporatorIndicators = BuildTemperatureIndicators(30,
            ("EWT", sample?.EvaporatorEnteringCelsius ?? double.NaN, double.NaN),
            ("LWT", sample?.EvaporatorLeavingCelsius ?? double.NaN, sample?.LeavingSetpointCelsius ?? double.NaN));
        // Air-cooled condensers show only ambient temperature; other types show the entering and
        // leaving water temperatures.
        CondenserIndicators = CondenserType == PlantTestCondenserType.AirCooled
            ? BuildTemperatureIndicators(60,
                (IntegrationDisplayText.Localize("Ambient"), sample?.AmbientCelsius ?? double.NaN, double.NaN))
            : BuildTemperatureIndicators(60,
                (IntegrationDisplayText.Localize("Entering"), sample?.CondenserEnteringCelsius ?? double.NaN, double.NaN),
                (IntegrationDisplayText.Localize("Leaving"), sample?.CondenserLeavingCelsius ?? double.NaN, double.NaN));
        FlowIndicatorPercent = sample?.EvaporatorFlowPercent ?? double.NaN;
        // Flow mass is converted to the selected unit system with one decimal, followed by the
        // flow percent, or a dash when the percent is not finite.
        FlowIndicatorText = sample is not null && double.IsFinite(sample.EvaporatorFlowKgPerSecond)
            ? $"{SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(sample.EvaporatorFlowKgPerSecond, SelectedUnitSystem):0.#} {FlowUnitSymbol} · " + (double.IsFinite(FlowIndicatorPercent) ? $"{FlowIndicatorPercent:0.#}%" : "—")
            : "—";
        OnPropertyChanged(nameof(EvaporatorIndicators));
        OnPropertyChanged(nameof(CondenserIndicators));
        OnPropertyChanged(nameof(FlowIndicatorPercent));
        OnPropertyChanged(nameof(FlowIndicatorText));
        OnPropertyChanged(nameof(LoadIndicatorPercent));
    }
    private void UpdateMiniTrends(IReadOnlyList<PlantTestSample> samples)
    {
        // The window covers the last 120 s before the newest sample. With no samples, end is 0 and
        // every series gets no points and a "—" label.
        double end = samples.Count > 0 ? samples[^1].ElapsedSeconds : 0;
        var recent = samples.Where(sample => sample.ElapsedSeconds >= end - 120).ToArray();
        // The series of one card share a vertical scale, so EWT, LWT and target stay comparable.
        // X spans the 120 s window (0..1) and Y runs from the top (highest value) down; a
        // non-finite reading becomes NaN, which the mini trend draws as a gap.
        IReadOnlyList<PlantMiniTrendSeries> MiniTrends(Func<double, string> format,
            params (string Label, string Color, Func<PlantTestSample, double> Value, bool IsTarget)[] series)
        {
            // The vertical range comes from every finite value of every series on the card. When
            // no value is finite it falls back to 0..1.
            double[] finite = series.SelectMany(item => recent.Select(item.Value)).Where(double.IsFinite).ToArray();
            double minimum = finite.DefaultIfEmpty(0).Min(), maximum = finite.DefaultIfEmpty(1).Max();
            // A flat range is widened so the division below never hits zero. Example: all readings
            // at 7.0 give 6.95..7.05, so 7.0 plots at Y 0.5.
            if (maximum - minimum < 0.1) { minimum -= 0.05; maximum += 0.05; }
            return series.Select(item =>
            {
                // X is the position in the window, so a sample 60 s before the end sits at 0.5.
                var points = new PointCollection(recent.Select(sample => new System.Windows.Point(
                    Math.Clamp((sample.ElapsedSeconds - (end - 120)) / 120, 0, 1),
                    double.IsFinite(item.Value(sample)) ? (maximum - item.Value(sample)) / (maximum - minimum) : double.NaN)));
                // The label shows the newest finite value in the window, or "—" when there is
                // none.
                double latest = recent.Select(item.Value).Where(double.IsFinite).DefaultIfEmpty(double.NaN).Last();
                return new PlantMiniTrendSeries(item.Label, points, CreateBrush(item.Color), item.IsTarget,
                    double.IsFinite(latest) ? format(latest) : "—");
            }).ToArray();
        }
        EvaporatorMiniTrends = MiniTrends(value => FormatTemperature(ToDisplayTemperature(value)),
            ("EWT", "#E67E22", static sample => sample.EvaporatorEnteringCelsius, false),
            ("LWT", "#00A8B5", static sample => sample.EvaporatorLeavingCelsius, false),
            (IntegrationDisplayText.Localize("target"), "#9C6ADE", static sample => sample.LeavingSetpointCelsius, true));
        CondenserMiniTrends = CondenserType == PlantTestCondenserType.AirCooled
            ? MiniTrends(value => FormatTemperature(ToDisplayTemperature(value)),
                (IntegrationDisplayText.Localize("Ambient"), "#E67E22", static sample => sample.AmbientCelsius, false))
            : MiniTrends(value => FormatTemperature(ToDisplayTemperature(value)),
                (IntegrationDisplayText.Localize("Entering"), "#E67E22", static sample => sample.CondenserEnteringCelsius, false),
                (IntegrationDisplayText.Localize("Leaving"), "#00A8B5", static sample => sample.CondenserLeavingCelsius, false));
        // Flow mini trends show raw kg/s with one decimal, unlike the summary text, which converts
        // to the selected unit system.
        FlowMiniTrends = MiniTrends(value => value.ToString("0.#"),
            ("", "#9C6ADE", static sample => sample.EvaporatorFlowKgPerSecond, false));
        OnPropertyChanged(nameof(EvaporatorMiniTrends));
        OnPropertyChanged(nameof(CondenserMiniTrends));
        OnPropertyChanged(nameof(FlowMiniTrends));
    }
    private void LoadAssemblyControls(AssemblyTestControlPlan? controls)
    {
        // If controls is non-null but no operating plant exists, the flag is still set and the
        // lists stay empty. CaptureAssemblyControls then returns a plan with empty lists instead
        // of null.
        ModuleEnableSchedules.Clear(); IndependentLoopTests.Clear();
        _explicitAssemblyControls = controls is not null;
        if (OperatingPlant is null || controls is null) return;
        var draft = OperatingPlant.Session.Capture();
        string Label(string id)
        {
            // Labels use the machine's 1-based position in the captured session; an unknown id is
            // shown as it stands.
            int i = draft.Machines.FindIndex(m => m.InstanceId == id);
            return i < 0 ? id : $"M{i + 1} · {draft.Machines[i].Name}";
        }
        foreach (var enable in controls.ModuleEnables) ModuleEnableSchedules.Add(new AssemblyEnableScheduleEditor(Label(enable.MachineId), enable));
        foreach (var loop in controls.IndependentLoops)
        {
            var machine = draft.Machines.FirstOrDefault(m => m.InstanceId == loop.MachineId);
            // The fluid description is empty when the machine is not found or its project JSON
            // yields no system design.
            var fluid = machine is null ? null : PlantCompositionService.ReadMachine(machine.ProjectJson).SystemDesign?.Basis.Fluid;
            IndependentLoopTests.Add(new AssemblyIndependentTestEditor(Label(loop.MachineId),
                fluid is null ? "" : $"{fluid.Name} · cp {fluid.HeatCapacityKjPerKgK:0.###} kJ/(kg·K)", loop));
        }
    }
    private AssemblyTestControlPlan? CaptureAssemblyControls()
        => _explicitAssemblyControls ? new AssemblyTestControlPlan { ModuleEnables = ModuleEnableSchedules.Select(s => s.Capture()).ToList(), IndependentLoops = IndependentLoopTests.Select(s => s.Capture()).ToList() } : null;
    [RelayCommand]
    private void UseModuleTestControls()
    {
        // Works only with an assembly runner and an editable workspace. The editors are seeded
        // from the runner's own plan controls.
        if (CanEdit && _runner is AssemblyPlantTestRunner assembly)
            LoadAssemblyControls(assembly.CreatePlan().AssemblyTest?.Controls);
    }
    public string IndependentTestResults
        => _runner is AssemblyPlantTestRunner assembly ? string.Join("\n", assembly.IndependentSamples.Select(pair =>
            $"{IndependentLoopTests.FirstOrDefault(l => l.Definition.MachineId == pair.Key)?.Label ?? pair.Key}: load {pair.Value.LoadKw:0.##} kW · {pair.Value.EvaporatorEnteringCelsius:0.###} → {pair.Value.EvaporatorLeavingCelsius:0.###} °C · target {pair.Value.LeavingSetpointCelsius:0.###} °C · {pair.Value.EvaporatorFlowKgPerSecond:0.###} kg/s")) : "";
    public PlantTestPreviewViewModel? Preview { get; private set; }
    /// <summary>
    /// Stage indexes used here: 0 plan, 1 preview, 2 run, 4 analysis.
    /// </summary>
    public bool IsPreview => SelectedStageIndex == 1;
    [RelayCommand]
    private void OpenRunWorkspace() => SelectedStageIndex = 2;
    private void InitializePreview()
    {
        // The preview gets delegates rather than values, so it reads the current project, plan,
        // lock state and capacity controllers each time it asks. Its target is editable only while
        // editing is allowed and no run is active.
        Preview = new PlantTestPreviewViewModel(new PlantTestPreviewService(_license),
            () => SystemProjectProvider?.Invoke(), CapturePreviewPlan)
        {
            TargetEditable = () => CanEdit && !IsActive,
            TransferRequested = TransferPreview,
            CapacityBindingsProvider = () => _runner.CapacityControllers
        };
    }
    public PlantTestPlan CapturePreviewPlan()
    {
        // Editor values are laid over a copy of _plan. Text fields are trimmed, and nested
        // environment and sizing items also go through Copy. Phases and criteria are rebuilt from
        // their editors with ToModel.
        var plan = ProjectSystemDesignService.Copy(_plan);
        plan.Name = PlanName.Trim();
        plan.Description = PlanDescription.Trim();
        plan.RequiredIntegrationProjectId = RequiredProjectId.Trim();
        plan.CondenserType = CondenserType;
        plan.BuildingEnvironment = ProjectSystemDesignService.Copy(BuildingEnvironment);
        plan.Fluid.Name = FluidName;
        plan.Fluid.GlycolPercent = GlycolPercent;
        plan.Fluid.HeatCapacityKjPerKgK = HeatCapacity;
        plan.Design.FullLoadCapacityKw = FullLoadCapacityKw;
        plan.Design.EvaporatorEnteringCelsius = EvaporatorEnteringCelsius;
        plan.Design.EvaporatorLeavingCelsius = EvaporatorLeavingCelsius;
        plan.Design.EvaporatorFlowKgPerSecond = EvaporatorFlowKgPerSecond;
        plan.Design.CondenserEnteringCelsius = CondenserEnteringCelsius;
        plan.Design.CondenserLeavingCelsius = CondenserLeavingCelsius;
        plan.Design.CondenserFlowKgPerSecond = CondenserFlowKgPerSecond;
        plan.Design.AmbientCelsius = AmbientCelsius;
        plan.ThermalResponse.AssemblyLoadSourceCelsius = AssemblyLoadSourceCelsius;
        plan.Design.Sizing = ProjectSystemDesignService.Copy(DesignSizing);
        plan.Design.Sizing.Circuits = CircuitSizing.Select(ProjectSystemDesignService.Copy).ToList();
        plan.Design.Sizing.FlashTanks = FlashTankSizing.Select(ProjectSystemDesignService.Copy).ToList();
        plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds = EvaporatorResponseSeconds;
        plan.ThermalResponse.InitializeEnteringAboveDesign = InitializeEnteringAboveDesign;
        plan.ThermalResponse.CondenserLeavingTimeConstantSeconds = CondenserResponseSeconds;
        plan.ThermalResponse.UseVariableEvaporatorFlow = UseVariableEvaporatorFlow;
        plan.ThermalResponse.MinimumEvaporatorFlowPercent = MinimumEvaporatorFlowPercent;
        plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds = EvaporatorFlowResponseSeconds;
        plan.PointMappings.EvaporatorEnteringTemperature = EvaporatorEnteringPointId.Trim();
        plan.PointMappings.EvaporatorLeavingTemperature = EvaporatorLeavingPointId.Trim();
        plan.PointMappings.EvaporatorFlowPercent = EvaporatorFlowPointId.Trim();
        plan.PointMappings.RefrigerantLevelPercent = RefrigerantLevelPointId.Trim();
        plan.PointMappings.CondenserEnteringTemperature = CondenserEnteringPointId.Trim();
        plan.PointMappings.CondenserLeavingTemperature = CondenserLeavingPointId.Trim();
        plan.PointMappings.CondenserFlowPercent = CondenserFlowPointId.Trim();
        plan.PointMappings.AmbientTemperature = AmbientPointId.Trim();
        plan.PointMappings.EnableRequest = EnablePointId.Trim();
        plan.PointMappings.ChillerReady = ReadyPointId.Trim();
        plan.Phases = Phases.Select(item => item.ToModel()).ToList();
        plan.AcceptanceCriteria = AcceptanceCriteria.Select(item => item.ToModel()).ToList();
        return plan;
    }
    /// <summary>
    /// A run counts as present only when the snapshot has a non-blank RunId.
    /// </summary>
    public bool HasResultRun => !string.IsNullOrWhiteSpace(_resultSnapshot.RunId);
    public string ResultRunName => _resultSnapshot.PlanName;
    public string ResultRunId => _resultSnapshot.RunId;
    public string ResultsMessage => Text(!HasResultRun ? "Evidence_NoRun" : IsActive ? "Evidence_Provisional" : "Evidence_RunComplete");
    /// <summary>
    /// Export needs the license feature, a run, at least one criterion and a finished state
    /// (Completed, Aborted or Failed), so a running test cannot be exported.
    /// </summary>
    public bool CanExportResultReport =>
        HasReportExportAccess && HasResultRun && _resultSnapshot.Criteria.Count > 0 &&
        _resultSnapshot.State is PlantTestRunState.Completed or PlantTestRunState.Aborted or PlantTestRunState.Failed;
    /// <summary>
    /// A missing license takes precedence over every other availability message.
    /// </summary>
    public string ResultReportAvailability => Text(!HasReportExportAccess ? "Evidence_ReportLicense" : CanExportResultReport ? "Evidence_ReportReady" : "Evidence_ReportUnavailable");
    private void RefreshResultsPresentation(PlantTestRunnerSnapshot snapshot)
    {
        _resultSnapshot = snapshot;
        // These properties are all computed from _resultSnapshot, so each needs an explicit
        // notification, and the export command re-queries CanExecute.
        foreach (var property in new[] { nameof(HasResultRun), nameof(ResultRunName), nameof(ResultRunId), nameof(ResultsMessage), nameof(CanExportResultReport), nameof(ResultReportAvailability) })
            OnPropertyChanged(property);
        ExportReportCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand]
    private void OpenResultsPlan() => SelectedStageIndex = 0;
    [RelayCommand]
    private void OpenResultsAnalysis() => SelectedStageIndex = 4;
    public Array SequenceModes => Enum.GetValues<AssemblySequenceMode>();
    /// <summary>
    /// A blank entry shown as "—" comes first, so no response signal can be selected.
    /// </summary>
    public PlantTestKeyedSignalOption[] AssemblyResponseSignals => new[] { new PlantTestKeyedSignalOption("", "—", "", true) }.Concat(KeyedSignalOptions).ToArray();
    public string SequenceModuleLegend => string.Join("; ", OperatingPlant?.ActiveContext?.Modules.Select((module, index) => $"M{index + 1} = {module.Name}") ?? []);
    private void LoadAssemblyScenario(PlantTestPlan plan)
    {
        // Resets the editor error flag first, then rebuilds controls, faults, sequences and fault
        // targets from the plan. Sequences are bound to the active assembly context, and fault
        // targets come only from an assembly runner.
        HasAssemblyEditorErrors = false;
        LoadAssemblyControls(plan.AssemblyTest?.Controls);
        Replace(ModuleFaults, plan.AssemblyTest?.Faults ?? []);
        Replace(ModuleSequences, (plan.AssemblyTest?.Sequences ?? []).Select(s => new AssemblySequenceItem(s, _assemblyPlant?.ActiveContext)));
        Replace(ModuleFaultTargets, (_runner as AssemblyPlantTestRunner)?.FaultTargets ?? []);
        OnPropertyChanged(nameof(SequenceModuleLegend));
        OnPropertyChanged(nameof(AssemblyResponseSignals));
    }
}
