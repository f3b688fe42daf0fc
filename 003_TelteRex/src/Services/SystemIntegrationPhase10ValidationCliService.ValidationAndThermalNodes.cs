/*
 * Runs an end-to-end self-check of the Plant Test feature and gathers each outcome as a named
 * pass/fail check with an evidence string. Validate goes through plan preflight, thermal-model
 * sanity, display-unit round trips, canvas unit conversion, a background thermal-node run,
 * cooling-tower arithmetic, an accelerated soak with its PDF report, helper validators, badge and
 * preflight-recovery behaviour, and screenshot rendering. The shared _runner, _topology and _plans
 * services are used across several checks, so the later badge and preflight checks read runner
 * state left by commands executed just before them. RunThermalNodeValidation builds its own
 * private runtime and registry, runs 3000 simulated cycles, then reads the registers back.
 */
using System.IO;
using System.Text;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// prefix names the soak evidence and every screenshot file, and soakHours is passed straight
    /// to the accelerated soak. Checks are recorded in the order they run, and Passed is true only
    /// when no check failed.
    /// </summary>
    private Phase10ValidationResult Validate(string prefix, double soakHours)
    {
        var checks = new List<Phase10ValidationCheck>();
        var failures = new List<string>();
        // Every call appends a check, and a failing one also adds its name to failures. This
        // function is passed to the helper validators further down, so their checks land in the
        // same two lists.
        void Check(string name, bool passed, string evidence)
        {
            checks.Add(new Phase10ValidationCheck(name, passed, evidence));
            if (!passed) failures.Add(name);
        }

        var plan = _plans.LoadDefaultOrCreate();
        // Preflight is requested, so the point mappings are checked as well as the schema. The
        // evidence counts only diagnostics with Error severity, but the pass flag comes from
        // Succeeded.
        var validation = _plans.Validate(plan, preflight: true);
        Check("Checked-in plant test plan passes schema and point preflight",
            validation.Succeeded,
            $"diagnostics={validation.Diagnostics.Count}; errors={validation.Diagnostics.Count(item => item.Severity == PlantTestDiagnosticSeverity.Error)}.");
        // The tolerance is inclusive: a difference of exactly 1.0 percent still passes, and
        // anything larger fails.
        Check("Chiller capacity reconciles with evaporator design points",
            validation.EvaporatorCapacityDifferencePercent <= 1.0,
            $"declared={plan.Design.FullLoadCapacityKw:0.###} kW; calculated={validation.CalculatedEvaporatorCapacityKw:0.###} kW; difference={validation.EvaporatorCapacityDifferencePercent:0.###}%.");
        var requiredAnalogSignals = new[]
        {
            plan.PointMappings.EvaporatorEnteringTemperature,
            plan.PointMappings.EvaporatorLeavingTemperature,
            plan.PointMappings.CondenserEnteringTemperature,
            plan.PointMappings.CondenserLeavingTemperature,
            plan.PointMappings.AmbientTemperature
        };
        // Each of the five mappings must be non-blank, start with the water-loop points path and
        // contain "Temperature", all compared case-insensitively. The evidence shows only the last
        // path segment; for example "water-loop-io/points/EvapEnteringTemperature" is reported as
        // "EvapEnteringTemperature".
        var analogSignalsPresent = requiredAnalogSignals.All(value => !string.IsNullOrWhiteSpace(value)
            && value.StartsWith("water-loop-io/points/", StringComparison.OrdinalIgnoreCase)
            && value.Contains("Temperature", StringComparison.OrdinalIgnoreCase));
        Check("TI-1 through TI-4 and the validated Oat / TI-7 ambient input have stable mappings",
            analogSignalsPresent,
            string.Join(", ", requiredAnalogSignals.Select(value => value.Split('/')[^1])));
        // The suffix test is case-sensitive, so "analoginput1" would fail. The refrigerant mapping
        // passes only when it is null, empty or whitespace.
        Check("AI-1 variable flow is retained and the ambiguous legacy single-level mapping is unassigned",
            plan.PointMappings.EvaporatorFlowPercent.EndsWith("AnalogInput1", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(plan.PointMappings.RefrigerantLevelPercent),
            $"flow={plan.PointMappings.EvaporatorFlowPercent}; refrigerant={plan.PointMappings.RefrigerantLevelPercent}.");
        // Flow percent is computed at 25 and 100 percent load with variable flow forced on. The
        // EWT targets below scale design mass flow by that percent and design capacity by the same
        // load fraction.
        var quarterFlow = PlantThermalModel.CalculateVariableEvaporatorFlowPercent(
            25, plan.ThermalResponse.MinimumEvaporatorFlowPercent, true);
        var fullFlow = PlantThermalModel.CalculateVariableEvaporatorFlowPercent(
            100, plan.ThermalResponse.MinimumEvaporatorFlowPercent, true);
        var quarterControl = PlantThermalModel.CalculateEvaporatorEnteringTargetCelsius(
            plan.Design.EvaporatorLeavingCelsius, plan.Design.FullLoadCapacityKw * 0.25,
            plan.Design.EvaporatorFlowKgPerSecond * quarterFlow / 100.0, plan.Fluid.HeatCapacityKjPerKgK);
        var fullControl = PlantThermalModel.CalculateEvaporatorEnteringTargetCelsius(
            plan.Design.EvaporatorLeavingCelsius, plan.Design.FullLoadCapacityKw,
            plan.Design.EvaporatorFlowKgPerSecond * fullFlow / 100.0, plan.Fluid.HeatCapacityKjPerKgK);
        // The variable-flow flag is read from the plan itself, so a plan with it switched off
        // fails even if the computed numbers rise. Full-load EWT must also be strictly above the
        // leaving setpoint.
        Check("Four-compressor load raises evaporator entering water above the one-compressor condition",
            plan.ThermalResponse.UseVariableEvaporatorFlow
            && fullFlow > quarterFlow
            && fullControl > quarterControl
            && fullControl > plan.Design.EvaporatorLeavingCelsius,
            $"one compressor: flow={quarterFlow:0.###}%, EWT={quarterControl:0.###} °C; " +
            $"four compressors: flow={fullFlow:0.###}%, EWT={fullControl:0.###} °C; " +
            $"LWT setpoint={plan.Design.EvaporatorLeavingCelsius:0.###} °C.");

        var workspace = new PlantTestWorkspaceViewModel(
            _plans, _runner,
            new ValidationLicense(new[] { "SystemIntegration", "EngineeringTuning", "ReportExport" }),
            _localization, _topology);
        var unitPackage = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(unitPackage, plan, updateDesign: true);
        // The plan reaches the view model through a captured project package, which exercises the
        // same load path a saved project would use.
        workspace.LoadProjectPlan(unitPackage, string.Empty);
        workspace.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
        var canonicalEwt = workspace.EvaporatorEnteringCelsius;
        var displayEwt = workspace.EvaporatorEnteringDisplay;
        var displayCapacity = workspace.FullLoadCapacityDisplay;
        var displayFlow = workspace.EvaporatorFlowDisplay;
        // Writing each display value back unchanged drives the Imperial setters. The comparisons
        // that follow show whether the conversion to canonical units and back loses precision.
        workspace.EvaporatorEnteringDisplay = displayEwt;
        workspace.FullLoadCapacityDisplay = displayCapacity;
        workspace.EvaporatorFlowDisplay = displayFlow;
        // The display EWT must equal °C × 9/5 + 32; for example 12 °C must read 53.6 °F. Capacity,
        // flow and canonical EWT must survive the write-back within 1e-6, and the labels must
        // switch to TR and lb/s.
        var unitsPassed = Math.Abs(displayEwt - (canonicalEwt * 9.0 / 5.0 + 32.0)) < 1e-6
            && Math.Abs(workspace.EvaporatorEnteringCelsius - canonicalEwt) < 1e-6
            && Math.Abs(workspace.FullLoadCapacityKw - plan.Design.FullLoadCapacityKw) < 1e-6
            && Math.Abs(workspace.EvaporatorFlowKgPerSecond - plan.Design.EvaporatorFlowKgPerSecond) < 1e-6
            && workspace.FullLoadCapacityLabel.Contains("TR", StringComparison.Ordinal)
            && workspace.DesignFlowLabel.Contains("lb/s", StringComparison.Ordinal);
        Check("Plant Test display-unit edits round-trip through canonical engineering values",
            unitsPassed,
            $"EWT={displayEwt:0.###} °F; capacity={displayCapacity:0.###} TR; flow={displayFlow:0.###} lb/s; canonical EWT={workspace.EvaporatorEnteringCelsius:0.###} °C.");

        // The constant 4 °C converts to 4 × 9/5 + 32 = 39.2 °F, and it must show in both the title
        // and the detail. In the live string, 15.03 °C becomes 59.054, expected as "59.05 °F", and
        // 60 kg/s becomes about 132.28 lb/s.
        var canvasNode = new VisualGraphNodeItem
        {
            Node = new VisualGraphNode
            {
                Id = "unit-validation",
                DisplayName = "Minimum TI-2 · 4 °C",
                Kind = VisualGraphNodeKind.Constant,
                Value = 4,
                UnitId = "degC"
            },
            RuntimeValue = "15.03 °C · 2100 kW · 60 kg/s"
        };
        canvasNode.SetDisplayUnitSystem(SystemPointDisplayUnitSystem.Imperial);
        var canvasPassed = canvasNode.LocalizedDisplayName.Contains("39.2 °F", StringComparison.Ordinal)
            && canvasNode.Detail.Contains("39.2 °F", StringComparison.Ordinal)
            && canvasNode.LocalizedRuntimeValue.Contains("59.05 °F", StringComparison.Ordinal)
            && canvasNode.LocalizedRuntimeValue.Contains("597.12 TR", StringComparison.Ordinal)
            && canvasNode.LocalizedRuntimeValue.Contains("132.28 lb/s", StringComparison.Ordinal);
        Check("Signal Logic canvas blocks convert titles, constants, and live values to the selected unit",
            canvasPassed,
            $"title={canvasNode.LocalizedDisplayName}; constant={canvasNode.Detail}; live={canvasNode.LocalizedRuntimeValue}.");

        var thermal = RunThermalNodeValidation(plan);
        Check("Background thermal node reaches full-load evaporator design point",
            thermal.Passed,
            $"EWT={thermal.EvaporatorEnteringCelsius:0.###} °C; target={plan.Design.EvaporatorEnteringCelsius:0.###} °C; cycles={thermal.Cycles}; failed={thermal.FailedCycles}; node error={thermal.NodeError}.");
        // For an air-cooled plan the thermal result carries no condenser leaving value, so the
        // evidence shows text instead of a number.
        var condenserLeavingText = thermal.CondenserLeavingCelsius is { } thermalCondenserLeaving
            ? $"{thermalCondenserLeaving:0.###} °C"
            : "not applicable (air-cooled)";
        Check("Thermal node drives variable evaporator flow, ambient, enable, and applicable condenser stimuli",
            thermal.StimuliPassed,
            $"flow={thermal.EvaporatorFlowPercent:0.###}%; condenser leaving={condenserLeavingText}; ambient={thermal.AmbientCelsius:0.###} °C; enable={thermal.EnableRequest}.");

        // Only the first and fourth arguments differ between the three calls. The full case must
        // come out at 29.5 within 1e-4, lowering the fourth argument from 1000 to 600 must raise
        // the result, and raising the first from 24 to 28 must shift it by exactly 4.0.
        var engineeringCoolingTower = WaterCooledHeatRejectionEngineering.CalculateTowerSupplyTemperatureCelsius(
            24.0, 5.5, 1000.0, 1000.0, 37.5, 4.186, 4.0, 50.0);
        var bypassCoolingTower = WaterCooledHeatRejectionEngineering.CalculateTowerSupplyTemperatureCelsius(
            24.0, 5.5, 1000.0, 600.0, 37.5, 4.186, 4.0, 50.0);
        var warmerCoolingTower = WaterCooledHeatRejectionEngineering.CalculateTowerSupplyTemperatureCelsius(
            28.0, 5.5, 1000.0, 1000.0, 37.5, 4.186, 4.0, 50.0);
        // The condenser leaving temperature is computed from the full-case tower supply, and it
        // must come out warmer than that supply.
        var condenserLeaving = WaterCooledHeatRejectionEngineering.CalculateCondenserLeavingTemperatureCelsius(
            engineeringCoolingTower, 2000.0, 75.0, 4.186, 70.0);
        Check("Cooling-tower ambient correction and bypass penalty move condenser-water temperatures in the physical direction",
            Math.Abs(engineeringCoolingTower - 29.5) < 1e-4
            && bypassCoolingTower > engineeringCoolingTower
            && Math.Abs(warmerCoolingTower - engineeringCoolingTower - 4.0) < 1e-4
            && condenserLeaving > engineeringCoolingTower,
            $"full={engineeringCoolingTower:0.###} °C; bypass={bypassCoolingTower:0.###} °C; " +
            $"warmer ambient={warmerCoolingTower:0.###} °C; leaving={condenserLeaving:0.###} °C.");
        var waterConfirmation = RunPlantTestWaterConfirmationValidation(plan);
        Check("Plant Test closes DI-1 and Water Confirmation remains active while variable flow overrides AI-1",
            waterConfirmation.Passed, waterConfirmation.Evidence);
        var keyedSemantics = ValidateKeyedCriterionFailureSemantics(plan);
        // The helper returns a tuple: Item1 is the pass flag and Item2 the evidence text.
        Check("Keyed criteria enforce quality, bounds, and missing-signal failures deterministically",
            keyedSemantics.Item1, keyedSemantics.Item2);
        // The next four checks and the PDF check all read from this single soak result.
        var soak = RunAcceleratedSoak(plan, prefix, soakHours);
        Check("Unattended evaluator passes the accelerated soak",
            soak.Outcome == PlantTestOutcome.Pass,
            $"simulated={soak.SimulatedHours:0.###} h; samples={soak.Samples}; wall={soak.ElapsedSeconds:0.###} s; outcome={soak.Outcome}.");
        Check("Keyed System-signal acceptance is evaluated and reported over time",
            soak.KeyedCriterionPassed,
            $"criterion=plant-heat-rejection-demand-band; samples={soak.Samples}; report={soak.ReportPath}.");
        // Retention passes when the retained count equals the configured maximum, not only when it
        // is below it. The memory delta is shown in MiB (bytes / 1024 / 1024) and is never part of
        // the pass condition.
        Check("Long-run UI retention remains bounded",
            soak.MaximumRetainedSamples <= plan.Evidence.MaximumUiSamples,
            $"retained={soak.MaximumRetainedSamples}; configured maximum={plan.Evidence.MaximumUiSamples}; managed-memory delta={soak.MemoryDeltaBytes / 1024.0 / 1024.0:0.###} MiB.");
        Check("Append-only CSV, keyed-signal JSONL, event JSONL, result, plan, and report evidence are durable",
            soak.EvidenceComplete,
            $"directory={soak.EvidenceDirectory}; CSV rows={soak.CsvRows}; keyed rows={soak.KeyedRows}; report={soak.ReportPath}.");
        // The raw bytes are decoded as ASCII and searched, so the three phrases pass only if they
        // appear as literal ASCII in the file. The leading "%PDF-" bytes and a .pdf extension are
        // required as well.
        var reportBytes = File.ReadAllBytes(soak.ReportPath);
        var reportText = Encoding.ASCII.GetString(reportBytes);
        var pdfValid = Path.GetExtension(soak.ReportPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
            && reportBytes.AsSpan().StartsWith("%PDF-"u8)
            && reportText.Contains("Full-duration thermal performance", StringComparison.Ordinal)
            && reportText.Contains("Configured refrigerant inventory", StringComparison.Ordinal)
            && reportText.Contains("System power", StringComparison.Ordinal);
        Check("Plant Test report is a PDF with full-run thermal, refrigerant-level, and electrical-power evidence",
            pdfValid, $"path={soak.ReportPath}; bytes={reportBytes.Length:N0}.");
        // Each helper reports through Check, so its results count toward Passed like the inline
        // checks.
        ValidateSystemDesignAuthority(prefix, Check);
        ValidateDesignSizing(Check);
        ValidateBuildingEnvironment(prefix, Check);
        ValidateMonitorProfiles(prefix, Check);

        // This is a second workspace, kept separate from the units workspace above. The plan is
        // cloned before the active topology is applied, so the plan used by the earlier checks
        // stays unmodified.
        var workspaceValidation = new PlantTestWorkspaceViewModel(
            _plans, _runner,
            new ValidationLicense(new[] { "SystemIntegration", "EngineeringTuning", "ReportExport" }),
            _localization, _topology);
        var topologyPlan = _plans.Clone(plan);
        PlantTestSystemDesign.Apply(topologyPlan, _topology.Active, includeMappings: true);
        // Any active condenser type other than WaterCooled maps to AirCooled.
        topologyPlan.CondenserType = _topology.Active.CondenserType == PlantCondenserType.WaterCooled
            ? PlantTestCondenserType.WaterCooled
            : PlantTestCondenserType.AirCooled;
        var topologyPackage = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(topologyPackage, topologyPlan, updateDesign: true);
        workspaceValidation.LoadProjectPlan(topologyPackage, string.Empty);
        workspaceValidation.RequiredProjectId = string.Empty;
        // Capacity is set to flow × heat capacity × (EWT − LWT) so that it matches the design
        // points before validating. For example, 60 kg/s × 4.186 × 5 K gives 1255.8 kW.
        workspaceValidation.FullLoadCapacityKw = workspaceValidation.EvaporatorFlowKgPerSecond * workspaceValidation.HeatCapacity
            * (workspaceValidation.EvaporatorEnteringCelsius - workspaceValidation.EvaporatorLeavingCelsius);
        ((System.Windows.Input.ICommand)workspaceValidation.ValidatePlanCommand).Execute(null);
        var activeCondenserType = _topology.Active.CondenserType == PlantCondenserType.WaterCooled
            ? PlantTestCondenserType.WaterCooled
            : PlantTestCondenserType.AirCooled;
        // The opposite condenser type is assigned to force a mismatch. The badge is read
        // immediately after each assignment with no command executed, so the check relies on the
        // setter refreshing the validation state and brush.
        workspaceValidation.CondenserType = activeCondenserType == PlantTestCondenserType.AirCooled
            ? PlantTestCondenserType.WaterCooled : PlantTestCondenserType.AirCooled;
        var mismatchBadge = workspaceValidation.ValidationStateDisplay == "Validation failed"
            && workspaceValidation.ValidationStatusBrush == "#C62828";
        workspaceValidation.CondenserType = activeCondenserType;
        var validBadge = workspaceValidation.ValidationStateDisplay == "Validated"
            && workspaceValidation.ValidationStatusBrush == "#2E7D32";
        Check("Plant Test validation badge changes from red to green after correcting condenser type",
            mismatchBadge && validBadge,
            $"mismatch={mismatchBadge}; corrected={validBadge}; active={activeCondenserType}; state={workspaceValidation.ValidationStateDisplay}; diagnostics={string.Join("; ", workspaceValidation.Diagnostics.Select(d => d.Message))}.");

        // Zero capacity makes the start command fail preflight. The shared _runner must then
        // report Failed, and after the capacity is restored and revalidated it must return to
        // Draft.
        var preflightCapacity = workspaceValidation.FullLoadCapacityKw;
        workspaceValidation.FullLoadCapacityKw = 0;
        ((System.Windows.Input.ICommand)workspaceValidation.StartRunCommand).Execute(null);
        var preflightExecutionFailed = _runner.Snapshot.State == PlantTestRunState.Failed;
        workspaceValidation.FullLoadCapacityKw = preflightCapacity;
        ((System.Windows.Input.ICommand)workspaceValidation.ValidatePlanCommand).Execute(null);
        var replayCorrected = _runner.Snapshot.State == PlantTestRunState.Draft
            && workspaceValidation.ValidationStateDisplay == "Validated";
        Check("Corrected Plant Test preflight returns to Draft instead of remaining locked Failed",
            preflightExecutionFailed && replayCorrected,
            $"failed={preflightExecutionFailed}; corrected={replayCorrected}; runner={_runner.Snapshot.State}; validation={workspaceValidation.ValidationStateDisplay}.");

        // The screenshot stays empty if rendering throws before the first primary image is
        // assigned.
        var screenshot = string.Empty;
        try
        {
            // RenderWorkspace takes the file name, tab index, language, unit system, dark-theme
            // flag, width and height. Tabs 0, 2 and 3 correspond to the plan, run and results file
            // names.
            var primaryScreenshots = new[]
            {
                RenderWorkspace(prefix + "_workspace_plan_dark.png", 0, "EN",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940),
                RenderWorkspace(prefix + "_workspace_run_dark.png", 2, "EN",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940),
                RenderWorkspace(prefix + "_workspace_results_dark.png", 3, "EN",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940)
            };
            foreach (var language in new[] { "EN", "FR", "DE", "ES", "ZH" })
                RenderWorkspace(prefix + "_building_" + language + ".png", 0, language,
                    SystemPointDisplayUnitSystem.Imperial, true, 1280, 900);
            var germanScreenshots = new[]
            {
                RenderWorkspace(prefix + "_workspace_plan_DE_dark.png", 0, "DE",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940),
                RenderWorkspace(prefix + "_workspace_run_DE_dark.png", 2, "DE",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940),
                RenderWorkspace(prefix + "_workspace_results_DE_dark.png", 3, "DE",
                    SystemPointDisplayUnitSystem.Engineering, true, 1500, 940)
            };
            var imperialScreenshot = RenderWorkspace(prefix + "_workspace_plan_imperial_dark.png", 0, "EN",
                SystemPointDisplayUnitSystem.Imperial, true, 1500, 940);
            screenshot = primaryScreenshots[0];
            var screenshots = primaryScreenshots.Concat(germanScreenshots).Append(imperialScreenshot).ToArray();
            RenderWorkspace(prefix + "_design_sizing.png", 0, "EN", SystemPointDisplayUnitSystem.Imperial, true, 1500, 940);
            var finalUiScreenshots = new List<string>();
            // Two themes × two sizes × three tabs gives twelve images, all in English with
            // Imperial units.
            foreach (var darkFinal in new[] { false, true })
                foreach (var (width, height, label) in new[] { (1070, 560, "default"), (1624, 720, "max") })
                    foreach (var tabIndex in new[] { 0, 2, 3 })
                        finalUiScreenshots.Add(RenderWorkspace($"{prefix}_final_{tabIndex}_{darkFinal}_{label}.png",
                            tabIndex, "EN", SystemPointDisplayUnitSystem.Imperial, darkFinal, width, height));
            // An image counts as fitting only when its file is larger than 10,000 bytes. This
            // check reads the length without first testing that the file exists.
            Check("Plant Test content fits default and maximized workspaces in both themes",
                finalUiScreenshots.All(path => new FileInfo(path).Length > 10_000),
                string.Join("; ", finalUiScreenshots));
            Check("Plan / Run / Results workspace renders in English, German, and Imperial display units",
                screenshots.All(path => File.Exists(path) && new FileInfo(path).Length > 10_000),
                string.Join("; ", screenshots));
        }
        catch (Exception ex)
        {
            // Any exception in rendering or checking records a single failed check with the
            // message, while checks already recorded inside the try are kept.
            Check("Plan / Run / Results workspace renders", false, ex.Message);
        }

        return new Phase10ValidationResult
        {
            Passed = failures.Count == 0,
            CapturedUtc = DateTime.UtcNow,
            Checks = checks,
            Failures = failures,
            Soak = soak,
            Thermal = thermal,
            WorkspaceScreenshot = screenshot
        };
    }

    /// <summary>
    /// The source plan is cloned and given one fixed phase, so the run's length and load do not
    /// depend on the phases the source plan defines.
    /// </summary>
    private static Phase10ThermalResult RunThermalNodeValidation(PlantTestPlan source)
    {
        // The runtime is disposed when the method returns, and the registry and foundation service
        // live only for this run.
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 256);
        var registry = new SystemPointRegistry();
        // The service is created only for what its constructor does with the registry and runtime;
        // the instance itself is discarded.
        _ = new SystemPointFoundationService(registry, runtime);
        var plan = Clone(source);
        plan.Phases = new List<PlantTestPhaseDefinition>
        {
            new()
            {
                // The phase is a 300 s step held at 100 percent load with enable requested, which
                // matches the 3000 cycles of 100 ms run below.
                Id = "design-load", Name = "Design-load validation",
                DurationSeconds = 300, LoadStartPercent = 100, LoadEndPercent = 100,
                EnableRequest = true, Interpolation = PlantTestInterpolation.Step
            }
        };
        // Short 20 s time constants let the evaporator return and condenser leaving responses
        // settle well inside the 300 s run.
        plan.ThermalResponse.EvaporatorReturnTimeConstantSeconds = 20;
        plan.ThermalResponse.CondenserLeavingTimeConstantSeconds = 20;
        // The local functions share this context by ref, so the snapshot stored at the end is what
        // Register reads. R is used for required mappings and O for optional ones; an optional
        // point may be null, which the reads below test for.
        var a = new PointContext { registry = registry, runtime = runtime };
        CompiledPlantTestPoint R(string value) => Point(value, ref a);
        CompiledPlantTestPoint O(string value) => OptionalPoint(value, ref a);
        void Write(CompiledPlantTestPoint point, double value) => Seed(point, value, ref a);
        double Register(CompiledPlantTestPoint point) => Read(point, ref a);
        var compiled = new CompiledPlantTestPlan(
            R(plan.PointMappings.EvaporatorEnteringTemperature), R(plan.PointMappings.EvaporatorLeavingTemperature),
            R(plan.PointMappings.EvaporatorFlowPercent), O(plan.PointMappings.RefrigerantLevelPercent),
            R(plan.PointMappings.EnableRequest), R(plan.PointMappings.ChillerReady),
            O(plan.PointMappings.CondenserEnteringTemperature), O(plan.PointMappings.CondenserLeavingTemperature),
            O(plan.PointMappings.CondenserFlowPercent), O(plan.PointMappings.AmbientTemperature),
            plan.ThermalResponse.UseVariableEvaporatorFlow);
        var owner = new OutputOwner("phase10-thermal-validation", OutputOwnerKind.PlantTest);
        // Each stimulus target must be claimed for this owner before the node runs. A refused
        // claim throws, using the diagnostic message when there is one.
        foreach (var claim in compiled.StimulusClaims)
            if (!runtime.Ownership.Activate(claim.Target, owner, claim.WriteMask, out var diagnostic))
                throw new InvalidOperationException(diagnostic?.Message ?? $"Could not claim {claim.Target}.");
        // Leaving temperature, 100 percent flow and 65 percent refrigerant level are seeded before
        // the first cycle.
        Write(compiled.EvaporatorLeaving, plan.Design.EvaporatorLeavingCelsius);
        Write(compiled.EvaporatorFlowPercent, 100);
        Write(compiled.RefrigerantLevelPercent, 65);
        // A fixed Unix-epoch start gives every run the same cycle timestamps, so results do not
        // depend on the wall clock.
        var start = DateTime.UnixEpoch;
        var node = new PlantTestRuntimeNode(plan, compiled, owner, start);
        runtime.ConfigureProgram(new[] { node });
        for (var index = 1; index <= 3000; index++) runtime.ExecuteCycle(start.AddMilliseconds(index * 100.0));
        // The snapshot is taken once, after the last cycle, and every read below comes from it.
        a.snapshot = runtime.CaptureRegisterSnapshot();
        var senseBefore = Register(compiled.EvaporatorEntering);
        var flow = Register(compiled.EvaporatorFlowPercent);
        // The condenser reading is taken only for non-air-cooled plans with a mapped point;
        // otherwise it stays null.
        var condenserLeaving = plan.CondenserType != PlantTestCondenserType.AirCooled
            && compiled.CondenserLeaving != null ? Register(compiled.CondenserLeaving) : (double?)null;
        // A missing ambient point gives NaN. Every comparison with NaN is false, so the ambient
        // check in stimuliPassed then fails.
        var ambient = compiled.Ambient == null ? double.NaN : Register(compiled.Ambient);
        var enable = Register(compiled.EnableRequest) > 0.5;
        var metrics = runtime.GetMetrics();
        // EWT must settle within 0.25 °C of the design entering value, with no failed cycles and
        // no node error.
        var thermalPassed = Math.Abs(senseBefore - plan.Design.EvaporatorEnteringCelsius) <= 0.25
            && metrics.FailedCycles == 0 && string.IsNullOrWhiteSpace(node.LastError);
        // Air-cooled plans skip the condenser check. For other plans the value is dereferenced, so
        // a water-cooled plan needs a mapped condenser leaving point.
        var heatRemovalPassed = plan.CondenserType == PlantTestCondenserType.AirCooled
            || Math.Abs(condenserLeaving!.Value - plan.Design.CondenserLeavingCelsius) <= 0.2;
        // Flow and ambient must each be within 0.2 of their targets, enable must read above 0.5,
        // and the ownership service must report no diagnostics.
        var stimuliPassed = Math.Abs(flow - 100) <= 0.2 && heatRemovalPassed
            && Math.Abs(ambient - plan.Design.AmbientCelsius) <= 0.2 && enable
            && runtime.Ownership.GetDiagnostics().Count == 0;
        return new Phase10ThermalResult(thermalPassed, stimuliPassed, 3000, metrics.FailedCycles,
            senseBefore, flow, condenserLeaving, ambient, enable, node.LastError);
    }
}
