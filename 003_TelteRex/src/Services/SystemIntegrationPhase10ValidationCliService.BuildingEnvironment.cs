/*
 * Runs named self-checks of the shared-building thermal environment in plant tests and reports
 * each one through the add callback as a name, a pass flag and a detail string.
 * ValidateBuildingEnvironment builds one reference plan in which the tested chiller shares a
 * building loop with other chillers. It then exercises the building model directly, plan cloning,
 * project capture and restore, legacy JSON, preflight validation and the workspace view model. It
 * passes that view model to two further checks and the plan to ValidateBuildingRuntime. The
 * runtime check drives a runtime node cycle by cycle, feeds the samples to an evaluator and an
 * evidence writer, and ends by writing a result and a PDF report. Each variant is made on a clone
 * of the reference plan rather than on the plan itself.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using TelteRex.ViewModels;
using PidLab;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Every check calls add with a fixed name, a boolean outcome and a formatted detail. prefix is
    /// not used here and is only passed on to the follow-on checks, where the runtime check uses it
    /// to name the evidence output.
    /// </summary>
    private void ValidateBuildingEnvironment(string prefix, Action<string, bool, string> add)
    {
        var plan = PlantTestPlanService.CreateDefaultPlan();
        // 7,033.7 kW is 2,000 TR. The entering and leaving temperatures set a 10 K design delta-T,
        // and the flow is derived to match it: capacity / (10 K × cp) gives the mass flow that
        // carries full capacity across 10 K.
        plan.Design.FullLoadCapacityKw = 7_033.7056841334;
        plan.Design.EvaporatorLeavingCelsius = 6.67;
        plan.Design.EvaporatorEnteringCelsius = 16.67;
        plan.Design.EvaporatorFlowKgPerSecond = plan.Design.FullLoadCapacityKw
            / (10 * plan.Fluid.HeatCapacityKjPerKgK);
        // The building is three machines' worth of load and flow. The other chillers supply the
        // remaining two machines' worth, so at equal percentages the machine plus the others
        // exactly meet demand. The building starts at 6.67 °C supply and 10.67 °C return, a 4 K
        // difference.
        plan.BuildingEnvironment = new PlantTestBuildingEnvironment
        {
            Enabled = true,
            DesignLoadKw = plan.Design.FullLoadCapacityKw * 3,
            WaterVolumeM3 = 300,
            FlowKgPerSecond = plan.Design.EvaporatorFlowKgPerSecond * 3,
            InitialSupplyCelsius = 6.67,
            InitialReturnCelsius = 10.67,
            SupplySetpointCelsius = 6.67,
            OtherChillersCapacityKw = plan.Design.FullLoadCapacityKw * 2,
            OtherChillersFlowKgPerSecond = plan.Design.EvaporatorFlowKgPerSecond * 2
        };
        // One constant 900-second phase holds the building load and the other chillers at 40% with
        // a step profile.
        plan.Phases = [new PlantTestPhaseDefinition
        {
            Id = "shared", Name = "Two of five compressors in a shared plant",
            DurationSeconds = 900, LoadStartPercent = 40, LoadEndPercent = 40,
            OtherChillersStartPercent = 40, OtherChillersEndPercent = 40,
            EnableRequest = true, Interpolation = PlantTestInterpolation.Step
        }];
        // The machine band of 35–45 brackets the 40% contribution the machine should make. The
        // building criterion has Watch severity, which the unmet-supply check in
        // ValidateBuildingRuntime relies on.
        plan.AcceptanceCriteria =
        [
            new PlantTestCriterionDefinition
            {
                Id = "machine", Name = "Machine cooling contribution",
                Kind = PlantTestCriterionKind.MachineCoolingWithinBand,
                Minimum = 35, Maximum = 45, RequiredPassPercent = 95
            },
            new PlantTestCriterionDefinition
            {
                Id = "building", Name = "Building supply temperature",
                Kind = PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand,
                Tolerance = 0.56, RequiredPassPercent = 95,
                Severity = PlantTestCriterionSeverity.Watch
            }
        ];

        var evaporatorFlow = plan.Design.EvaporatorFlowKgPerSecond;
        _ = plan.Fluid.HeatCapacityKjPerKgK;
        // Example: machineLoad = 7,033.7 × 0.40 = 2,813.5 kW, and buildingLoad = 21,101.1 × 0.40 =
        // 8,440.5 kW, the 2,400 TR named in the first check.
        var machineLoad = plan.Design.FullLoadCapacityKw * 0.40;
        var buildingLoad = plan.BuildingEnvironment.DesignLoadKw * 0.40;

        // Balance trace: the machine flow across the 10.67→6.67 °C, 4 K difference carries 4/10 of
        // capacity, or 2,813.5 kW. The other chillers at 40% of twice capacity give 5,627 kW.
        // Together that is 8,440.5 kW, equal to the load, so the check requires zero net heat and
        // unchanged temperatures.
        var balanced = new PlantTestBuildingModel(plan)
            .Advance(600, buildingLoad, evaporatorFlow, 10.67, 6.67, 40);
        add(
            "Building: two compressors plus other chillers balance 2400 TR demand",
            Math.Abs(balanced.NetHeatKw) < 1E-6
            && Math.Abs(balanced.SupplyCelsius - 6.67) < 1E-6
            && Math.Abs(balanced.ReturnCelsius - 10.67) < 1E-6,
            $"machine={balanced.MachineCoolingKw:0.###}; others={balanced.OtherCoolingKw:0.###}; load={buildingLoad:0.###} kW; supply={balanced.SupplyCelsius:0.###} C.");

        // With the other chillers at 0%, only about 2,813 kW meets the 8,440 kW demand, so storage
        // must warm. With a load of 0.75 × 2,813 kW = 2,110 kW and the machine alone, storage must
        // cool. The midpoint of 8.67 °C is the mean of the initial 10.67 and 6.67.
        var deficit = new PlantTestBuildingModel(plan)
            .Advance(600, buildingLoad, evaporatorFlow, 10.67, 6.67, 0);
        var full = new PlantTestBuildingModel(plan)
            .Advance(600, machineLoad * 0.75, evaporatorFlow, 10.67, 6.67, 0);
        var midpoint = 8.67;
        add(
            "Building: deficit warms storage while partial-machine surplus cools storage",
            deficit.StoredEnergyChangeKj > 0
            && full.StoredEnergyChangeKj < 0
            && (deficit.SupplyCelsius + deficit.ReturnCelsius) / 2.0 > midpoint
            && (full.SupplyCelsius + full.ReturnCelsius) / 2.0 < midpoint,
            $"deficit={deficit.NetHeatKw:0.###} kW; surplus={full.NetHeatKw:0.###} kW.");

        // The same deficit run with twice the water volume. The check doubles the larger tank's
        // mean rise and compares it with the smaller tank's rise to 1E-9, so the mean rise must be
        // exactly inversely proportional to volume.
        var larger = _plans.Clone(plan);
        larger.BuildingEnvironment.WaterVolumeM3 *= 2;
        var largerRun = new PlantTestBuildingModel(larger)
            .Advance(600, buildingLoad, evaporatorFlow, 10.67, 6.67, 0);
        add(
            "Building: doubling water volume halves the mean temperature rise",
            Math.Abs((((largerRun.SupplyCelsius + largerRun.ReturnCelsius) / 2.0) - midpoint) * 2
                     - (((deficit.SupplyCelsius + deficit.ReturnCelsius) / 2.0) - midpoint)) < 1E-9,
            $"300 m3 mean={(deficit.SupplyCelsius + deficit.ReturnCelsius) / 2.0:0.######}; 600 m3 mean={(largerRun.SupplyCelsius + largerRun.ReturnCelsius) / 2.0:0.######} C.");

        // A 10-second run with zero machine flow across 15/5 °C must report exactly zero machine
        // cooling. The cloned plan then sets the building flow equal to the machine flow, and its
        // machine entering temperature at 40% is compared with a fixed expected value.
        var noFlow = new PlantTestBuildingModel(plan).Advance(10, buildingLoad, 0, 15, 5, 0);
        var noFlowPlan = _plans.Clone(plan);
        noFlowPlan.BuildingEnvironment.FlowKgPerSecond = evaporatorFlow;
        var mixed = new PlantTestBuildingModel(noFlowPlan)
            .MachineEntering(evaporatorFlow, 40);
        add(
            "Building: zero machine flow delivers no cooling; primary excess mixes return",
            noFlow.MachineCoolingKw == 0 && Math.Abs(mixed - 8.003333333333332) < 1E-9,
            $"zero-flow cooling={noFlow.MachineCoolingKw}; mixed EWT={mixed:0.######} C.");

        // One 3,600-second step and 3,600 one-second steps must reach the same supply temperature
        // to 1E-8. Any error that depends on step size would show here. Both paths must also keep
        // the energy residual under 1E-4 kJ.
        var oneStep = new PlantTestBuildingModel(plan)
            .Advance(3_600, buildingLoad, evaporatorFlow, 10.67, 6.67, 0);
        var stepped = new PlantTestBuildingModel(plan);
        // Declared nullable for the loop. The loop always runs, so the null-forgiving use below
        // holds.
        PlantTestBuildingSample? final = null;
        for (var second = 0; second < 3_600; ++second)
        {
            final = stepped.Advance(1, buildingLoad, evaporatorFlow, 10.67, 6.67, 0);
        }
        add(
            "Building: timestep independence and conserved thermal energy",
            Math.Abs(final!.SupplyCelsius - oneStep.SupplyCelsius) < 1E-8
            && Math.Abs(final.EnergyBalanceResidualKj) < 1E-4
            && Math.Abs(oneStep.EnergyBalanceResidualKj) < 1E-4,
            $"delta={final.SupplyCelsius - oneStep.SupplyCelsius:E3} C; residual={final.EnergyBalanceResidualKj:E3} kJ.");

        // Both initial temperatures are set to the supply setpoint. A zero-second advance with the
        // other chillers at 100% must then give zero other cooling, because the water is already
        // at their target.
        var satisfied = _plans.Clone(plan);
        satisfied.BuildingEnvironment.InitialReturnCelsius =
            satisfied.BuildingEnvironment.SupplySetpointCelsius;
        satisfied.BuildingEnvironment.InitialSupplyCelsius =
            satisfied.BuildingEnvironment.SupplySetpointCelsius;
        var fromCoolerLeaving = new PlantTestBuildingModel(satisfied)
            .Advance(0, 0, evaporatorFlow, 6.67, 6.67, 100);
        add(
            "Building: other chillers cannot cool water below their supply target",
            fromCoolerLeaving.OtherCoolingKw == 0,
            $"other cooling={fromCoolerLeaving.OtherCoolingKw} kW at target.");
        // Condenser rejection must equal machine cooling plus the 500 kW compressor input exactly.
        // The 8,440 kW building demand must play no part in it.
        add("Building: condenser rejection uses only tested-machine cooling and compressor input",
            Math.Abs(PlantThermalModel.MachineHeatRejectionKw(
                plan, machineLoad, 500) - machineLoad - 500) < 1E-9,
            $"machine cooling={machineLoad:0.###}; compressor input=500 kW; building demand={buildingLoad:0.###} kW.");

        // A clone is captured into a fresh package and the machine fingerprint is recorded. The
        // building load is then raised 10% and the plan is captured again. The fingerprint must
        // stay unchanged, and the restored plan must carry the new building load, the
        // other-chiller schedule, the original machine capacity and schema 10.3.
        var exchanged = _plans.Clone(plan);
        var buildingPackage = new SystemIntegrationProjectPackage
        {
            SystemDesign = new ProjectSystemDesign()
        };
        ProjectSystemDesignService.CaptureTest(buildingPackage, exchanged, true);
        var machineFingerprint = buildingPackage.SystemDesign.Fingerprint;
        exchanged.BuildingEnvironment.DesignLoadKw *= 1.1;
        ProjectSystemDesignService.CaptureTest(buildingPackage, exchanged, true);
        var restored = ProjectSystemDesignService.RestoreTest(buildingPackage);
        add("Building: portable test scenario round-trips without changing machine design",
            machineFingerprint == buildingPackage.SystemDesign.Fingerprint
            && restored.BuildingEnvironment.DesignLoadKw
            == exchanged.BuildingEnvironment.DesignLoadKw
            && restored.Phases[0].OtherChillersEndPercent == 40
            && restored.Design.FullLoadCapacityKw == plan.Design.FullLoadCapacityKw
            && restored.SchemaVersion == "10.3",
            $"machine={restored.Design.FullLoadCapacityKw:0.###}; building={restored.BuildingEnvironment.DesignLoadKw:0.###}; schema={restored.SchemaVersion}.");

        // The JSON holds only a schema version. The check reads
        // legacy.BuildingEnvironment.Enabled, so deserialization must supply a non-null, disabled
        // default environment.
        const string oldPlanJson = """{"schemaVersion":"10.0"}""";
        var legacy = JsonSerializer.Deserialize<PlantTestPlan>(oldPlanJson)!;
        add("Building: old plans retain machine-only behavior",
            !legacy.BuildingEnvironment.Enabled && legacy.SchemaVersion == "10.0",
            "Missing environment defaults to disabled.");

        // Two faults go into one clone, a zero volume and a 101% end percent. Both codes must
        // appear in the same diagnostics, so preflight must report every fault rather than
        // stopping at the first.
        var invalidCandidate = _plans.Clone(plan);
        invalidCandidate.BuildingEnvironment.WaterVolumeM3 = 0;
        invalidCandidate.Phases[0].OtherChillersEndPercent = 101;
        var invalidCodes = _plans.Validate(
                invalidCandidate,
                null,
                null,
                null).Diagnostics.Select(d => d.Code).ToArray();
        add("Building: preflight rejects invalid storage and other-chiller schedule",
            invalidCodes.Contains("InvalidBuildingStorage")
            && invalidCodes.Contains("InvalidOtherChillerSchedule"),
            string.Join(", ", invalidCodes));

        // The view model is loaded from buildingPackage, so its building load is the 10%-raised
        // value from exchanged, not the value from plan.
        var viewModel = new PlantTestWorkspaceViewModel(
            _plans, _runner,
            new ValidationLicense(new[]
            {
                "SystemIntegration",
                "EngineeringTuning",
                "ReportExport"
            }),
            _localization, _topology);
        viewModel.LoadProjectPlan(buildingPackage, string.Empty, true);
        // Each display property is read in Imperial units and written straight back. The
        // underlying SI values must survive to 1E-9, so any lossy rounding in a display setter
        // would fail this check.
        viewModel.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
        var displayedVolume = viewModel.BuildingVolumeDisplay;
        viewModel.BuildingVolumeDisplay = displayedVolume;
        var displayedDemand = viewModel.BuildingLoadDisplay;
        viewModel.BuildingLoadDisplay = displayedDemand;
        var displayedReturn = viewModel.BuildingInitialReturnDisplay;
        viewModel.BuildingInitialReturnDisplay = displayedReturn;
        var displayedFlow = viewModel.BuildingFlowDisplay;
        viewModel.BuildingFlowDisplay = displayedFlow;
        add("Building: Imperial edits retain canonical SI values",
            Math.Abs(viewModel.BuildingEnvironment.WaterVolumeM3 - 300) < 1E-9
            && Math.Abs(viewModel.BuildingEnvironment.DesignLoadKw - exchanged.BuildingEnvironment.DesignLoadKw) < 1E-9
            && Math.Abs(viewModel.BuildingEnvironment.InitialReturnCelsius - 10.67) < 1E-9
            && Math.Abs(viewModel.BuildingEnvironment.FlowKgPerSecond - plan.BuildingEnvironment.FlowKgPerSecond) < 1E-9,
            $"volume={displayedVolume:0.###} gal; demand={displayedDemand:0.###} TR; return={displayedReturn:0.###} F; flow={displayedFlow:0.###} lb/s.");

        // The same command is run in machine-only mode and then in building mode. The machine
        // profile must enable the evaporator delta criterion and no building supply criterion, and
        // the building profile must reverse that. Both captures must keep the machine capacity and
        // the raised building load.
        viewModel.BuildingEnabled = false;
        viewModel.UseEnvironmentAcceptanceCommand.Execute(null);
        var machineProfile = viewModel.CaptureProjectPlan();
        viewModel.BuildingEnabled = true;
        viewModel.UseEnvironmentAcceptanceCommand.Execute(null);
        var buildingProfile = viewModel.CaptureProjectPlan();
        add("Building: acceptance profile switches both ways without changing machine design",
            machineProfile.AcceptanceCriteria.Any(c => c.Enabled
                        && c.Kind == PlantTestCriterionKind.EvaporatorDeltaWithinBand)
            && machineProfile.AcceptanceCriteria.All(c => !c.Enabled
                        || c.Kind != PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand)
            && buildingProfile.AcceptanceCriteria.All(c => !c.Enabled
                        || c.Kind != PlantTestCriterionKind.EvaporatorDeltaWithinBand)
            && buildingProfile.AcceptanceCriteria.Any(c => c.Enabled
                        && c.Kind == PlantTestCriterionKind.MachineCoolingWithinBand)
            && machineProfile.Design.FullLoadCapacityKw == buildingProfile.Design.FullLoadCapacityKw
            && buildingProfile.BuildingEnvironment.DesignLoadKw
               == exchanged.BuildingEnvironment.DesignLoadKw,
            "Explicit mode acceptance changes criteria, preserving machine and building design values.");

        // An evaporator delta criterion added to a building-enabled plan must produce an
        // Error-severity BuildingAcceptanceRequired diagnostic.
        var invalidBuildingAcceptance = _plans.Clone(plan);
        invalidBuildingAcceptance.AcceptanceCriteria.Add(new()
        {
            Id = "invalid-shared-delta",
            Kind = PlantTestCriterionKind.EvaporatorDeltaWithinBand
        });
        var invalidBuildingAcceptancePreflight = _plans.Validate(
            invalidBuildingAcceptance, null, null, null);
        add("Building: preflight rejects attributing whole-building load to machine delta-T",
            invalidBuildingAcceptancePreflight.Diagnostics.Any(d =>
                d.Code == "BuildingAcceptanceRequired"
                && d.Severity == PlantTestDiagnosticSeverity.Error),
            "The old applied-load evaporator delta cannot silently pass or fail a shared-building test.");

        // The follow-on checks get the view model as left here: building mode enabled and Imperial
        // units selected.
        ValidateBuildingMachineDesign(viewModel, prefix, add);
        ValidateBuildingFlowSetup(viewModel, prefix, add);
        ValidateBuildingRuntime(prefix, plan, add);
    }

    /// <summary>
    /// Runs the building plan through the runtime service instead of calling the building model
    /// directly. It simulates 600 seconds, evaluates acceptance, tests pause, resume and a long
    /// step, and writes evidence, a result and a PDF.
    /// </summary>
    private void ValidateBuildingRuntime(
        string prefix,
        PlantTestPlan plan,
        Action<string, bool, string> add)
    {
        // Cloned so the water-cooled condenser and the extra criterion do not change the caller's
        // plan.
        plan = _plans.Clone(plan);
        plan.CondenserType = PlantTestCondenserType.WaterCooled;
        // The condenser criterion uses a 0.25 tolerance with 180 seconds of settling. The later
        // check requires it to pass with 9,999 kW of whole monitored power in every sample.
        plan.AcceptanceCriteria.Add(new()
        {
            Id = "machine-condenser",
            Name = "Tested-machine condenser heat",
            Kind = PlantTestCriterionKind.CondenserDeltaWithinBand,
            Tolerance = 0.25,
            SettlingSeconds = 180
        });
        using var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromSeconds(1), 256);
        var registry = new SystemPointRegistry();
        // Constructed only for its effect of populating the registry on this runtime. The instance
        // is not kept.
        _ = new SystemPointFoundationService(registry, runtime);
        // Resolves a mapped point id into a compiled point and throws if either the definition or
        // the Modbus binding is missing. Addresses of 40001 and above are converted to zero-based
        // offsets, so 40001 becomes 0 and 40123 becomes 122. Lower addresses are used as offsets
        // unchanged.
        CompiledPlantTestPoint Point(string value)
        {
            var id = new SystemPointId(value);
            if (!registry.TryGetDefinition(id, out var point)
                || !registry.TryGetModbusBinding(id, out var binding))
            {
                throw new InvalidOperationException("Missing fixture point: " + value);
            }

            return new CompiledPlantTestPoint(
                id,
                point.DisplayName,
                new RegisterTarget(
                    point.DeviceId,
                    binding.RegisterAddress >= 40001
                        ? binding.RegisterAddress - 40001
                        : binding.RegisterAddress),
                binding.Encoding,
                binding.BitIndex);
        }

        // Queues an external write of the value, encoded with the point's encoding and bit index
        // and the legacy polynomial temperature profile, and tagged with the fixture source name.
        void Seed(CompiledPlantTestPoint point, double value) =>
            runtime.QueueExternalWrite(
                point.Target.DeviceId,
                point.Target.RegisterOffset,
                NamedPointRegisterCodec.Encode(
                    value, point.Encoding, point.BitIndex, 0,
                    IoTemperatureProfile.LegacyPolynomial),
                "BuildingFixture");

        // The unused point slots are passed as null.
        var compiled = new CompiledPlantTestPlan(
            Point(plan.PointMappings.EvaporatorEnteringTemperature),
            Point(plan.PointMappings.EvaporatorLeavingTemperature),
            Point(plan.PointMappings.EvaporatorFlowPercent), null,
            Point(plan.PointMappings.EnableRequest),
            Point(plan.PointMappings.ChillerReady),
            Point(plan.PointMappings.CondenserEnteringTemperature),
            Point(plan.PointMappings.CondenserLeavingTemperature),
            null, null, true);
        // Activates every stimulus claim for the plant-test owner before the node is configured.
        // The out results are discarded.
        var owner = new OutputOwner("building-fixture", OutputOwnerKind.PlantTest);
        foreach (var claim in compiled.StimulusClaims)
        {
            runtime.Ownership.Activate(
                claim.Target, owner, claim.WriteMask, out _);
        }

        // The seeded values match the building's initial return and supply temperatures at full
        // flow.
        Seed(compiled.EvaporatorEntering, 10.67);
        Seed(compiled.EvaporatorLeaving, 6.67);
        Seed(compiled.EvaporatorFlowPercent, 100);
        // Starts at the Unix epoch. The constant 500 is the compressor input that the later
        // rejection check subtracts.
        var node = new PlantTestRuntimeNode(
            plan, compiled, owner, DateTime.UnixEpoch, () => 500);
        runtime.ConfigureProgram([node]);
        var evaluator = new PlantTestEvaluator(plan);
        var samples = new List<PlantTestSample>();
        using var evidence = new PlantTestEvidenceWriter(
            plan, "building-validation", prefix + "_building_evidence");
        // Runs 601 cycles, one per simulated second from 0 to 600 inclusive. After each sample is
        // recorded, the leaving temperature is reseeded 4 K below the machine entering
        // temperature, so the next cycle sees the machine holding a 4 K delta.
        for (var second = 0; second <= 600; ++second)
        {
            runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(second));
            var snapshot = node.Snapshot;
            // Building is non-null because the plan's environment is enabled.
            var building = snapshot.Building!;
            var sample = new PlantTestSample(
                DateTime.UnixEpoch.AddSeconds(second), second,
                "shared", plan.Phases[0].Name, second,
                snapshot.LoadPercent, snapshot.LoadKw, true, true,
                snapshot.EvaporatorFlowPercent, plan.Design.EvaporatorFlowKgPerSecond,
                double.NaN, building.MachineEnteringCelsius, 6.67, 6.67,
                100, snapshot.CondenserEnteringCelsius,
                snapshot.CondenserLeavingCelsius, 35, 9999,
                0, 0, 0, 0, false, false, default,
                false, 0, 0, double.NaN, false,
                0, 0, double.NaN, double.NaN, double.NaN,
                building);
            evaluator.Observe(sample);
            samples.Add(sample);
            evidence.WriteSample(sample);
            Seed(compiled.EvaporatorLeaving,
                building.MachineEnteringCelsius - 4d);
        }

        // The node's load must be 40% of the building design load, 8,440.5 kW, not the machine's
        // 2,813.5 kW, and the flow must stay at 100%.
        add("Building: production thermal node uses building demand and preserves machine flow",
            runtime.GetMetrics().FailedCycles == 0
            && Math.Abs(node.Snapshot.LoadKw
                - plan.BuildingEnvironment.DesignLoadKw * 0.4) < 1E-6
            && Math.Abs(node.Snapshot.EvaporatorFlowPercent - 100d) < 1E-6
            && node.Snapshot.Building!.MachineCoolingKw > 0,
            $"load={node.Snapshot.LoadKw:0.###} kW; flow={node.Snapshot.EvaporatorFlowPercent:0.###}%; failed cycles={runtime.GetMetrics().FailedCycles}.");
        // Materialized once and reused by the next two checks and by the final run result.
        var balanced = evaluator.CreateResults(true).ToList();
        add("Building: water-cooled runtime and condenser acceptance exclude other equipment power",
            Math.Abs(node.Snapshot.Building!.MachineHeatRejectionKw
                     - node.Snapshot.Building.MachineCoolingKw - 500) < 1E-6
            && balanced.Single(c => c.Id == "machine-condenser").Outcome == PlantTestOutcome.Pass,
            $"rejection={node.Snapshot.Building!.MachineHeatRejectionKw:0.###} kW; compressor=500 kW; whole monitored power=9999 kW.");
        add("Building: machine and building acceptance pass independently at balance",
            balanced.All(c => c.Outcome == PlantTestOutcome.Pass),
            string.Join("; ", balanced.Select(c => $"{c.Id}={c.Outcome} ({c.PassPercent:0.###}%)")));

        // A simulated unmet supply schedule must Watch, not Fail otherwise useful cooling.
        var unmetEvaluator = new PlantTestEvaluator(plan);
        // Only this one copied sample is observed, with supply at 14 °C, far outside 6.67 ± 0.56
        // °C. The building pass percent therefore falls below 95%, and Watch severity must turn
        // that into Watch while the machine criterion still passes.
        var unmetSample = samples[^1] with
        {
            Building = samples[^1].Building! with { SupplyCelsius = 14 }
        };
        unmetEvaluator.Observe(unmetSample);
        var unmet = unmetEvaluator.CreateResults(true);
        add("Building: unmet supply yields Watch without failing useful machine cooling",
            unmet.Single(c => c.Id == "machine").Outcome == PlantTestOutcome.Pass
            && unmet.Single(c => c.Id == "building").Outcome == PlantTestOutcome.Watch,
            string.Join("; ", unmet.Select(c => $"{c.Id}={c.Outcome}")));

        // Pause holds the stimulus, resume excludes the paused interval, and a
        // long step advances the thermal integrator completely.
        var beforePause = node.Snapshot.Building;
        // The cycles at 601 and 700 run while paused. The building snapshot must stay equal to the
        // one taken before the pause.
        node.IsPaused = true;
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(601));
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(700));
        add("Building: pause preserves thermal storage",
            node.Snapshot.Building == beforePause,
            "Paused stimulus is held without advancing storage.");
        // Elapsed time must be 601 s: the 600 s of the run plus the one second from 700 to 701.
        // The paused interval is not counted.
        node.IsPaused = false;
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(701));
        add("Building: resume excludes paused duration",
            Math.Abs(node.Snapshot.ElapsedSeconds - 601) < 1E-6,
            $"elapsed={node.Snapshot.ElapsedSeconds:0.###} s.");
        // The 10-second gap from 701 to 711 must change storage by exactly net heat × 10 to 1E-4
        // kJ, so the whole gap is integrated in one cycle.
        var previousStorage = node.Snapshot.Building!.StoredEnergyChangeKj;
        runtime.ExecuteCycle(DateTime.UnixEpoch.AddSeconds(711));
        var afterLongStep = node.Snapshot.Building!;
        add("Building: a long deterministic step preserves elapsed thermal energy",
            Math.Abs(afterLongStep.StoredEnergyChangeKj - previousStorage
                - afterLongStep.NetHeatKw * 10) < 1E-4,
            $"10-second energy change={afterLongStep.StoredEnergyChangeKj - previousStorage:0.######} kJ.");

        // Flushed before the result is built and the report reads the evidence back, so the sample
        // file is complete.
        evidence.Flush();
        var result = new PlantTestRunResult
        {
            RunId = "building-validation", PlanName = plan.Name,
            DurationSeconds = 600, SampleCount = samples.Count,
            Criteria = balanced, Outcome = evaluator.GetOverallOutcome(true),
            EvidenceDirectory = evidence.EvidenceDirectory,
            SamplesPath = evidence.SamplesPath,
            KeyedSignalsPath = evidence.KeyedSignalsPath,
            StartedUtc = DateTime.UnixEpoch,
            EndedUtc = DateTime.UnixEpoch.AddSeconds(600),
            CompletionReason = "Deterministic shared-building validation"
        };
        evidence.WriteResult(result);
        // Loading the report evidence must return all 601 samples with finite building supply and
        // machine cooling values. Every residual must be below 0.001 kJ, and the PDF file must
        // exist.
        var pdf = _reports.SavePdf(plan, result);
        var report = PlantTestReportEvidence.Load(result);
        add("Building: CSV and PDF retain environment temperatures and energy balance",
            report.Samples.Count == samples.Count
            && report.Samples.All(s =>
                double.IsFinite(s.BuildingSupplyCelsius)
                && double.IsFinite(s.MachineCoolingKw))
            && report.Samples.Max(s => Math.Abs(s.EnergyBalanceResidualKj)) < 0.001
            && File.Exists(pdf),
            pdf);
    }
}
