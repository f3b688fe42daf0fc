/*
 * Keeps the plant test plan in step with the editor fields and the activated system, and turns
 * live samples into the text, phase timing and chart points the workspace shows. Editor edits
 * reach `_plan` through `ApplyEditorToPlan`, and `LoadPlan` then reloads a plan into the
 * workspace. That happens when syncing to a topology, opening a file, starting a new test or
 * capturing the project test. `UpdateTrends` stores the sample snapshot, time origin, span and
 * content width that `PointsFor` reads, so it must set them before it builds any point collection.
 * `CaptureProjectPlan` and `NewTest` share `_emptyProjectTestBaseline`, which decides whether an
 * unchanged empty test is reported at all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    private void SynchronizePlanToTopology(
        ProjectPlantTopologyDefinition topology,
        string source,
        bool announce = true)
    {
        // Nothing is synced while a test runs, in assembly mode, or before the runner has an
        // activated system, so the plan is left as it is.
        if (IsActive || IsAssemblyTest || !_runner.HasActivatedSystem)
        {
            return;
        }
        // Editor edits are written into `_plan` first, so they are part of the plan that is
        // changed and reloaded below.
        ApplyEditorToPlan();
        // Only a water-cooled topology maps to water-cooled; every other condenser type becomes
        // air-cooled.
        _plan.CondenserType = topology.CondenserType == PlantCondenserType.WaterCooled
            ? PlantTestCondenserType.WaterCooled
            : PlantTestCondenserType.AirCooled;
        PlantTestSystemDesign.Apply(_plan, topology, true);
        LoadPlan(_plan, PlanPath, true);
        if (announce)
        {
            Status = "Design water and refrigerant flows come from the activated System Project.";
        }
    }

    /// <summary>
    /// Returns true only when the file was loaded into the workspace. A locked editor sets the lock
    /// message and leaves the current plan alone.
    /// </summary>
    public bool OpenPlanFromPath(string path)
    {
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return false;
        }
        return TryLoadCompatiblePlan(_plans.Load(path), path);
    }

    /// <summary>
    /// The runner checks and prepares the plan for the active system and returns guidance text,
    /// which is shown whether or not the load succeeds. On failure the current plan stays loaded.
    /// On success the prepared plan is loaded rather than the one read from disk.
    /// </summary>
    private bool TryLoadCompatiblePlan(PlantTestPlan plan, string path)
    {
        if (!_runner.TryPreparePlanForActiveSystem(
            plan,
            out PlantTestPlan prepared,
            out string guidance))
        {
            Status = $"Plant Test was not loaded; the current test was retained. {guidance}";
            return false;
        }
        LoadPlan(prepared, path, true);
        // The path is recorded as the workspace test plan only after the load has succeeded.
        _runner.WorkspacePaths.UseTestPlan(path);
        Status = $"Loaded {Path.GetFileName(path)}. {guidance}";
        return true;
    }

    /// <summary>
    /// Copies every editor field into `_plan`, trimming the text fields and point IDs. Without
    /// preparation-authoring rights this does nothing, and `_plan` keeps its current values.
    /// </summary>
    private void ApplyEditorToPlan()
    {
        if (!_license.CanAuthorPreparation)
        {
            return;
        }
        _plan.BuildingEnvironment = global::TelteRex.Services.ProjectSystemDesignService.Copy(BuildingEnvironment);
        _plan.Name = PlanName.Trim();
        _plan.Description = PlanDescription.Trim();
        _plan.RequiredIntegrationProjectId = RequiredProjectId.Trim();
        _plan.CondenserType = CondenserType;
        _plan.Fluid.Name = FluidName.Trim();
        _plan.Fluid.GlycolPercent = GlycolPercent;
        _plan.Fluid.HeatCapacityKjPerKgK = HeatCapacity;
        _plan.Design.FullLoadCapacityKw = FullLoadCapacityKw;
        // Sizing is set to the editor's `DesignSizing` object before that object's circuit and
        // flash tank lists are replaced with `ToList` snapshots of the editor lists. The plan
        // therefore ends up holding those snapshots.
        _plan.Design.Sizing = DesignSizing;
        DesignSizing.Circuits = CircuitSizing.ToList();
        DesignSizing.FlashTanks = FlashTankSizing.ToList();
        _plan.Design.EvaporatorEnteringCelsius = EvaporatorEnteringCelsius;
        _plan.Design.EvaporatorLeavingCelsius = EvaporatorLeavingCelsius;
        _plan.Design.EvaporatorFlowKgPerSecond = EvaporatorFlowKgPerSecond;
        _plan.Design.CondenserEnteringCelsius = CondenserEnteringCelsius;
        _plan.Design.CondenserLeavingCelsius = CondenserLeavingCelsius;
        _plan.Design.CondenserFlowKgPerSecond = CondenserFlowKgPerSecond;
        _plan.Design.AmbientCelsius = AmbientCelsius;
        _plan.ThermalResponse.AssemblyLoadSourceCelsius = AssemblyLoadSourceCelsius;
        _plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds = EvaporatorResponseSeconds;
        _plan.ThermalResponse.InitializeEnteringAboveDesign = InitializeEnteringAboveDesign;
        _plan.ThermalResponse.CondenserLeavingTimeConstantSeconds = CondenserResponseSeconds;
        _plan.ThermalResponse.UseVariableEvaporatorFlow = UseVariableEvaporatorFlow;
        _plan.ThermalResponse.MinimumEvaporatorFlowPercent = MinimumEvaporatorFlowPercent;
        _plan.ThermalResponse.EvaporatorFlowTimeConstantSeconds = EvaporatorFlowResponseSeconds;
        _plan.PointMappings.EvaporatorEnteringTemperature = EvaporatorEnteringPointId.Trim();
        _plan.PointMappings.EvaporatorLeavingTemperature = EvaporatorLeavingPointId.Trim();
        _plan.PointMappings.EvaporatorFlowPercent = EvaporatorFlowPointId.Trim();
        _plan.PointMappings.RefrigerantLevelPercent = RefrigerantLevelPointId.Trim();
        _plan.PointMappings.CondenserEnteringTemperature = CondenserEnteringPointId.Trim();
        _plan.PointMappings.CondenserLeavingTemperature = CondenserLeavingPointId.Trim();
        _plan.PointMappings.CondenserFlowPercent = CondenserFlowPointId.Trim();
        _plan.PointMappings.AmbientTemperature = AmbientPointId.Trim();
        _plan.PointMappings.EnableRequest = EnablePointId.Trim();
        _plan.PointMappings.ChillerReady = ReadyPointId.Trim();
        // Phases and acceptance criteria are rebuilt from the editor items and replace the plan's
        // previous lists outright.
        _plan.Phases = Phases.Select(item => item.ToModel()).ToList();
        _plan.AcceptanceCriteria = AcceptanceCriteria.Select(item => item.ToModel()).ToList();
        SaveAssemblyScenario();
        // Raised here because the phase list that was just rebuilt may change the total duration.
        OnPropertyChanged(nameof(PlanDuration));
    }

    /// <summary>
    /// Builds the signal choices for acceptance criteria. An assembly runner supplies its captured
    /// signals in their own order. Otherwise the active topology's evidence signals are used,
    /// sorted by display name (culture-aware, case-insensitive), and the list is empty when there
    /// is no topology.
    /// </summary>
    private void RefreshKeyedSignalOptions()
    {
        List<PlantTestKeyedSignalOption> actualOptions;
        if (_runner is AssemblyPlantTestRunner assembly)
        {
            actualOptions = assembly.CaptureSignals()
                .Select(signal => new PlantTestKeyedSignalOption(
                    signal.SignalId,
                    signal.DisplayName,
                    signal.UnitId,
                    true))
                .ToList();
        }
        else
        {
            actualOptions = _topology is null
                ? new List<PlantTestKeyedSignalOption>()
                : PlantSystemSignalCatalogService.BuildSignals(_topology.Active)
                    .Where(item => PlantTestKeyedSignalCatalog.IsEvidenceSignal(item.Id.Value))
                    .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .Select(item => new PlantTestKeyedSignalOption(
                        item.Id.Value,
                        item.DisplayName,
                        item.EngineeringUnit.Id,
                        true))
                    .ToList();
        }
        // IDs are compared ordinally, so IDs that differ only in letter case count as different
        // signals.
        var knownIds = actualOptions.Select(item => item.SignalId)
            .ToHashSet(StringComparer.Ordinal);
        // Any criterion whose signal ID is not offered gets an extra option marked unavailable, so
        // its current selection still has a matching entry. Blank IDs are ignored.
        var missingCriteria = AcceptanceCriteria
            .Select(item => item.SignalId)
            .Where(item => !string.IsNullOrWhiteSpace(item) && !knownIds.Contains(item));
        foreach (var signalId in missingCriteria)
        {
            actualOptions.Add(new PlantTestKeyedSignalOption(
                signalId,
                "Unavailable in active topology",
                string.Empty,
                false));
            // The query above is lazy and checks `knownIds` on each item. Adding the ID here means
            // a second criterion with the same missing ID adds no duplicate option.
            knownIds.Add(signalId);
        }
        Replace(KeyedSignalOptions, actualOptions);
        // Raised so bindings that use `AssemblyResponseSignals` re-read it after the options
        // change.
        OnPropertyChanged(nameof(AssemblyResponseSignals));
    }

    /// <summary>
    /// On failure only diagnostics with Error severity are counted, so warnings do not change the
    /// number. On success the evaporator design capacity is converted to the selected unit system
    /// and printed with `0.#`, so 351.24 shows as "351.2".
    /// </summary>
    private string FormatValidationSummary(PlantTestPlanValidationResult validation)
    {
        if (!validation.Succeeded)
        {
            return $"Preflight failed with {validation.Diagnostics.Count(item => item.Severity == PlantTestDiagnosticSeverity.Error)} error(s).";
        }
        double expectedDisplay = SystemPointDisplayFormatter.PowerFromKilowatts(
            validation.CalculatedEvaporatorCapacityKw,
            SelectedUnitSystem);
        double capacityDifferencePercent = validation.EvaporatorCapacityDifferencePercent;
        double rejectionDisplay = SystemPointDisplayFormatter.PowerFromKilowatts(
            validation.CalculatedCondenserHeatRejectionKw,
            SelectedUnitSystem);
        string value = $"Ready · evaporator design {expectedDisplay:0.#} " +
            $"{CapacityUnitSymbol} " +
            $"({capacityDifferencePercent:0.##}% difference)";
        value += " · Design flows from activated System Project";
        // Diagnostics can be present on a successful run. A diagnostic with this code adds the
        // monitor note to the summary.
        if (validation.Diagnostics.Any(item => item.Code == "MonitorPrepared"))
        {
            value += " · Monitor trends prepared";
        }
        // Air-cooled plans show the part of the ambient point ID after its last '/', so
        // "plant/oat" shows "oat". An ID with no '/' is shown whole. Water-cooled plans show the
        // condenser heat rejection instead.
        return CondenserType == PlantTestCondenserType.AirCooled
            ? value + $" · ambient {AmbientPointId.Split('/').LastOrDefault()}"
            : value + $" · condenser rejection {rejectionDisplay:0.#} {CapacityUnitSymbol}";
    }

    /// <summary>
    /// Turns one sample into the live load, evaporator, condenser and flow strings. A null sample
    /// resets everything to placeholders.
    /// </summary>
    private void UpdateCurrentDisplay(PlantTestSample current)
    {
        double Temperature(double celsius) => SystemPointDisplayFormatter.TemperatureFromCelsius(
            celsius,
            SelectedUnitSystem);

        // The building sample is updated before the null check, so it also receives null.
        UpdateBuildingSample(current);
        if (current is null)
        {
            CurrentLoadPercent = double.NaN;
            CurrentLoadCapacity = "—";
            // Null marks "no sample", whereas NaN below marks a sample whose basis cannot be
            // computed.
            _currentLoadBasisKw = null;
            OnPropertyChanged(nameof(CurrentLoadBasis));
            CurrentLoad = $"0% · 0 {CapacityUnitSymbol}";
            CurrentEvaporator = "EWT — · LWT —";
            CurrentCondenser = "Entering — · Leaving —";
            CurrentFlow = "Evaporator flow —";
            UpdateSummaryIndicators(null);
            return;
        }

        double powerDisplay = SystemPointDisplayFormatter.PowerFromKilowatts(
            current.LoadKw,
            SelectedUnitSystem);
        double flowDisplay = SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(
            current.EvaporatorFlowKgPerSecond,
            SelectedUnitSystem);
        CurrentLoad = $"{current.LoadPercent:0.#}% · {powerDisplay:0.#} " +
                      $"{CapacityUnitSymbol}";
        CurrentLoadPercent = current.LoadPercent;
        CurrentLoadCapacity = double.IsFinite(powerDisplay)
            ? $"{powerDisplay:0.#} {CapacityUnitSymbol}"
            : "—";
        // The load basis scales the load back up to 100%. For example, 250 kW at 50% gives 500 kW.
        // A load of zero or less, or a non-finite kW value, gives NaN and avoids dividing by zero.
        _currentLoadBasisKw = double.IsFinite(current.LoadKw) && current.LoadPercent > 0
            ? current.LoadKw / current.LoadPercent * 100d
            : double.NaN;
        OnPropertyChanged(nameof(CurrentLoadBasis));
        CurrentEvaporator = $"EWT {Temperature(current.EvaporatorEnteringCelsius):0.##} " +
                            $"{TemperatureUnitSymbol} · " +
                            $"LWT {Temperature(current.EvaporatorLeavingCelsius):0.##} " +
                            $"{TemperatureUnitSymbol} · " +
                            $"target {Temperature(current.LeavingSetpointCelsius):0.##} " +
                            $"{TemperatureUnitSymbol}";
        // An air-cooled condenser has no water temperatures to show, so only ambient is displayed.
        CurrentCondenser = CondenserType == PlantTestCondenserType.AirCooled
            ? $"Ambient {Temperature(current.AmbientCelsius):0.##} {TemperatureUnitSymbol}"
            : $"Entering {Temperature(current.CondenserEnteringCelsius):0.##} {TemperatureUnitSymbol} · " +
              $"Leaving {Temperature(current.CondenserLeavingCelsius):0.##} {TemperatureUnitSymbol}";
        // The suffix appears only when the sample used the design flow. With no flow point mapped,
        // the flow is a configured fixed value. With a point mapped, the design value stood in for
        // it.
        string fallback = current.UsedEvaporatorDesignFlowFallback
            ? string.IsNullOrWhiteSpace(EvaporatorFlowPointId)
                ? " · configured fixed flow"
                : " · design fallback"
            : string.Empty;
        CurrentFlow = $"Evaporator flow {current.EvaporatorFlowPercent:0.#}% · " +
                      $"{flowDisplay:0.##} {FlowUnitSymbol}{fallback}";
        UpdateSummaryIndicators(current);
    }

    /// <summary>
    /// Looks up the sample's phase by ordinal ID. An unknown phase counts as zero length, and
    /// negative durations are clamped to zero. For example, a 600 s phase at 450 s elapsed leaves
    /// 150 s.
    /// </summary>
    private void UpdatePhaseTiming(PlantTestSample current)
    {
        if (current is null)
        {
            PhaseTiming = $"{Text("PlantTest_PhaseElapsed", "Phase elapsed")} — · {Text("PlantTest_PhaseRemaining", "phase remaining")} —";
            NextPhaseTiming = $"{Text("PlantTest_NextPhase", "Next phase")} —";
            return;
        }
        int index = _plan.Phases.FindIndex(item => string.Equals(item.Id, current.PhaseId, StringComparison.Ordinal));
        double duration = index < 0 ? 0 : Math.Max(0, _plan.Phases[index].DurationSeconds);
        double remaining = Math.Max(0, duration - current.PhaseElapsedSeconds);
        PhaseTiming = $"{Text("PlantTest_PhaseElapsed", "Phase elapsed")} {FormatDuration(current.PhaseElapsedSeconds)} · " +
                      $"{Text("PlantTest_PhaseRemaining", "phase remaining")} {FormatDuration(remaining)}";
        // The next phase is taken to start when the current one ends, so its countdown equals the
        // time remaining. An unknown phase or the last phase shows the final-phase text instead.
        if (index >= 0 && index + 1 < _plan.Phases.Count)
        {
            string nextName = IntegrationDisplayText.Localize(_plan.Phases[index + 1].Name);
            NextPhaseTiming = $"{Text("PlantTest_NextPhase", "Next phase")} {nextName} · {Text("PlantTest_StartsIn", "starts in")} {FormatDuration(remaining)}";
            return;
        }
        NextPhaseTiming = $"{Text("PlantTest_FinalPhase", "Final phase")} · {Text("PlantTest_TestCompletesIn", "test completes in")} {FormatDuration(remaining)}";
    }

    /// <summary>
    /// Duration comes from the first phase with a matching ordinal ID, or 0 when none matches.
    /// Unlike `UpdatePhaseTiming`, negative durations are not clamped here.
    /// </summary>
    private PlantTestLiveSampleItem CreateLiveSampleItem(
        PlantTestSample sample,
        SystemPointDisplayUnitSystem unitSystem)
    {
        double phaseDuration = _plan.Phases.FirstOrDefault(item =>
                string.Equals(item.Id, sample.PhaseId, StringComparison.Ordinal))
            ?.DurationSeconds ?? 0;
        return new PlantTestLiveSampleItem(sample, unitSystem, phaseDuration);
    }

    /// <summary>
    /// Rebuilds every trend series, axis and cursor series from the given samples, then raises
    /// `TrendDataUpdated` on both the empty path and the filled path.
    /// </summary>
    private void UpdateTrends(
        IReadOnlyList<PlantTestSample> samples,
        IReadOnlyList<PlantTestLiveSignalSample> signalSamples)
    {
        // These snapshots, together with the origin, span and content width set below, are what
        // `PointsFor` reads, so they must be in place before any `PointsFor` call.
        _displayTrendSamples = samples.ToArray();
        _displayTrendSignals = signalSamples.ToArray();
        UpdateMiniTrends(_displayTrendSamples);
        var data = _displayTrendSamples.ToArray();
        if (data.Length == 0)
        {
            // With no data, each series is cleared and the view falls back to one window at
            // viewport width.
            _cursorSeries = [];
            EnteringTrendPoints = new PointCollection();
            LeavingTrendPoints = new PointCollection();
            SetpointTrendPoints = new PointCollection();
            LoadTrendPoints = new PointCollection();
            PowerTrendPoints = new PointCollection();
            TemperatureAxis = PowerAxis = string.Empty;
            TemperatureAxisMinimum = 0;
            TemperatureAxisMaximum = PowerAxisMaximum = 1;
            _trendFirstElapsedSeconds = 0;
            _trendSpanElapsedSeconds = TrendWindowSeconds;
            TrendContentWidth = _trendViewportWidth;
            TrendDataUpdated?.Invoke(this, EventArgs.Empty);
            return;
        }
        // The span is at least one trend window, so the newest sample always sits at the right
        // edge. With a 600 s window, samples from 200 s to 300 s give a span of 600 and an origin
        // of -300. Samples from 0 s to 900 s give a span of 900 and content 1.5 times the viewport
        // width.
        double span = Math.Max(
            TrendWindowSeconds,
            data[^1].ElapsedSeconds - data[0].ElapsedSeconds);
        double first = data[^1].ElapsedSeconds - span;
        _trendFirstElapsedSeconds = first;
        _trendSpanElapsedSeconds = span;
        TrendContentWidth = Math.Max(
            _trendViewportWidth,
            span / TrendWindowSeconds * _trendViewportWidth);
        // The temperature axis covers the finite values of all three temperature series, padded by
        // 10% of their range, with a padding of at least 0.5. For example, 6 to 12 gives 5.4 to
        // 12.6. With no finite values it uses the defaults 0 and 1, giving -0.5 to 1.5.
        double[] temperatureValues = data.SelectMany(item => new[]
            {
                item.EvaporatorEnteringCelsius,
                item.EvaporatorLeavingCelsius,
                item.LeavingSetpointCelsius
            })
            .Where(double.IsFinite)
            .ToArray();
        double rawMinimum = temperatureValues.DefaultIfEmpty(0).Min();
        double rawMaximum = temperatureValues.DefaultIfEmpty(1).Max();
        double padding = Math.Max(0.5, (rawMaximum - rawMinimum) * 0.10);
        double minimum = rawMinimum - padding;
        double maximum = rawMaximum + padding;
        double temperatureSpan = Math.Max(0.1, maximum - minimum);
        TemperatureAxisMinimum = minimum;
        TemperatureAxisMaximum = minimum + temperatureSpan;
        EnteringTrendPoints = PointsFor(
            item => item.EvaporatorEnteringCelsius,
            TemperatureChartHeight,
            minimum,
            temperatureSpan);
        LeavingTrendPoints = PointsFor(
            item => item.EvaporatorLeavingCelsius,
            TemperatureChartHeight,
            minimum,
            temperatureSpan);
        SetpointTrendPoints = PointsFor(
            item => item.LeavingSetpointCelsius,
            TemperatureChartHeight,
            minimum,
            temperatureSpan);
        // Load uses a fixed 0–100 scale, so values above 100% map to a negative Y, above the top
        // of the chart.
        LoadTrendPoints = PointsFor(
            item => item.LoadPercent,
            LoadChartHeight,
            0,
            100);
        // Each cursor series pairs a point collection with the raw values in the same sample
        // order, so an index picks both the point and the value.
        var cursorSeries = new List<PlantTestCursorSeries>
        {
            new(
                PlantTestTrendChart.Temperature,
                EnteringTrendPoints,
                data.Select(item => item.EvaporatorEnteringCelsius).ToArray(),
                TemperatureUnitSymbol,
                CreateBrush("#E67E22")),
            new(
                PlantTestTrendChart.Temperature,
                LeavingTrendPoints,
                data.Select(item => item.EvaporatorLeavingCelsius).ToArray(),
                TemperatureUnitSymbol,
                CreateBrush("#00A8B5")),
            new(
                PlantTestTrendChart.Temperature,
                SetpointTrendPoints,
                data.Select(item => item.LeavingSetpointCelsius).ToArray(),
                TemperatureUnitSymbol,
                CreateBrush("#7E57C2")),
            new(
                PlantTestTrendChart.Load,
                LoadTrendPoints,
                data.Select(item => item.LoadPercent).ToArray(),
                "%",
                CreateBrush("#9C6ADE"))
        };
        // The power scale tops out at the largest finite monitored kW, and is at least 1. When no
        // power is recorded, the series is empty and the axis reads "Not recorded".
        var recordedPower = data.Where(item => double.IsFinite(item.MonitoredPowerKw)).ToArray();
        double powerMaximum = recordedPower.Length == 0
            ? 1
            : Math.Max(1, recordedPower.Max(item => item.MonitoredPowerKw));
        PowerAxisMaximum = powerMaximum;
        PowerTrendPoints = recordedPower.Length == 0
            ? new PointCollection()
            : PointsFor(
                item => double.IsFinite(item.MonitoredPowerKw) ? item.MonitoredPowerKw : 0,
                MonitorChartHeight,
                0,
                powerMaximum);
        // Both axis labels cover the same time range, from the window origin to the newest sample.
        TemperatureAxis = $"{minimum:0.#}–{maximum:0.#} {TemperatureUnitSymbol} · " +
                          $"{FormatDuration(first)} to {FormatDuration(data[^1].ElapsedSeconds)}";
        PowerAxis = recordedPower.Length == 0
            ? $"Not recorded · {FormatDuration(first)} to {FormatDuration(data[^1].ElapsedSeconds)}"
            : $"0–{powerMaximum:0.#} kW · {FormatDuration(first)} to {FormatDuration(data[^1].ElapsedSeconds)}";
        // Power is appended last. Its cursor values keep the raw readings, including non-finite
        // ones, while its plotted points use 0 for them.
        cursorSeries.Add(new PlantTestCursorSeries(
            PlantTestTrendChart.Power,
            PowerTrendPoints,
            data.Select(item => item.MonitoredPowerKw).ToArray(),
            "kW",
            CreateBrush("#F9A825")));
        _cursorSeries = cursorSeries.ToArray();
        TrendDataUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One point per displayed sample, in chart pixels: X follows elapsed time across the trend
    /// content width and Y runs from the chart height (minimum) up to 0 (minimum + span). A
    /// non-finite value keeps its place with a NaN Y, so the cursor can match points to values by
    /// index.
    /// </summary>
    private PointCollection PointsFor(Func<PlantTestSample, double> value, double height, double minimum, double span)
        => new(_displayTrendSamples.Select(sample => new System.Windows.Point(
            (sample.ElapsedSeconds - _trendFirstElapsedSeconds) / Math.Max(1, _trendSpanElapsedSeconds) * TrendContentWidth,
            double.IsFinite(value(sample)) ? height - ((value(sample) - minimum) / span * height) : double.NaN)));
    /// <summary>
    /// The command below calls this callback, and does nothing when it is unset.
    /// </summary>
    public Action? EditSystemDesignRequested { get; set; }
    /// <summary>
    /// Read by `NewTest` to seed a plan from the system design. A missing provider, package or
    /// design gives a blank plan.
    /// </summary>
    public Func<SystemIntegrationProjectPackage?>? SystemProjectProvider { get; set; }
    [RelayCommand]
    private void EditSystemDesign() => EditSystemDesignRequested?.Invoke();
    /// <summary>
    /// In assembly mode the runner builds the plan, and a locked editor returns without a status
    /// message. Otherwise the new plan gets a fresh ID and the current `PlanPath`. Its phases and
    /// criteria are cleared even when the design plan supplied some.
    /// </summary>
    [RelayCommand]
    private void NewTest()
    {
        if (_runner is AssemblyPlantTestRunner assembly)
        {
            if (CanEdit)
            {
                LoadPlan(assembly.CreatePlan(), string.Empty, false);
            }
            return;
        }
        if (!CanEdit)
        {
            Status = EditLockedMessage;
            return;
        }
        var package = SystemProjectProvider?.Invoke();
        var plan = package?.SystemDesign is { } design
            ? ProjectSystemDesignService.CreateDesignPlan(design.Basis)
            : new PlantTestPlan();
        plan.Id = "plant-test-" + Guid.NewGuid().ToString("N");
        plan.Name = "New plant test";
        plan.RequiredIntegrationProjectId = package?.Integration.ProjectId ?? string.Empty;
        plan.Phases.Clear();
        plan.AcceptanceCriteria.Clear();
        LoadPlan(plan, PlanPath, false);
        // With the baseline cleared, `CaptureProjectPlan` compares the plan hash against null
        // instead of a stored empty-test hash.
        _emptyProjectTestBaseline = null;
        Diagnostics.Clear();
        InvalidateDesignValidation();
        Status = "New test. Add load phases and acceptance criteria for this System design.";
    }

    /// <summary>
    /// The current test is captured before `LoadProjectPlan` replaces the plan, and it is written
    /// into the refreshed package first. A null capture leaves the package's own test as it is.
    /// </summary>
    public void RefreshSystemDesign(SystemIntegrationProjectPackage package)
    {
        var currentTest = CaptureProjectPlan();
        var refreshed = global::TelteRex.Services.ProjectSystemDesignService.Copy(package);
        if (currentTest is not null)
        {
            global::TelteRex.Services.ProjectSystemDesignService.CaptureTest(refreshed, currentTest, false);
        }
        LoadProjectPlan(refreshed, PlanPath, false);
    }

    /// <summary>
    /// Hooks set by the host. This class never invokes them itself.
    /// </summary>
    public Action? OpenSystemProjectRequested { get; set; }
    public Action? SaveSystemProjectRequested { get; set; }

    /// <summary>
    /// Writes the editor into `_plan` as a side effect before checking it. Returns null when the
    /// plan hash matches the empty-test baseline, so an untouched new test is not reported.
    /// Otherwise it returns what `_plans.Clone` gives for `_plan`.
    /// </summary>
    public PlantTestPlan? CaptureProjectPlan()
    {
        ApplyEditorToPlan();
        return _emptyProjectTestBaseline == global::TelteRex.Services.ProjectSystemDesignService.Hash(_plan)
            ? null
            : _plans.Clone(_plan);
    }
}
