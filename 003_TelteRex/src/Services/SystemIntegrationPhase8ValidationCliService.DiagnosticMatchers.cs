/*
 * Supplies the validation service with small static helpers. Each takes one item and returns a
 * bool, a string or a tuple, so it can filter, project or format collections of diagnostics, graph
 * nodes and links, project definitions, monitor data and protocol map entries. Predicates match by
 * exact diagnostic code, node or link id, block type, module id, role or point id, and the
 * formatters join a code and a message into one line. The helpers keep no state, so they can be
 * called in any order. Two do more: one builds a fixed circuit-1 compressor definition from a
 * number, and one throws an IOException to interrupt a named stage.
 */
using System.IO;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Matching is by exact code. String == in C# is ordinal and case-sensitive, so
    /// "toomanycoolingtowers" would not match, and a null Code gives false instead of throwing.
    /// </summary>
    private static bool IsTooManyCoolingTowersDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "TooManyCoolingTowers";
    }

    /// <summary>
    /// The code compared here is longer than the method name. Keep the literal in step with the
    /// code the diagnostic carries, because any difference makes this predicate match nothing.
    /// </summary>
    private static bool IsInconsistentFallbackFactorDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "InconsistentHeatRejectionFallbackFactor";
    }

    /// <summary>
    /// Circuit assignment problems are matched by code only, whichever tower or circuit the
    /// diagnostic names.
    /// </summary>
    private static bool IsInvalidTowerCircuitAssignmentDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "InvalidCoolingTowerCircuitAssignment";
    }

    private static bool IsDuplicateTowerEnableCommandDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "DuplicateCoolingTowerEnableCommand";
    }

    private static bool IsInvalidTowerDesignApproachDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "InvalidCoolingTowerDesignApproach";
    }

    /// <summary>
    /// Only the code is checked. Severity and message are ignored, so a warning and an error with
    /// this code both match.
    /// </summary>
    private static bool IsPressureReliefDirectionConflictDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "PressureReliefPointDirectionConflict";
    }

    private static bool IsInvalidStagingCommandDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "InvalidCompressorStagingCommand";
    }

    private static bool IsDuplicateLiquidValveOwnershipDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "DuplicateLiquidValveCommandOwnership";
    }

    /// <summary>
    /// The comparison is ordinal, so the "Tt" casing in the code must match exactly.
    /// </summary>
    private static bool IsMissingTtInterstageMeasurementDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code == "MissingTtInterstageMeasurement";
    }

    /// <summary>
    /// Both conditions must hold. The signal id must equal the one built for the "Condenser" water
    /// system's entering temperature, and the alias must run FromSystem. An alias for the same
    /// signal in the other direction does not match.
    /// </summary>
    private static bool IsCondenserEnteringTemperatureAlias(TelteRex.Models.SystemSignalCompatibilityAlias item)
    {
        return item.SignalId == TelteRex.Models.PlantSystemSignalIds.WaterEnteringTemperature("Condenser") && item.Direction == TelteRex.Models.SystemSignalAliasDirection.FromSystem;
    }

    /// <summary>
    /// Mirrors the entering-temperature check for the leaving temperature, with the same FromSystem
    /// requirement.
    /// </summary>
    private static bool IsCondenserLeavingTemperatureAlias(TelteRex.Models.SystemSignalCompatibilityAlias item)
    {
        return item.SignalId == TelteRex.Models.PlantSystemSignalIds.WaterLeavingTemperature("Condenser") && item.Direction == TelteRex.Models.SystemSignalAliasDirection.FromSystem;
    }

    /// <summary>
    /// Matches on BlockType, not Id, so every node of this block type matches, however many
    /// instances the graph holds.
    /// </summary>
    private static bool IsCoolingTowerHeatRejectionNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.BlockType == "CoolingTowerHeatRejection";
    }

    private static bool IsTowerBypassMixingNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.BlockType == "TowerBypassMixing";
    }

    private static bool IsPressureRatioReliefNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.BlockType == "PressureRatioRelief";
    }

    /// <summary>
    /// item must not be null, because StartsWith and Contains are called on it directly.
    /// "CoolingTower" must be a prefix, while "PressureRelief" and "StagingValve" may appear
    /// anywhere. For example, "CircuitCoolingTower" fails every test, but "C1PressureReliefPoint"
    /// passes the second.
    /// </summary>
    private static bool IsTowerOrReliefOrStagingName(string item)
    {
        return item.StartsWith("CoolingTower", StringComparison.Ordinal) || item.Contains("PressureRelief", StringComparison.Ordinal) || item.Contains("StagingValve", StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins code and message with a bare colon and no space: code "A" with message "b" gives
    /// "A:b". The water, aggregate and module formatters below add a space, so an expected string
    /// must use the matching form.
    /// </summary>
    private static string FormatGraphDiagnosticCompact(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ":" + item.Message;
    }

    /// <summary>
    /// Picks test diagnostics about keyed criterion signals, by exact code only.
    /// </summary>
    private static bool IsUnknownKeyedCriterionSignal(TelteRex.Models.PlantTestDiagnostic item)
    {
        return item.Code == "UnknownKeyedCriterionSignal";
    }

    /// <summary>
    /// Selects by severity alone and ignores the code, so any error-level test diagnostic counts.
    /// </summary>
    private static bool IsTestErrorDiagnostic(TelteRex.Models.PlantTestDiagnostic item)
    {
        return item.Severity == TelteRex.Models.PlantTestDiagnosticSeverity.Error;
    }

    /// <summary>
    /// Uses the same severity test as the previous predicate but is a separate method, so editing
    /// one leaves the other as it is.
    /// </summary>
    private static bool IsTestErrorDiagnosticForPlan(TelteRex.Models.PlantTestDiagnostic item)
    {
        return item.Severity == TelteRex.Models.PlantTestDiagnosticSeverity.Error;
    }

    /// <summary>
    /// Projects a diagnostic to its code, so lists of codes can be compared or joined without their
    /// messages.
    /// </summary>
    private static string GetTestDiagnosticCode(TelteRex.Models.PlantTestDiagnostic item)
    {
        return item.Code;
    }

    /// <summary>
    /// Builds a new compressor definition on circuit 1, economizer slot A, fed via flash tank A at
    /// a design main-liquid flow of 4.0 kg/s. Only the model depends on the number: even numbers
    /// take the first model string and odd numbers the second, so 2 and 4 share one model and 1 and
    /// 3 the other. In C# -3 % 2 is -1, so negative odd numbers also take the second. The device id
    /// embeds the number, so 3 gives "compressor-3".
    /// </summary>
    private static TelteRex.Models.ProjectPlantCompressorDefinition CreateCircuitOneCompressor(int number)
    {
        return new TelteRex.Models.ProjectPlantCompressorDefinition
        {
            Number = number,
            StableDeviceId = $"compressor-{number}",
            Model = number % 2 == 0 ? "TTS300" : "VTX1600",
            Refrigerant = "R134a",
            BehaviorMode = "SelectedModel",
            CircuitNumber = 1,
            EconomizerSlot = "A",
            MainLiquidPath = "ViaFlashTankA",
            MainLiquidDesignMassFlowKgPerSecond = 4.0,
        };
    }

    /// <summary>
    /// Selects links by target node id only, so every link that feeds the circuit-1 capacity block
    /// matches, whatever its source.
    /// </summary>
    private static bool TargetsCircuitCapacityBlock(TelteRex.Models.VisualGraphLink item)
    {
        return item.TargetNodeId == "block-circuit-1-capacity";
    }

    private static bool TargetsCircuitMassFlowBlock(TelteRex.Models.VisualGraphLink item)
    {
        return item.TargetNodeId == "block-circuit-1-mass-flow";
    }

    /// <summary>
    /// Uses the same test as TargetsCircuitCapacityBlock but is a separate method, so either can
    /// change alone.
    /// </summary>
    private static bool TargetsCircuitCapacityBlockAgain(TelteRex.Models.VisualGraphLink item)
    {
        return item.TargetNodeId == "block-circuit-1-capacity";
    }

    private static bool TargetsCircuitMassFlowBlockAgain(TelteRex.Models.VisualGraphLink item)
    {
        return item.TargetNodeId == "block-circuit-1-mass-flow";
    }

    private static string FormatGraphDiagnosticForCircuit(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ":" + item.Message;
    }

    /// <summary>
    /// The node id and its bound system point must both match. A node with this id bound to any
    /// other point does not match.
    /// </summary>
    private static bool IsPumpEnablePointNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "point-pump-enable" && item.SystemPointId == "water-loop-io/points/DigitalOutput1";
    }

    private static bool IsWaterDigitalProofOutput(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "output-water-digital-proof" && item.SystemPointId == "water-loop-io/points/DigitalInput2";
    }

    private static bool IsWaterAnalogFlowOutput(TelteRex.Models.VisualGraphNode item)
    {
        // The analog flow output must sit on analog input 1 of the water loop I/O, the same point
        // that IsWaterFlowSensorBinding further down requires for the flow sensor role.
        return item.Id == "output-water-analog-flow" && item.SystemPointId == "water-loop-io/points/AnalogInput1";
    }

    private static bool IsWaterReadyOutput(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "output-water-ready" && item.SystemPointId == "water-loop-io/points/DigitalInput3";
    }

    /// <summary>
    /// Gives the same result as an &amp;&amp; of both tests, but the signal-id factory is only
    /// called when the id matches. The comparison uses the factory result's Value, so SystemPointId
    /// must equal that text exactly.
    /// </summary>
    private static bool IsSystemWaterFlowOutput(TelteRex.Models.VisualGraphNode item)
    {
        if (item.Id == "output-system-water-flow")
        {
            return item.SystemPointId == TelteRex.Models.PlantSystemSignalIds.EvaporatorWaterFlowPercent().Value;
        }

        return false;
    }

    /// <summary>
    /// Same shape as the water-flow check, compared against the evaporator water-proven signal.
    /// </summary>
    private static bool IsSystemWaterProvenOutput(TelteRex.Models.VisualGraphNode item)
    {
        if (item.Id == "output-system-water-proven")
        {
            return item.SystemPointId == TelteRex.Models.PlantSystemSignalIds.EvaporatorWaterProven().Value;
        }

        return false;
    }

    /// <summary>
    /// The node must carry this id and also be an "AND" block. A node with the same id and another
    /// block type does not match.
    /// </summary>
    private static bool IsWaterCombinedProofBlock(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "block-water-combined-proof" && item.BlockType == "AND";
    }

    private static bool IsWaterConfirmedCoolingBlock(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "block-water-confirmed-cooling" && item.BlockType == "QualityGate";
    }

    /// <summary>
    /// Keeps nodes whose id contains neither "aggregate-alarm" nor "-fault". For example,
    /// "point-pump-fault" is dropped and "point-pumpfault" is kept, because the hyphen must come
    /// right before "fault". Id must be non-null.
    /// </summary>
    private static bool IsNotAlarmOrFaultNode(TelteRex.Models.VisualGraphNode item)
    {
        return !item.Id.Contains("aggregate-alarm", StringComparison.Ordinal) && !item.Id.Contains("-fault", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses code, colon and a space, so "X" and "y" give "X: y".
    /// </summary>
    private static string FormatGraphDiagnosticForWater(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    /// <summary>
    /// Matches trace entries by the node id they record, so every entry from the water enable point
    /// matches.
    /// </summary>
    private static bool IsWaterEnableTrace(TelteRex.Models.ReusableBlockTraceEntry item)
    {
        return item.NodeId == "point-water-enable";
    }

    /// <summary>
    /// Projects a circuit to its economizer collection, so a caller can flatten the economizers of
    /// all circuits into one sequence.
    /// </summary>
    private static IEnumerable<TelteRex.Models.ProjectEconomizerDefinition> GetCircuitEconomizers(TelteRex.Models.ProjectRefrigerantCircuitDefinition item)
    {
        return item.Economizers;
    }

    /// <summary>
    /// The pump-enable check also requires digital output 1 of the water loop I/O. These two
    /// predicates accept different node ids on the same point.
    /// </summary>
    private static bool IsSuctionIsolationCommandNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "point-aggregate-c1-suction-iso-command" && item.SystemPointId == "water-loop-io/points/DigitalOutput1";
    }

    /// <summary>
    /// Confirmation is read from digital input 4, while the matching command goes out on digital
    /// output 1.
    /// </summary>
    private static bool IsSuctionIsolationConfirmedOutput(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "output-aggregate-c1-suction-iso-confirmed" && item.SystemPointId == "water-loop-io/points/DigitalInput4";
    }

    /// <summary>
    /// Matches the confirmation delay only when the node is an "OnDelay" block.
    /// </summary>
    private static bool IsSuctionIsolationDelayBlock(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "block-aggregate-c1-suction-iso-confirmation-delay" && item.BlockType == "OnDelay";
    }

    private static string FormatGraphDiagnosticForAggregate(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    /// <summary>
    /// Selects trace entries from the same delay block, by the id that IsSuctionIsolationDelayBlock
    /// checks.
    /// </summary>
    private static bool IsSuctionIsolationDelayTrace(TelteRex.Models.ReusableBlockTraceEntry item)
    {
        return item.NodeId == "block-aggregate-c1-suction-iso-confirmation-delay";
    }

    private static bool IsHeatExchangerPressureOutput(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "output-econ-c3-heat-exchanger-pressure" && item.SystemPointId == "water-loop-io/points/AnalogInput2";
    }

    private static bool IsHeatExchangerTemperatureOutput(TelteRex.Models.VisualGraphNode item)
    {
        // Unlike the pressure output above, which uses a numbered analog input, the temperature
        // output must be on the point named "EnteringCondenserWaterTemperature".
        return item.Id == "output-econ-c3-heat-exchanger-temperature" && item.SystemPointId == "water-loop-io/points/EnteringCondenserWaterTemperature";
    }

    /// <summary>
    /// Inverse id test: every node except the superheat output passes, including nodes with a null
    /// Id.
    /// </summary>
    private static bool IsNotHeatExchangerSuperheatOutput(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id != "output-econ-c3-heat-exchanger-superheat";
    }

    /// <summary>
    /// A node passes only if all three exclusions fail. The two id substrings are compared ignoring
    /// case, so "Valve-Proof" is excluded too. The role id must match the compressor 3 economizer
    /// "ValveOpenProof" role exactly. string.Equals returns false for a null LogicalRoleId, so
    /// nodes without a role are judged by their id alone.
    /// </summary>
    private static bool IsNotValveProofNode(TelteRex.Models.VisualGraphNode item)
    {
        return !item.Id.Contains("valve-proof", StringComparison.OrdinalIgnoreCase) && !item.Id.Contains("valve-open-proof", StringComparison.OrdinalIgnoreCase) && !string.Equals(item.LogicalRoleId, TelteRex.Models.PlantIoRoles.CompressorEconomizer(3, "ValveOpenProof"), StringComparison.Ordinal);
    }

    private static string FormatGraphDiagnosticForHeatExchanger(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    /// <summary>
    /// Each Get method projects a node or link to its Id, and each paired Select method returns its
    /// string as it is. The Before and After variants behave the same, so equal ids give equal
    /// results with either.
    /// </summary>
    private static string GetNodeIdBefore(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id;
    }

    private static string SelectNodeIdBefore(string item)
    {
        return item;
    }

    private static string GetNodeIdAfter(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id;
    }

    private static string SelectNodeIdAfter(string item)
    {
        return item;
    }

    private static string GetLinkIdBefore(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id;
    }

    private static string SelectLinkIdBefore(string item)
    {
        return item;
    }

    private static string GetLinkIdAfter(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id;
    }

    private static string SelectLinkIdAfter(string item)
    {
        return item;
    }

    /// <summary>
    /// Exact complement of IsAggregateConfirmationNode || IsEconomizer1ANode. A null ModuleId makes
    /// the ?. call yield null, and null == true is false, so a node with no module is kept.
    /// </summary>
    private static bool IsNotConfirmationOrEconomizer1ANode(TelteRex.Models.VisualGraphNode item)
    {
        return !(item.ModuleId?.StartsWith("aggregate-confirmation-", StringComparison.Ordinal) == true) && !(item.ModuleId == "economizer-1a");
    }

    private static bool IsCircuitCapacityNode(TelteRex.Models.VisualGraphNode item)
    {
        // Node-level counterpart of the link target checks above: it finds the capacity block
        // itself by id.
        return item.Id == "block-circuit-1-capacity";
    }

    private static bool IsCircuitMassFlowNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "block-circuit-1-mass-flow";
    }

    private static bool TargetsCircuitCapacityBlockForModules(TelteRex.Models.VisualGraphLink item)
    {
        return item.TargetNodeId == "block-circuit-1-capacity";
    }

    /// <summary>
    /// A null module id makes ?. yield null, and ?? turns that into false instead of throwing.
    /// </summary>
    private static bool IsAggregateConfirmationNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId?.StartsWith("aggregate-confirmation-", StringComparison.Ordinal) ?? false;
    }

    private static bool IsEconomizer1ANode(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId == "economizer-1a";
    }

    private static string FormatGraphDiagnosticForModules(TelteRex.Models.VisualGraphDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static bool IsWaterConfirmationModule(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId == "water-confirmation";
    }

    /// <summary>
    /// This and the next three projections are identical: each returns InstanceId as it is.
    /// </summary>
    private static string GetModuleInstanceId(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId;
    }

    private static string GetModuleInstanceIdSecond(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId;
    }

    private static string GetModuleInstanceIdThird(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId;
    }

    private static string GetModuleInstanceIdFourth(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId;
    }

    /// <summary>
    /// Role and point must both match, so the same role bound to another point is not selected.
    /// </summary>
    private static bool IsPlantEnableRequestBinding(TelteRex.Models.ProjectLogicalRoleBinding item)
    {
        return item.RoleId == "Plant.EnableRequest" && item.PointId == "water-loop-io/points/DigitalInput1";
    }

    private static bool IsWaterFlowSensorBinding(TelteRex.Models.ProjectLogicalRoleBinding item)
    {
        return item.RoleId == "Water.FlowSensor" && item.PointId == "water-loop-io/points/AnalogInput1";
    }

    private static bool IsWaterProvenBinding(TelteRex.Models.ProjectLogicalRoleBinding item)
    {
        return item.RoleId == "Water.Proven" && item.PointId == "water-loop-io/points/DigitalInput3";
    }

    /// <summary>
    /// These are the same identity projections as the earlier node and link id pairs, kept as
    /// separate methods.
    /// </summary>
    private static string GetModuleNodeIdBefore(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id;
    }

    private static string SelectModuleNodeIdBefore(string item)
    {
        return item;
    }

    private static string GetModuleNodeIdAfter(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id;
    }

    private static string SelectModuleNodeIdAfter(string item)
    {
        return item;
    }

    private static string GetModuleLinkIdBefore(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id;
    }

    private static string SelectModuleLinkIdBefore(string item)
    {
        return item;
    }

    private static string GetModuleLinkIdAfter(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id;
    }

    private static string SelectModuleLinkIdAfter(string item)
    {
        return item;
    }

    /// <summary>
    /// Code, colon, space, message, for program diagnostics.
    /// </summary>
    private static string FormatProgramDiagnostic(TelteRex.Models.PlantProgramDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static bool IsWaterConfirmationModuleInstance(TelteRex.Models.ProjectPlantModuleDefinition item)
    {
        return item.InstanceId == "water-confirmation";
    }

    /// <summary>
    /// Matches the role whatever point it is bound to, unlike IsWaterProvenBinding, which also
    /// fixes the point.
    /// </summary>
    private static bool IsWaterProvenRole(TelteRex.Models.ProjectLogicalRoleBinding item)
    {
        return item.RoleId == "Water.Proven";
    }

    private static bool IsConflictingRoleOutput(TelteRex.Models.PlantProgramDiagnostic item)
    {
        return item.Code == "ConflictingRoleOutput";
    }

    private static string GetProgramDiagnosticCode(TelteRex.Models.PlantProgramDiagnostic item)
    {
        return item.Code;
    }

    /// <summary>
    /// This and the next two id checks for the water proof delay constant are identical. They match
    /// by id only and never look at the constant's value.
    /// </summary>
    private static bool IsWaterProofDelayConstant(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "constant-water-proof-delay";
    }

    private static bool IsWaterProofDelayConstantSecond(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "constant-water-proof-delay";
    }

    /// <summary>
    /// Plain ordinal substring search, so any string that contains "water-confirmation", such as a
    /// longer id or a message, matches.
    /// </summary>
    private static bool MentionsWaterConfirmation(string item)
    {
        return item.Contains("water-confirmation", StringComparison.Ordinal);
    }

    private static bool IsWaterProofDelayConstantThird(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "constant-water-proof-delay";
    }

    /// <summary>
    /// Finds the view item whose Id is "circuits". The helpers below read Children.Count and
    /// DisplayName from view items, so Children must be non-null.
    /// </summary>
    private static bool IsCircuitsViewItem(TelteRex.ViewModels.PlantLogicViewItem item)
    {
        return item.Id == "circuits";
    }

    private static int GetViewItemChildCount(TelteRex.ViewModels.PlantLogicViewItem item)
    {
        return item.Children.Count;
    }

    /// <summary>
    /// True only for exactly one, so zero and two both fail.
    /// </summary>
    private static bool IsSingleCount(int count)
    {
        return count == 1;
    }

    private static string GetViewItemDisplayName(TelteRex.ViewModels.PlantLogicViewItem item)
    {
        return item.DisplayName;
    }

    private static string GetChildViewItemDisplayName(TelteRex.ViewModels.PlantLogicViewItem item)
    {
        return item.DisplayName;
    }

    private static int GetChildViewItemChildCount(TelteRex.ViewModels.PlantLogicViewItem item)
    {
        return item.Children.Count;
    }

    private static bool IsCompressorNetworkConnection(TelteRex.Models.ProjectConnectionDefinition item)
    {
        return item.StableId == "compressor-network";
    }

    /// <summary>
    /// Uses the same "compressor-N" form that CreateCircuitOneCompressor builds for StableDeviceId.
    /// </summary>
    private static bool IsCompressorOneDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.StableId == "compressor-1";
    }

    private static bool IsCompressorTwoDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.StableId == "compressor-2";
    }

    /// <summary>
    /// Only null counts as having no point, so an empty SystemPointId still passes.
    /// </summary>
    private static bool HasSystemPoint(TelteRex.Models.VisualGraphNode item)
    {
        return !(item.SystemPointId == null);
    }

    private static bool IsEvaporatorWaterSystem(TelteRex.Models.ProjectWaterSystemDefinition item)
    {
        return item.Id == "Evaporator";
    }

    private static bool IsEvaporatorPumpDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.StableId == "evaporator-pump-1";
    }

    private static bool IsEvaporatorPumpDeviceSecond(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.StableId == "evaporator-pump-1";
    }

    private static bool IsInvalidPumpEquipmentKind(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code == "InvalidPumpEquipmentKind";
    }

    private static bool IsUnpackagedPumpEquipment(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code == "UnpackagedPumpEquipment";
    }

    private static string GetPackageDiagnosticCode(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code;
    }

    private static string GetPackageDiagnosticCodeSecond(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code;
    }

    /// <summary>
    /// Matches a package diagnostic by code only.
    /// </summary>
    private static bool IsUnsupportedTemplateRevision(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code == "UnsupportedTemplateRevision";
    }

    private static bool IsEnteringLink(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-entering";
    }

    /// <summary>
    /// Matches activation fingerprint mismatches by code only.
    /// </summary>
    private static bool IsActivationFingerprintMismatch(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code == "ActivationFingerprintMismatch";
    }

    private static string GetActivationDiagnosticCode(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code;
    }

    /// <summary>
    /// True for either of two codes. For "CompiledRevisionChanged" the else branch sets unrelated
    /// to false, which gives true. For "CompiledDraftFingerprintChanged" the first branch sets it
    /// false, which also gives true. Any other code, including null, leaves unrelated true and
    /// returns false.
    /// </summary>
    private static bool IsCompiledStateChanged(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        string code = item.Code;
        bool unrelated;

        if (!(code == "CompiledRevisionChanged"))
        {
            unrelated = !(code == "CompiledDraftFingerprintChanged");
        }
        else
        {
            unrelated = false;
        }

        return !unrelated;
    }

    private static string GetCompiledDiagnosticCode(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code;
    }

    /// <summary>
    /// Requires ToSchema to equal the activation-safety schema string exactly. A longer string that
    /// starts the same way does not match.
    /// </summary>
    private static bool IsActivationSafetyMigration(TelteRex.Models.ProjectMigrationRecord item)
    {
        return item.ToSchema == "8.0+activation-safety-1.0";
    }

    private static bool IsHeatExchangerEconomizerNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId == "economizer-c3-heat-exchanger";
    }

    /// <summary>
    /// != on strings does not throw on null, so nodes without a module id pass this filter.
    /// </summary>
    private static bool IsNotEconomizer1BNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId != "economizer-1b";
    }

    /// <summary>
    /// Same test as IsHeatExchangerEconomizerNode. Unlike IsCircuitEconomizerNode, it needs the
    /// full module id.
    /// </summary>
    private static bool IsHeatExchangerEconomizerNodeSecond(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId == "economizer-c3-heat-exchanger";
    }

    /// <summary>
    /// Throws an IOException only when stage is exactly "BeforeCommit". Any other stage, including
    /// null, returns with no effect, so an operation that reports its stages here is interrupted at
    /// that one point.
    /// </summary>
    private static void InterruptBeforeCommit(string stage)
    {
        if (stage == "BeforeCommit")
        {
            throw new IOException("Injected interruption before replace.");
        }
    }

    private static bool IsLegacySimulationSelection(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code == "LegacySimulationSelection";
    }

    private static bool IsFlowLink(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static bool IsFlowLinkSecond(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static string FormatLogicTextDiagnostic(TelteRex.Models.IntegrationLogicTextDiagnostic item)
    {
        return $"L{item.Line} {item.Code}: {item.Message}";
    }

    /// <summary>
    /// Same id test as IsFlowLink. The other "link-flow" checks in this file are identical copies.
    /// </summary>
    private static bool IsFlowLinkThird(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static bool IsFlowLinkFourth(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static bool IsDesignFlowPointNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "point-design-flow";
    }

    private static bool IsFlowLinkForDesign(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static string FormatLogicTextDiagnosticForDesign(TelteRex.Models.IntegrationLogicTextDiagnostic item)
    {
        return $"L{item.Line} {item.Code}: {item.Message}";
    }

    private static bool IsFlowLinkAfterDesign(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static bool IsFlowLinkForPackage(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    /// <summary>
    /// Code, colon, space, message. FormatPackageDiagnosticCompact further down leaves out the
    /// space.
    /// </summary>
    private static string FormatPackageDiagnostic(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static bool IsFlowLinkAfterPackage(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static bool IsFlowLinkAfterReload(TelteRex.Models.VisualGraphLink item)
    {
        return item.Id == "link-flow";
    }

    private static string FormatPackageDiagnosticAfterReload(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static string FormatPackageDiagnosticForMigration(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    /// <summary>
    /// Message must be non-null. The test is an ordinal substring search for "legacy-main".
    /// </summary>
    private static bool MentionsLegacyMain(TelteRex.Models.ProjectMigrationRecord item)
    {
        return item.Message.Contains("legacy-main", StringComparison.Ordinal);
    }

    private static string FormatPackageDiagnosticForLegacy(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static string FormatLogicTextDiagnosticForLegacy(TelteRex.Models.IntegrationLogicTextDiagnostic item)
    {
        return $"L{item.Line} {item.Code}: {item.Message}";
    }

    private static bool IsInvalidNumberOnLine(TelteRex.Models.IntegrationLogicTextDiagnostic item)
    {
        return item.Line > 0 && item.Code == "InvalidNumber";
    }

    private static string FormatLogicTextDiagnosticForNumbers(TelteRex.Models.IntegrationLogicTextDiagnostic item)
    {
        return $"L{item.Line} {item.Code}: {item.Message}";
    }

    private static string FormatPackageDiagnosticForRuntime(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    private static string FormatRuntimeDiagnostic(TelteRex.Models.SystemIntegrationRuntimeDiagnostic item)
    {
        return item.Code + ": " + item.Message;
    }

    /// <summary>
    /// PointId must end with a colon followed by the stepper-response block id.
    /// "group:block-econ-c3-heat-exchanger-stepper-response" matches, but the bare block id without
    /// a colon does not.
    /// </summary>
    private static bool IsStepperResponseLane(TelteRex.Models.PlantMonitorLaneSnapshot item)
    {
        return item.PointId.EndsWith(":block-econ-c3-heat-exchanger-stepper-response", StringComparison.Ordinal);
    }

    /// <summary>
    /// Every severity other than Error passes.
    /// </summary>
    private static bool IsNonErrorTopologyDiagnostic(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return !(item.Severity == TelteRex.Models.PlantTopologyDiagnosticSeverity.Error);
    }

    private static bool IsHeatExchangerMonitorGroup(TelteRex.Models.ProjectMonitorGroupDefinition item)
    {
        return item.Id == "economizer-c3-heat-exchanger";
    }

    private static IEnumerable<TelteRex.Models.PlantMonitorSample> GetLaneSamples(TelteRex.Models.PlantMonitorLaneSnapshot item)
    {
        return item.Samples;
    }

    /// <summary>
    /// double.IsFinite is false for NaN and both infinities, so such samples are filtered out.
    /// </summary>
    private static bool HasFiniteNormalizedValue(TelteRex.Models.PlantMonitorSample item)
    {
        return double.IsFinite(item.NormalizedValue);
    }

    private static string GetTopologyDiagnosticCode(TelteRex.Models.PlantTopologyDiagnostic item)
    {
        return item.Code;
    }

    private static IEnumerable<TelteRex.Models.ProjectMonitorPointDefinition> GetMonitorGroupPoints(TelteRex.Models.ProjectMonitorGroupDefinition item)
    {
        return item.Points;
    }

    private static bool IsStepperResponseMonitorPoint(TelteRex.Models.ProjectMonitorPointDefinition item)
    {
        return item.GraphNodeId == "block-econ-c3-heat-exchanger-stepper-response";
    }

    private static IEnumerable<TelteRex.Models.ProjectMonitorPointDefinition> GetMonitorGroupPointsSecond(TelteRex.Models.ProjectMonitorGroupDefinition item)
    {
        return item.Points;
    }

    /// <summary>
    /// Compact form with no space after the colon, like FormatGraphDiagnosticCompact.
    /// </summary>
    private static string FormatPackageDiagnosticCompact(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ":" + item.Message;
    }

    /// <summary>
    /// Needs both project validity and test-plan validity.
    /// </summary>
    private static bool IsReferenceExampleValid(ReferenceExampleResult item)
    {
        return item.ProjectValid && item.TestPlanValid;
    }

    /// <summary>
    /// Topology and its Compressors must be non-null.
    /// </summary>
    private static int GetReferenceExampleCompressorCount(ReferenceExampleResult item)
    {
        return item.Topology.Compressors.Count;
    }

    /// <summary>
    /// ?? false makes a null ModuleId fail the first test, and &amp;&amp; stops there, so
    /// StartsWith only runs on a non-null id. "economizer-c3-heat-exchanger" passes.
    /// "economizer-1a" fails the "-c" test. "aggregate-confirmation-x" contains "-c" but fails the
    /// prefix test.
    /// </summary>
    private static bool IsCircuitEconomizerNode(TelteRex.Models.VisualGraphNode item)
    {
        return (item.ModuleId?.Contains("-c", StringComparison.Ordinal) ?? false) && item.ModuleId.StartsWith("economizer-", StringComparison.Ordinal);
    }

    private static string GetNodeModuleId(TelteRex.Models.VisualGraphNode item)
    {
        return item.ModuleId;
    }

    /// <summary>
    /// Accepts a possibly null module id, as GetNodeModuleId can return, and treats null as no
    /// match.
    /// </summary>
    private static bool IsEconomizerModuleId(string item)
    {
        return item?.StartsWith("economizer-", StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Builds one summary line in which bools print as True or False. heatInstances counts
    /// compressors whose HeatExchangerEconomizer is not null, so three compressors with one such
    /// economizer give "compressors=3, heatInstances=1". ProjectDiagnostics is printed in its own
    /// string form.
    /// </summary>
    private static string FormatReferenceExample(ReferenceExampleResult item)
    {
        return $"{item.Name}: project={item.ProjectValid}, test={item.TestPlanValid}, compressors={item.Topology.Compressors.Count}, heatInstances={item.Topology.Compressors.Count(compressor => compressor.HeatExchangerEconomizer != null)}, diagnostics={item.ProjectDiagnostics}";
    }

    /// <summary>
    /// The protocol profile, channel and endpoint are each found by exact Id.
    /// </summary>
    private static bool IsVesselResultsMapProfile(TelteRex.Models.ProjectProtocolMapProfileDefinition item)
    {
        return item.Id == "water-cooled-circuit-1-vessel-results-v1";
    }

    private static bool IsVirtualAdapterChannel(TelteRex.Models.ProjectProtocolChannelDefinition item)
    {
        return item.Id == "water-cooled-virtual-adapter";
    }

    private static bool IsVesselResultsEndpoint(TelteRex.Models.ProjectProtocolEndpointDefinition item)
    {
        return item.Id == "water-cooled-circuit-1-vessel-results";
    }

    /// <summary>
    /// Returns a named value tuple, so two descriptions compare equal field by field across id,
    /// signal, offset, value type, scale and the enabled flag.
    /// </summary>
    private static (string Id, string SignalId, int RegisterOffset, TelteRex.Models.RawRegisterValueType ValueType, double Scale, bool Enabled) DescribeMapEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return (item.Id, item.SignalId, item.RegisterOffset, item.ValueType, item.Scale, item.Enabled);
    }

    private static (string Id, string SignalId, int RegisterOffset, TelteRex.Models.RawRegisterValueType ValueType, double Scale, bool Enabled) DescribeMapEntrySecond(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return (item.Id, item.SignalId, item.RegisterOffset, item.ValueType, item.Scale, item.Enabled);
    }

    /// <summary>
    /// The slashes on both sides pin the circuit number, so "/circuits/20/" and "/circuits/12/" do
    /// not match and "/circuits/2/" does.
    /// </summary>
    private static bool IsCircuitTwoSignalEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return item.SignalId.Contains("/circuits/2/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Needs all three: enabled, Egress flow and Read access. A disabled entry with the right flow
    /// and access is rejected.
    /// </summary>
    private static bool IsEnabledReadEgressEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return item.Enabled && item.Flow == TelteRex.Models.ProtocolProjectionFlow.Egress && item.Access == TelteRex.Models.ProtocolProjectionAccess.Read;
    }

    /// <summary>
    /// Complement of IsEnabledMapEntry below.
    /// </summary>
    private static bool IsDisabledMapEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return !item.Enabled;
    }

    /// <summary>
    /// Matches by entry Id, not by SignalId.
    /// </summary>
    private static bool IsMassBalanceResidualEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return item.Id == "circuit-mass-balance-residual";
    }

    private static bool IsEnabledMapEntry(TelteRex.Models.ProjectProtocolMapEntryDefinition item)
    {
        return item.Enabled;
    }

    private static bool IsCircuitOne(TelteRex.Models.ProjectRefrigerantCircuitDefinition item)
    {
        return item.Number == 1;
    }

    private static bool IsEconomizerSlotA(TelteRex.Models.ProjectEconomizerDefinition item)
    {
        return item.Slot == "A";
    }

    /// <summary>
    /// Side is compared exactly, so "a" does not count as side A.
    /// </summary>
    private static bool IsCondenserLevelSideA(TelteRex.Models.ProjectCondenserLevelSettings item)
    {
        return item.Side == "A";
    }

    private static bool IsCondenserLevelSideB(TelteRex.Models.ProjectCondenserLevelSettings item)
    {
        return item.Side == "B";
    }

    private static string GetCompressorModel(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.Model;
    }

    /// <summary>
    /// For definitions built by CreateCircuitOneCompressor this returns "ViaFlashTankA".
    /// </summary>
    private static string GetCompressorMainLiquidPath(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.MainLiquidPath;
    }

    /// <summary>
    /// InterstageConnection must be non-null. Only the source is checked, not whether a solenoid is
    /// fitted.
    /// </summary>
    private static bool UsesFlashTankAInterstage(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.InterstageConnection.Source == "FlashTankA";
    }

    private static bool HasInterstageSolenoid(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.InterstageConnection.HasSolenoidValve;
    }

    private static bool IsCompressorTwo(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.Number == 2;
    }

    private static bool IsEnabledExv(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled;
    }

    private static string GetWaterSystemId(TelteRex.Models.ProjectWaterSystemDefinition item)
    {
        return item.Id;
    }

    private static bool IsEnabledExvSecond(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled;
    }

    private static bool IsEnabledExvThird(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled;
    }

    /// <summary>
    /// The EXV must be enabled and routed to "FlashTankA", so a disabled valve on that route is not
    /// counted.
    /// </summary>
    private static bool IsEnabledFlashTankAExv(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled && item.RouteDestination == "FlashTankA";
    }

    private static bool IsEnabledExvFourth(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled;
    }

    /// <summary>
    /// Returns command point and route as a named pair, which compares by value.
    /// </summary>
    private static (string CommandPoint, string RouteDestination) DescribeExvRoute(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return (item.CommandPointId, item.RouteDestination);
    }

    /// <summary>
    /// Compressors are picked by DeviceKind, unlike the two profile checks below, which match on
    /// EquipmentProfileId.
    /// </summary>
    private static bool IsCompressorDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.DeviceKind == "Compressor";
    }

    private static bool IsCoolingTowerDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.EquipmentProfileId == "quavodor.cooling-tower.generic";
    }

    private static bool IsModulatingValveDevice(TelteRex.Models.ProjectDeviceDefinition item)
    {
        return item.EquipmentProfileId == "quavodor.modulating-valve.generic";
    }

    private static bool IsCircuitOneInterstageSolenoidNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "point-c1-interstage-solenoid";
    }

    private static bool IsCircuitThreeInterstageSolenoidNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "point-c3-interstage-solenoid";
    }

    /// <summary>
    /// For circuit 2 the interstage node is a measured-superheat block, not a solenoid point as for
    /// circuits 1 and 3.
    /// </summary>
    private static bool IsCircuitTwoInterstageSuperheatNode(TelteRex.Models.VisualGraphNode item)
    {
        return item.Id == "block-c2-interstage-measured-superheat";
    }

    private static string GetCompressorModelSecond(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.Model;
    }

    private static string GetCompressorMainLiquidPathSecond(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.MainLiquidPath;
    }

    /// <summary>
    /// Returns the interstage source text, the value that UsesFlashTankAInterstage compares with
    /// "FlashTankA". InterstageConnection must be non-null.
    /// </summary>
    private static string GetInterstageSource(TelteRex.Models.ProjectPlantCompressorDefinition item)
    {
        return item.InterstageConnection.Source;
    }

    private static bool IsEnabledFlashTankAExvSecond(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled && item.RouteDestination == "FlashTankA";
    }

    private static bool IsEnabledExvFifth(TelteRex.Models.ProjectPhysicalExvDefinition item)
    {
        return item.Enabled;
    }

    /// <summary>
    /// This and IsRunningChannel split snapshots on IsRunning, so each snapshot satisfies exactly
    /// one of them.
    /// </summary>
    private static bool IsStoppedChannel(TelteRex.Models.ProtocolTransportChannelSnapshot item)
    {
        return !item.IsRunning;
    }

    private static bool IsRunningChannel(TelteRex.Models.ProtocolTransportChannelSnapshot item)
    {
        return item.IsRunning;
    }

    /// <summary>
    /// Compact code:message form with no space.
    /// </summary>
    private static string FormatPackageDiagnosticForTransport(TelteRex.Models.ProjectPackageDiagnostic item)
    {
        return item.Code + ":" + item.Message;
    }

    /// <summary>
    /// The criterion must be enabled and of the keyed system-signal band kind. Disabled criteria of
    /// that kind are skipped.
    /// </summary>
    private static bool IsEnabledKeyedSignalCriterion(TelteRex.Models.PlantTestCriterionDefinition item)
    {
        return item.Enabled && item.Kind == TelteRex.Models.PlantTestCriterionKind.KeyedSystemSignalWithinBand;
    }
}
