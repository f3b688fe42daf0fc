/*
 * Checks Plant Test plans whose building environment is switched on. A plan that is saved and
 * reloaded must come back at schema 10.3, with its storage volume and initial return temperature
 * derived from the design and with no validation failure. A second plan, broken in four ways, must
 * yield exactly four error codes in a fixed order.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// A Plant Test that runs the machine inside a shared building loop, as the Phase 10 tool checks
/// it through the plan service.
/// </summary>
public class PlantTestBuildingPreflightTests
{
    private static PlantTestPlan BuildingPlan()
    {
        var plan = PlantTestPlanService.CreateDefaultPlan();
        plan.BuildingEnvironment.Enabled = true;
        return plan;
    }

    [Fact]
    public void A_building_plan_is_sized_from_the_machine_design_and_saved_at_the_building_schema()
    {
        var plans = new PlantTestPlanService(new SystemPointRegistry());
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "building.modbustest");

        plans.Save(path, BuildingPlan());
        var loaded = plans.Load(path);

        Assert.Equal("10.3", loaded.SchemaVersion);
        // The volume is 600 × 3 × evaporator mass flow / 1000, compared to 6 decimal places; a
        // flow of 60 kg/s would give 108 m³.
        Assert.Equal(600 * 3 * loaded.Design.EvaporatorFlowKgPerSecond / 1000, loaded.BuildingEnvironment.WaterVolumeM3, 6);
        Assert.Equal(loaded.Design.EvaporatorEnteringCelsius, loaded.BuildingEnvironment.InitialReturnCelsius);
        Assert.True(plans.Validate(loaded).Succeeded, string.Join("; ", plans.Validate(loaded).Diagnostics.Select(item => item.Code)));
    }

    [Fact]
    public void Preflight_rejects_empty_storage_an_out_of_range_schedule_machine_delta_acceptance_and_unset_other_chiller_flow()
    {
        var plans = new PlantTestPlanService(new SystemPointRegistry());
        var plan = plans.Clone(BuildingPlan());
        plan.BuildingEnvironment.WaterVolumeM3 = 0;
        plan.BuildingEnvironment.OtherChillersCapacityKw = 1000;
        plan.Phases[0].OtherChillersEndPercent = 101;
        plan.AcceptanceCriteria.Add(new() { Id = "delta", Name = "Delta", Kind = PlantTestCriterionKind.EvaporatorDeltaWithinBand });

        var codes = plans.Validate(plan).Diagnostics.Where(item => item.Severity == PlantTestDiagnosticSeverity.Error).Select(item => item.Code).ToArray();

        // Only Error diagnostics are kept, and Assert.Equal compares the sequences in order, so
        // reordering the checks in Validate fails this test even when the same codes appear.
        Assert.Equal(["InvalidOtherChillerSchedule", "InvalidBuildingStorage", "BuildingAcceptanceRequired", "OtherChillerFlowRequired"], codes);
    }
}
