/*
 * Checks a ProjectPlantTopologyDefinition for consistency and returns every problem it finds as a
 * list of error and warning diagnostics, rather than stopping at the first one. The single
 * Validate method walks the definition group by group: design basis, compressors, circuit levels,
 * flash tanks, pressure relief, shared actuator commands, fan banks, cooling towers,
 * condenser-type rules, interstage and heat-exchanger economizers, protocol adapters and I/O
 * roles, water systems, aggregate confirmations and shared integration outputs. Local helper
 * functions capture a mutable section name, so each diagnostic is tagged with whichever section
 * was current when it was added. The result counts as valid only when no diagnostic has Error
 * severity.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// Reads the topology without changing it. Most checks run whether or not earlier ones failed,
    /// so one bad field can yield several related diagnostics. The caller reads the validity flag
    /// and the read-only diagnostics list from the returned result.
    /// </summary>
    public static PlantTopologyValidationResult Validate(ProjectPlantTopologyDefinition topology)
    {
        ArgumentNullException.ThrowIfNull(topology);
        var diagnostics = new List<PlantTopologyDiagnostic>();
        // The local functions below capture section as a variable, not as a value, so its value at
        // the moment each helper is called becomes the SectionId. Reassigning it before each group
        // of checks is what files diagnostics under the right section id. Moving a check across a
        // reassignment changes the section it is reported under.
        var section = "DesignBasisSection";
        // Add records an Error and AddWarning a Warning. Only errors make the final result
        // invalid, so choosing between the two helpers decides whether a finding blocks the
        // topology.
        void Add(string code, string message) => diagnostics.Add(
            new(PlantTopologyDiagnosticSeverity.Error, code, message, section));
        void AddWarning(string code, string message) => diagnostics.Add(
            new(PlantTopologyDiagnosticSeverity.Warning, code, message, section));
        // Works like Add but also attaches TargetIds naming the fields at fault. Callers pass full
        // field paths, for example the current section followed by "/EnteringTemperaturePointId".
        void AddEndpoint(string code, string message, params string[] fields) => diagnostics.Add(
            new(PlantTopologyDiagnosticSeverity.Error, code, message, section) { TargetIds = fields });
        // A null PowerProfiles list is validated as an empty list. The message is kept here and
        // turned into a diagnostic only after the capacity check, with an empty string meaning no
        // problem.
        string profileError = PlantInjectionSchedule.ValidateProfiles(
            topology.PowerProfiles ?? new List<EquipmentPowerProfile>());
        // ProtocolEnable is optional. When it is null the null-conditional yields null and nothing
        // is added; otherwise any non-null message from its own Validate becomes an error.
        string? enableEndpointError = topology.ProtocolEnable?.Validate();
        if (enableEndpointError is not null)
            Add("InvalidModuleEnableEndpoint", enableEndpointError);
        // The pattern matches only when the nullable temperature has a value, so a project without
        // a standalone virtual supply skips all three checks below.
        if (topology.StandaloneCondenserSupplyCelsius is { } virtualSupply)
        {
            if (!double.IsFinite(virtualSupply))
                Add("VirtualCondenserTemperature",
                    "Enter a finite virtual condenser supply temperature in °C.");
            // The virtual supply is allowed only on a water-cooled module with no enabled tower. A
            // null CoolingTowers list makes the comparison null == true false, so it counts as
            // having no enabled tower.
            if (topology.CondenserType != PlantCondenserType.WaterCooled ||
                topology.CoolingTowers?.Any(static t => t.Enabled) == true)
                Add("VirtualCondenserOwner",
                    "The standalone virtual supply requires a water-cooled module with no enabled cooling tower.");
            // The flow confirmation comes from the water system whose Id is exactly "Condenser".
            // If no such system is declared, flow is null and the check below fails.
            ProjectWaterConfirmationDefinition? flow = topology.WaterSystems?
                .FirstOrDefault(static w => w.Id == "Condenser")?.Confirmation;
            // The relational pattern is true only for values above zero, so "is not > 0" rejects
            // zero, negative and NaN flows. A "Disabled" confirmation fails even when its flow is
            // positive.
            if (flow is null || flow.Mode == "Disabled" || flow.NormalFlowKgPerSecond is not > 0)
                Add("VirtualCondenserFlow",
                    "Configure condenser-water flow confirmation for the standalone virtual supply.");
        }
        // NaN and infinity both fail IsFinite. Zero capacity is allowed: 0 passes, while -0.5
        // fails.
        if (!double.IsFinite(topology.DesignCoolingCapacityKw) ||
            topology.DesignCoolingCapacityKw < 0)
            Add("InvalidDesignCoolingCapacity",
                "Calibrated design cooling capacity must be finite and non-negative.");
        if (profileError.Length > 0)
            Add("InvalidPowerProfiles", profileError);
        // CircuitCount must lie in 1 to 8. Later circuit-range checks for compressors, circuits,
        // fan banks and towers compare against this value even when it is itself out of range.
        if (topology.CircuitCount is < 1 or > 8)
            Add("InvalidCircuitCount", "Circuit count must be between 1 and 8.");
        // This counts list entries, not distinct numbers. Eight compressors that share a number
        // pass here and are caught by the duplicate check below.
        if (topology.Compressors.Count is < 1 or > 8)
            Add("InvalidCompressorCount", "Compressor count must be between 1 and 8.");
        // Enum.IsDefined catches numeric values cast into PlantCondenserType that match no named
        // member. Such a value also falls into every later branch that tests for "not
        // water-cooled".
        if (!Enum.IsDefined(topology.CondenserType))
            Add("InvalidCondenserType", $"Condenser type '{topology.CondenserType}' is not supported.");

        section = "CompressorAssignmentsSection";
        // Each repeated number is reported once, whatever the repeat count: three entries numbered
        // 2 give a single "C2" diagnostic.
        foreach (var group in topology.Compressors.GroupBy(item => item.Number).Where(group => group.Count() > 1))
            Add("DuplicateCompressor", $"Compressor C{group.Key} is assigned more than once.");
        foreach (var compressor in topology.Compressors)
        {
            // The null test below guards a missing InjectionResponse before any field is read. The
            // || chain stops at the first failing term, so problems in any of the seven fields
            // collapse into one diagnostic per compressor.
            CompressorInjectionResponseSettings injectionResponse = compressor.InjectionResponse;
            // Bounds are inclusive except for the two rates, which must be strictly positive. A
            // response of 0.1 s or 3600 s passes and 0.05 s fails. A pressure change of -100 PSI
            // passes because Math.Abs gives 100, while -100.5 fails. A temperature rate of 0
            // fails, but 100 passes.
            if (injectionResponse is null || !double.IsFinite(injectionResponse.ResponseSeconds) ||
                injectionResponse.ResponseSeconds is < .1 or > 3600 ||
                !double.IsFinite(injectionResponse.LiquidFraction) ||
                injectionResponse.LiquidFraction is < 0 or > 1 ||
                !double.IsFinite(injectionResponse.VaporCoolingKelvin) ||
                injectionResponse.VaporCoolingKelvin is < 0 or > 100 ||
                !double.IsFinite(injectionResponse.LiquidCoolingKelvin) ||
                injectionResponse.LiquidCoolingKelvin is < 0 or > 100 ||
                !double.IsFinite(injectionResponse.PressureChangePsig) ||
                Math.Abs(injectionResponse.PressureChangePsig) > 100 ||
                !double.IsFinite(
                    injectionResponse.MaximumTemperatureRateKelvinPerSecond) ||
                injectionResponse.MaximumTemperatureRateKelvinPerSecond is <= 0 or > 100 ||
                !double.IsFinite(injectionResponse.MaximumPressureRatePsiPerSecond) ||
                injectionResponse.MaximumPressureRatePsiPerSecond is <= 0 or > 100)
                Add(
                    "InvalidInjectionResponse",
                    $"C{compressor.Number}: injection response requires finite values, response 0.1–3600 s, liquid fraction 0–1, cooling 0–100 K, pressure change -100–100 PSI and rates above 0 up to 100 per second.");
            // This is checked per compressor, separately from the count check, so a compressor
            // numbered 9 is reported even when the total count is valid.
            if (compressor.Number is < 1 or > 8)
                Add("InvalidCompressorNumber", $"Compressor number {compressor.Number} is outside the supported range.");
            // The upper bound is the declared CircuitCount, not the list of circuits. With
            // CircuitCount 2, a compressor on circuit 3 is rejected even if a circuit 3 entry
            // exists.
            if (compressor.CircuitNumber < 1 || compressor.CircuitNumber > topology.CircuitCount)
                Add("InvalidCircuitAssignment", $"C{compressor.Number} is assigned to circuit {compressor.CircuitNumber}, but the project has {topology.CircuitCount} circuit(s).");
            // Membership uses ordinal comparison, so slot names are case-sensitive: "a" is
            // rejected where "A" would pass.
            if (!PlantEconomizerSlots.All.Contains(compressor.EconomizerSlot, StringComparer.Ordinal))
                Add("InvalidEconomizerAssignment", $"C{compressor.Number} economizer assignment must be None, A, B, C, or D.");
            if (!PlantMainLiquidPathTypes.All.Contains(compressor.MainLiquidPath, StringComparer.Ordinal))
                Add("InvalidMainLiquidPath", $"C{compressor.Number} has unsupported main liquid path '{compressor.MainLiquidPath}'.");
            if (!PlantInterstageSourceTypes.All.Contains(compressor.InterstageConnection?.Source, StringComparer.Ordinal))
                Add("InvalidInterstageSource", $"C{compressor.Number} has unsupported interstage source '{compressor.InterstageConnection?.Source}'.");
            // A null staging valve is replaced by a freshly constructed definition, so the checks
            // below read its default values instead of dereferencing null.
            ProjectCompressorStagingValveDefinition staging = compressor.StagingValve ??
                new ProjectCompressorStagingValveDefinition();
            if (staging.Enabled)
            {
                // The command point is accepted in three forms. Two are the same compressor's own
                // points, built as StableDeviceId plus "/points/Stepper1" or
                // "/points/StagingTarget" and compared ordinally; the third is any point
                // IsIoAnalogOutputCommand accepts. A Stepper1 point belonging to another
                // compressor fails. A blank point gets its own code and skips the form check
                // through the else.
                if (string.IsNullOrWhiteSpace(staging.CommandPointId))
                    Add("MissingCompressorStagingCommand", $"C{compressor.Number} staging valve requires an analog open-position command point.");
                else if (!string.Equals(staging.CommandPointId,
                             compressor.StableDeviceId + "/points/Stepper1",
                             StringComparison.Ordinal) &&
                         !string.Equals(staging.CommandPointId,
                             compressor.StableDeviceId + "/points/StagingTarget",
                             StringComparison.Ordinal) &&
                         !IsIoAnalogOutputCommand(staging.CommandPointId))
                    Add("InvalidCompressorStagingCommand", $"C{compressor.Number} staging valve must use an I/O-module AO, TT Stepper1, or VT StagingTarget from the same compressor.");
                // Zero is allowed for all three staging numbers. Only negative or non-finite
                // values fail, and the relief maximum is also capped at 100 percent inclusive.
                if (!double.IsFinite(staging.ResponseSeconds) || staging.ResponseSeconds < 0)
                    Add("InvalidCompressorStagingResponse", $"C{compressor.Number} staging-valve response time must be zero or greater.");
                if (!double.IsFinite(staging.ValveCapacityCoefficient) || staging.ValveCapacityCoefficient < 0)
                    Add("InvalidCompressorStagingCoefficient", $"C{compressor.Number} staging-valve capacity coefficient must be zero or greater.");
                if (!double.IsFinite(staging.MaximumReliefPercent) || staging.MaximumReliefPercent is < 0 or > 100)
                    Add("InvalidCompressorStagingMaximum", $"C{compressor.Number} maximum staging pressure-ratio relief must be between 0 and 100 percent.");
            }
        }

        section = "CircuitLevelsSection";
        // Duplicate circuit numbers are reported once per number. The per-compressor lookup built
        // later keeps only the first circuit with a given number.
        foreach (var group in topology.Circuits.GroupBy(item => item.Number).Where(group => group.Count() > 1))
            Add("DuplicateCircuit", $"Circuit {group.Key} is defined more than once.");
        foreach (var circuit in topology.Circuits)
        {
            // Reset at the top of every iteration because later parts of the loop body switch to
            // FlashTankSection and PressureReliefSection. Without the reset, those sections would
            // carry over into the next circuit's level diagnostics.
            section = "CircuitLevelsSection";
            // Like compressors, circuits are bounded by CircuitCount, not by how many circuit
            // entries exist.
            if (circuit.Number < 1 || circuit.Number > topology.CircuitCount)
                Add("InvalidCircuit", $"Circuit {circuit.Number} is outside the configured circuit count.");
            // A circuit without evaporator settings uses a default instance. The checks below run
            // only when that instance's Enabled flag is set.
            ProjectEvaporatorLevelSettings evaporator = circuit.Evaporator ?? new();
            if (evaporator.Enabled)
            {
                if (!PlantRefrigerantVesselModelModes.All.Contains(evaporator.VesselModelMode,
                        StringComparer.Ordinal))
                    Add("InvalidVesselModelMode",
                        $"Circuit {circuit.Number} evaporator has an unsupported vessel model mode.");
                // The mass span is validated only in the "StatefulInventory" mode. The range
                // excludes zero and includes 100 000 kg, so 100000 passes and 0 fails.
                if (evaporator.VesselModelMode == "StatefulInventory" &&
                    (!double.IsFinite(evaporator.EffectiveLiquidMassSpanKg) ||
                     evaporator.EffectiveLiquidMassSpanKg is <= 0 or > 100_000))
                    Add("InvalidVesselMassSpan",
                        $"Circuit {circuit.Number} evaporator stateful liquid mass span must be greater than zero and no more than 100000 kg.");
                // A null list becomes empty, and blank entries are dropped before counting.
                // ["EXV-1", "  "] counts as one valve, while an empty or null list counts as zero
                // and fails the one-to-four check.
                var evaporatorValveCommands = (evaporator.ValveCommandPointIds ?? [])
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToArray();
                if (evaporatorValveCommands.Length is < 1 or > 4)
                    Add("InvalidEvaporatorValveCount", $"Circuit {circuit.Number} evaporator level requires between one and four EXV command points.");
                // Distinct with the ordinal comparer shrinks the count only for exact repeats.
                // "exv1" and "EXV1" are treated as different points.
                if (evaporatorValveCommands.Distinct(StringComparer.Ordinal).Count() != evaporatorValveCommands.Length)
                    Add("DuplicateEvaporatorValveCommand", $"Circuit {circuit.Number} evaporator EXV command points must be distinct.");
                if (string.IsNullOrWhiteSpace(evaporator.LevelOutputPointId))
                    Add("MissingEvaporatorLevelOutput", $"Circuit {circuit.Number} evaporator level requires an AI output point.");
                if (!double.IsFinite(evaporator.DesignMassFlowKgPerSecond) || evaporator.DesignMassFlowKgPerSecond <= 0)
                    Add("InvalidEvaporatorDesignMassFlow",
                        $"Circuit {circuit.Number} evaporator design mass flow must be greater than zero.");
                // Each bound is compared with its neighbour, so equal values are allowed: 0/0/0
                // and 10/50/90 pass. A minimum of 60 with a nominal of 50 fails, as does a maximum
                // of 101.
                if (!double.IsFinite(evaporator.NominalLevelPercent) ||
                    !double.IsFinite(evaporator.MinimumLevelPercent) ||
                    !double.IsFinite(evaporator.MaximumLevelPercent) ||
                    evaporator.MinimumLevelPercent < 0 ||
                    evaporator.MinimumLevelPercent > evaporator.NominalLevelPercent ||
                    evaporator.NominalLevelPercent > evaporator.MaximumLevelPercent ||
                    evaporator.MaximumLevelPercent > 100)
                    Add("InvalidEvaporatorLevelRange",
                        $"Circuit {circuit.Number} evaporator levels must satisfy 0 <= minimum <= nominal <= maximum <= 100 percent.");
                // Both gains may be zero. A single negative or non-finite gain fails the pair with
                // one shared diagnostic.
                if (!double.IsFinite(evaporator.ValveGainPercent) ||
                    evaporator.ValveGainPercent < 0 ||
                    !double.IsFinite(evaporator.MassFlowGainPercent) ||
                    evaporator.MassFlowGainPercent < 0)
                    Add("InvalidEvaporatorLevelGain",
                        $"Circuit {circuit.Number} evaporator level gains must be finite and zero or greater.");
                if (!double.IsFinite(evaporator.LevelResponseSeconds) ||
                    evaporator.LevelResponseSeconds < 0)
                    Add("InvalidEvaporatorLevelResponse",
                        $"Circuit {circuit.Number} evaporator level response must be zero or greater.");
            }

            section = "CircuitLevelsSection";
            // Duplicate sides are grouped across all condenser-level entries, enabled or not. A
            // null list is treated as empty.
            foreach (var group in (circuit.CondenserLevels ?? []).GroupBy(item => item.Side, StringComparer.Ordinal).Where(group => group.Count() > 1))
                Add("DuplicateCondenserLevelSide", $"Circuit {circuit.Number} condenser level side {group.Key} is defined more than once.");
            // At most one enabled entry may monitor "Evaporator". Two enabled entries on sides A
            // and B that both monitor the evaporator trigger this error.
            if ((circuit.CondenserLevels ?? []).Count(item => item.Enabled && item.MonitoringLocation == "Evaporator") > 1)
                Add("MultipleEvaporatorLevelSides",
                    $"Circuit {circuit.Number} can monitor one whole evaporator vessel. Select either refrigerant side A or B, not both.");
            foreach (ProjectCondenserLevelSettings level in circuit.CondenserLevels ?? [])
            {
                // label prefixes every message for this level, and fieldScope builds paths such as
                // "circuit-2/level-A". AddLevelEndpoint appends each field name to that scope
                // before passing it to AddEndpoint, so endpoint diagnostics point at fields of
                // this exact level.
                string label = $"Circuit {circuit.Number} refrigerant level {level.Side}";
                string fieldScope = $"circuit-{circuit.Number}/level-{level.Side}";
                void AddLevelEndpoint(string code, string message, string[] fields) =>
                    AddEndpoint(code, message, fields.Select(field => $"{fieldScope}/{field}").ToArray());
                // An unknown side is reported, and continue skips every remaining check for that
                // entry, including the enabled-only checks.
                if (!PlantVesselSides.All.Contains(level.Side, StringComparer.Ordinal))
                {
                    Add("InvalidCondenserLevelSide", $"{label} must use side A or B.");
                    continue;
                }
                // Disabled levels are skipped after their side has been validated, so their
                // valves, routes and outputs are not checked here.
                if (!level.Enabled) continue;
                if (!PlantRefrigerantLevelLocations.All.Contains(level.MonitoringLocation, StringComparer.Ordinal))
                    Add("InvalidRefrigerantLevelLocation", $"{label} must monitor the condenser or evaporator.");
                // Condenser monitoring is rejected on any condenser type other than water-cooled.
                // Evaporator monitoring is allowed on every type.
                if (level.MonitoringLocation == "Condenser" && topology.CondenserType != PlantCondenserType.WaterCooled)
                    Add("AirCooledCondenserLevelNotAllowed", $"{label} is enabled, but condenser level is available only for water-cooled chillers.");
                if (!PlantRefrigerantVesselModelModes.All.Contains(level.VesselModelMode, StringComparer.Ordinal))
                    Add("InvalidVesselModelMode", $"{label} has an unsupported vessel model mode.");
                if (level.VesselModelMode == "StatefulInventory" &&
                    (!double.IsFinite(level.EffectiveLiquidMassSpanKg) ||
                     level.EffectiveLiquidMassSpanKg is <= 0 or > 100_000))
                    Add("InvalidVesselMassSpan",
                        $"{label} stateful liquid mass span must be greater than zero and no more than 100000 kg.");
                // The vessel range and gain rules are handled by the helper. Passing Add means its
                // diagnostics still carry the current section.
                ValidateVesselEngineering(
                    level.DesignMassFlowKgPerSecond, level.NominalLevelPercent,
                    level.MinimumLevelPercent, level.MaximumLevelPercent,
                    level.InletMassFlowGainPercent, level.OutletMassFlowGainPercent,
                    level.LevelResponseSeconds, label, Add);
                // requireAtLeastOne is true, so the helper decides when a level lacks a usable
                // outlet valve. Its endpoint diagnostics go through AddLevelEndpoint and are
                // scoped to this level.
                ValidateValveGroup(
                    level.DownstreamValveGroup, $"{label} condenser-outlet liquid lines",
                    requireAtLeastOne: true, Add, AddLevelEndpoint);
                // Only the valves EnabledValves yields are route-checked. An unsupported route is
                // reported, and continue skips the flash-tank lookup for it.
                foreach (ProjectPhysicalExvDefinition valve in EnabledValves(level.DownstreamValveGroup))
                {
                    if (!PlantLiquidLineRouteDestinations.All.Contains(
                            valve.RouteDestination, StringComparer.Ordinal))
                    {
                        AddEndpoint(
                            "InvalidLiquidLineRoute",
                            $"{label} {valve.DisplayName} has unsupported liquid route '{valve.RouteDestination}'.",
                            $"{fieldScope}/{valve.Id}/RouteDestination");
                        continue;
                    }
                    // FlashTankSlot turns a route into a flash-tank slot, with "None" meaning no
                    // flash tank is involved. Any other slot must match an economizer on the same
                    // circuit whose Type is "FlashTank", so a slot that holds a heat exchanger
                    // still fails.
                    string flashTankSlot = PlantLiquidLineRouteDestinations.FlashTankSlot(valve.RouteDestination);
                    if (flashTankSlot != "None" && !circuit.Economizers.Any(item =>
                            item.Slot == flashTankSlot && item.Type == "FlashTank"))
                        AddEndpoint(
                            "MissingLiquidLineFlashTank",
                            $"{label} {valve.DisplayName} routes through Flash Tank {flashTankSlot}, but that flash tank is not installed on the circuit.",
                            $"{fieldScope}/{valve.Id}/RouteDestination");
                }
                // The output point is required only when publication is switched on. The same
                // point also joins the integration-output conflict check at the end.
                if (level.PublishLevelOutput && string.IsNullOrWhiteSpace(level.LevelOutputPointId))
                    AddEndpoint("MissingCondenserLevelOutput", $"{label} physical publication requires an analog output target.", $"{fieldScope}/LevelOutputPointId");
            }

            // Every economizer diagnostic for this circuit is tagged FlashTankSection, including
            // those returned by the engineering helper.
            section = "FlashTankSection";
            foreach (var group in circuit.Economizers.GroupBy(item => item.Slot, StringComparer.Ordinal).Where(group => group.Count() > 1))
                Add("DuplicateEconomizer", $"Circuit {circuit.Number} economizer {group.Key} is defined more than once.");
            foreach (var economizer in circuit.Economizers)
            {
                // Circuit slots are checked against the Installed list, which is separate from the
                // All list used for compressor assignments, so the two checks can accept different
                // values.
                if (!PlantEconomizerSlots.Installed.Contains(economizer.Slot, StringComparer.Ordinal))
                    Add("InvalidEconomizerSlot", $"Circuit {circuit.Number} economizer slot must be A, B, C, or D.");
                // An unknown type gets an error and, through the else, no warning. "HeatExchanger"
                // is a recognised type that only draws a warning, so it does not make the result
                // invalid.
                if (!PlantEconomizerTypes.All.Contains(economizer.Type, StringComparer.Ordinal))
                    Add("InvalidEconomizerType", $"Circuit {circuit.Number}{economizer.Slot} has unsupported type '{economizer.Type}'.");
                else if (economizer.Type == "HeatExchanger")
                    AddWarning("LegacyCircuitHeatExchanger", $"Circuit {circuit.Number}{economizer.Slot} uses the legacy heat-exchanger slot format. It will be migrated to the assigned compressor; A-D are reserved for flash tanks.");
                // StrategyFor derives the required control strategy from the type, and the stored
                // strategy must match it exactly under ordinal comparison.
                string expectedStrategy = StrategyFor(economizer.Type);
                if (!string.Equals(economizer.ControlStrategy, expectedStrategy, StringComparison.Ordinal))
                    Add("InvalidEconomizerStrategy", $"Circuit {circuit.Number}{economizer.Slot} must use {expectedStrategy} control for {economizer.Type}.");
                if (economizer.HasSolenoidValve && economizer.Type == "None")
                    AddWarning("UnusedSolenoid", $"Circuit {circuit.Number}{economizer.Slot} enables a solenoid, but A-D are flash-tank positions. Configure the solenoid on a compressor heat exchanger.");
                // The with-expression copies each diagnostic from the helper with the current
                // section, whatever section it was created with.
                foreach (PlantTopologyDiagnostic diagnostic in ValidateEconomizerEngineering(circuit.Number, economizer))
                    diagnostics.Add(diagnostic with { SectionId = section });
                // The flash-tank liquid-line balance applies only to water-cooled topologies.
                // Flash tanks on air-cooled topologies are handled in the design-basis checks.
                if (topology.CondenserType == PlantCondenserType.WaterCooled && economizer.Type == "FlashTank")
                {
                    // Any enabled valve still in the flash tank's inlet group counts as an old
                    // assignment. The message tells the user to move it to a circuit refrigerant
                    // level routed to this tank.
                    int legacyFteInlets = EnabledValves(economizer.FlashTank.InletValveGroup).Count();
                    if (legacyFteInlets > 0)
                        Add("LegacyFlashTankInletRequiresMigration",
                            $"Circuit {circuit.Number}{economizer.Slot} still contains {legacyFteInlets} legacy condenser-to-FTE EXV assignment(s). Move each valve to Circuit Refrigerant Level A/B and select this flash tank as its liquid route.");
                    string selectedFlashTankDestination =
                        PlantLiquidLineRouteDestinations.ForFlashTankSlot(economizer.Slot);
                    // Counts enabled outlet valves on enabled levels whose route equals this
                    // tank's destination string from ForFlashTankSlot. A null level list counts as
                    // zero.
                    int selectedLiquidLines = (circuit.CondenserLevels ?? [])
                        .Where(level => level.Enabled)
                        .SelectMany(level => EnabledValves(level.DownstreamValveGroup))
                        .Count(valve => string.Equals(
                            valve.RouteDestination, selectedFlashTankDestination,
                            StringComparison.Ordinal));
                    int feedValves = EnabledValves(economizer.FlashTank.EvaporatorFeedValveGroup).Count();
                    // Each routed liquid line needs one feed valve. Two level valves routed to
                    // tank A with one enabled evaporator-feed valve give 2 against 1 and an error;
                    // zero against zero passes.
                    if (selectedLiquidLines != feedValves)
                        Add("FlashTankLiquidLineCountMismatch",
                            $"Circuit {circuit.Number}{economizer.Slot} has {selectedLiquidLines} condenser-to-FTE route(s) but {feedValves} FTE-to-evaporator EXV(s). Configure one downstream EXV for each circuit liquid line routed through this flash tank.");
                }
            }

            section = "PressureReliefSection";

            // A missing relief definition is validated as a default instance, so its type and
            // command mode must still be among the accepted values.
            ProjectPressureRatioReliefDefinition circuitRelief =
                circuit.PressureRatioRelief ?? new();
            // Type and command mode are checked even for "NotUsed". The remaining checks run only
            // when the relief is in use.
            if (!PlantPressureReliefTypes.Accepted.Contains(circuitRelief.Type, StringComparer.Ordinal))
                Add("InvalidPressureReliefType", $"Circuit {circuit.Number} has unsupported pressure-ratio relief type '{circuitRelief.Type}'.");
            if (!PlantPressureReliefCommandModes.All.Contains(circuitRelief.CommandMode, StringComparer.Ordinal))
                Add("InvalidPressureReliefCommandMode", $"Circuit {circuit.Number} has unsupported pressure-ratio relief command mode '{circuitRelief.CommandMode}'.");
            if (circuitRelief.Type != "NotUsed")
            {
                // UsesExternal decides whether the command mode needs an external input. If it
                // does, a blank ExternalCommandPointId is an error.
                if (PlantPressureReliefCommandModes.UsesExternal(circuitRelief.CommandMode) &&
                    string.IsNullOrWhiteSpace(circuitRelief.ExternalCommandPointId))
                    Add("MissingPressureReliefExternalCommand", $"Circuit {circuit.Number} pressure-ratio relief uses an external command but no input point is selected.");
                // Both ratios must be finite and strictly ordered above 1. Close 2.5 with open 3.0
                // passes; close 1.0 fails, and open equal to close fails.
                if (!double.IsFinite(circuitRelief.OpenPressureRatio) ||
                    !double.IsFinite(circuitRelief.ClosePressureRatio) ||
                    circuitRelief.ClosePressureRatio <= 1 ||
                    circuitRelief.OpenPressureRatio <= circuitRelief.ClosePressureRatio)
                    Add("InvalidPressureReliefThresholds", $"Circuit {circuit.Number} pressure-ratio relief must satisfy 1 < close ratio < open ratio.");
                if (!double.IsFinite(circuitRelief.ResponseSeconds) || circuitRelief.ResponseSeconds < 0)
                    Add("InvalidPressureReliefResponse", $"Circuit {circuit.Number} pressure-ratio relief response time must be zero or greater.");
                if (!double.IsFinite(circuitRelief.ValveCapacityCoefficient) || circuitRelief.ValveCapacityCoefficient < 0)
                    Add("InvalidPressureReliefCoefficient", $"Circuit {circuit.Number} pressure-ratio relief capacity coefficient must be zero or greater.");
                if (!double.IsFinite(circuitRelief.MaximumReliefPercent) ||
                    circuitRelief.MaximumReliefPercent is < 0 or > 100)
                    Add("InvalidPressureReliefMaximum", $"Circuit {circuit.Number} maximum modeled pressure-ratio relief must be between 0 and 100 percent.");
                if (!double.IsFinite(circuitRelief.FailPositionPercent) ||
                    circuitRelief.FailPositionPercent is < 0 or > 100)
                    Add("InvalidPressureReliefFailPosition", $"Circuit {circuit.Number} pressure-ratio relief fail position must be between 0 and 100 percent.");
                // The three optional points are paired with role names, blanks are dropped, and
                // the rest are grouped by point. A point used in two or more roles is reported
                // once with its roles listed, for example "external command, position feedback".
                // Null entries are removed by the Where before grouping.
                foreach (var group in new[] {
                    ("external command", circuitRelief.ExternalCommandPointId!),
                    ("command publication", circuitRelief.CommandOutputPointId!),
                    ("position feedback", circuitRelief.PositionFeedbackPointId!) }
                    .Where(item => !string.IsNullOrWhiteSpace(item.Item2))
                    .GroupBy(item => item.Item2!, StringComparer.Ordinal)
                    .Where(group => group.Count() > 1))
                    Add("PressureReliefPointDirectionConflict", $"Circuit {circuit.Number} pressure-ratio relief point '{group.Key}' is assigned to incompatible roles: {string.Join(", ", group.Select(item => item.Item1))}.");
                ValidateOptionalEquipmentIdentity(
                    circuitRelief.EquipmentDeviceId,
                    $"Circuit {circuit.Number} pressure-ratio relief",
                    Add);
            }
            else if (!string.IsNullOrWhiteSpace(circuitRelief.ExternalCommandPointId) ||
                     !string.IsNullOrWhiteSpace(circuitRelief.CommandOutputPointId) ||
                     !string.IsNullOrWhiteSpace(circuitRelief.PositionFeedbackPointId) ||
                     !string.IsNullOrWhiteSpace(circuitRelief.EquipmentDeviceId))
                AddWarning(
                    "UnusedPressureReliefAssignments",
                    $"Circuit {circuit.Number} pressure-ratio relief is Not used but retains inactive point or equipment assignments for review.");
        }

        section = "CircuitLevelsSection";
        // Valve and actuator commands from the whole plant are gathered as (Usage, Command) pairs.
        // Sources are condenser-level outlet valves, flash-tank feed valves, compressor
        // direct-liquid and interstage modulating valves, tower speed references and enabled
        // bypass valves, active external relief commands, and enabled staging valves. Inactive
        // sources contribute an empty command, which the blank filters drop. The pairs are then
        // grouped by exact command point to find points claimed more than once.
        foreach (var group in topology.Circuits
            .SelectMany(circuit => (circuit.CondenserLevels ?? [])
                .SelectMany(level => EnabledValves(level.DownstreamValveGroup)
                    .Select(valve => (
                        Usage: $"Circuit {circuit.Number} refrigerant side {level.Side}",
                        Command: valve.CommandPointId)))
                .Concat(circuit.Economizers
                    .Where(item => item.Type == "FlashTank")
                    .SelectMany(economizer => EnabledValves(economizer.FlashTank.EvaporatorFeedValveGroup)
                        .Select(valve => (
                            Usage: $"FTE {circuit.Number}{economizer.Slot} evaporator feed",
                            Command: valve.CommandPointId)))))
            .Concat(topology.Compressors.SelectMany(compressor =>
                EnabledValves(compressor.DirectLiquidValveGroup)
                    .Select(valve => (
                        Usage: $"C{compressor.Number} direct liquid path",
                        Command: valve.CommandPointId))
                    .Concat(EnabledValves(compressor.InterstageConnection?.ModulatingValveGroup)
                        .Select(valve => (
                            Usage: $"C{compressor.Number} interstage injection",
                            Command: valve.CommandPointId)))))
            .Where(item => !string.IsNullOrWhiteSpace(item.Command))
            .ToArray()
            .Concat((topology.CoolingTowers ?? [])
                .Where(item => item.Enabled)
                .SelectMany(tower => new[]
                {
                    (Usage: $"Cooling tower {tower.Number} speed reference",
                        Command: tower.CapacityCommandPointId),
                    (Usage: $"Cooling tower {tower.Number} bypass",
                        Command: tower.BypassValve?.Enabled == true
                            ? tower.BypassValve.CommandPointId
                            : string.Empty),
                }))
            .Concat(topology.Circuits.Select(circuit => (
                Usage: $"Circuit {circuit.Number} pressure-ratio relief",
                Command: circuit.PressureRatioRelief?.Type != "NotUsed" &&
                         PlantPressureReliefCommandModes.UsesExternal(circuit.PressureRatioRelief?.CommandMode)
                    ? circuit.PressureRatioRelief?.ExternalCommandPointId ?? string.Empty
                    : string.Empty)))
            .Concat(topology.Compressors.Select(compressor => (
                Usage: $"C{compressor.Number} compressor staging valve",
                Command: compressor.StagingValve?.Enabled == true
                    ? compressor.StagingValve.CommandPointId
                    : string.Empty)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Command))
            .ToArray()
            .GroupBy(item => item.Command, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            // Only a group made up entirely of cooling-tower speed references is exempt, so
            // several towers may share one speed-reference point. Tower 1 speed with tower 2 speed
            // passes; tower 1 speed with the C1 staging valve is an error.
            if (!group.All(item =>
                    item.Usage.StartsWith("Cooling tower ", StringComparison.Ordinal) &&
                    item.Usage.EndsWith(" speed reference", StringComparison.Ordinal)))
                Add("DuplicateLiquidValveCommandOwnership",
                    $"Physical command point '{group.Key}' is assigned to incompatible actuator functions: {string.Join(", ", group.Select(item => item.Usage))}.");
        }

        section = "CompressorInterstageSection";
        // Reports two compressors sharing one solenoid point. That same sharing also forms a group
        // in the combined check below, so it produces both this diagnostic and the interstage/FTE
        // one.
        foreach (var group in topology.Compressors
            .Where(item => item.InterstageConnection?.HasSolenoidValve == true &&
                           !string.IsNullOrWhiteSpace(item.InterstageConnection.SolenoidCommandPointId))
            .GroupBy(item => item.InterstageConnection.SolenoidCommandPointId,
                StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            Add("DuplicateInterstageSolenoidOwnership",
                $"Digital command point '{group.Key}' is assigned to multiple compressor interstage solenoids: {string.Join(", ", group.Select(item => $"C{item.Number}"))}.");

        // Interstage solenoids are pooled with the circuit flash-tank solenoids. This catches a
        // point shared by a compressor branch and a flash tank, or by two flash tanks.
        foreach (var group in topology.Compressors
            .Where(item => item.InterstageConnection?.HasSolenoidValve == true &&
                           !string.IsNullOrWhiteSpace(item.InterstageConnection.SolenoidCommandPointId))
            .Select(item => (
                Usage: $"C{item.Number} interstage",
                Command: item.InterstageConnection.SolenoidCommandPointId))
            .Concat(topology.Circuits.SelectMany(circuit => circuit.Economizers
                .Where(item => item.Type == "FlashTank" &&
                               item.HasSolenoidValve &&
                               !string.IsNullOrWhiteSpace(item.FlashTank.SolenoidCommandPointId))
                .Select(item => (
                    Usage: $"FTE {circuit.Number}{item.Slot} legacy circuit solenoid",
                    Command: item.FlashTank.SolenoidCommandPointId!))))
            .GroupBy(item => item.Command, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            Add("DuplicateInterstageAndFteSolenoidOwnership",
                $"Digital command point '{group.Key}' is assigned to duplicate interstage/FTE solenoid roles: {string.Join(", ", group.Select(item => item.Usage))}. Configure interstage solenoids once on the compressor branches.");
        section = "FanBanksSection";
        // A null fan-bank list counts as empty. More than eight banks gives one error, and each
        // bank is still checked individually below.
        if ((topology.FanBanks ?? []).Count > 8)
            Add("TooManyFanBanks", "No more than 8 condenser fan banks can be configured.");
        foreach (var group in (topology.FanBanks ?? []).GroupBy(item => item.Number).Where(group => group.Count() > 1))
            Add("DuplicateFanBank", $"Fan bank {group.Key} is defined more than once.");
        foreach (ProjectFanBankDefinition bank in topology.FanBanks ?? [])
        {
            // Number, circuit, fan count, response and power are checked per bank. The circuit
            // bound is the declared CircuitCount, and the fan count range 1 to 32 is inclusive.
            if (bank.Number is < 1 or > 8)
                Add("InvalidFanBankNumber", $"Fan bank number {bank.Number} is outside the supported range.");
            if (bank.CircuitNumber < 1 || bank.CircuitNumber > topology.CircuitCount)
                Add("InvalidFanBankCircuit", $"Fan bank {bank.Number} is assigned to circuit {bank.CircuitNumber}, but the project has {topology.CircuitCount} circuit(s).");
            if (bank.FanCount is < 1 or > 32)
                Add("InvalidFanCount", $"Fan bank {bank.Number} fan count must be between 1 and 32.");
            if (!double.IsFinite(bank.ResponseSeconds) || bank.ResponseSeconds < 0)
                Add("InvalidFanBankResponse", $"Fan bank {bank.Number} response time must be zero or greater.");
            if (!double.IsFinite(bank.RatedBankPowerKw) || bank.RatedBankPowerKw < 0)
                Add("InvalidFanBankPower", $"Fan bank {bank.Number} rated bank power must be zero or greater.");
            // Each identity is validated by constructing a SystemDeviceId and discarding it. An
            // ArgumentException becomes a diagnostic carrying its message; other exception types
            // are not caught here.
            foreach (string deviceId in bank.EquipmentDeviceIds ?? [])
            {
                try
                {
                    _ = new SystemDeviceId(deviceId);
                }
                catch (ArgumentException exception)
                {
                    Add("InvalidFanDeviceIdentity",
                        $"Fan bank {bank.Number} equipment identity is invalid: {exception.Message}");
                }
            }
        }
        // Memberships are grouped by device ID across all banks, ignoring blank IDs. An ID listed
        // twice in the same bank also counts, and its message then repeats that bank number.
        foreach (var group in (topology.FanBanks ?? [])
            .SelectMany(bank => (bank.EquipmentDeviceIds ?? [])
                .Select(deviceId => (bank.Number, DeviceId: deviceId)))
            .GroupBy(item => item.DeviceId, StringComparer.Ordinal)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1))
            Add("DuplicateFanDeviceMembership",
                $"Fan equipment device '{group.Key}' belongs to more than one fan bank ({string.Join(", ", group.Select(item => item.Number))}).");

        section = "CoolingTowersSection";
        // At most two towers are allowed. Each tower is still checked below, so a third tower
        // numbered 3 also gets its own number-range error.
        if ((topology.CoolingTowers ?? []).Count > 2)
            Add("TooManyCoolingTowers", "No more than 2 cooling towers can be configured.");
        foreach (var group in (topology.CoolingTowers ?? []).GroupBy(item => item.Number).Where(group => group.Count() > 1))
            Add("DuplicateCoolingTower", $"Cooling tower {group.Key} is defined more than once.");
        foreach (ProjectCoolingTowerDefinition tower in topology.CoolingTowers ?? [])
        {
            if (tower.Number is < 1 or > 2)
                Add("InvalidCoolingTowerNumber", $"Cooling tower number {tower.Number} is outside the supported range 1-2.");
            // This error is raised for every tower, enabled or not, because it comes before the
            // Enabled check. The design-basis checks add one more error when any tower exists on a
            // non-water-cooled topology.
            if (topology.CondenserType != PlantCondenserType.WaterCooled)
                Add("AirCooledCoolingTowerNotAllowed", $"Cooling tower {tower.Number} is configured, but cooling towers are available only for water-cooled chillers.");
            // Disabled towers skip the remaining per-tower checks. They still count toward the
            // limit, the duplicate-number check and the equipment-membership check.
            if (!tower.Enabled) continue;
            // The circuit number is checked only when UseCircuitAssignment is set; otherwise the
            // stored number is not looked at.
            if (tower.UseCircuitAssignment &&
                (tower.CircuitNumber < 1 || tower.CircuitNumber > topology.CircuitCount))
                Add("InvalidCoolingTowerCircuitAssignment", $"Cooling tower {tower.Number} is assigned to circuit {tower.CircuitNumber}, but the project has {topology.CircuitCount} circuit(s).");
            if (string.IsNullOrWhiteSpace(tower.CapacityCommandPointId))
                Add("MissingCoolingTowerSpeedReference", $"Cooling tower {tower.Number} requires an AO speed-reference point.");
            if (!double.IsFinite(tower.ResponseSeconds) || tower.ResponseSeconds < 0)
                Add("InvalidCoolingTowerResponse", $"Cooling tower {tower.Number} response time must be zero or greater.");
            // Rated heat rejection must be strictly positive, and the fallback factor must be at
            // least 1.0, so 1.0 passes and 0.99 fails.
            if (!double.IsFinite(tower.RatedHeatRejectionKw) || tower.RatedHeatRejectionKw <= 0)
                Add("InvalidCoolingTowerCapacity", $"Cooling tower {tower.Number} rated heat rejection must be greater than zero.");
            if (!double.IsFinite(tower.HeatRejectionFallbackFactor) ||
                tower.HeatRejectionFallbackFactor < 1)
                Add("InvalidHeatRejectionFallbackFactor",
                    $"Cooling tower {tower.Number} heat-rejection fallback factor must be 1.0 or greater.");
            if (!double.IsFinite(tower.DesignWetBulbTemperatureCelsius) ||
                tower.DesignWetBulbTemperatureCelsius is < -30 or > 50)
                Add("InvalidCoolingTowerDesignWetBulb",
                    $"Cooling tower {tower.Number} design wet-bulb temperature must be between -30 and 50 °C.");
            if (!double.IsFinite(tower.DesignApproachKelvin) ||
                tower.DesignApproachKelvin is < 0 or > 30)
                Add("InvalidCoolingTowerDesignApproach",
                    $"Cooling tower {tower.Number} design approach must be between 0 and 30 K.");
            if (!double.IsFinite(tower.TemperatureResponseSeconds) ||
                tower.TemperatureResponseSeconds is < 0 or > 3600)
                Add("InvalidCoolingTowerTemperatureResponse",
                    $"Cooling tower {tower.Number} temperature response must be between 0 and 3600 seconds.");
            if (!double.IsFinite(tower.MinimumSupplyTemperatureCelsius) ||
                tower.MinimumSupplyTemperatureCelsius is < -30 or > 80)
                Add("InvalidCoolingTowerMinimumSupplyTemperature",
                    $"Cooling tower {tower.Number} minimum supply temperature must be between -30 and 80 °C.");
            // The maximum must be strictly above the minimum: 10 °C and 10 °C fails, 10 and 35
            // passes. A non-finite minimum makes the comparison false, so only the minimum check
            // reports it.
            if (!double.IsFinite(tower.MaximumSupplyTemperatureCelsius) ||
                tower.MaximumSupplyTemperatureCelsius is < -30 or > 80 ||
                tower.MaximumSupplyTemperatureCelsius <= tower.MinimumSupplyTemperatureCelsius)
                Add("InvalidCoolingTowerMaximumSupplyTemperature",
                    $"Cooling tower {tower.Number} maximum supply temperature must be above its minimum and no greater than 80 °C.");
            foreach (string deviceId in tower.EquipmentDeviceIds ?? [])
                ValidateOptionalEquipmentIdentity(
                    deviceId,
                    $"Cooling tower {tower.Number}",
                    Add);
            // A missing bypass definition uses a default instance, and its checks run only when it
            // is enabled.
            ProjectTowerBypassValveDefinition bypass = tower.BypassValve ?? new();
            if (bypass.Enabled)
            {
                if (string.IsNullOrWhiteSpace(bypass.CommandPointId))
                    Add("MissingTowerBypassCommand", $"Cooling tower {tower.Number} bypass valve requires an AO/stepper command point.");
                if (!double.IsFinite(bypass.ResponseSeconds) || bypass.ResponseSeconds < 0)
                    Add("InvalidTowerBypassResponse", $"Cooling tower {tower.Number} bypass response time must be zero or greater.");
                if (!double.IsFinite(bypass.FlowCoefficient) || bypass.FlowCoefficient is < 0 or > 1)
                    Add("InvalidTowerBypassCoefficient", $"Cooling tower {tower.Number} bypass flow coefficient must be between 0 and 1.");
                if (!double.IsFinite(bypass.FailPositionPercent) ||
                    bypass.FailPositionPercent is < 0 or > 100)
                    Add("InvalidTowerBypassFailPosition",
                        $"Cooling tower {tower.Number} bypass fail position must be between 0 and 100 percent.");
                // The two points are compared only when the feedback point is non-blank, so an
                // empty feedback point passes. Otherwise the two points must differ under ordinal
                // comparison.
                if (!string.IsNullOrWhiteSpace(bypass.PositionFeedbackPointId) &&
                    string.Equals(bypass.CommandPointId, bypass.PositionFeedbackPointId, StringComparison.Ordinal))
                    Add("TowerBypassCommandFeedbackConflict", $"Cooling tower {tower.Number} bypass command and position feedback must use different points.");
                ValidateOptionalEquipmentIdentity(bypass.EquipmentDeviceId, $"Cooling tower {tower.Number} bypass valve", Add);
            }
        }
        // Non-finite factors are left out because the per-tower check already reports them. Among
        // the rest, 1.0 and 1.2 on two enabled towers give two distinct values and an error, while
        // 1.1 and 1.1 collapse to one value.
        double[] enabledHeatFactors = (topology.CoolingTowers ?? [])
            .Where(item => item.Enabled)
            .Select(item => item.HeatRejectionFallbackFactor)
            .Where(double.IsFinite)
            .Distinct()
            .ToArray();
        if (enabledHeatFactors.Length > 1)
            Add("InconsistentHeatRejectionFallbackFactor",
                "Enabled cooling towers must use the same plant heat-rejection fallback factor.");
        // Only enabled towers with an enable point take part. Two enabled towers on the same point
        // give one error naming that point.
        foreach (var group in (topology.CoolingTowers ?? [])
            .Where(item => item.Enabled && !string.IsNullOrWhiteSpace(item.EnableCommandPointId))
            .GroupBy(item => item.EnableCommandPointId!, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            Add("DuplicateCoolingTowerEnableCommand",
                $"Cooling-tower enable point '{group.Key}' is assigned to more than one tower bank. Use a distinct DO per tower or leave the optional enable unassigned.");
        // Tower equipment IDs and each enabled bypass valve's equipment ID are pooled with owner
        // labels. One device used by a tower and a bypass, or by two towers, is reported. IDs of
        // disabled towers are included.
        foreach (var group in (topology.CoolingTowers ?? [])
            .SelectMany(tower => (tower.EquipmentDeviceIds ?? [])
                .Select(deviceId => (Owner: $"tower {tower.Number}", DeviceId: deviceId))
                .Concat(tower.BypassValve?.Enabled == true &&
                        !string.IsNullOrWhiteSpace(tower.BypassValve.EquipmentDeviceId)
                    ? [(Owner: $"tower {tower.Number} bypass", DeviceId: tower.BypassValve.EquipmentDeviceId)]
                    : Array.Empty<(string Owner, string DeviceId)>()))
            .GroupBy(item => item.DeviceId, StringComparer.Ordinal)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key) && group.Count() > 1))
            Add("DuplicateCoolingTowerEquipmentMembership",
                $"Equipment device '{group.Key}' belongs to multiple cooling-tower functions: {string.Join(", ", group.Select(item => item.Owner))}.");

        section = "DesignBasisSection";
        // hasHeatExchanger looks only at per-compressor economizers. hasFlashTank is true when any
        // compressor names a slot other than "None", or when any circuit holds a FlashTank
        // economizer. A compressor slot that points at a heat-exchanger entry therefore also
        // counts.
        bool hasHeatExchanger = topology.Compressors.Any(item => item.HeatExchangerEconomizer is not null);
        bool hasFlashTank = topology.Compressors.Any(item => item.EconomizerSlot != "None") ||
            topology.Circuits.SelectMany(item => item.Economizers).Any(item => item.Type == "FlashTank");
        if (topology.CondenserType == PlantCondenserType.AirCooled && hasFlashTank)
        {
            // The schema version decides the severity. A project whose version predates an
            // explicit condenser type gets a warning; any other project gets an error.
            if (IsLegacyTopologyWithoutCondenserType(topology.SchemaVersion))
                AddWarning("LegacyFlashTankRequiresCondenserReview",
                    "This legacy project contains a flash tank and defaults to air cooled. Select water cooled in Configure Plant before applying or activating the topology.");
            else
                Add("AirCooledFlashTankNotAllowed", "Air-cooled chillers cannot use flash-tank economizers. Select water cooled or remove the flash-tank assignments.");
        }
        // Water-cooled topologies may not have per-compressor heat exchangers, fan banks or
        // aggregate confirmations. Every other condenser type, including values IsDefined
        // rejected, may not have cooling towers.
        if (topology.CondenserType == PlantCondenserType.WaterCooled)
        {
            if (hasHeatExchanger)
                Add("WaterCooledHeatExchangerNotAllowed", "Water-cooled chillers use flash-tank economizers and cannot use per-compressor heat-exchanger economizers.");
            if ((topology.FanBanks ?? []).Count > 0)
                Add("WaterCooledFanBanksNotAllowed", "Water-cooled chillers cannot contain condenser fan banks. Configure condenser-water and cooling-tower equipment instead.");
            if ((topology.AggregateConfirmations ?? []).Count > 0)
                Add("WaterCooledAggregateNotAllowed", "Aggregate confirmations are available only for air-cooled chillers.");
        }
        else
        {
            if ((topology.CoolingTowers ?? []).Count > 0)
                Add("AirCooledCoolingTowersNotAllowed", "Air-cooled chillers cannot contain cooling towers or tower bypass valves.");
        }

        section = "CompressorInterstageSection";
        // Keeping the first circuit per number lets ToDictionary accept repeated numbers without
        // throwing. Compressors on a circuit number with no entry get null from the lookup below.
        var circuitsByNumber = topology.Circuits
            .GroupBy(item => item.Number)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var compressor in topology.Compressors)
        {
            // Reset for each compressor because the heat-exchanger part of this loop switches the
            // section.
            section = "CompressorInterstageSection";
            ProjectRefrigerantCircuitDefinition? circuit = circuitsByNumber.GetValueOrDefault(compressor.CircuitNumber);
            // Returns the FlashTank economizer in the given slot of this compressor's circuit, or
            // null when the circuit is missing or the slot is empty or holds another type.
            // assignedEconomizer, by contrast, accepts any type in the compressor's own slot and
            // feeds the heat-exchanger checks.
            ProjectEconomizerDefinition? FindAssignedFlashTank(string slot) =>
                circuit?.Economizers.FirstOrDefault(item => item.Slot == slot && item.Type == "FlashTank");
            ProjectCompressorInterstageConnectionDefinition connection =
                compressor.InterstageConnection ?? new();
            ProjectEconomizerDefinition? assignedEconomizer = compressor.EconomizerSlot == "None"
                ? null
                : circuit?.Economizers.FirstOrDefault(item => item.Slot == compressor.EconomizerSlot);

            // Water-cooled topologies get the full main-liquid and interstage checks. On any other
            // condenser type, a used main path, a used interstage source, an enabled direct or
            // modulating valve, or a solenoid gives one error for the compressor.
            if (topology.CondenserType == PlantCondenserType.WaterCooled)
            {
                // A design mass flow above zero is required only when a main liquid path is in
                // use.
                if (compressor.MainLiquidPath != "NotUsed" &&
                    (!double.IsFinite(compressor.MainLiquidDesignMassFlowKgPerSecond) ||
                     compressor.MainLiquidDesignMassFlowKgPerSecond <= 0))
                    Add("InvalidMainLiquidDesignFlow",
                        $"C{compressor.Number} main-liquid design mass flow must be greater than zero.");
                // Path values that match no case were already reported as unsupported and get no
                // further checks here.
                switch (compressor.MainLiquidPath)
                {
                    case "NotUsed":
                        // With no main liquid path, any enabled direct-path valve is an error.
                        if (EnabledValves(compressor.DirectLiquidValveGroup).Any())
                            Add("UnusedDirectLiquidValveGroup", $"C{compressor.Number} has direct-path EXVs configured while its main liquid path is Not used.");
                        break;
                    case "DirectCondenserToEvaporator":
                        // The direct path is limited to models IsTtModel accepts. The helper
                        // enforces at least one valve, and the count check below allows at most
                        // one, so zero and two valves both fail, each with its own code.
                        if (!IsTtModel(compressor.Model))
                            Add("DirectLiquidPathRequiresTt", $"C{compressor.Number} uses a direct condenser-to-evaporator path, which is reserved for an individual TT-family liquid line in a mixed circuit.");
                        ValidateValveGroup(compressor.DirectLiquidValveGroup, $"C{compressor.Number} direct liquid path", requireAtLeastOne: true, Add);
                        if (EnabledValves(compressor.DirectLiquidValveGroup).Count() > 1)
                            Add("MultipleDirectTtLiquidValves", $"C{compressor.Number} direct TT liquid line accepts one EXV command; repeated FTE liquid lines belong to the circuit flash-tank card.");
                        break;
                    case "ViaFlashTankA":
                    case "ViaFlashTankB":
                        // Slot maps ViaFlashTankA or ViaFlashTankB to a slot. That slot must hold
                        // a FlashTank on the compressor's own circuit, and the direct-path group
                        // must have no enabled valves.
                        string assignedSlot = PlantMainLiquidPathTypes.Slot(compressor.MainLiquidPath);
                        if (FindAssignedFlashTank(assignedSlot) is null)
                            Add("MissingMainLiquidFlashTank", $"C{compressor.Number} main liquid path references FTE {compressor.CircuitNumber}{assignedSlot}, but that flash tank is not installed.");
                        if (EnabledValves(compressor.DirectLiquidValveGroup).Any())
                            Add("UnusedDirectLiquidValveGroup", $"C{compressor.Number} has direct-path EXVs configured while its main liquid path uses FTE {compressor.CircuitNumber}{assignedSlot}.");
                        break;
                }

                // These checks run only when a source is selected. Slot maps the source to a
                // flash-tank slot, which must hold a FlashTank on the compressor's circuit.
                if (connection.Source != "NotUsed")
                {
                    string sourceSlot = PlantInterstageSourceTypes.Slot(connection.Source);
                    if (FindAssignedFlashTank(sourceSlot) is null)
                        Add("MissingInterstageFlashTank", $"C{compressor.Number} interstage source references FTE {compressor.CircuitNumber}{sourceSlot}, but that flash tank is not installed.");
                    // The modulating group may be empty. At least one of solenoid or modulating
                    // valve must exist, and at most one modulating valve is allowed.
                    ValidateValveGroup(connection.ModulatingValveGroup, $"C{compressor.Number} interstage injection",
                        requireAtLeastOne: false, Add);
                    if (EnabledValves(connection.ModulatingValveGroup).Count() > 1)
                        Add("MultipleInterstageModulatingValves", $"C{compressor.Number} interstage gas branch accepts one AO/native-stepper modulating valve; repeated liquid-line EXVs belong to the circuit FTE.");
                    if (!connection.HasSolenoidValve && !EnabledValves(connection.ModulatingValveGroup).Any())
                        Add("MissingInterstageValve", $"C{compressor.Number} interstage injection requires a solenoid, a modulating valve, or both.");
                    if (connection.HasSolenoidValve && string.IsNullOrWhiteSpace(connection.SolenoidCommandPointId))
                        Add("MissingInterstageSolenoidPoint", $"C{compressor.Number} interstage solenoid requires a digital command point.");
                    // Design flow must be strictly positive. Capacity gain is limited to 0–100
                    // percent and superheat to 0–500 K, both inclusive.
                    if (!double.IsFinite(connection.DesignInjectionMassFlowKgPerSecond) ||
                        connection.DesignInjectionMassFlowKgPerSecond <= 0)
                        Add("InvalidInterstageDesignFlow", $"C{compressor.Number} interstage design injection mass flow must be greater than zero.");
                    if (!double.IsFinite(connection.CapacityGainAtDesignFlowPercent) ||
                        connection.CapacityGainAtDesignFlowPercent is < 0 or > 100)
                        Add("InvalidInterstageCapacityGain", $"C{compressor.Number} interstage capacity gain must be between 0 and 100 percent.");
                    if (!double.IsFinite(connection.SuperheatSetpointKelvin) ||
                        connection.SuperheatSetpointKelvin is < 0 or > 500)
                        Add("InvalidInterstageSuperheatSetpoint", $"C{compressor.Number} interstage superheat setpoint must be between 0 and 500 K.");
                    if (connection.UseTemperatureSource && string.IsNullOrWhiteSpace(connection.TemperatureSourcePointId))
                        Add("MissingInterstageTemperaturePoint", $"C{compressor.Number} enabled interstage temperature link requires a source point.");
                    if (connection.UsePressureSource && string.IsNullOrWhiteSpace(connection.PressureSourcePointId))
                        Add("MissingInterstagePressurePoint", $"C{compressor.Number} enabled interstage pressure link requires a source point.");
                    // A TT compressor with an enabled modulating valve needs both links switched
                    // on and both source points filled. A solenoid-only TT branch, with no enabled
                    // modulating valve, skips this check.
                    if (IsTtModel(compressor.Model) &&
                        EnabledValves(connection.ModulatingValveGroup).Any() &&
                        (!connection.UseTemperatureSource || !connection.UsePressureSource ||
                         string.IsNullOrWhiteSpace(connection.TemperatureSourcePointId) ||
                         string.IsNullOrWhiteSpace(connection.PressureSourcePointId)))
                        Add("MissingTtInterstageMeasurement", $"C{compressor.Number} TT modulating interstage control requires checked temperature and pressure links with explicit source points. Solenoid-only injection does not require these measurement links.");
                }
                else if (connection.HasSolenoidValve || EnabledValves(connection.ModulatingValveGroup).Any())
                    Add("UnusedInterstageValve", $"C{compressor.Number} has interstage valves configured while its FTE source is Not used.");
            }
            else if (compressor.MainLiquidPath != "NotUsed" ||
                     connection.Source != "NotUsed" ||
                     EnabledValves(compressor.DirectLiquidValveGroup).Any() ||
                     EnabledValves(connection.ModulatingValveGroup).Any() ||
                     connection.HasSolenoidValve)
                Add("AirCooledWaterLiquidPathNotAllowed", $"C{compressor.Number} water-cooled main-liquid/interstage configuration is active in an air-cooled topology.");

            // Heat-exchanger diagnostics for this compressor are filed under HeatExchangerSection
            // until the next compressor resets the section.
            section = "HeatExchangerSection";
            // A per-compressor heat exchanger conflicts with a compressor slot unless that slot
            // holds a HeatExchanger economizer. An empty slot also conflicts, because null?.Type
            // is not "HeatExchanger".
            if (compressor.HeatExchangerEconomizer is not null)
            {
                if (compressor.EconomizerSlot != "None" &&
                    assignedEconomizer?.Type != "HeatExchanger")
                    Add(
                        "ConflictingEconomizerAssignment",
                        $"C{compressor.Number} cannot use a per-compressor heat exchanger and flash-tank position {compressor.EconomizerSlot} at the same time.");
                var heat = compressor.HeatExchangerEconomizer;
                // A temporary economizer definition is built in slot "A", with type HeatExchanger
                // and the InterstageSuperheat strategy. This lets ValidateEconomizerEngineering
                // check the compressor's settings with the same rules as circuit economizers. Null
                // Settings become defaults, and the label argument names the compressor in the
                // messages.
                var e = new ProjectEconomizerDefinition
                {
                    Slot = "A",
                    Type = "HeatExchanger",
                    ControlStrategy = "InterstageSuperheat",
                    HasSolenoidValve = heat.HasSolenoidValve,
                    HeatExchanger = heat.Settings ?? new(),
                };
                foreach (PlantTopologyDiagnostic diagnostic in ValidateEconomizerEngineering(compressor.CircuitNumber, e, $"C{compressor.Number} heat-exchanger economizer"))
                    diagnostics.Add(diagnostic with { SectionId = section });
                // continue skips the slot handling below, so a compressor with its own heat
                // exchanger is not validated again through its slot.
                continue;
            }

            // Legacy compatibility for loaded projects that still store an HX in a slot.
            if (compressor.EconomizerSlot != "None" && assignedEconomizer?.Type != "FlashTank")
            {
                // A heat exchanger stored in the slot is validated the same way, using that slot's
                // own settings. An empty slot, or one of type "None", is an error. Flash tanks are
                // excluded by the outer test, and unknown types were reported earlier.
                if (assignedEconomizer?.Type == "HeatExchanger")
                {
                    var legacy = new ProjectEconomizerDefinition
                    {
                        Slot = "A",
                        Type = "HeatExchanger",
                        ControlStrategy = "InterstageSuperheat",
                        HasSolenoidValve = assignedEconomizer.HasSolenoidValve,
                        HeatExchanger = assignedEconomizer.HeatExchanger,
                    };
                    foreach (PlantTopologyDiagnostic diagnostic in ValidateEconomizerEngineering(compressor.CircuitNumber, legacy, $"C{compressor.Number} legacy heat-exchanger economizer"))
                        diagnostics.Add(diagnostic with { SectionId = section });
                }
                else if (assignedEconomizer is null || assignedEconomizer.Type == "None")
                {
                    Add("MissingAssignedEconomizer",
                        $"C{compressor.Number} is assigned to flash tank {compressor.CircuitNumber}{compressor.EconomizerSlot}, but that flash tank is not installed.");
                }
            }
        }

        // Only compressors on circuits 1–8 are grouped. Refrigerant names are trimmed, blanks
        // dropped, and names compared case-insensitively, so "R134a" and " r134a " count as one,
        // while "R134a" and "R513A" give an error listing both.
        foreach (var group in topology.Compressors
            .Where(item => item.CircuitNumber is >= 1 and <= 8)
            .GroupBy(item => item.CircuitNumber))
        {
            string[] refrigerants = group
                .Select(item => item.Refrigerant?.Trim())
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()!;
            if (refrigerants.Length > 1)
                Add("MixedCircuitRefrigerants",
                    $"Circuit {group.Key} contains different refrigerants ({string.Join(", ", refrigerants)}). Compressors sharing an economizer circuit must use one refrigerant.");
        }

        foreach (var circuit in topology.Circuits)
        {
            foreach (var economizer in circuit.Economizers.Where(static item => item.Type != "None"))
            {
                // An installed economizer counts as unused when no compressor on that circuit
                // names its slot in EconomizerSlot. References only through main-liquid or
                // interstage paths do not count. This is a warning only.
                if (topology.Compressors.Where(item =>
                        item.CircuitNumber == circuit.Number && item.EconomizerSlot == economizer.Slot).ToArray().Length == 0)
                    AddWarning("UnusedEconomizer", $"Circuit {circuit.Number}{economizer.Slot} is installed but no compressor is assigned to it.");
            }
        }

        section = "ProtocolAdaptersSection";
        // Role declarations from BuildIoRoleBindings are keyed by role id, with the first
        // declaration winning so ToDictionary cannot throw on repeats. Protocol adapters and
        // explicit bindings are checked against this map.
        var roleBindings = BuildIoRoleBindings(topology)
            .GroupBy(item => item.RoleId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Adapter IDs must be unique, and each logical role may be supplied by only one adapter.
        // Each duplicated key gives one error.
        foreach (var group in (topology.ProtocolAdapters ?? [])
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Add("DuplicateProtocolAdapter", $"Protocol adapter ID '{group.Key}' is duplicated.");
        }
        foreach (var group in (topology.ProtocolAdapters ?? [])
            .GroupBy(item => item.RoleId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
        {
            Add("DuplicateProtocolRole", $"Logical input role '{group.Key}' is supplied by more than one protocol adapter.");
        }
        foreach (var adapter in topology.ProtocolAdapters ?? [])
        {
            // A blank display name falls back to the Id, which may itself be blank; that case is
            // reported by the next check.
            string label = string.IsNullOrWhiteSpace(adapter.DisplayName) ? adapter.Id : adapter.DisplayName;
            if (string.IsNullOrWhiteSpace(adapter.Id))
                Add("MissingProtocolAdapterId", "Every protocol adapter requires a stable ID.");
            // Aggregate command roles are rejected whether or not the role is known. Any
            // role-lookup error below is added on top.
            if (PlantIoRoles.IsAggregateCommand(adapter.RoleId))
                Add(
                    "AggregateCommandRequiresCommunicationMap",
                    $"Protocol adapter '{label}' cannot supply aggregate command '{adapter.RoleId}'. "
                    + "Remove this legacy holding-register adapter and map the aggregate canonical System command to a Coil in Physical System > Communication.");
            if (!roleBindings.TryGetValue(adapter.RoleId, out var role))
            {
                Add("UnknownProtocolAdapterRole", $"Protocol adapter '{label}' targets inactive or unknown role '{adapter.RoleId}'.");
            }
            else
            {
                // Direction must be exactly "Input". Data type and dimension must both match the
                // declaration, with the dimension compared ordinally.
                if (role.Direction != "Input")
                    Add("ProtocolAdapterOutputRole", $"Protocol adapter '{label}' cannot supply output role '{adapter.RoleId}'. Raw writes remain in Advanced Raw Modbus.");
                if (adapter.DataType != role.DataType || !string.Equals(adapter.Dimension, role.Dimension, StringComparison.Ordinal))
                    Add("ProtocolAdapterTypeMismatch", $"Protocol adapter '{label}' is {adapter.DataType}/{adapter.Dimension}, but role '{adapter.RoleId}' requires {role.DataType}/{role.Dimension}.");
            }

            // Null binding or codec objects are replaced with defaults, so the endpoint checks
            // below read default values instead of failing on null.
            RawRegisterBinding endpoint = adapter.RawBinding ?? new();
            RawCodecConfiguration codec = adapter.Codec ?? new();
            if (string.IsNullOrWhiteSpace(endpoint.StableDeviceId))
                Add("MissingProtocolDevice", $"Protocol adapter '{label}' requires a stable device ID.");
            if (endpoint.Table != RawModbusTable.HoldingRegister)
                Add("UnsupportedProtocolTable", $"Protocol adapter '{label}' requests {endpoint.Table}; the versioned runtime currently exposes Holding Register images.");
            // Addresses below 40001 fail, so 40001 is the lowest accepted value. There is no upper
            // bound here.
            if (endpoint.Address < 40_001)
                Add("InvalidProtocolAddress", $"Protocol adapter '{label}' requires a 4xxxx holding-register address.");
            if (endpoint.AllowWrite)
                Add("ProtocolAdapterWriteNotAllowed", $"Protocol adapter '{label}' cannot enable raw writes inside the plant program.");
            // The bit limit comes from the value type's word count: a two-word type gives 2 × 16 −
            // 1 = 31, and a one-word type gives 15. A null BitIndex makes both lifted comparisons
            // false, so it passes this range check and is handled by the Boolean rules below.
            int maximumBitIndex = RawModbusCodec.WordCount(endpoint.ValueType) * 16 - 1;
            if (adapter.BitIndex < 0 || adapter.BitIndex > maximumBitIndex)
                Add("InvalidProtocolBit", $"Protocol adapter '{label}' bit index must be between 0 and {maximumBitIndex} for {endpoint.ValueType}.");
            // Boolean adapters need a bit index, and numeric adapters must not have one. Each case
            // has its own code.
            if (adapter.DataType == SystemPointDataType.Boolean && adapter.BitIndex is null)
                Add("MissingProtocolBit", $"Boolean protocol adapter '{label}' requires a bit index.");
            if (adapter.DataType != SystemPointDataType.Boolean && adapter.BitIndex is not null)
                Add("UnexpectedProtocolBit", $"Numeric protocol adapter '{label}' cannot configure a bit index.");
            // Scale is checked only for Linear codecs, where a magnitude below 1e-12 counts as
            // zero: 0.5 passes and 1e-13 fails. Offset and precision are checked for every codec
            // kind.
            if (codec.Kind == RawCodecKind.Linear && (!double.IsFinite(codec.Scale) || Math.Abs(codec.Scale) < 1e-12))
                Add("InvalidProtocolScale", $"Protocol adapter '{label}' linear scale must be finite and non-zero.");
            if (!double.IsFinite(codec.Offset) || !double.IsFinite(codec.Precision) || codec.Precision <= 0)
                Add("InvalidProtocolCodec", $"Protocol adapter '{label}' codec offset must be finite and precision must be greater than zero.");
        }

        // Explicit bindings are checked only when the list has entries; a null or empty list skips
        // this block.
        if (topology.IoRoleBindings is { Count: > 0 })
        {
            foreach (var group in topology.IoRoleBindings
                .GroupBy(item => item.RoleId, StringComparer.Ordinal)
                .Where(group => group.Count() > 1))
            {
                Add("DuplicateIoRole", $"Logical I/O role '{group.Key}' is declared more than once.");
            }
            foreach (ProjectIoRoleBindingDefinition binding in topology.IoRoleBindings)
            {
                // A binding whose role is not in the active map gets a warning, added directly
                // with the current section. A known role must match the declared type and
                // dimension. The SourceKind checks below run in both cases.
                if (!roleBindings.TryGetValue(binding.RoleId, out ProjectIoRoleBindingDefinition? declaration))
                    diagnostics.Add(new(
                        PlantTopologyDiagnosticSeverity.Warning, "InactiveIoRole",
                        $"Logical I/O role '{binding.RoleId}' is not active in the configured topology.",
                        section));
                else if (binding.DataType != declaration.DataType ||
                         !string.Equals(binding.Dimension, declaration.Dimension, StringComparison.Ordinal))
                    Add("IoRoleTypeMismatch",
                        $"Logical I/O role '{binding.RoleId}' must be {declaration.DataType}/{declaration.Dimension}.");
                if (binding.SourceKind == "NamedPoint" && string.IsNullOrWhiteSpace(binding.PointId))
                    Add("MissingIoRolePoint", $"Logical I/O role '{binding.RoleId}' requires a named point.");
                if (binding.SourceKind == "SystemSignal" && string.IsNullOrWhiteSpace(binding.PointId))
                    Add("MissingIoRoleSystemSignal", $"Logical I/O role '{binding.RoleId}' requires a canonical System Signal.");
                // For ProtocolAdapter sources, the adapter Id must match ordinally. With no
                // adapters at all, All over an empty list is true and the error is raised.
                if (binding.SourceKind == "ProtocolAdapter" &&
                    (topology.ProtocolAdapters ?? []).All(item => !string.Equals(
                        item.Id, binding.ProtocolAdapterId, StringComparison.Ordinal)))
                    Add("MissingIoRoleAdapter",
                        $"Logical I/O role '{binding.RoleId}' refers to unknown protocol adapter '{binding.ProtocolAdapterId}'.");
            }
        }

        section = "EvaporatorWaterSection";
        // Declared water systems must have unique IDs that PlantWaterSystemIds.All lists.
        var waterSystems = topology.WaterSystems ?? [];
        foreach (var group in waterSystems.GroupBy(item => item.Id, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            Add("DuplicateWaterSystem", $"Water system '{group.Key}' is declared more than once.");
        foreach (ProjectWaterSystemDefinition system in waterSystems)
        {
            if (!PlantWaterSystemIds.All.Contains(system.Id, StringComparer.Ordinal))
                Add("InvalidWaterSystem", $"Water system '{system.Id}' is not supported.");
        }
        // With no declared water systems, an Evaporator system is built from the water-loop I/O
        // temperature points and the top-level WaterConfirmation. A water-cooled topology also
        // gets a Condenser system from NormalizeWaterSystem. That Add runs only on the newly built
        // list, so a declared list is never changed.
        List<ProjectWaterSystemDefinition> configuredWaterSystems =
            waterSystems.Count == 0
                ? [
                    new()
                    {
                        Id = "Evaporator",
                        DisplayName = "Evaporator Water System",
                        EnteringTemperaturePointId = "water-loop-io/points/EnteringWaterTemperature",
                        LeavingTemperaturePointId = "water-loop-io/points/LeavingWaterTemperature",
                        Confirmation = topology.WaterConfirmation ?? new(),
                    },
                ]
                : waterSystems;
        if (waterSystems.Count == 0 &&
            topology.CondenserType == PlantCondenserType.WaterCooled)
            configuredWaterSystems.Add(NormalizeWaterSystem(null, "Condenser", null));
        // Water-cooled topologies expect both systems, and every other type expects only
        // Evaporator. A missing expected system is an error, and so is an extra one.
        string[] expectedWaterIds = topology.CondenserType == PlantCondenserType.WaterCooled
            ? ["Evaporator", "Condenser"]
            : ["Evaporator"];
        foreach (string expectedId in expectedWaterIds)
        {
            if (configuredWaterSystems.All(item => !string.Equals(item.Id, expectedId, StringComparison.Ordinal)))
                Add("MissingWaterSystem", $"{expectedId} water system is required for {topology.CondenserType}.");
        }
        foreach (ProjectWaterSystemDefinition unexpected in configuredWaterSystems
            .Where(item => !expectedWaterIds.Contains(item.Id, StringComparer.Ordinal)))
            Add("UnexpectedWaterSystem", $"{unexpected.Id} water system is not used for {topology.CondenserType}.");
        foreach (ProjectWaterSystemDefinition waterSystem in configuredWaterSystems)
        {
            // Each system's diagnostics go to the condenser or evaporator section. The section
            // also prefixes endpoint paths, for example
            // "CondenserWaterSection/LeavingTemperaturePointId".
            section = waterSystem.Id == "Condenser"
                ? "CondenserWaterSection" : "EvaporatorWaterSection";
            string label = string.IsNullOrWhiteSpace(waterSystem.DisplayName)
                ? waterSystem.Id : waterSystem.DisplayName;
            ProjectWaterConfirmationDefinition water = waterSystem.Confirmation ?? new();
            if (string.IsNullOrWhiteSpace(waterSystem.EnteringTemperaturePointId))
                AddEndpoint("MissingWaterEnteringTemperature", $"{label} requires an entering-water temperature point.", $"{section}/EnteringTemperaturePointId");
            if (string.IsNullOrWhiteSpace(waterSystem.LeavingTemperaturePointId))
                AddEndpoint("MissingWaterLeavingTemperature", $"{label} requires a leaving-water temperature point.", $"{section}/LeavingTemperaturePointId");
            // Equality is tested only when the entering point is non-blank. Two blank points
            // therefore give the two missing-point diagnostics, not a duplicate one.
            if (!string.IsNullOrWhiteSpace(waterSystem.EnteringTemperaturePointId) &&
                string.Equals(waterSystem.EnteringTemperaturePointId, waterSystem.LeavingTemperaturePointId, StringComparison.Ordinal))
                AddEndpoint("DuplicateWaterTemperaturePoint", $"{label} entering and leaving temperatures must use different points.", $"{section}/EnteringTemperaturePointId", $"{section}/LeavingTemperaturePointId");
            // Pump device IDs are checked the same way as fan-bank IDs: blank-free ordinal
            // duplicates first, then a SystemDeviceId construction for each entry.
            foreach (var duplicatePump in (water.PumpEquipmentDeviceIds ?? [])
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .GroupBy(item => item, StringComparer.Ordinal)
                .Where(group => group.Count() > 1))
                Add("DuplicatePumpEquipmentMembership", $"{label} pump equipment device '{duplicatePump.Key}' is assigned more than once.");
            foreach (string pumpDeviceId in water.PumpEquipmentDeviceIds ?? [])
            {
                try
                {
                    _ = new SystemDeviceId(pumpDeviceId);
                }
                catch (ArgumentException exception)
                {
                    Add(
                        "InvalidPumpDeviceIdentity",
                        $"{label} pump equipment identity is invalid: {exception.Message}");
                }
            }
            // Mode and heat capacity are checked even for "Disabled" confirmations: 4.19 passes
            // and 1.9 fails.
            if (!PlantWaterConfirmationModes.All.Contains(water.Mode, StringComparer.Ordinal))
                Add("InvalidWaterConfirmationMode", $"{label} confirmation mode '{water.Mode}' is not supported.");
            if (!double.IsFinite(water.WaterHeatCapacityKjPerKgK) ||
                water.WaterHeatCapacityKjPerKgK is < 2 or > 5)
                Add("InvalidWaterHeatCapacity", $"{label} heat capacity must be between 2 and 5 kJ/kg·K.");
            // A "Disabled" confirmation skips every enable, proof, flow and output check below.
            if (water.Mode == "Disabled") continue;
            // WaterEnableInput picks the input that drives this system's enable request. If it
            // resolves to the module TCP enable signal, a ProtocolEnable definition must exist,
            // and no protocol adapter may supply this system's EnableRequest role. A blank result
            // gives a separate missing-point error.
            string selectedEnable = ModuleEnableTcpEndpoint.WaterEnableInput(topology, waterSystem);
            if (water.UseEnableRequest &&
                selectedEnable == ModuleEnableTcpEndpoint.Signal.Value &&
                topology.ProtocolEnable is null)
                AddEndpoint("ModuleEnableUnassigned",
                    $"{label}: select the module's TCP enable endpoint or an existing input.",
                    $"{section}/EnableRequestPointId");
            if (water.UseEnableRequest &&
                selectedEnable == ModuleEnableTcpEndpoint.Signal.Value &&
                topology.ProtocolAdapters?.Any(a => a.RoleId ==
                    PlantIoRoles.WaterSystem(waterSystem.Id, "EnableRequest")) == true)
                AddEndpoint("ModuleEnableWriter",
                    $"{label}: remove the legacy register adapter for this water request before assigning Module Protocol Enable.",
                    $"{section}/EnableRequestPointId");
            if (water.UseEnableRequest && string.IsNullOrWhiteSpace(selectedEnable))
                AddEndpoint("MissingWaterEnablePoint", $"{label}: select an enable-request point or turn off Use enable request.", $"{section}/EnableRequestPointId");
            if (water.UsePumpEnable && string.IsNullOrWhiteSpace(water.PumpEnablePointId))
                AddEndpoint("MissingPumpEnablePoint", $"{label}: select a pump-enable point or turn off Optional pump enable.", $"{section}/PumpEnablePointId");
            // Which proof and flow points are required depends on the HasDigitalProof and
            // HasAnalogFlow helpers for the mode.
            if (PlantWaterConfirmationModes.HasDigitalProof(water.Mode) && string.IsNullOrWhiteSpace(water.DigitalProofOutputPointId))
                AddEndpoint("MissingDigitalProofPoint", $"{label}: select the DI point that publishes water switch confirmation.", $"{section}/DigitalProofOutputPointId");
            if (PlantWaterConfirmationModes.HasAnalogFlow(water.Mode) && string.IsNullOrWhiteSpace(water.AnalogFlowOutputPointId))
                AddEndpoint("MissingAnalogFlowPoint", $"{label}: select the AI point that publishes measured water flow.", $"{section}/AnalogFlowOutputPointId");
            if (water.WriteReadyOutput && string.IsNullOrWhiteSpace(water.ReadyOutputPointId))
                AddEndpoint("MissingWaterReadyPoint", $"{label}: select the DI point that publishes Water Ready or turn off that output.", $"{section}/ReadyOutputPointId");
            if (!double.IsFinite(water.ProofDelaySeconds) || water.ProofDelaySeconds is < 0 or > 3600)
                Add("InvalidWaterProofDelay", $"{label} proof delay must be between 0 and 3600 seconds.");
            if (!double.IsFinite(water.AnalogFullScaleKgPerSecond) ||
                water.AnalogFullScaleKgPerSecond <= 0)
                Add("InvalidWaterFlowFullScale", $"{label} analog flow full scale must be greater than 0 kg/s.");
            // Full scale must be strictly positive, and normal and minimum flows must lie between
            // 0 and full scale inclusive. With a full scale of 50 kg/s, a normal flow of 50 passes
            // and 60 fails.
            if (!double.IsFinite(water.NormalFlowKgPerSecond) || water.NormalFlowKgPerSecond < 0 ||
                water.NormalFlowKgPerSecond > water.AnalogFullScaleKgPerSecond)
                Add(
                    "InvalidNormalWaterFlow",
                    $"{label} normal flow must be between 0 and the analog full-scale flow.");
            if (!double.IsFinite(water.MinimumFlowKgPerSecond) || water.MinimumFlowKgPerSecond < 0 ||
                water.MinimumFlowKgPerSecond > water.AnalogFullScaleKgPerSecond)
                Add(
                    "InvalidMinimumWaterFlow",
                    $"{label} minimum proven flow must be between 0 and the analog full-scale flow.");
            // The output points active for this mode are collected with role names, including the
            // analog flow point. One point in two roles is an error, and neither the
            // enable-request input nor the pump-enable input may equal any of these outputs.
            var digitalPoints = new List<(string Role, string? PointId)>();
            if (PlantWaterConfirmationModes.HasDigitalProof(water.Mode))
                digitalPoints.Add(("Digital proof", water.DigitalProofOutputPointId));
            if (PlantWaterConfirmationModes.HasAnalogFlow(water.Mode))
                digitalPoints.Add(("Analog flow", water.AnalogFlowOutputPointId));
            if (water.WriteReadyOutput)
                digitalPoints.Add(("Water ready", water.ReadyOutputPointId));
            foreach (var duplicate in digitalPoints
                .Where(item => !string.IsNullOrWhiteSpace(item.PointId))
                .GroupBy(item => item.PointId!, StringComparer.Ordinal)
                .Where(group => group.Count() > 1))
                Add("DuplicateWaterOutputPoint", $"{label} point '{duplicate.Key}' is assigned to more than one output role.");
            if (water.UseEnableRequest && digitalPoints.Any(item => string.Equals(item.PointId, selectedEnable, StringComparison.Ordinal)))
                Add("WaterPointInputOutputConflict", $"{label} enable-request point cannot also be an output.");
            if (water.UsePumpEnable && digitalPoints.Any(item => string.Equals(item.PointId, water.PumpEnablePointId, StringComparison.Ordinal)))
                Add("WaterPointInputOutputConflict", $"{label} pump-enable point cannot also be an output.");
        }

        section = "CoolingTowersSection";
        // Runs only when a Condenser system exists, declared or built above, and at least one
        // tower is enabled. A wet-bulb input equal to either condenser-water temperature point is
        // an error.
        ProjectWaterSystemDefinition? condenserWater = configuredWaterSystems
            .FirstOrDefault(item => string.Equals(item.Id, "Condenser", StringComparison.Ordinal));
        if (condenserWater is not null && (topology.CoolingTowers ?? []).Any(static item => item.Enabled))
        {
            string[] towerInputs =
            [
                condenserWater.EnteringTemperaturePointId,
                condenserWater.LeavingTemperaturePointId,
            ];
            foreach (ProjectCoolingTowerDefinition tower in (topology.CoolingTowers ?? [])
                .Where(static item => item.Enabled && !string.IsNullOrWhiteSpace(item.WetBulbTemperaturePointId)))
            {
                if (towerInputs.Contains(tower.WetBulbTemperaturePointId!, StringComparer.Ordinal))
                    Add("CoolingTowerWetBulbOutputConflict", $"Cooling tower {tower.Number} wet-bulb input cannot use a condenser-water temperature output point.");
            }
        }

        section = "AggregateConfirmationSection";
        var aggregateConfirmations = topology.AggregateConfirmations ?? [];
        // More than 32 entries gives one error, but each entry is still validated below.
        if (aggregateConfirmations.Count > 32)
            Add("TooManyAggregateConfirmations", "No more than 32 aggregate command confirmations can be configured.");
        // Aggregate IDs are compared case-insensitively, unlike most IDs in this method, so
        // "Pump-1" and "pump-1" collide. Blank IDs are left to the missing-id check.
        foreach (var group in aggregateConfirmations
            .Where(item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1))
            Add("DuplicateAggregateConfirmationId", $"Aggregate confirmation id '{group.Key}' is used more than once.");
        foreach (ProjectAggregateConfirmationDefinition confirmation in aggregateConfirmations)
        {
            string label = string.IsNullOrWhiteSpace(confirmation.DisplayName)
                ? confirmation.Id : confirmation.DisplayName;
            // char.IsLetterOrDigit accepts any Unicode letter or digit, so only spaces,
            // punctuation and symbols other than '-' fail. "fan_1" fails on the underscore.
            if (string.IsNullOrWhiteSpace(confirmation.Id))
                Add("MissingAggregateConfirmationId", "Each aggregate command confirmation requires a stable id.");
            else if (confirmation.Id.Any(character => !char.IsLetterOrDigit(character) && character != '-'))
                Add("InvalidAggregateConfirmationId", $"{label} id may contain only letters, numbers, and hyphens.");
            if (string.IsNullOrWhiteSpace(confirmation.DisplayName))
                Add("MissingAggregateConfirmationName", $"Aggregate confirmation '{confirmation.Id}' requires a display name.");
            if (string.IsNullOrWhiteSpace(confirmation.CommandPointId))
                Add("MissingAggregateCommandPoint", $"{label} requires a canonical or equipment energize command.");
            if (string.IsNullOrWhiteSpace(confirmation.ConfirmationOutputPointId))
                Add("MissingAggregateConfirmationPoint", $"{label} requires a DI energized confirmation.");
            if (!double.IsFinite(confirmation.ConfirmationDelaySeconds) ||
                confirmation.ConfirmationDelaySeconds is < 0 or > 3600)
                Add("InvalidAggregateConfirmationDelay", $"{label} confirmation time must be between 0 and 3600 seconds.");
            // The threshold is optional. When present, 0 is allowed and 100 is not, so 99.9
            // passes.
            if (confirmation.AnalogCommandThresholdPercent is { } analogThreshold &&
                (!double.IsFinite(analogThreshold) || analogThreshold < 0 || analogThreshold >= 100))
                Add("InvalidAggregateCommandThreshold", $"{label} analog command threshold must be from 0 to below 100 percent.");
            // A command point ending in "/points/AnalogOutputRaw" requires a threshold. The device
            // part before "/points/" must also be a compressor whose model starts with "TT",
            // ignoring case.
            if (confirmation.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal))
            {
                if (confirmation.AnalogCommandThresholdPercent is null)
                    Add("MissingTtAnalogOutputThreshold", $"{label}: enter an energized threshold in percent.");
                string sourceDevice = confirmation.CommandPointId.Split("/points/")[0];
                if (!topology.Compressors.Any(c => c.StableDeviceId == sourceDevice &&
                    c.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)))
                    Add("InvalidTtAnalogOutputSource", $"{label} requires an existing TT compressor AO source.");
            }
            if (confirmation.CompressorCooling is { } cooling)
            {
                // Three speed sources are accepted. One is the external command built from the
                // trimmed, lower-cased Id: " Fan-A " expects
                // "system/external-aggregates/fan-a/speed-command". Another is
                // "water-loop-io/points/AnalogOutputN" with N parsed as 1–12, so AnalogOutput12
                // passes and AnalogOutput13 fails. The third is an AnalogOutputRaw point of a TT
                // compressor. A null speed point becomes empty and fails all three.
                string speedId = cooling.SpeedCommandPointId ?? string.Empty;
                bool validAoSpeed = speedId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal);
                bool canonicalExternalSpeed =
                    !string.IsNullOrWhiteSpace(confirmation.Id) &&
                    speedId == $"system/external-aggregates/{confirmation.Id.Trim().ToLowerInvariant()}/speed-command";
                bool validIoAoSpeed = speedId.StartsWith(
                        "water-loop-io/points/AnalogOutput",
                        StringComparison.Ordinal) &&
                    int.TryParse(speedId["water-loop-io/points/AnalogOutput".Length..], out int validAo) &&
                    validAo is >= 1 and <= 12;
                if (!canonicalExternalSpeed && !validIoAoSpeed &&
                    (!validAoSpeed ||
                     !topology.Compressors.Any(c =>
                         c.StableDeviceId == speedId.Split("/points/")[0] &&
                         c.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase))))
                    Add("InvalidCoolingSpeedSource",
                        $"{label}: select a TT analog output, canonical speed command, or IO Module AO speed reference.");
                // With compressor cooling, a raw compressor AO may serve only as the speed
                // reference. Using it as the energize command is an error, in addition to the
                // threshold and source checks above.
                if (confirmation.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal))
                    Add("CoolingEnableRequiresSeparateCommand",
                        $"{label}: select a separate canonical, AO or DO energize command; use TT analog output as the speed reference.");
                if (!topology.Compressors.Any(c => c.StableDeviceId == cooling.CompressorDeviceId &&
                    c.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)))
                    Add("InvalidCoolingCompressor", $"{label} requires an associated TT compressor.");
                // Counts every aggregate linked to the same compressor device. When two aggregates
                // share a compressor, each one reports its own error.
                if (aggregateConfirmations.Count(a => a.CompressorCooling?.CompressorDeviceId == cooling.CompressorDeviceId) > 1)
                    Add("DuplicateCompressorCooling", $"{label}: only one cooling aggregate may control each compressor's thermal response.");
                // Cooling rates must lie in (0, 10] K/s, temperature floors in [-50, 150] °C, and
                // command age in (0, 3600] s. Any single violation gives one shared diagnostic.
                if (!double.IsFinite(cooling.InverterCoolingKelvinPerSecond) || cooling.InverterCoolingKelvinPerSecond <= 0 || cooling.InverterCoolingKelvinPerSecond > 10 ||
                    !double.IsFinite(cooling.CavityCoolingKelvinPerSecond) || cooling.CavityCoolingKelvinPerSecond <= 0 || cooling.CavityCoolingKelvinPerSecond > 10 ||
                    !double.IsFinite(cooling.InverterMinimumCelsius) || cooling.InverterMinimumCelsius is < -50 or > 150 ||
                    !double.IsFinite(cooling.CavityMinimumCelsius) || cooling.CavityMinimumCelsius is < -50 or > 150 ||
                    !double.IsFinite(cooling.MaximumCommandAgeSeconds) || cooling.MaximumCommandAgeSeconds <= 0 || cooling.MaximumCommandAgeSeconds > 3600)
                    Add("InvalidCompressorCooling", $"{label}: cooling rates must be >0 to 10 K/s, floors -50 to 150 °C, and command age >0 to 3600 s.");
            }
        }

        section = "ProtocolAdaptersSection";
        // Output points from water confirmations, aggregate confirmations, evaporator and
        // condenser levels, flash tanks and compressor heat exchangers are collected with labels,
        // then grouped so that a point used by two outputs anywhere is reported. Two outputs of
        // one water system also fail the per-system check above, so such a point gets both
        // diagnostics.
        var integrationOutputs = new List<(string Label, string? PointId)>();
        foreach (ProjectWaterSystemDefinition system in configuredWaterSystems)
        {
            ProjectWaterConfirmationDefinition water = system.Confirmation ?? new();
            if (water.Mode == "Disabled") continue;
            if (PlantWaterConfirmationModes.HasDigitalProof(water.Mode))
                integrationOutputs.Add(($"{system.DisplayName} digital proof", water.DigitalProofOutputPointId));
            if (PlantWaterConfirmationModes.HasAnalogFlow(water.Mode))
                integrationOutputs.Add(($"{system.DisplayName} analog flow", water.AnalogFlowOutputPointId));
            if (water.WriteReadyOutput)
                integrationOutputs.Add(($"{system.DisplayName} ready", water.ReadyOutputPointId));
        }
        foreach (ProjectAggregateConfirmationDefinition confirmation in aggregateConfirmations)
            integrationOutputs.Add(($"{confirmation.DisplayName} energized confirmation", confirmation.ConfirmationOutputPointId));
        foreach (ProjectRefrigerantCircuitDefinition circuit in topology.Circuits.Where(static item => item.Evaporator?.Enabled == true))
            integrationOutputs.Add(($"Circuit {circuit.Number} evaporator level", circuit.Evaporator!.LevelOutputPointId));
        foreach (ProjectRefrigerantCircuitDefinition circuit in topology.Circuits)
        {
            foreach (ProjectCondenserLevelSettings level in (circuit.CondenserLevels ?? []).Where(static item => item.Enabled && item.PublishLevelOutput))
                integrationOutputs.Add(($"Circuit {circuit.Number} {level.MonitoringLocation.ToLowerInvariant()} level {level.Side}", level.LevelOutputPointId));
        }
        foreach (ProjectRefrigerantCircuitDefinition circuit in topology.Circuits)
        {
            foreach (ProjectEconomizerDefinition economizer in circuit.Economizers.Where(static item => item.Type != "None"))
            {
                string label = $"Economizer {circuit.Number}{economizer.Slot}";
                if (economizer.Type == "FlashTank")
                {
                    // A flash tank's level output is always included. Pressure and temperature
                    // outputs are included only when their publish flags are set.
                    integrationOutputs.Add(($"{label} level", economizer.FlashTank.LevelOutputPointId));
                    if (economizer.FlashTank.PublishPressureOutput)
                        integrationOutputs.Add(($"{label} pressure", economizer.FlashTank.PressureOutputPointId));
                    if (economizer.FlashTank.PublishTemperatureOutput)
                        integrationOutputs.Add(($"{label} temperature", economizer.FlashTank.TemperatureOutputPointId));
                }
            }
        }
        foreach (ProjectPlantCompressorDefinition compressor in topology.Compressors)
        {
            // Only compressors for which TryGetAssignedHeatExchanger succeeds contribute. Settings
            // come from the compressor's own heat-exchanger economizer, with defaults when it is
            // absent. WritesPressureOutput and WritesTemperatureOutput, given the compressor's
            // device id, decide whether each point is included.
            if (TryGetAssignedHeatExchanger(topology, compressor, out ProjectEconomizerDefinition? assigned))
            {
                ProjectHeatExchangerEconomizerSettings hx = (compressor.HeatExchangerEconomizer ?? new()).Settings ?? new();
                string label = $"C{compressor.Number} heat-exchanger economizer";
                if (hx.WritesPressureOutput(compressor.StableDeviceId))
                    integrationOutputs.Add(($"{label} pressure", hx.PressureOutputPointId));
                if (hx.WritesTemperatureOutput(compressor.StableDeviceId))
                    integrationOutputs.Add(($"{label} temperature", hx.TemperatureOutputPointId));
            }
        }
        foreach (var group in integrationOutputs
            .Where(item => !string.IsNullOrWhiteSpace(item.PointId))
            .GroupBy(item => item.PointId!, StringComparer.Ordinal)
            .Where(group => group.Count() > 1))
            Add("ConflictingIntegrationOutput", $"Point '{group.Key}' is assigned to multiple integration outputs: {string.Join(", ", group.Select(item => item.Label))}.");

        // The result is valid when no diagnostic is an Error, so a list of warnings only, or an
        // empty list, is valid. AsReadOnly wraps the list rather than copying it.
        return new PlantTopologyValidationResult(
            diagnostics.All(item => item.Severity != PlantTopologyDiagnosticSeverity.Error),
            diagnostics.AsReadOnly());
    }
}
