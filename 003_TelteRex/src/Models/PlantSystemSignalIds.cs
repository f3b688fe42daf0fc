/*
 * Builds the identifiers of plant signals as slash-separated paths under "system/" and wraps each
 * one in a SystemSignalId. The paths are grouped by water system, refrigerant circuit, compressor,
 * fan bank, cooling tower, plant and external aggregate. One method returns a SystemObjectId
 * instead. Each public method is stateless and builds a new instance per call, so callers that
 * need the same signal in two places call it with the same arguments and get the same path text.
 * The named evaporator and condenser shortcuts delegate to the generic water-system builders. A
 * private helper normalises aggregate ids so that inputs differing only in outer whitespace or
 * case end up on one path.
 */
using System;

namespace TelteRex.Models;

public static class PlantSystemSignalIds
{
    /// <summary>
    /// The water-system id is not inserted as given: it first passes through
    /// PlantWaterSystemIds.ObjectToken, and only that result forms the segment after
    /// "system/water-systems/". All ten water-system builders share this one conversion, so a
    /// change to it moves every one of these paths together.
    /// </summary>
    public static SystemSignalId WaterEnableRequest(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/enable-request");
    public static SystemSignalId WaterPumpEnableRequest(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/pump-enable-request");
    public static SystemSignalId WaterPumpSpeedCommand(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/pump-speed-command");
    public static SystemSignalId WaterPumpSpeed(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/pump-speed");
    public static SystemSignalId WaterPumpRunProof(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/pump-run-proof");
    public static SystemSignalId WaterPumpAlarm(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/pump-alarm");
    public static SystemSignalId WaterFlowPercent(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/flow-percent");
    public static SystemSignalId WaterProven(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/proven");
    /// <summary>
    /// Entering and leaving water temperatures exist only in this generic form and have no
    /// Evaporator or Condenser shortcut below, so callers pass the system id themselves.
    /// </summary>
    public static SystemSignalId WaterEnteringTemperature(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/entering-water-temperature");
    public static SystemSignalId WaterLeavingTemperature(string waterSystemId) => new($"system/water-systems/{PlantWaterSystemIds.ObjectToken(waterSystemId)}/leaving-water-temperature");

    /// <summary>
    /// The shortcuts hard-code the id "Evaporator" and pass it through the generic builder, so
    /// EvaporatorWaterProven() produces exactly the same path as WaterProven("Evaporator"),
    /// including the ObjectToken conversion of that literal.
    /// </summary>
    public static SystemSignalId EvaporatorWaterEnableRequest() => WaterEnableRequest("Evaporator");
    public static SystemSignalId EvaporatorWaterPumpEnableRequest() => WaterPumpEnableRequest("Evaporator");
    public static SystemSignalId EvaporatorWaterPumpSpeedCommand() => WaterPumpSpeedCommand("Evaporator");
    public static SystemSignalId EvaporatorWaterPumpSpeed() => WaterPumpSpeed("Evaporator");
    public static SystemSignalId EvaporatorWaterPumpRunProof() => WaterPumpRunProof("Evaporator");
    public static SystemSignalId EvaporatorWaterPumpAlarm() => WaterPumpAlarm("Evaporator");
    public static SystemSignalId EvaporatorWaterFlowPercent() => WaterFlowPercent("Evaporator");
    public static SystemSignalId EvaporatorWaterProven() => WaterProven("Evaporator");
    /// <summary>
    /// The condenser has shortcuts only for the enable request, pump enable request, flow percent
    /// and proven signals. Its pump speed, speed command, run proof, alarm and temperature signals
    /// must be built through the generic methods with "Condenser".
    /// </summary>
    public static SystemSignalId CondenserWaterEnableRequest() => WaterEnableRequest("Condenser");
    public static SystemSignalId CondenserWaterPumpEnableRequest() => WaterPumpEnableRequest("Condenser");
    public static SystemSignalId CondenserWaterFlowPercent() => WaterFlowPercent("Condenser");
    public static SystemSignalId CondenserWaterProven() => WaterProven("Condenser");
    /// <summary>
    /// Circuit numbers are interpolated as plain integers with no range check, so circuit 2 gives
    /// "system/circuits/2/evaporator/entering-water-temperature". These circuit-level temperatures
    /// sit under the circuit's evaporator segment and are separate paths from the water-system
    /// temperatures above.
    /// </summary>
    public static SystemSignalId CircuitEnteringWaterTemperature(int circuitNumber) => new($"system/circuits/{circuitNumber}/evaporator/entering-water-temperature");
    public static SystemSignalId CircuitLeavingWaterTemperature(int circuitNumber) => new($"system/circuits/{circuitNumber}/evaporator/leaving-water-temperature");
    public static SystemSignalId CircuitEvaporatorPressure(int circuitNumber) => new($"system/circuits/{circuitNumber}/evaporator/pressure");
    public static SystemSignalId CircuitCoolingCapacity(int circuitNumber) => new($"system/circuits/{circuitNumber}/cooling-capacity");
    public static SystemSignalId CircuitRefrigerantMassFlow(int circuitNumber) => new($"system/circuits/{circuitNumber}/refrigerant-mass-flow");
    public static SystemSignalId CircuitRefrigerantLevel(int circuitNumber) => new($"system/circuits/{circuitNumber}/refrigerant-level");
    /// <summary>
    /// Side names are lowercased with the invariant culture but not trimmed. Side "Left" on circuit
    /// 1 gives "system/circuits/1/condenser/levels/left/level", while " Left" keeps its leading
    /// space. A null side throws NullReferenceException from the ToLowerInvariant call.
    /// </summary>
    public static SystemSignalId CondenserLevel(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/level");
    public static SystemSignalId EvaporatorLevel(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/level");
    /// <summary>
    /// Each evaporator and condenser side carries the same five mass-balance signals: mass flow in,
    /// mass flow out, retained mass, net mass flow and boundary residual. The two families differ
    /// only in the evaporator or condenser path segment.
    /// </summary>
    public static SystemSignalId EvaporatorMassFlowIn(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/mass-flow-in");
    public static SystemSignalId EvaporatorMassFlowOut(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/mass-flow-out");
    public static SystemSignalId EvaporatorRetainedMass(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/retained-mass");
    public static SystemSignalId EvaporatorNetMassFlow(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/net-mass-flow");
    public static SystemSignalId EvaporatorBoundaryResidual(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/evaporator/levels/{side.ToLowerInvariant()}/boundary-residual");
    public static SystemSignalId CondenserMassFlowIn(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/mass-flow-in");
    public static SystemSignalId CondenserMassFlowOut(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/mass-flow-out");
    public static SystemSignalId CondenserRetainedMass(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/retained-mass");
    public static SystemSignalId CondenserNetMassFlow(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/net-mass-flow");
    public static SystemSignalId CondenserBoundaryResidual(int circuitNumber, string side) => new($"system/circuits/{circuitNumber}/condenser/levels/{side.ToLowerInvariant()}/boundary-residual");
    /// <summary>
    /// Economizers are addressed by a slot string under "system/circuits/{n}/economizers/". The
    /// slot is lowercased like side names and has the same null behaviour, and each economizer
    /// carries a level signal plus the same five mass-balance signals.
    /// </summary>
    public static SystemSignalId EconomizerLevel(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/level");
    public static SystemSignalId EconomizerMassFlowIn(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/mass-flow-in");
    public static SystemSignalId EconomizerMassFlowOut(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/mass-flow-out");
    public static SystemSignalId EconomizerRetainedMass(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/retained-mass");
    public static SystemSignalId EconomizerNetMassFlow(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/net-mass-flow");
    public static SystemSignalId EconomizerBoundaryResidual(int circuitNumber, string slot) => new($"system/circuits/{circuitNumber}/economizers/{slot.ToLowerInvariant()}/boundary-residual");
    /// <summary>
    /// Compressor signals are keyed by compressor number under "system/compressors/", a hierarchy
    /// separate from circuits. A compressor's economizer stepper and interstage signals therefore
    /// do not nest under any circuit or economizer slot path.
    /// </summary>
    public static SystemSignalId CompressorEconomizerStepperCommand(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/stepper-command");
    public static SystemSignalId CompressorEconomizerStepperPosition(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/stepper-position");
    public static SystemSignalId CompressorEconomizerInterstagePressure(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/interstage-pressure");
    public static SystemSignalId CompressorEconomizerInterstageTemperature(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/interstage-temperature");
    public static SystemSignalId CompressorEconomizerInterstageSuperheat(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/interstage-superheat");
    public static SystemSignalId CompressorEconomizerSuperheatError(int compressorNumber) => new($"system/compressors/{compressorNumber}/economizer/superheat-error");
    public static SystemSignalId CompressorCoolingContribution(int compressorNumber) => new($"system/compressors/{compressorNumber}/cooling-contribution");
    /// <summary>
    /// Compressor mass flows share a "mass-flow/" segment, and the final segment names the stream:
    /// suction, interstage, discharge or main-liquid.
    /// </summary>
    public static SystemSignalId CompressorSuctionMassFlow(int compressorNumber) => new($"system/compressors/{compressorNumber}/mass-flow/suction");
    public static SystemSignalId CompressorInterstageMassFlow(int compressorNumber) => new($"system/compressors/{compressorNumber}/mass-flow/interstage");
    public static SystemSignalId CompressorDischargeMassFlow(int compressorNumber) => new($"system/compressors/{compressorNumber}/mass-flow/discharge");
    public static SystemSignalId CompressorMainLiquidMassFlow(int compressorNumber) => new($"system/compressors/{compressorNumber}/mass-flow/main-liquid");
    /// <summary>
    /// The whole-circuit mass-balance residual sits directly under the circuit, apart from the
    /// per-side and per-slot boundary residuals above.
    /// </summary>
    public static SystemSignalId CircuitMassBalanceResidual(int circuitNumber) => new($"system/circuits/{circuitNumber}/mass-balance-residual");
    /// <summary>
    /// Fan bank numbers are interpolated unchecked like circuit numbers, so bank 3 gives
    /// "system/fan-banks/3/capacity-command".
    /// </summary>
    public static SystemSignalId FanBankCapacityCommand(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/capacity-command");
    public static SystemSignalId FanBankSpeed(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/speed");
    public static SystemSignalId FanBankPower(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/power");
    public static SystemSignalId FanBankRunProof(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/run-proof");
    public static SystemSignalId FanBankAlarm(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/alarm");
    public static SystemSignalId FanBankHeatRejection(int fanBankNumber) => new($"system/fan-banks/{fanBankNumber}/heat-rejection");
    /// <summary>
    /// Plant signals take no argument and each always yields one fixed path, such as
    /// "system/plant/heat-rejection-demand".
    /// </summary>
    public static SystemSignalId PlantHeatRejectionDemand() => new("system/plant/heat-rejection-demand");
    public static SystemSignalId PlantPowerInterruption() => new("system/plant/power-interruption");
    public static SystemSignalId PlantGridInput() => new("system/plant/grid-input");
    public static SystemSignalId PlantBackupInput() => new("system/plant/backup-input");
    public static SystemSignalId PlantHeatRejection() => new("system/plant/heat-rejection");
    public static SystemSignalId PlantUnmetHeatRejection() => new("system/plant/unmet-heat-rejection");
    /// <summary>
    /// Cooling tower signals sit under "system/cooling-towers/{n}/". The supply temperature below
    /// uses the segment "supply-water-temperature", which is longer than its method name.
    /// </summary>
    public static SystemSignalId CoolingTowerEnableCommand(int towerNumber) => new($"system/cooling-towers/{towerNumber}/enable-command");
    public static SystemSignalId CoolingTowerCapacityCommand(int towerNumber) => new($"system/cooling-towers/{towerNumber}/capacity-command");
    public static SystemSignalId CoolingTowerSpeed(int towerNumber) => new($"system/cooling-towers/{towerNumber}/speed");
    public static SystemSignalId CoolingTowerRunProof(int towerNumber) => new($"system/cooling-towers/{towerNumber}/run-proof");
    public static SystemSignalId CoolingTowerAlarm(int towerNumber) => new($"system/cooling-towers/{towerNumber}/alarm");
    public static SystemSignalId CoolingTowerHeatRejection(int towerNumber) => new($"system/cooling-towers/{towerNumber}/heat-rejection");
    public static SystemSignalId CoolingTowerUnmetHeatRejection(int towerNumber) => new($"system/cooling-towers/{towerNumber}/unmet-heat-rejection");
    public static SystemSignalId CoolingTowerWetBulbTemperature(int towerNumber) => new($"system/cooling-towers/{towerNumber}/wet-bulb-temperature");
    public static SystemSignalId CoolingTowerSupplyTemperature(int towerNumber) => new($"system/cooling-towers/{towerNumber}/supply-water-temperature");
    /// <summary>
    /// The bypass command, bypass position and tower flow fraction share a "bypass/" segment
    /// beneath the tower, so all three follow the tower prefix together.
    /// </summary>
    public static SystemSignalId TowerBypassCommand(int towerNumber) => new($"system/cooling-towers/{towerNumber}/bypass/command");
    public static SystemSignalId TowerBypassPosition(int towerNumber) => new($"system/cooling-towers/{towerNumber}/bypass/position");
    public static SystemSignalId TowerFlowFraction(int towerNumber) => new($"system/cooling-towers/{towerNumber}/bypass/tower-flow-fraction");
    /// <summary>
    /// Pressure-relief signals are per circuit under "pressure-relief/". They pair the pressure
    /// ratio before and after relief with the relief command, position, ratio reduction and
    /// capacity effect.
    /// </summary>
    public static SystemSignalId CircuitPressureRatioBeforeRelief(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/pressure-ratio-before");
    public static SystemSignalId CircuitPressureRatioAfterRelief(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/pressure-ratio-after");
    public static SystemSignalId PressureReliefCommand(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/command");
    public static SystemSignalId PressureReliefPosition(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/position");
    /// <summary>
    /// The final segment here is "ratio-reduction", which does not follow the method name, so a
    /// search for the path text by the method name will not find it.
    /// </summary>
    public static SystemSignalId PressureReliefEffect(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/ratio-reduction");
    public static SystemSignalId PressureReliefCapacityEffect(int circuitNumber) => new($"system/circuits/{circuitNumber}/pressure-relief/capacity-effect");
    /// <summary>
    /// Staging-valve signals mirror the pressure-relief set but are keyed by compressor number, and
    /// their reduction segment is "pressure-ratio-reduction".
    /// </summary>
    public static SystemSignalId CompressorStagingValveCommand(int compressorNumber) => new($"system/compressors/{compressorNumber}/staging-valve/command");
    public static SystemSignalId CompressorStagingValvePosition(int compressorNumber) => new($"system/compressors/{compressorNumber}/staging-valve/position");
    public static SystemSignalId CompressorPressureRatioBeforeStaging(int compressorNumber) => new($"system/compressors/{compressorNumber}/staging-valve/pressure-ratio-before");
    public static SystemSignalId CompressorPressureRatioAfterStaging(int compressorNumber) => new($"system/compressors/{compressorNumber}/staging-valve/pressure-ratio-after");
    public static SystemSignalId CompressorStagingPressureRatioReduction(int compressorNumber) => new($"system/compressors/{compressorNumber}/staging-valve/pressure-ratio-reduction");
    /// <summary>
    /// Unlike every other builder, this returns a SystemObjectId whose text is a single
    /// hyphen-joined token rather than a slash path. The id " Pump-A " becomes
    /// "external-aggregate-pump-a".
    /// </summary>
    public static SystemObjectId AggregateConfirmationObject(string aggregateId) =>
        new("external-aggregate-" + AggregateToken(aggregateId));
    /// <summary>
    /// The energize command, energized confirmation and speed command use the same normalised
    /// token, so " Pump-A " and "pump-a" address the same "system/external-aggregates/pump-a/..."
    /// paths.
    /// </summary>
    public static SystemSignalId AggregateEnergizeCommand(string aggregateId) =>
        new("system/external-aggregates/" + AggregateToken(aggregateId) + "/energize-command");
    public static SystemSignalId AggregateEnergizedConfirmation(string aggregateId) =>
        new("system/external-aggregates/" + AggregateToken(aggregateId) + "/energized-confirmation");
    public static SystemSignalId AggregateSpeedCommand(string aggregateId) =>
        new("system/external-aggregates/" + AggregateToken(aggregateId) + "/speed-command");

    /// <summary>
    /// Trims outer whitespace and then lowercases with the invariant culture. Inner spaces stay,
    /// and a null id throws NullReferenceException from Trim.
    /// </summary>
    private static string AggregateToken(string aggregateId) =>
        aggregateId.Trim().ToLowerInvariant();
}
