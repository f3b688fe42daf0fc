/*
 * Builds the list of equipment, points and adapters that a fault-injection scenario may target,
 * and checks a draft scenario against that list. CaptureContext reads the visual graph's lifecycle
 * and signature. Only when the license feature is present and the graph is active does it gather
 * targets from the point registry snapshot, the active plant topology and the protocol plan, then
 * fill compressor targets with points from the compressors view model. KindsFor decides which
 * injection kinds each target supports. Validate runs ordered checks against a freshly captured
 * context and returns the first failure message, or an empty string when the draft passes. Targets
 * are matched only by their string Id, so the prefixes built here must stay consistent across
 * capture, KindsFor and Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

/// <summary>Captures explicitly selectable equipment and alarm bits from the active configured system.</summary>
public sealed class AlarmFaultInjectionDraftService
{
    private readonly ILicenseService _license;
    private readonly SystemPointRegistry _registry;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly VisualIntegrationGraphService _graph;
    private readonly CompressorsViewModel _compressors;
    /// <summary>
    /// Optional; when null, CaptureContext adds no protocol-endpoint targets.
    /// </summary>
    private readonly ProtocolProjectionRuntimeService? _protocol;

    public AlarmFaultInjectionDraftService(ILicenseService license, SystemPointRegistry registry, PlantIntegrationTopologyService topology, VisualIntegrationGraphService graph, CompressorsViewModel compressors, ProtocolProjectionRuntimeService? protocol = null)
    { _license = license; _registry = registry; _topology = topology; _graph = graph; _compressors = compressors; _protocol = protocol; }

    /// <summary>
    /// Evaluated on every access, so a license change affects the next capture or validation.
    /// </summary>
    public bool HasAccess => _license.HasFeature("EngineeringTuning");
    public AlarmFaultInjectionContext CaptureContext()
    {
        // The graph counts as active only in the Active state with a signature that is neither
        // blank nor the literal "none".
        var active = _graph.State == VisualGraphLifecycleState.Active && !string.IsNullOrWhiteSpace(_graph.ActiveSignature) && _graph.ActiveSignature != "none";
        // Protocol endpoints are appended after the topology targets, and DistinctBy keeps the
        // first item for each Id, so an "adapter:" target from the topology wins over an endpoint
        // with the same Id. Each compressor target's Points are then replaced by the view model's
        // injection points for the compressor whose "compressor-N" string equals the target Id; if
        // none matches, the target ends up with an empty point list.
        return new(_graph.ProjectId, _graph.ActiveSignature, active, HasAccess && active
            ? BuildTargets(_registry.CreateSnapshot(), _topology.Active, _graph.ProjectId).Concat((_protocol?.CaptureActivePlan()?.Endpoints ?? System.Array.Empty<ProtocolEndpointDefinition>()).Select(e => new AlarmFaultInjectionTarget("adapter:" + e.Id.Value, e.DisplayName, AlarmFaultTargetKind.Adapter, System.Array.Empty<AlarmFaultInjectionPoint>()))).DistinctBy(t => t.Id).Select(t => t.Kind == AlarmFaultTargetKind.Compressor ? t with { Points = _compressors.Compressors.FirstOrDefault(c => $"compressor-{c.CompressorNumber}" == t.Id)?.GetInjectionPoints() ?? [] } : t).ToArray()
            : []);
    }

    /// <summary>
    /// Always starts with a whole-plant target, followed by device targets in snapshot order and
    /// then water, adapter, fan-bank, cooling-tower and supply-group targets.
    /// </summary>
    internal static IReadOnlyList<AlarmFaultInjectionTarget> BuildTargets(SystemPointSnapshot snapshot, ProjectPlantTopologyDefinition topology, string projectId)
    {
        var targets = new List<AlarmFaultInjectionTarget> { new("plant:" + projectId, Text("Injection_WholePlant", "Whole plant"), AlarmFaultTargetKind.Plant, []) };
        var compressorIds = topology.Compressors.Select(x => x.StableDeviceId).ToHashSet(StringComparer.Ordinal);
        // IO devices are found by stripping everything from "/points/" onward in each referenced
        // point id; for example "io-1/points/di3" yields "io-1", while an id without that
        // separator is kept whole. Blank ids are dropped first.
        var ioDeviceIds = topology.IoRoleBindings.Select(x => x.PointId).Concat(topology.WaterSystems.SelectMany(x => new[] { x.EnteringTemperaturePointId, x.LeavingTemperaturePointId, x.Confirmation.EnableRequestPointId, x.Confirmation.PumpEnablePointId, x.Confirmation.DigitalProofOutputPointId, x.Confirmation.AnalogFlowOutputPointId, x.Confirmation.ReadyOutputPointId })).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Split("/points/")[0]).ToHashSet(StringComparer.Ordinal);
        foreach (var device in snapshot.Devices)
        {
            // Compressors must appear in the topology. Any other device must have "IO" in its kind
            // and be referenced by an IO role binding or a water-system point; all remaining
            // devices are skipped.
            var compressor = device.DeviceKind.Equals("Compressor", System.StringComparison.OrdinalIgnoreCase);
            if (compressor && !compressorIds.Contains(device.Id.Value)) continue;
            if (!compressor && !device.DeviceKind.Contains("IO", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (!compressor && !ioDeviceIds.Contains(device.Id.Value)) continue;
            // A boolean point qualifies only in the Protection or State category, and a numeric
            // point (signed, unsigned or floating) only in Electrical, Pressure or Temperature. A
            // point with no engineering unit gets an empty unit string, which Validate later
            // compares exactly against the draft's Unit.
            var points = snapshot.Points.Where(x => x.Definition.DeviceId == device.Id && (x.Definition.DataType == SystemPointDataType.Boolean && (x.Definition.Category == SystemPointCategory.Protection || x.Definition.Category == SystemPointCategory.State) || x.Definition.DataType is SystemPointDataType.SignedInteger or SystemPointDataType.UnsignedInteger or SystemPointDataType.FloatingPoint && x.Definition.Category is SystemPointCategory.Electrical or SystemPointCategory.Pressure or SystemPointCategory.Temperature)).Select(x => new AlarmFaultInjectionPoint(x.Definition.Id.Value, x.Definition.DisplayName, x.Definition.EngineeringUnit?.Symbol ?? "", x.Definition.DataType == SystemPointDataType.Boolean)).ToArray();
            targets.Add(new(device.Id.Value, device.DisplayName, compressor ? AlarmFaultTargetKind.Compressor : AlarmFaultTargetKind.IoModule, points));
        }
        // The evaporator loop is always offered; the condenser loop is offered only for a
        // water-cooled condenser.
        foreach (var item in topology.WaterSystems.Where(x => x.Id == "Evaporator" || topology.CondenserType == PlantCondenserType.WaterCooled && x.Id == "Condenser"))
            targets.Add(new("water:" + item.Id, item.DisplayName, AlarmFaultTargetKind.WaterSystem, []));
        foreach (var adapter in topology.ProtocolAdapters)
            targets.Add(new("adapter:" + adapter.Id, adapter.DisplayName, AlarmFaultTargetKind.Adapter, []));
        // The combined "water:all" target exists only for a water-cooled condenser, and KindsFor
        // gives it flow loss only.
        if (topology.CondenserType == PlantCondenserType.WaterCooled) targets.Add(new("water:all", "Evaporator and condenser water", AlarmFaultTargetKind.WaterSystem, []));
        foreach (var item in topology.FanBanks)
            targets.Add(new("fan-bank-" + item.Number, item.DisplayName, AlarmFaultTargetKind.Equipment, []));
        foreach (var item in topology.CoolingTowers)
            targets.Add(new("cooling-tower-" + item.Number, item.DisplayName, AlarmFaultTargetKind.Equipment, []));
        // A null PowerProfiles list produces no supply groups, and each distinct group yields
        // exactly one target.
        foreach (var group in (topology.PowerProfiles ?? new()).Select(p => p.SupplyGroup).Distinct())
            targets.Add(new("supply:" + group, "Supply group · " + group, AlarmFaultTargetKind.SupplyGroup, []));
        return targets;
    }

    /// <summary>
    /// A compressor gets PointOverride if it has any numeric point and AlarmBit if it has any
    /// boolean point. For example, the whole-plant target gets only PowerInterruption, while an IO
    /// module gets PowerInterruption plus both communication kinds.
    /// </summary>
    public static IReadOnlyList<AlarmFaultInjectionKind> KindsFor(AlarmFaultInjectionTarget target)
    {
        var kinds = new List<AlarmFaultInjectionKind>();
        if (target.Kind == AlarmFaultTargetKind.Compressor)
        {
            if (target.Points.Any(x => !x.IsBoolean)) kinds.Add(AlarmFaultInjectionKind.PointOverride);
            if (target.Points.Any(x => x.IsBoolean)) kinds.Add(AlarmFaultInjectionKind.AlarmBit);
        }
        if (target.Kind == AlarmFaultTargetKind.WaterSystem) kinds.Add(AlarmFaultInjectionKind.FlowLoss);
        if (target.Id != "water:all") kinds.Add(AlarmFaultInjectionKind.PowerInterruption);
        if (target.Kind is AlarmFaultTargetKind.Compressor or AlarmFaultTargetKind.IoModule or AlarmFaultTargetKind.Adapter) { kinds.Add(AlarmFaultInjectionKind.CommunicationLoss); kinds.Add(AlarmFaultInjectionKind.CommunicationDisturbance); }
        return kinds;
    }
    /// <summary>
    /// A new context is captured on every call, so a draft built before the system changed fails
    /// the signature check.
    /// </summary>
    public string Validate(AlarmFaultInjectionDraft draft)
    {
        return Validate(draft, CaptureContext(), HasAccess);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure's message is returned, so earlier checks
    /// hide later ones.
    /// </summary>
    internal static string Validate(AlarmFaultInjectionDraft draft, AlarmFaultInjectionContext context, bool hasAccess)
    {
        if (!hasAccess) return Text("Injection_LicenseRequired", "Engineering Tuning is required for Alarm / Fault Injection.");
        if (!context.IsActive) return Text("Injection_ActivateFirst", "Validate and activate the System Project to select injection targets.");
        // Both the project id and the plan signature must match the draft, so any re-activation
        // invalidates existing drafts.
        if (draft.ProjectId != context.ProjectId || draft.PlanSignature != context.PlanSignature) return Text("Injection_SystemChanged", "The system changed. Refresh targets and review the scenario again.");
        var target = context.Targets.FirstOrDefault(x => x.Id == draft.TargetId);
        if (target is null || !KindsFor(target).Contains(draft.Kind)) return Text("Injection_SelectTarget", "Select configured equipment and a supported scenario.");
        if (draft.Kind is AlarmFaultInjectionKind.PointOverride or AlarmFaultInjectionKind.AlarmBit)
        {
            // An AlarmBit draft must name a boolean point and a PointOverride draft a numeric one,
            // and the draft's unit must equal that point's unit exactly.
            var point = target.Points.FirstOrDefault(x => x.Id == draft.PointId && x.IsBoolean == (draft.Kind == AlarmFaultInjectionKind.AlarmBit));
            if (point is null || point.Unit != draft.Unit) return Text("Injection_SelectPoint", "Select a system point from this equipment.");
        }
        // These ranges apply to every kind, even where a field is unused: remaining flow must be
        // below 100, so 100 fails, and the exception code must be one of the listed values.
        if (!double.IsFinite(draft.FlowRemainingPercent) || draft.FlowRemainingPercent is < 0 or >= 100
            || !double.IsFinite(draft.RecoveryObservationSeconds) || draft.RecoveryObservationSeconds is < 1 or > 3600
            || !double.IsFinite(draft.ResponseJitterMilliseconds) || draft.ResponseJitterMilliseconds is < 0 or > 120000
            || !Enum.IsDefined(draft.WriteLossMode)
            || !new[] { 0, 1, 2, 3, 4, 5, 6, 8, 10, 11 }.Contains(draft.ResponseExceptionCode))
            return "Use 0–99.99% remaining flow, 1–3600 s recovery, 0–120000 ms jitter and a supported Modbus exception.";
        // An empty response point skips this check; otherwise it may be any boolean point from any
        // target, not only the selected one.
        if (draft.ObservedResponsePointId.Length > 0 && !context.Targets.SelectMany(t => t.Points).Any(p => p.IsBoolean && p.Id == draft.ObservedResponsePointId))
            return "Select a configured boolean response point.";
        // A repeat interval must be strictly positive, so zero fails.
        if (!double.IsFinite(draft.OccurrenceProbability) || draft.OccurrenceProbability is < 0 or > 1 || draft.RepeatCount is < 1 or > 1000 || !double.IsFinite(draft.RepeatIntervalSeconds) || draft.RepeatIntervalSeconds <= 0 || !double.IsFinite(draft.EventsPerHour) || draft.EventsPerHour is < 0 or > 3600)
            return "Use a valid integer seed, 0–100% event probability, 1–1000 repetitions, positive spacing and 0–3600 events/hour.";
        // Each of these values must be finite and between 0 and 86400 seconds; the draft's
        // EndSeconds is checked separately against the same 24-hour limit.
        var numbers = new[] { draft.StartSeconds, draft.TransitionInSeconds, draft.HoldSeconds, draft.ReturnSeconds, draft.ResponseDeadlineSeconds };
        if (!Enum.IsDefined(draft.EntryShape) || !Enum.IsDefined(draft.ReturnShape)) return Text("Injection_InvalidShape", "Select Linear or Smooth for each transition. Use zero seconds for an immediate change.");
        if (numbers.Any(x => !double.IsFinite(x) || x < 0 || x > 86400) || draft.HoldSeconds <= 0 || draft.ResponseDeadlineSeconds <= 0 || draft.EndSeconds > 86400)
            return Text("Injection_InvalidTiming", "Use finite times within a 24-hour scenario; hold and response deadline must be greater than zero.");
        // Only PointOverride may ramp; every other kind needs zero entry and return transition
        // times.
        if (draft.Kind != AlarmFaultInjectionKind.PointOverride && (draft.TransitionInSeconds != 0 || draft.ReturnSeconds != 0))
            return Text("Injection_DiscreteTiming", "This scenario uses immediate start and end boundaries; transition times must be zero.");
        // For an AlarmBit, 0.5 fails and only exactly 0 or 1 passes.
        if (!double.IsFinite(draft.TargetValue) || (draft.Kind == AlarmFaultInjectionKind.AlarmBit && draft.TargetValue is not 0 and not 1))
            return Text("Injection_InvalidValue", "Enter a finite target value; a bit must be 0 or 1.");
        // A communication disturbance with zero loss, zero delay, zero jitter and exception code 0
        // is rejected because it would change nothing.
        if (!double.IsFinite(draft.ResponseLossPercent) || draft.ResponseLossPercent is < 0 or > 100 || !double.IsFinite(draft.ResponseDelayMilliseconds) || draft.ResponseDelayMilliseconds is < 0 or > 120000 || (draft.Kind == AlarmFaultInjectionKind.CommunicationDisturbance && draft.ResponseLossPercent == 0 && draft.ResponseDelayMilliseconds == 0 && draft.ResponseJitterMilliseconds == 0 && draft.ResponseExceptionCode == 0))
            return Text("Injection_InvalidDisturbance", "Use 0–100% response loss and 0–120000 ms delay, with at least one nonzero disturbance.");
        // The expected response must be non-blank and at most 500 characters.
        if (string.IsNullOrWhiteSpace(draft.ExpectedResponse) || draft.ExpectedResponse.Length > 500)
            return Text("Injection_ExpectedRequired", "Describe the required alarm, protection, or recovery response (up to 500 characters).");
        if (draft.Acceptance is { } criteria)
        {
            var bits = target.Points.Where(p => p.IsBoolean).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            // Acceptance criteria are allowed only for PointOverride and AlarmBit drafts, and the
            // detection bit must be a boolean point of this target. Allowed alarm ids must be this
            // target's bits and must not contain "/CompressorStatus/". The recovery window must
            // also fit the day: EndSeconds 86000 plus 600 seconds of recovery gives 86600, which
            // fails.
            if ((draft.Kind is not (AlarmFaultInjectionKind.PointOverride or AlarmFaultInjectionKind.AlarmBit) || !bits.Contains(criteria.DetectionPointId)) || criteria.ProtectionState is not ("" or "IDLE" or "STARTING" or "RUNNING" or "STOPPING" or "FAULT") || !double.IsFinite(criteria.RecoverySeconds) || criteria.RecoverySeconds is < 1 or > 3600 || !double.IsFinite(criteria.ValueTolerance) || criteria.ValueTolerance is < 0 or > 1000000 || criteria.AllowedAlarmPointIds is null || criteria.AllowedAlarmPointIds.Count > bits.Count || criteria.AllowedAlarmPointIds.Any(p => !bits.Contains(p) || p.Contains("/CompressorStatus/", StringComparison.Ordinal)) || draft.EndSeconds + criteria.RecoverySeconds > 86400)
                return Text("Injection_InvalidCriteria", "Select an observed bit from this compressor, a supported protection state, finite tolerance, and 1–3600 seconds of recovery observation within the 24-hour scenario.");
        }
        // An empty string is the only result that means the draft is valid.
        return string.Empty;
    }
    /// <summary>
    /// Resolves a localized message by key and uses the English fallback when the key cannot be
    /// resolved.
    /// </summary>
    private static string Text(string key, string fallback) => LocalizationResourceHelper.GetString(key, fallback);
}
