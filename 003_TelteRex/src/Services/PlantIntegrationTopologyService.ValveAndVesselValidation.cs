/*
 * Validates EXV valve groups and vessel engineering values, and builds a plant topology from the
 * live compressor settings. The validators report each problem through caller-supplied callbacks
 * instead of throwing. Each check runs regardless of earlier failures, so one call can report
 * several codes. CreateFromLiveSystem reads the instance `_settings`, optionally carries
 * per-compressor and plant-level assignments over from an existing definition, and passes the
 * result through Normalize.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationTopologyService
{
    /// <summary>
    /// Group-level problems (missing, too many or duplicate IDs) always go to `error`. Per-valve
    /// problems go to `fieldError` with "id/Property" paths when it is supplied, and to `error`
    /// otherwise.
    /// </summary>
    private static void ValidateValveGroup(ProjectValveActuatorGroupDefinition group, string groupLabel,
        bool requireAtLeastOne, Action<string, string> error,
        Action<string, string, string[]>? fieldError = null)
    {
        // Materialized once so the count, grouping and per-valve loops all see the same members.
        var members = EnabledValves(group).ToArray();
        if (requireAtLeastOne && members.Length == 0)
            error("MissingValveGroupActuator", $"{groupLabel} requires at least one enabled physical EXV.");
        // Exceeding the limit is reported, but every member is still validated below.
        if (members.Length > 3)
            error("TooManyValveGroupActuators",
                $"{groupLabel} supports no more than 3 enabled physical EXVs.");
        // IDs are compared ordinally, so "EXV1" and "exv1" are distinct. A blank ID is reported
        // even if it occurs once. Each offending group raises its own error with the same message.
        foreach (var duplicate in members.GroupBy(item => item.Id, StringComparer.Ordinal)
                     .Where(items => string.IsNullOrWhiteSpace(items.Key) || items.Count() > 1))
            error("DuplicateValveActuatorId", $"{groupLabel} physical valve IDs must be non-empty and unique.");
        foreach (var valve in members)
        {
            // Messages name the valve by display name and fall back to its ID.
            var label = string.IsNullOrWhiteSpace(valve.DisplayName) ? valve.Id : valve.DisplayName;
            if (string.IsNullOrWhiteSpace(valve.CommandPointId))
                ReportFieldError("MissingValveCommandPoint",
                    $"{groupLabel} {label} requires a command point.",
                    [$"{valve.Id}/CommandPointId"]);
            // Equipment identity is optional and checked only when present. The discarded
            // SystemDeviceId construction serves as the validator, and only ArgumentException is
            // turned into a field error.
            if (!string.IsNullOrWhiteSpace(valve.EquipmentDeviceId))
            {
                try
                {
                    _ = new SystemDeviceId(valve.EquipmentDeviceId);
                }
                catch (ArgumentException ex)
                {
                    ReportFieldError("InvalidValveEquipmentIdentity",
                        $"{groupLabel} {label} equipment identity is invalid: {ex.Message}",
                        [$"{valve.Id}/EquipmentDeviceId"]);
                }
            }
            // IsFinite comes first because NaN <= 0 is false, so NaN would otherwise pass.
            if (!double.IsFinite(valve.CapacityWeight) || valve.CapacityWeight <= 0)
                ReportFieldError("InvalidValveCapacityWeight",
                    $"{groupLabel} {label} capacity weight must be greater than zero.",
                    [$"{valve.Id}/CapacityWeight"]);
            // Both bounds are inclusive: 0 and 3600 seconds are accepted.
            if (!double.IsFinite(valve.ResponseSeconds) || valve.ResponseSeconds is < 0 or > 3600)
                ReportFieldError("InvalidValveResponse",
                    $"{groupLabel} {label} response must be between 0 and 3600 seconds.",
                    [$"{valve.Id}/ResponseSeconds"]);
            // Example: minimum 10, maximum 90, fail 0 fails because fail < minimum. All three
            // position fields are attached so each can be highlighted.
            if (!double.IsFinite(valve.MinimumPositionPercent) ||
                !double.IsFinite(valve.MaximumPositionPercent) ||
                !double.IsFinite(valve.FailPositionPercent) ||
                valve.MinimumPositionPercent is < 0 or > 100 ||
                valve.MaximumPositionPercent is < 0 or > 100 ||
                valve.MinimumPositionPercent > valve.MaximumPositionPercent ||
                valve.FailPositionPercent < valve.MinimumPositionPercent ||
                valve.FailPositionPercent > valve.MaximumPositionPercent)
                ReportFieldError("InvalidValvePositionRange",
                    $"{groupLabel} {label} positions must satisfy 0 <= minimum <= fail <= maximum <= 100 percent.",
                    [$"{valve.Id}/MinimumPositionPercent", $"{valve.Id}/MaximumPositionPercent",
                        $"{valve.Id}/FailPositionPercent"]);
        }
        // Blank command points are excluded because they were already reported per valve. Every
        // valve sharing a point is listed: valves A and B both on "CP1" give one error with fields
        // A/CommandPointId and B/CommandPointId.
        var duplicateCommands = members
            .Where(item => !string.IsNullOrWhiteSpace(item.CommandPointId))
            .GroupBy(item => item.CommandPointId, StringComparer.Ordinal)
            .Where(group => group.Count() > 1)
            .SelectMany(group => group)
            .ToArray();
        if (duplicateCommands.Length != 0)
            ReportFieldError("DuplicateValveCommandPoint",
                $"{groupLabel} physical EXVs require distinct command points.",
                [.. duplicateCommands.Select(item => $"{item.Id}/CommandPointId")]);

        // Routes a per-valve error to the field-aware callback when one was given, dropping the
        // field paths otherwise.
        void ReportFieldError(string code, string message, string[] fields)
        {
            if (fieldError is null)
                error(code, message);
            else
                fieldError(code, message, fields);
        }
    }

    /// <summary>
    /// Each rule is checked independently against plain numbers and reported through `error`
    /// without field paths.
    /// </summary>
    private static void ValidateVesselEngineering(double designMassFlow, double nominalLevel,
        double minimumLevel, double maximumLevel, double inletGain, double outletGain, double responseSeconds,
        string label, Action<string, string> error)
    {
        if (!double.IsFinite(designMassFlow) || designMassFlow <= 0)
            error("InvalidVesselDesignMassFlow",
                $"{label} design mass flow must be greater than zero.");
        // Only minimum >= 0 and maximum <= 100 are bounded directly. Nominal is held between them
        // by the ordering, e.g. 10/50/90 passes and 10/95/90 fails.
        if (!double.IsFinite(nominalLevel) || !double.IsFinite(minimumLevel) ||
            !double.IsFinite(maximumLevel) || minimumLevel < 0 || minimumLevel > nominalLevel ||
            nominalLevel > maximumLevel || maximumLevel > 100)
            error("InvalidVesselLevelRange",
                $"{label} levels must satisfy 0 <= minimum <= nominal <= maximum <= 100 percent.");
        // Zero gains are allowed; only negative or non-finite gains fail.
        if (!double.IsFinite(inletGain) || inletGain < 0 || !double.IsFinite(outletGain) || outletGain < 0)
            error("InvalidVesselMassFlowGain",
                $"{label} inlet and outlet mass-flow gains must be finite and non-negative.");
        if (!double.IsFinite(responseSeconds) || responseSeconds < 0 || responseSeconds > 3600)
            error("InvalidVesselResponse",
                $"{label} response must be between 0 and 3600 seconds.");
    }

    /// <summary>
    /// `preserveAssignments` controls whether per-compressor wiring and plant assignment lists are
    /// copied from `existing`. Several plant-level values are taken from `existing` either way.
    /// </summary>
    private ProjectPlantTopologyDefinition CreateFromLiveSystem(ProjectPlantTopologyDefinition? existing,
        bool preserveAssignments, bool inferWaterCooledFromVtx)
    {
        // Without live settings, an existing definition with compressors is normalized and
        // returned; otherwise the result is an empty topology.
        if (_settings is null)
            return existing?.Compressors?.Count > 0 ? Normalize(existing) : CreateEmpty();

        // Example: a live count of 0 yields 1 compressor and 12 yields 8.
        var count = Math.Clamp(_settings.LiveCompressorCount, 1, 8);
        // Keyed by compressor number. Duplicate numbers in `existing` would make ToDictionary
        // throw.
        var existingByNumber = preserveAssignments
            ? existing?.Compressors.ToDictionary(item => item.Number) ??
              new Dictionary<int, ProjectPlantCompressorDefinition>()
            : new Dictionary<int, ProjectPlantCompressorDefinition>();
        var compressors = new List<ProjectPlantCompressorDefinition>(count);
        for (var number = 1; number <= count; number++)
        {
            var selection = _settings.GetCompressorSelection(number);
            // `previous` stays null when not preserving or when no existing compressor has this
            // number, so the defaults below apply.
            existingByNumber.TryGetValue(number, out var previous);
            // Model and refrigerant always come from the live selection, and the stable ID is
            // derived from the number, e.g. "compressor-3". Only the circuit, economizer,
            // liquid-path and valve settings come from `previous`.
            compressors.Add(new ProjectPlantCompressorDefinition
            {
                Number = number,
                StableDeviceId = $"compressor-{number}",
                Model = selection.SelectedModel,
                Refrigerant = selection.SelectedRefrigerant,
                BehaviorMode = string.IsNullOrWhiteSpace(selection.BehaviorTableSourceMode)
                    ? "SelectedModel" : selection.BehaviorTableSourceMode,
                CircuitNumber = previous?.CircuitNumber ?? 1,
                EconomizerSlot = previous?.EconomizerSlot ?? "None",
                MainLiquidPath = previous?.MainLiquidPath ?? "NotUsed",
                DirectLiquidValveGroup = Clone(previous?.DirectLiquidValveGroup),
                MainLiquidDesignMassFlowKgPerSecond = previous?.MainLiquidDesignMassFlowKgPerSecond ?? 4.0,
                InterstageConnection = Clone(previous?.InterstageConnection),
                StagingValve = Clone(previous?.StagingValve),
                HeatExchangerEconomizer = Clone(previous?.HeatExchangerEconomizer)
            });
        }

        // Water-cooled is forced only when inference is enabled and any live model is a VTX model.
        // Otherwise the existing condenser type is kept, defaulting to air-cooled. AlarmOutput is
        // always reset, and power profiles are copied as shallow record copies even when
        // assignments are not preserved.
        return Normalize(new ProjectPlantTopologyDefinition
        {
            CondenserType = inferWaterCooledFromVtx &&
                                compressors.Any(item => IsVtxModel(item.Model))
                ? PlantCondenserType.WaterCooled
                : existing?.CondenserType ?? PlantCondenserType.AirCooled,
            ProtocolEnable = existing?.ProtocolEnable,
            StandaloneCondenserSupplyCelsius = existing?.StandaloneCondenserSupplyCelsius,
            DesignCoolingCapacityKw = existing?.DesignCoolingCapacityKw ?? 0,
            CircuitCount = Math.Clamp(existing?.CircuitCount ?? 1, 1, 8),
            Compressors = compressors,
            Circuits = preserveAssignments
                ? existing?.Circuits.Select(Clone).ToList() ?? []
                : [],
            FanBanks = preserveAssignments
                ? existing?.FanBanks?.Select(Clone).ToList() ?? []
                : [],
            CoolingTowers = preserveAssignments
                ? existing?.CoolingTowers?.Select(Clone).ToList() ?? []
                : [],
            WaterConfirmation = preserveAssignments
                ? Clone(existing?.WaterConfirmation ?? new ProjectWaterConfirmationDefinition())
                : new ProjectWaterConfirmationDefinition(),
            WaterSystems = preserveAssignments
                ? existing?.WaterSystems?.Select(Clone).ToList() ?? []
                : [],
            AlarmOutput = null,
            AggregateConfirmations = preserveAssignments
                ? existing?.AggregateConfirmations?.Select(Clone).ToList() ?? []
                : [],
            IoRoleBindings = preserveAssignments
                ? existing?.IoRoleBindings?.Select(Clone).ToList() ?? []
                : [],
            PowerProfiles = existing?.PowerProfiles?
                .Select(p => p with { }).ToList() ?? [],
            ProtocolAdapters = preserveAssignments
                ? existing?.ProtocolAdapters?.Select(Clone).ToList() ?? []
                : []
        });
    }
}
