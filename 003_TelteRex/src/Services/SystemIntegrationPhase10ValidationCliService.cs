/*
 * Checks how a campus (building) environment is sized and given its temperatures from the
 * chiller's machine design, and supplies a campus flow fixture plan. One validation method walks a
 * single shared workspace view model through a fixed sequence: seed a plan from a 88/74 F design,
 * show it in Imperial units, apply a warmer design, switch projects, make custom edits, save and
 * reload, repair a legacy plan, cycle units and check an incomplete design. Every step reports
 * through the `add` callback as a name, a pass flag and a detail string. The view model keeps its
 * state between steps, so each check depends on the ones before it.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    private const string Command = "--validate-system-integration-phase10";
    private readonly PlantTestPlanService _plans;
    private readonly PlantTestReportService _reports;
    private readonly PlantTestRunnerService _runner;
    private readonly SystemPointRegistry _registry;
    private readonly ILocalizationService _localization;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly VisualIntegrationGraphService _graph;
    private readonly SystemPointFoundationService _foundation;
    private readonly SystemSignalRegistry _systemSignals;
    private readonly PlantControlQualityMonitorService _monitor;
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Runs the campus checks in order on the one `vm`. Files are written under `prefix`. Each
    /// check calls `add(name, passed, detail)`, and a failed check does not stop the later ones.
    /// </summary>
    private void ValidateBuildingMachineDesign(PlantTestWorkspaceViewModel vm, string prefix, Action<string, bool, string> add)
    {
        var cold = new PlantTestPlan { Design = new PlantTestDesignDefinition
        {
            FullLoadCapacityKw = 1406.74113682668,
            EvaporatorEnteringCelsius = Fahrenheit(88),
            EvaporatorLeavingCelsius = Fahrenheit(74),
            EvaporatorFlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(95.833, SystemPointDisplayUnitSystem.Imperial),
        }};
        cold.BuildingEnvironment.Enabled = true;
        // The seeded building values below are read only from this clone, so the check expects
        // cloning an enabled plan to fill the campus from the design.
        cold = _plans.Clone(cold);
        var building = cold.BuildingEnvironment;
        // Expects a campus three times the machine: 1406.74113682668 kW × 3 = 4220.22341048004 kW,
        // and three times the design flow. The water volume must equal that flow held for 600 s,
        // divided by the design water density in kg/m3.
        add("Campus design: 400 TR 88/74 F machine seeds matching temperatures and larger campus", building.UseMachineDesignTemperatures
            && !building.InitializeFromMachineDesign && IsClose(building.DesignLoadKw, 4220.22341048004)
            && IsClose(building.FlowKgPerSecond, 3 * cold.Design.EvaporatorFlowKgPerSecond)
            && IsClose(building.WaterVolumeM3, building.FlowKgPerSecond * 600 / cold.Design.Sizing.WaterDensityKgPerM3)
            && IsClose(building.InitialSupplyCelsius, Fahrenheit(74)) && IsClose(building.InitialReturnCelsius, Fahrenheit(88)) && IsClose(building.SupplySetpointCelsius, Fahrenheit(74)),
            $"campus={building.DesignLoadKw / AssemblyDesignReviewService.KwPerTon:0.###} TR; initial supply/return/target=74/88/74 F; volume={building.WaterVolumeM3:0.###} m3.");
        var coldProject = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(coldProject, cold, true);
        // Kept so a later check can prove that loading packages into the view model never changes
        // the stored machine fingerprint.
        var coldFingerprint = coldProject.SystemDesign.Fingerprint;
        vm.LoadProjectPlan(coldProject, string.Empty, true);
        // Set after loading so the display properties below are read in degrees Fahrenheit.
        vm.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
        add("Campus design: shared Imperial view shows 74/88/74 F with temperature link",
            IsClose(vm.BuildingInitialSupplyDisplay, 74) && IsClose(vm.BuildingInitialReturnDisplay, 88)
            && IsClose(vm.BuildingSetpointDisplay, 74) && vm.UseMachineDesignTemperatures
            && vm.IsBuildingTemperatureReadOnly && string.IsNullOrEmpty(vm.BuildingTemperatureReview), vm.BuildingMachineDesignSummary);
        // The warm design is 12 C entering and 7 C leaving, at twice the capacity (2813.48 kW).
        // Only the linked temperatures should move. The campus load, flow and volume must keep the
        // cold values captured in `building`.
        var warm = _plans.Clone(cold);
        warm.Design.EvaporatorEnteringCelsius = 12;
        warm.Design.EvaporatorLeavingCelsius = 7;
        warm.Design.FullLoadCapacityKw *= 2;
        var warmProject = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(warmProject, warm, true);
        vm.RefreshSystemDesign(warmProject);
        var warmEdited = vm.CaptureProjectPlan();
        add("Campus design: linked temperatures follow design edits without resizing campus",
            IsClose(warmEdited.BuildingEnvironment.InitialSupplyCelsius, 7) && IsClose(warmEdited.BuildingEnvironment.InitialReturnCelsius, 12)
            && IsClose(warmEdited.BuildingEnvironment.SupplySetpointCelsius, 7) && IsClose(warmEdited.BuildingEnvironment.DesignLoadKw, building.DesignLoadKw)
            && IsClose(warmEdited.BuildingEnvironment.FlowKgPerSecond, building.FlowKgPerSecond) && IsClose(warmEdited.BuildingEnvironment.WaterVolumeM3, building.WaterVolumeM3),
            "Shared design changed to 12/7 C and twice the machine rating; campus sizing retained.");
        // Loads cold, then warm, then cold again. This shows that each load replaces the
        // temperature basis instead of keeping whatever the previous package left behind.
        vm.LoadProjectPlan(coldProject, string.Empty, true);
        var restoredCold = IsClose(vm.BuildingInitialReturnDisplay, 88) && IsClose(vm.BuildingInitialSupplyDisplay, 74);
        vm.LoadProjectPlan(warmProject, string.Empty, true);
        var reappliedWarm = IsClose(vm.BuildingEnvironment.InitialReturnCelsius, 12) && IsClose(vm.BuildingEnvironment.InitialSupplyCelsius, 7);
        vm.LoadProjectPlan(coldProject, string.Empty, true);
        add("Campus design: switching warm and cold projects restores each temperature basis", restoredCold && reappliedWarm
            && IsClose(vm.BuildingInitialReturnDisplay, 88) && coldProject.SystemDesign.Fingerprint == coldFingerprint, "Warm → cold → warm in one view model; no machine fingerprint changes or activation.");
        // The link is turned off first, so the display edits below become explicit custom values
        // rather than being overwritten from the design.
        vm.UseMachineDesignTemperatures = false;
        vm.BuildingInitialSupplyDisplay = 76; vm.BuildingInitialReturnDisplay = 90; vm.BuildingSetpointDisplay = 75;
        vm.BuildingEnvironment.WaterVolumeM3 = 123;
        vm.BuildingEnvironment.OtherChillersCapacityKw = 900;
        vm.BuildingEnvironment.OtherChillersFlowKgPerSecond = 30;
        vm.BuildingEnvironment.MachineFlowPercent = 50;
        var custom = vm.CaptureProjectPlan();
        var customPath = prefix + "_campus_custom.modbustest";
        _plans.Save(customPath, custom);
        var reloaded = _plans.Load(customPath);
        var restoredProject = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(restoredProject, reloaded, true);
        vm.LoadProjectPlan(restoredProject, string.Empty, true);
        // Refreshing with the warm design and toggling `BuildingEnabled` off and on must not bring
        // back linked values while the link is off.
        vm.RefreshSystemDesign(warmProject);
        vm.BuildingEnabled = false;
        vm.BuildingEnabled = true;
        add("Campus design: custom temperatures survive disk, package, design refresh and mode toggles",
            !vm.UseMachineDesignTemperatures && IsClose(vm.BuildingInitialSupplyDisplay, 76)
            && IsClose(vm.BuildingInitialReturnDisplay, 90) && IsClose(vm.BuildingSetpointDisplay, 75)
            && vm.BuildingEnvironment.WaterVolumeM3 == 123 && vm.BuildingEnvironment.OtherChillersCapacityKw == 900
            && vm.BuildingEnvironment.MachineFlowPercent == 50, "76/90/75 F custom values and campus equipment/storage inputs retained.");
        // The JSON has no machine-design link fields, so the check expects both flags to come out
        // false. The 12/15 C start and 6.67 C setpoint (53.6/59/44.006 F) must stay as saved.
        var legacy = System.Text.Json.JsonSerializer.Deserialize<PlantTestBuildingEnvironment>(
            """{"enabled":true,"designLoadKw":6300,"waterVolumeM3":100,"flowKgPerSecond":180,"initialSupplyCelsius":12,"initialReturnCelsius":15,"supplySetpointCelsius":6.67,"machineFlowPercent":50}""")!;
        var legacyPlan = _plans.Clone(cold);
        legacyPlan.BuildingEnvironment = legacy;
        // 15 C return is below the 74 F (about 23.3 C) machine leaving temperature, and 6.67 C
        // does not match the 74 F design supply. Validation is expected to give a warning for
        // each.
        var legacyResult = _plans.Validate(legacyPlan);
        add("Campus design: saved cold defaults are preserved with compatibility warnings", !legacy.UseMachineDesignTemperatures
            && !legacy.InitializeFromMachineDesign && legacy.InitialReturnCelsius == 15
            && legacyResult.Diagnostics.Any(d => d.Code == PlantTestDiagnosticCode.BuildingInitialReturnBelowMachineLeaving)
            && legacyResult.Diagnostics.Any(d => d.Code == PlantTestDiagnosticCode.BuildingSetpointDesignValuesMismatch),
            "Existing 53.6/59/44.006 F scenario stays explicit; both mismatch warnings emitted.");
        var legacyProject = new SystemIntegrationProjectPackage { SystemDesign = new ProjectSystemDesign() };
        ProjectSystemDesignService.CaptureTest(legacyProject, legacyPlan, true);
        vm.LoadProjectPlan(legacyProject, string.Empty, true);
        // Recorded before the link is turned on, so the next check can show the review message
        // existed and was then cleared.
        var hadReview = !string.IsNullOrEmpty(vm.BuildingTemperatureReview);
        // Turning the link on replaces only the three temperatures with 74/88/74 F. The legacy
        // 6300 kW, 180 kg/s, 100 m3 and 50 % inputs must stay.
        vm.UseMachineDesignTemperatures = true;
        var repairedPlan = vm.CaptureProjectPlan();
        add("Campus design: explicit temperature link repairs screenshot without changing campus sizing",
            hadReview && string.IsNullOrEmpty(vm.BuildingTemperatureReview) && IsClose(vm.BuildingInitialSupplyDisplay, 74)
            && IsClose(vm.BuildingInitialReturnDisplay, 88) && IsClose(vm.BuildingSetpointDisplay, 74)
            && vm.BuildingEnvironment.DesignLoadKw == 6300 && vm.BuildingEnvironment.FlowKgPerSecond == 180
            && vm.BuildingEnvironment.WaterVolumeM3 == 100 && vm.BuildingEnvironment.MachineFlowPercent == 50
            && !_plans.Validate(repairedPlan).Diagnostics.Any(d => d.Code == PlantTestDiagnosticCode.BuildingSetpointDesignValuesMismatch),
            "Only initial supply, initial return and supply target change to machine design values.");
        _plans.Save(prefix + "_campus_linked.modbustest", repairedPlan);
        var reloadedLinked = _plans.Load(prefix + "_campus_linked.modbustest");
        // Cycles through all three unit systems and ends back on Imperial, so the 88 F display
        // check compares like with like while the stored Celsius values must not drift.
        vm.SelectedUnitSystem = SystemPointDisplayUnitSystem.Metric; vm.SelectedUnitSystem = SystemPointDisplayUnitSystem.Engineering; vm.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
        add("Campus design: temperature link persists and display unit changes do not alter SI",
            reloadedLinked.BuildingEnvironment.UseMachineDesignTemperatures && IsClose(reloadedLinked.BuildingEnvironment.InitialReturnCelsius, Fahrenheit(88))
            && vm.UseMachineDesignTemperatures && IsClose(vm.BuildingInitialReturnDisplay, 88) && IsClose(vm.BuildingEnvironment.InitialSupplyCelsius, Fahrenheit(74)),
            "Linked .modbustest save/load and Metric → Engineering → Imperial round trip.");
        // Capacity and both design temperatures are zero, so nothing valid can seed the campus.
        // The check expects a diagnostic, with `InitializeFromMachineDesign` still true after
        // validation, leaving seeding pending.
        var incomplete = new PlantTestPlan { Design = new PlantTestDesignDefinition { FullLoadCapacityKw = 0, EvaporatorEnteringCelsius = 0, EvaporatorLeavingCelsius = 0 } };
        incomplete.BuildingEnvironment.Enabled = true;
        add("Campus design: incomplete machine design cannot silently initialize arbitrary campus values", _plans.Validate(incomplete).Diagnostics.Any(d => d.Code == PlantTestDiagnosticCode.BuildingMachineDesignInitializationIncomplete)
            && incomplete.BuildingEnvironment.InitializeFromMachineDesign, "Initialization remains pending until capacity, flow, density and valid design temperatures are available.");
        var savedSeed = new PlantTestPlan();
        // The first `Apply` runs while the environment is still disabled on a default design. The
        // check expects it to leave the campus unseeded, so the second `Apply` after enabling must
        // use the cold design's 4220.22 kW and 88 F.
        PlantTestBuildingDesignService.Apply(savedSeed.BuildingEnvironment, savedSeed.Design);
        savedSeed.Design = ProjectSystemDesignService.Copy(cold.Design);
        savedSeed.BuildingEnvironment.Enabled = true;
        PlantTestBuildingDesignService.Apply(savedSeed.BuildingEnvironment, savedSeed.Design);
        add("Campus design: first enable uses current machine design rather than earlier draft defaults",
            IsClose(savedSeed.BuildingEnvironment.DesignLoadKw, 4220.22341048004) && IsClose(savedSeed.BuildingEnvironment.InitialReturnCelsius, Fahrenheit(88)),
            "Disabled environment remains uninitialized while machine design is edited.");
    }

    /// <summary>
    /// Builds a standalone plan with the same 88/74 F design (31.111/23.333 C) and design flow. The
    /// campus load is twice the machine capacity, with flow three times the machine flow. Another
    /// chiller of equal capacity carries no extra flow, and the machine takes 50 % of the flow.
    /// </summary>
    private static PlantTestPlan CreateCampusFlowFixture()
    {
        var plan = PlantTestPlanService.CreateDefaultPlan();
        plan.Design.FullLoadCapacityKw = 1406.74113682668;
        plan.Design.EvaporatorEnteringCelsius = 31.11111111111111;
        plan.Design.EvaporatorLeavingCelsius = 23.333333333333332;
        plan.Design.EvaporatorFlowKgPerSecond = SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(95.833, SystemPointDisplayUnitSystem.Imperial);
        plan.BuildingEnvironment = new PlantTestBuildingEnvironment { Enabled = true, UseMachineDesignTemperatures = true,
            DesignLoadKw = 2813.48227365336, WaterVolumeM3 = 78.24446157528001, FlowKgPerSecond = 3 * plan.Design.EvaporatorFlowKgPerSecond,
            OtherChillersCapacityKw = 1406.74113682668, OtherChillersFlowKgPerSecond = 0, MachineFlowPercent = 50 };
        // Fixed evaporator flow, so the campus flow split above is not changed by variable-flow
        // behaviour during a run.
        plan.ThermalResponse.UseVariableEvaporatorFlow = false;
        // Two acceptance criteria. Machine cooling must stay between 1 and 110. Campus supply
        // temperature uses a 0.56 tolerance at Watch severity.
        plan.AcceptanceCriteria = [
            new PlantTestCriterionDefinition { Id = "machine", Kind = PlantTestCriterionKind.MachineCoolingWithinBand, Minimum = 1, Maximum = 110 },
            new PlantTestCriterionDefinition { Id = "campus", Kind = PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand, Tolerance = 0.56, Severity = PlantTestCriterionSeverity.Watch }];
        return plan;
    }
}
