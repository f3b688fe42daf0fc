namespace TelteRex.Models;

/// <summary>Canonical logical roles. The branded module type remains diagnostic only.</summary>
public static class SystemSignalLogicalRoles
{
    /// <summary>
    /// Logical roles are dotted, lower-case, hyphenated keys. The strings are identities, so
    /// renaming one breaks every stored binding that uses it.
    /// </summary>
    public const string WaterEnableRequest = "water.enable-request";
    public const string WaterFlow = "water.flow";
    public const string WaterProven = "water.proven";
    public const string WaterEnteringTemperature = "water.entering-temperature";
    public const string WaterLeavingTemperature = "water.leaving-temperature";
    public const string PumpEnableRequest = "pump.enable-request";
    public const string PumpSpeedCommand = "pump.speed-command";
    public const string PumpSpeed = "pump.speed";
    public const string PumpRunProof = "pump.run-proof";
    public const string PumpAlarm = "pump.alarm";
    public const string CircuitCoolingCapacity = "circuit.cooling-capacity";
    public const string CircuitRefrigerantMassFlow = "circuit.refrigerant-mass-flow";
    public const string CircuitRefrigerantLevel = "circuit.refrigerant-level";
    /// <summary>
    /// Circuit-adjacent refrigerant inventories. The role follows the resolved owner and does not
    /// admit water-side, compressor-side, or suction-limit tanks.
    /// </summary>
    public const string CondenserLevel = "condenser.level";
    public const string EvaporatorLevel = "evaporator.level";
    /// <summary>
    /// Condenser-pressure tank-boundary flows. Consume/apply expressions receive resolved mass
    /// rates, while aliases identify independent inlet and outlet valves.
    /// </summary>
    public const string VesselMassFlowIn = "refrigerant-vessel.mass-flow-in";
    public const string VesselMassFlowOut = "refrigerant-vessel.mass-flow-out";
    /// <summary>
    /// Retained mass, net flow and residual let a report check the balance: net flow is inflow
    /// minus outflow, and the residual is what the retained mass change leaves unexplained.
    /// </summary>
    public const string VesselRetainedMass = "refrigerant-vessel.retained-mass";
    public const string VesselNetMassFlow = "refrigerant-vessel.net-mass-flow";
    public const string VesselBoundaryResidual = "refrigerant-vessel.boundary-residual";
    /// <summary>
    /// Economizer liquid inventory exposed for bidirectional process expressions and reports.
    /// The compressor's recorded staging valve owns injection; this is not a second object.
    /// </summary>
    public const string EconomizerLevel = "economizer.level";
    public const string EvaporatorEnteringWaterTemperature = "evaporator.entering-water-temperature";
    public const string EvaporatorLeavingWaterTemperature = "evaporator.leaving-water-temperature";
    public const string EvaporatorPressure = "evaporator.pressure";
    /// <summary>
    /// Independent recorded compressor roles. The ownership owner resolves which compressor
    /// module publishes each role; user/module labels remain presentation context only.
    /// </summary>
    public const string CompressorEconomizerStepperCommand = "compressor.economizer.stepper-command";
    public const string CompressorEconomizerStepperPosition = "compressor.economizer.stepper-position";
    public const string CompressorEconomizerInterstagePressure = "compressor.economizer.interstage-pressure";
    public const string CompressorEconomizerInterstageTemperature =
        "compressor.economizer.interstage-temperature";
    /// <summary>
    /// Interstage superheat and its error against the target are kept apart.
    /// </summary>
    public const string CompressorEconomizerInterstageSuperheat =
        "compressor.economizer.interstage-superheat";
    public const string CompressorEconomizerSuperheatError =
        "compressor.economizer.superheat-error";
    /// <summary>
    /// Suction, interstage and discharge mass flows make up the per-compressor flow balance that
    /// the circuit mass-balance residual summarises.
    /// </summary>
    public const string CompressorCoolingContribution = "compressor.cooling-contribution";
    public const string CompressorSuctionMassFlow = "compressor.suction-mass-flow";
    public const string CompressorInterstageMassFlow = "compressor.interstage-mass-flow";
    public const string CompressorDischargeMassFlow = "compressor.discharge-mass-flow";
    public const string CompressorMainLiquidMassFlow = "compressor.main-liquid-mass-flow";
    /// <summary>
    /// Staging valve command and position, with pressure ratios before and after staging and the
    /// reduction between them.
    /// </summary>
    public const string CompressorStagingValveCommand = "compressor.staging-valve.command";
    public const string CompressorStagingValvePosition = "compressor.staging-valve.position";
    public const string CompressorPressureRatioBeforeStaging =
        "compressor.pressure-ratio-before-staging";
    public const string CompressorPressureRatioAfterStaging =
        "compressor.pressure-ratio-after-staging";
    public const string CompressorStagingPressureRatioReduction =
        "compressor.staging-valve.pressure-ratio-reduction";
    public const string CircuitMassBalanceResidual = "circuit.mass-balance-residual";
    /// <summary>
    /// Fan command, feedback and heat rejection roles; plant demand, delivered rejection and unmet
    /// rejection roll up across the fans.
    /// </summary>
    public const string FanCapacityCommand = "fan.capacity-command";
    public const string FanSpeed = "fan.speed";
    public const string FanPower = "fan.power";
    public const string FanRunProof = "fan.run-proof";
    public const string FanAlarm = "fan.alarm";
    public const string FanHeatRejection = "fan.heat-rejection";
    public const string PlantHeatRejectionDemand = "plant.heat-rejection-demand";
    public const string PlantHeatRejection = "plant.heat-rejection";
    public const string PlantUnmetHeatRejection = "plant.unmet-heat-rejection";
    /// <summary>
    /// Water-cooling-tower roles. Enable/capacity/bypass authority belongs to their owners;
    /// ambient and leaving temperature are weather/sensor evidence rather than result aliases.
    /// </summary>
    public const string CoolingTowerEnableCommand = "cooling-tower.enable-command";
    public const string CoolingTowerCapacityCommand = "cooling-tower.capacity-command";
    public const string CoolingTowerSpeed = "cooling-tower.speed";
    public const string CoolingTowerRunProof = "cooling-tower.run-proof";
    public const string CoolingTowerAlarm = "cooling-tower.alarm";
    public const string CoolingTowerHeatRejection = "cooling-tower.heat-rejection";
    public const string CoolingTowerUnmetHeatRejection = "cooling-tower.unmet-heat-rejection";
    /// <summary>
    /// Wet bulb is weather evidence that sets the tower's achievable approach; it is never a result
    /// alias.
    /// </summary>
    public const string CoolingTowerWetBulbTemperature = "cooling-tower.wet-bulb-temperature";
    /// <summary>
    /// Physical leaving-water temperature. Equipment/protocol observation aliases publish this
    /// role outward; the evaporator entering-water alias is not the tower's output.
    /// </summary>
    public const string CoolingTowerSupplyTemperature = "cooling-tower.supply-water-temperature";
    /// <summary>
    /// Modulating tower-bypass authority. The ordered command axis is canonical; discrete shut
    /// commands may observe the same owner without becoming a parallel producer.
    /// </summary>
    public const string TowerBypassCommand = "tower-bypass.command";
    /// <summary>
    /// Position and tower flow fraction observe the bypass command owner and never produce a
    /// competing command.
    /// </summary>
    public const string TowerBypassPosition = "tower-bypass.position";
    public const string TowerFlowFraction = "tower-bypass.tower-flow-fraction";
    /// <summary>
    /// Pressure-based unloading authority. Relief opening, downstream pressure response and the
    /// explicit system capacity effect remain separately auditable roles.
    /// </summary>
    public const string CircuitPressureRatioBeforeRelief =
        "circuit.pressure-ratio-before-relief";
    public const string CircuitPressureRatioAfterRelief =
        "circuit.pressure-ratio-after-relief";
    public const string PressureReliefCommand = "pressure-relief.command";
    public const string PressureReliefPosition = "pressure-relief.position";
    public const string PressureReliefEffect = "pressure-relief.effect";
    /// <summary>
    /// Capacity effect is the system-level consequence and is kept apart from the pressure effect.
    /// </summary>
    public const string PressureReliefCapacityEffect = "pressure-relief.capacity-effect";
}
