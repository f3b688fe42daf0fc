/*
 * Fills a test plan from the activated plant topology and checks the plan against it. Apply copies
 * design flows, heat capacity and point IDs from the water systems with Id "Evaporator" and
 * "Condenser". CheckMappings reports any non-blank plan mapping that differs from those sources.
 * Both use the same lookup helpers, so running Apply with mappings and then CheckMappings yields
 * no diagnostics. Condenser values are used only when the condenser type is WaterCooled; otherwise
 * flow is zero and mappings are empty.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal static class PlantTestSystemDesign
{
    public const string ValidationMessage =
        "Design water and refrigerant flows come from the activated System Project.";

    public static void Apply(PlantTestPlan plan, ProjectPlantTopologyDefinition topology, bool includeMappings = true)
    {
        ProjectWaterSystemDefinition? evaporator = Water(topology, "Evaporator");
        ProjectWaterSystemDefinition? condenser = Water(topology, "Condenser");
        plan.Design.EvaporatorFlowKgPerSecond = DesignFlow(evaporator);
        // Heat capacity comes from the evaporator's confirmation only, and is 0.0 when no
        // evaporator system exists.
        plan.Fluid.HeatCapacityKjPerKgK = evaporator?.Confirmation.WaterHeatCapacityKjPerKgK ?? 0.0;
        var hasCondenser = topology.CondenserType == PlantCondenserType.WaterCooled;
        plan.Design.CondenserFlowKgPerSecond = hasCondenser ? DesignFlow(condenser) : 0.0;
        // With includeMappings false, existing point mappings and UseVariableEvaporatorFlow keep
        // their current values.
        if (!includeMappings) return;
        plan.PointMappings.EvaporatorEnteringTemperature = evaporator?.EnteringTemperaturePointId ?? string.Empty;
        plan.PointMappings.EvaporatorLeavingTemperature = evaporator?.LeavingTemperaturePointId ?? string.Empty;
        plan.PointMappings.EvaporatorFlowPercent = FlowPoint(evaporator);
        // Variable evaporator flow is switched off when there is no analog flow point; this line
        // never switches it on.
        if (string.IsNullOrWhiteSpace(plan.PointMappings.EvaporatorFlowPercent))
            plan.ThermalResponse.UseVariableEvaporatorFlow = false;
        plan.PointMappings.CondenserEnteringTemperature = hasCondenser
            ? condenser?.EnteringTemperaturePointId ?? string.Empty : string.Empty;
        plan.PointMappings.CondenserLeavingTemperature = hasCondenser
            ? condenser?.LeavingTemperaturePointId ?? string.Empty : string.Empty;
        plan.PointMappings.CondenserFlowPercent = hasCondenser ? FlowPoint(condenser) : string.Empty;
    }

    public static IReadOnlyList<PlantTestDiagnostic> CheckMappings(
        PlantTestPlan plan,
        ProjectPlantTopologyDefinition topology)
    {
        var diagnostics = new List<PlantTestDiagnostic>();
        ProjectWaterSystemDefinition? evaporator = Water(topology, "Evaporator");
        ProjectWaterSystemDefinition? condenser = Water(topology, "Condenser");
        Check("Evaporator entering temperature", plan.PointMappings.EvaporatorEnteringTemperature,
            evaporator?.EnteringTemperaturePointId, diagnostics);
        Check("Evaporator leaving temperature", plan.PointMappings.EvaporatorLeavingTemperature,
            evaporator?.LeavingTemperaturePointId, diagnostics);
        Check("Evaporator flow", plan.PointMappings.EvaporatorFlowPercent,
            FlowPoint(evaporator), diagnostics);
        // Condenser roles are checked only for water-cooled plants, matching where Apply writes
        // them.
        if (topology.CondenserType == PlantCondenserType.WaterCooled)
        {
            Check("Condenser entering temperature", plan.PointMappings.CondenserEnteringTemperature,
                condenser?.EnteringTemperaturePointId, diagnostics);
            Check("Condenser leaving temperature", plan.PointMappings.CondenserLeavingTemperature,
                condenser?.LeavingTemperaturePointId, diagnostics);
            Check("Condenser flow", plan.PointMappings.CondenserFlowPercent,
                FlowPoint(condenser), diagnostics);
        }
        return diagnostics;
    }

    /// <summary>
    /// Ids are compared exactly and case-sensitively, and the first match wins among duplicates. A
    /// null WaterSystems list gives null, which callers treat as zero flow or empty IDs.
    /// </summary>
    private static ProjectWaterSystemDefinition? Water(
        ProjectPlantTopologyDefinition topology, string id) =>
        topology.WaterSystems?.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Analog confirmation uses the full-scale rating as design flow; other modes use the normal
    /// flow.
    /// </summary>
    private static double DesignFlow(ProjectWaterSystemDefinition? water) =>
        water is null ? 0.0 : HasAnalogFlow(water)
            ? water.Confirmation.AnalogFullScaleKgPerSecond
            : water.Confirmation.NormalFlowKgPerSecond;

    private static bool HasAnalogFlow(ProjectWaterSystemDefinition water) =>
        PlantWaterConfirmationModes.HasAnalogFlow(water.Confirmation.Mode);

    private static string FlowPoint(ProjectWaterSystemDefinition? water) =>
        water is not null && HasAnalogFlow(water) ? water.Confirmation.AnalogFlowOutputPointId : string.Empty;

    private static void Check(string role, string actual, string? expected,
        ICollection<PlantTestDiagnostic> diagnostics)
    {
        // A blank mapping is not checked, so an unmapped role never counts as an error.
        if (string.IsNullOrWhiteSpace(actual)) return;
        var expectedText = expected?.Trim() ?? string.Empty;
        // Both sides are trimmed and compared ordinally, so " TT-1 " matches "TT-1". A null
        // expected value becomes empty, so any non-blank actual mapping is then reported.
        if (!string.Equals(actual.Trim(), expectedText, StringComparison.Ordinal))
            diagnostics.Add(new PlantTestDiagnostic(
                PlantTestDiagnosticSeverity.Error,
                "SystemWaterMappingMismatch",
                $"{role} mapping '{actual}' does not match the activated System Project ('{expected ?? string.Empty}')."));
    }
}
