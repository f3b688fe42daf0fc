/*
 * Simulates series chilled-water paths in which each machine owns one well-mixed water volume, and
 * reports delivered, applied and stored cooling for each path. Compile checks the draft, copies
 * its water paths and binds each segment to its machine runtime, feedback points and cooling,
 * proof and permit sources. It then seeds the machines' water inputs. Step reads the shared inlet
 * and flow once, then walks the segments in order so each committed temperature becomes the next
 * inlet, and replaces Snapshot. PublishPreviousFeedback writes the samples stored by the latest
 * Step back into the machines. Segment objects carry the mutable state that both methods share.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class PlantWaterPathRuntime
{
    /// <summary>
    /// Attached to every snapshot, including the initial disabled one built in the constructor.
    /// </summary>
    internal const string Limitations =
        "Prescribed flow and constant configured fluid properties; filled well-mixed volumes, implicit end-of-step series coupling. "
        + "No pressure network, bypass, transport delay, condenser model, compressor calibration or design capacity is inferred. "
        + "Delivered cooling = applied cooling + change in stored energy; transient delivery need not equal the cooling input. "
        + "Local proof/permit/zero-flow gates inhibit applied cooling. Graph feedback uses the previous completed plant water sample. "
        + "Unavailable intervals are held and excluded on recovery. This is software model evidence, not physical acceptance.";
    /// <summary>
    /// Kilowatts per ton of refrigeration; Step divides delivered kW by it, so 35.168528420667 kW
    /// reports as 10 tons.
    /// </summary>
    private const double TonneOfRefrigerationKw = 3.5168528420667;
    private readonly PlantWaterPath _configuration;
    /// <summary>
    /// The inlet temperature and through-flow sources are shared by every segment of the path.
    /// </summary>
    private readonly Source _inlet, _flow;
    private readonly List<Segment> _segments;
    /// <summary>
    /// Flow sample from the latest Step, kept so flow feedback can carry the source timestamp.
    /// </summary>
    private MachineWaterSourceSample? _flowSample;
    /// <summary>
    /// Holds null values, empty lists and Disabled qualities until the first Step.
    /// </summary>
    public MachineWaterPathSample Snapshot { get; private set; }

    private PlantWaterPathRuntime(PlantWaterPath configuration, Source inlet, Source flow, List<Segment> segments)
    {
        _configuration = configuration; _inlet = inlet; _flow = flow; _segments = segments;
        Snapshot = new(configuration.Id, configuration.Name, configuration.Fluid.Id, configuration.Fluid.Description, configuration.Fluid.HeatCapacityKjPerKgK, configuration.Fluid.DensityKgPerM3, null, SystemPointQuality.Disabled, null, null, null, null, SystemPointQuality.Disabled, null, null, null, null, [], [], Limitations);
    }

    /// <summary>
    /// Works in two passes. The first creates every Segment with its feedback targets and leaves
    /// the source properties as null placeholders. The second resolves the sources and builds one
    /// runtime per path. Any failure throws InvalidDataException before machines are seeded.
    /// </summary>
    internal static List<PlantWaterPathRuntime> Compile(PlantCompositionProject draft, IReadOnlyList<PlantMachineLogicRuntime> machines)
    {
        ValidateStructure(draft);
        // The JSON round-trip yields new path objects, so later edits to the draft do not reach
        // compiled runtimes.
        var paths = JsonSerializer.Deserialize<List<PlantWaterPath>>(JsonSerializer.Serialize(draft.WaterPaths))!;
        // ToDictionary throws on duplicate instance ids; the later indexer lookups throw if no
        // runtime has a segment's machine id.
        var byId = machines.ToDictionary(m => m.InstanceId);
        var segments = new Dictionary<PlantWaterSegment, Segment>();
        foreach (var path in paths)
        {
            foreach (var item in path.Segments)
            {
                var machine = byId[item.MachineId];
                segments.Add(item, new()
                {
                    Configuration = item, Machine = machine, Temperature = item.InitialTemperatureC,
                    InletFeedback = Feedback(item.InletFeedbackId, "Temperature"), OutletFeedback = Feedback(item.OutletFeedbackId, "Temperature"), FlowFeedback = Feedback(item.FlowFeedbackId, "Flow"),
                    Cooling = null!, Proof = null!, Permit = null!
                });
                // A null id means no projection for that role; otherwise the point must exist on
                // the segment's machine with a unit that fits the role.
                SystemPointDefinition? Feedback(string? id, string role)
                {
                    if (id == null) return null;
                    var target = machine.RequireWaterInput(id, true);
                    RequireUnit(target.DataType, target.EngineeringUnit, role);
                    return target;
                }
            }
        }
        var result = new List<PlantWaterPathRuntime>();
        foreach (var path in paths)
        {
            foreach (var item in path.Segments)
            {
                var a = segments[item];
                // The machine id is passed as localMachine, so these three sources must belong to
                // the segment's own machine; cooling must be kW and proof/permit boolean.
                a.Cooling = Read(item.Cooling, "Cooling", item.MachineId);
                a.Proof = Read(item.WaterProof, "Boolean", item.MachineId);
                a.Permit = Read(item.CoolingPermit, "Boolean", item.MachineId);
            }
            // No local machine is passed here, so inlet temperature and flow may come from any
            // machine.
            result.Add(new(path, Read(path.InletTemperature, "Temperature"), Read(path.ThroughFlow, "Flow"), path.Segments.Select(s => segments[s]).ToList()));
        }
        // Single throws unless the draft holds exactly one machine with each runtime's instance
        // id.
        foreach (var machine in machines)
            machine.SeedWaterInputs(draft.Machines.Single(m => m.InstanceId == machine.InstanceId));
        return result;
        // Kind "Input" resolves a water input point; any other kind must match a declared graph
        // output by id, otherwise it throws.
        Source Read(PlantWaterSource reference, string role, string? localMachine = null)
        {
            if (localMachine != null && reference.MachineId != localMachine) throw new InvalidDataException("Cooling, proof and permit must belong to their own machine.");
            var machine = byId[reference.MachineId];
            EngineeringUnitDefinition unit;
            SystemPointDataType type;
            if (reference.Kind == "Input")
            {
                var target = machine.RequireWaterInput(reference.Id, false);
                (unit, type) = (target.EngineeringUnit, target.DataType);
            }
            else
            {
                var output = machine.SignalOutputs.SingleOrDefault(o => o.Id == reference.Id) ?? throw new InvalidDataException("Select a declared local graph output for water execution.");
                (unit, type) = (output.Unit, output.DataType);
            }
            RequireUnit(type, unit, role);
            // Inversion is allowed only for boolean role sources.
            if (reference.Invert && role != "Boolean") throw new InvalidDataException("Only boolean water sources can be inverted.");
            return new(reference, machine, unit);
        }
    }

    /// <summary>
    /// Checks shape and uniqueness only, and throws on the first violation with a general message;
    /// point and unit resolution happen later in Compile.
    /// </summary>
    internal static void ValidateStructure(PlantCompositionProject draft)
    {
        if (draft.WaterPaths == null) throw new InvalidDataException("Water paths must be a list, optionally empty.");
        var machines = draft.Machines.Select(m => m.InstanceId).ToHashSet();
        var pathIds = new HashSet<string>(); var locations = new HashSet<string>(); var inletSources = new HashSet<string>();
        foreach (var p in draft.WaterPaths)
        {
            // Path ids must be unique and non-blank, and SeriesEvaporatorNoBypass is the only
            // accepted topology. A null maximum age is accepted and disables staleness checks in
            // Read.
            if (p == null || string.IsNullOrWhiteSpace(p.Id) || !pathIds.Add(p.Id) || string.IsNullOrWhiteSpace(p.Name) || p.Topology != "SeriesEvaporatorNoBypass" || p.Fluid == null || p.Segments is not { Count: > 0 }
                || !Valid(p.InletTemperature) || !Valid(p.ThroughFlow) || p.MaximumSourceAgeSeconds is not (null or > 0 and < double.PositiveInfinity))
                throw new InvalidDataException("Configure a named SeriesEvaporatorNoBypass path with explicit sources, segments and positive maximum source age, or null for latched fixtures.");
            ModularDeliveredCooling.ValidateBasis(Basis(p));
            // Only the through-flow reference is keyed here, so a second path naming the same flow
            // machine, kind and id is rejected.
            if (!inletSources.Add(p.ThroughFlow.MachineId + "/" + p.ThroughFlow.Kind + "/" + p.ThroughFlow.Id)) throw new InvalidDataException("One flow source cannot silently supply multiple paths. Parallel splitting needs an explicit model.");
            foreach (var s in p.Segments)
            {
                // The locations set spans all paths, so a machine may appear in only one segment
                // anywhere. Mass times heat capacity must stay finite. At least one feedback id
                // must be set, and none may be blank.
                if (s == null || !machines.Contains(s.MachineId) || !locations.Add(s.MachineId) || !double.IsFinite(s.FluidMassKg) || s.FluidMassKg <= 0 || !double.IsFinite(s.FluidMassKg * p.Fluid.HeatCapacityKjPerKgK) || !double.IsFinite(s.InitialTemperatureC) || !Valid(s.Cooling) || !Valid(s.WaterProof) || !Valid(s.CoolingPermit) || s.CoolingBasis is not ("EngineeringProxy" or "IdentifiedModel") || string.IsNullOrWhiteSpace(s.CoolingDescription) || new[] { s.InletFeedbackId, s.OutletFeedbackId, s.FlowFeedbackId }.All(i => i == null) || new[] { s.InletFeedbackId, s.OutletFeedbackId, s.FlowFeedbackId }.Any(i => i != null && string.IsNullOrWhiteSpace(i)))
                    throw new InvalidDataException("Each machine needs one unique volume, finite positive fluid mass, initial temperature, explicit local cooling/proof/permit sources, cooling provenance and at least one named feedback projection.");
            }
        }
        // A source needs an existing machine, Kind "Input" or "Output", and a non-blank id.
        bool Valid(PlantWaterSource? s) => s != null && machines.Contains(s.MachineId) && s.Kind is "Input" or "Output" && !string.IsNullOrWhiteSpace(s.Id);
    }

    /// <summary>
    /// A null maximum source age becomes double.MaxValue for the cooling basis.
    /// </summary>
    private static ProjectDeliveredCoolingBasis Basis(PlantWaterPath p) => new()
    { FluidId = p.Fluid.Id, FluidDescription = p.Fluid.Description, HeatCapacityKjPerKgK = p.Fluid.HeatCapacityKjPerKgK, DensityKgPerM3 = p.Fluid.DensityKgPerM3, MaximumAgeSeconds = p.MaximumSourceAgeSeconds ?? double.MaxValue };

    /// <summary>
    /// Temperature accepts degC/degF; flow accepts kg_s as mass flow or four volume units; cooling
    /// needs kW; boolean needs the boolean unit. The boolean role also requires Boolean data type,
    /// and every other role requires FloatingPoint. Unknown roles always fail.
    /// </summary>
    private static void RequireUnit(SystemPointDataType type, EngineeringUnitDefinition? unit, string role)
    {
        var ok = unit is not null && role switch { "Temperature" => unit.Id is "degC" or "degF" && unit.Dimension == "Temperature", "Flow" => (unit.Id == "kg_s" && unit.Dimension == "MassFlow") || (unit.Id is "m3_s" or "m3_h" or "L_s" or "US_gpm" && unit.Dimension == "VolumeFlow"), "Cooling" => unit.Id == "kW" && unit.Dimension == "Power", "Boolean" => unit.Id == "boolean" && unit.Dimension == "Boolean", _ => false };
        if (!ok || type != (role == "Boolean" ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint)) throw new InvalidDataException($"Water {role} needs an explicit compatible engineering unit and data type.");
    }

    /// <summary>
    /// Input sources read the machine's captured point state. Output sources read the graph
    /// snapshot and take its simulation timestamp. A missing output stays Disabled with no value.
    /// </summary>
    private MachineWaterSourceSample Read(Source source, DateTime now)
    {
        double? value = null; DateTime? time = null; var quality = SystemPointQuality.Disabled; var writer = "Uncomputed output";
        if (source.Reference.Kind == "Input")
        {
            var point = source.Machine.CapturePoints().Points.Single(p => p.Definition.Id.Value == source.Reference.Id).State;
            // Only the value assignment depends on the null check; time, quality and writer are
            // always copied from the point.
            if (point.Value != null) value = Convert.ToDouble(point.Value); time = point.TimestampUtc; quality = point.Quality; writer = point.LastWriter;
        }
        else if (source.Machine.Snapshot.Outputs.TryGetValue(source.Reference.Id, out var output))
        { value = output.Value; time = source.Machine.Snapshot.SimulationTimestampUtc; quality = output.Quality; writer = "Machine graph: " + source.Reference.Id; }
        // The source's own quality is kept for diagnostics before any downgrade below.
        var original = quality;
        // A Good sample is downgraded to Invalid if the value is missing or non-finite, the time
        // is not UTC or lies after now, or a boolean is not 0 or 1. Otherwise, with a 10 s limit,
        // a sample 12 s old becomes Stale.
        if (quality == SystemPointQuality.Good && (value == null || !double.IsFinite(value.Value) || time is not { Kind: DateTimeKind.Utc } || time > now || (source.Unit.Id == "boolean" && value is not (0 or 1)))) quality = SystemPointQuality.Invalid;
        else if (quality == SystemPointQuality.Good && _configuration.MaximumSourceAgeSeconds is { } age && (now - time.Value).TotalSeconds > age) quality = SystemPointQuality.Stale;
        if (source.Reference.Invert && value is 0 or 1) value = 1 - value;
        // The value is passed on only when the final quality is Good.
        return new MachineWaterSourceSample(source.Machine.InstanceId, source.Reference.Kind, source.Reference.Id, source.Unit.Id, quality == SystemPointQuality.Good ? value : null, quality, original, time, writer, source.Reference.Invert);
    }

    /// <summary>
    /// Ranks ConfigurationError above Invalid, Stale, Disabled, then the rest. Worst(Good, Stale,
    /// Disabled) returns Stale, and ties keep the earliest argument.
    /// </summary>
    private static SystemPointQuality Worst(params SystemPointQuality[] qualities) => qualities.OrderByDescending(q => q switch { SystemPointQuality.ConfigurationError => 4, SystemPointQuality.Invalid => 3, SystemPointQuality.Stale => 2, SystemPointQuality.Disabled => 1, _ => 0 }).First();

    public void Step(DateTime now)
    {
        var inlet = Read(_inlet, now); var flow = Read(_flow, now); _flowSample = flow;
        var basis = Basis(_configuration);
        // Converts the flow to kg/s using the configured density; NaN when the flow has no value.
        var totalMass = flow.Value is { } q ? ModularDeliveredCooling.MassFlowKgS(q, flow.Unit, basis.DensityKgPerM3) : double.NaN;
        // A Good flow whose mass flow is non-finite or negative is reported as Invalid.
        var commonFlowQuality = flow.Quality == SystemPointQuality.Good && (!double.IsFinite(totalMass) || totalMass < 0) ? SystemPointQuality.Invalid : flow.Quality;
        var inletC = inlet.Value is { } ta ? ModularDeliveredCooling.TemperatureC(ta, inlet.Unit) : double.NaN;
        var inletQuality = inlet.Quality == SystemPointQuality.Good && !double.IsFinite(inletC) ? SystemPointQuality.Invalid : inlet.Quality;
        // Timestamp of whatever feeds the current segment's inlet; after each segment it becomes
        // that segment's sample time.
        DateTime? upstreamTime = inlet.SourceTimeUtc;
        var samples = new List<MachineWaterSegmentSample>();
        foreach (var segment in _segments)
        {
            // Saved so that a failed interval can restore the previous state.
            var oldTemperature = segment.Temperature; var oldSampleTime = segment.SampleTime;
            var cooling = Read(segment.Cooling, now); var proof = Read(segment.Proof, now); var permit = Read(segment.Permit, now);
            // Negative cooling makes the interval Invalid; despite its name, this variable holds a
            // quality.
            var coolingValue = cooling.Value is < 0 ? SystemPointQuality.Invalid : cooling.Quality;
            // With zero flow no water enters the segment, so inlet quality is ignored and the
            // segment can still integrate its stored temperature.
            var intervalQuality = Worst(commonFlowQuality, coolingValue, proof.Quality, permit.Quality, totalMass == 0 ? SystemPointQuality.Good : inletQuality);
            // Precedence runs zero flow, then proof false, then permit false. Non-Good proof or
            // permit values are null and never match 0.
            var inhibitor = totalMass == 0 ? "Zero through-flow" : proof.Value is 0 ? "Local water proof false" : permit.Value is 0 ? "Local cooling permit false" : "Permitted";
            // Full cooling applies only when permitted; an inhibited interval applies 0, and an
            // unavailable one applies null.
            double? applied = intervalQuality != SystemPointQuality.Good ? null : inhibitor == "Permitted" ? cooling.Value : 0;
            double? storage = null, outlet = null; var outletQuality = SystemPointQuality.Invalid;
            var deliveredResult = ModularDeliveredCooling.Unavailable(intervalQuality == SystemPointQuality.Good ? SystemPointQuality.Disabled : intervalQuality, "Water interval unavailable.");
            if (intervalQuality == SystemPointQuality.Good)
            {
                // A null LastTime, as on the first step or after an outage, gives dt 0, so no
                // elapsed time is integrated.
                var dt = (now - (segment.LastTime ?? now)).TotalSeconds;
                // Cooling enters the balance as negative heat input.
                var balance = WaterInventoryBalance.Evaluate(segment.Temperature, inletC, totalMass, -applied!.Value, segment.Configuration.FluidMassKg, basis.HeatCapacityKjPerKgK, dt);
                if (!balance.IsFinite) { intervalQuality = SystemPointQuality.Invalid; }
                else
                {
                    segment.Temperature = balance.TemperatureC;
                    segment.LastTime = now;
                    segment.SampleTime = now;
                    // Power terms need elapsed time. For example, advection 50 kW, applied 40 kW
                    // and storage 8 kW give an outlet term of 2 kW.
                    if (dt > 0) { storage = balance.StorageKw; outlet = balance.AdvectionKw - applied.Value - storage; outletQuality = SystemPointQuality.Good; }
                    // With flow, the path inlet and the new segment temperature are the inlet and
                    // outlet, and the same mass flow fills both flow arguments. Zero flow yields a
                    // Good result with zero cooling that keeps the stored temperature.
                    deliveredResult = totalMass != 0
                        ? ModularDeliveredCooling.Calculate(basis,
                            Sample(inletC, "degC"), Sample(segment.Temperature, "degC"),
                            Sample(totalMass, "kg_s"), Sample(totalMass, "kg_s"), now)
                        : new WaterCoolingResult(0, 0, 0, double.IsFinite(inletC) ? inletC : null, segment.Temperature, SystemPointQuality.Good, now,
                            "Zero through-flow: no advective delivered cooling; local temperature is stored.");
                    if (deliveredResult.Quality != SystemPointQuality.Good) intervalQuality = deliveredResult.Quality;
                    if (outlet is { } delivered && !double.IsFinite(delivered)) intervalQuality = SystemPointQuality.Invalid;
                }
            }
            // Restores temperature and sample time, and clears LastTime so the outage time is not
            // integrated on recovery.
            if (intervalQuality != SystemPointQuality.Good)
            {
                segment.Temperature = oldTemperature; segment.SampleTime = oldSampleTime; segment.LastTime = null;
                applied = storage = outlet = null; outletQuality = intervalQuality;
                deliveredResult = ModularDeliveredCooling.Unavailable(intervalQuality, "Input unavailable; stored temperature held and missing time excluded on recovery."); inhibitor = "Unavailable inputs";
            }
            var sample = new MachineWaterSegmentSample(segment.Machine.InstanceId, segment.Machine.Name,
                segment.Configuration.CoolingBasis, segment.Configuration.CoolingDescription,
                inletQuality == SystemPointQuality.Good ? inletC : null,
                intervalQuality == SystemPointQuality.Good ? segment.Temperature : null,
                commonFlowQuality == SystemPointQuality.Good ? totalMass : null, cooling.Value, applied, deliveredResult,
                storage, outlet, outletQuality, intervalQuality, segment.SampleTime, upstreamTime,
                inletQuality, inhibitor, [cooling, proof, permit]);
            segment.Sample = sample; samples.Add(sample);
            // The committed temperature feeds the next segment. A failed segment passes NaN and
            // its quality downstream, so later segments fail too unless flow is zero.
            inletC = intervalQuality == SystemPointQuality.Good ? segment.Temperature : double.NaN;
            inletQuality = intervalQuality; upstreamTime = segment.SampleTime;
        }
        // Validation guarantees at least one segment, so Worst always has samples to rank.
        var pathQuality = Worst(samples.Select(s => s.Delivered.Quality).ToArray());
        // Delivered cooling is summed only when every segment's delivered result is Good.
        double? deliveredCoolingKw = pathQuality == SystemPointQuality.Good ? samples.Sum(s => s.Delivered.CoolingKw!.Value) : null;
        double? appliedCoolingKw = samples.All(s => s.AppliedCoolingKw != null) ? samples.Sum(s => s.AppliedCoolingKw!.Value) : null;
        double? storageKw = samples.All(s => s.IntervalQuality == SystemPointQuality.Good && s.StoragePowerKw != null) ? samples.Sum(s => s.StoragePowerKw!.Value) : null;
        // Compares the summed delivered cooling with whole-path advection. With 2 kg/s, 4.18
        // kJ/kgK, first inlet 12 and last outlet 7, advection is 41.8 kW, so delivering 41.8 kW
        // gives 0. At zero flow the mismatch equals delivered cooling, and a null temperature
        // makes it null.
        var mismatch = deliveredCoolingKw != null && totalMass != 0 ? deliveredCoolingKw - (totalMass * basis.HeatCapacityKjPerKgK) * (samples[0].InletC - samples[^1].OutletC) : deliveredCoolingKw;
        if (deliveredCoolingKw != null && !double.IsFinite(deliveredCoolingKw.Value)) { deliveredCoolingKw = null; pathQuality = SystemPointQuality.Invalid; }
        if (appliedCoolingKw is { } appliedPower && !double.IsFinite(appliedPower)) appliedCoolingKw = null;
        if (storageKw is { } storagePower && !double.IsFinite(storagePower)) storageKw = null;
        if (mismatch is { } residual && !double.IsFinite(residual)) { mismatch = null; pathQuality = SystemPointQuality.Invalid; deliveredCoolingKw = null; }
        // Lifted arithmetic makes the closure null if any term is null.
        var closure = deliveredCoolingKw - appliedCoolingKw - storageKw;
        if (closure is { } closurePower && !double.IsFinite(closurePower)) closure = null;
        Snapshot = new(_configuration.Id, _configuration.Name, basis.FluidId, basis.FluidDescription, basis.HeatCapacityKjPerKgK, basis.DensityKgPerM3,
            commonFlowQuality == SystemPointQuality.Good ? totalMass : null, commonFlowQuality, flow.SourceTimeUtc, now, deliveredCoolingKw, deliveredCoolingKw / TonneOfRefrigerationKw, pathQuality, appliedCoolingKw, storageKw, closure, mismatch, samples.AsReadOnly(), [inlet, flow], Limitations);

        WaterCoolingSample Sample(double value, string unit) => new(value, unit, SystemPointQuality.Good, now);
    }

    /// <summary>
    /// Publishes whatever the latest Step stored. Before any Step, each target receives a null
    /// value with Disabled quality.
    /// </summary>
    public void PublishPreviousFeedback()
    {
        foreach (var segment in _segments)
        {
            var sample = segment.Sample;
            // The same writer text is used for every feedback point on this path.
            var writer = $"Previous committed water path {_configuration.Id}"; // stable diagnostic writer
            Publish(segment.InletFeedback, sample?.InletC, sample?.InletQuality ?? SystemPointQuality.Disabled, sample?.InletTimeUtc);
            Publish(segment.OutletFeedback, sample?.OutletC, sample?.TemperatureQuality ?? SystemPointQuality.Disabled, sample?.TemperatureTimeUtc);
            // Flow feedback converts the snapshot's common kg/s flow into the target's unit using
            // the configured density.
            if (segment.FlowFeedback != null)
                segment.Machine.PublishWaterFeedback(segment.FlowFeedback, Snapshot.CommonFlowKgS is { } flow ? ModularDeliveredCooling.FlowFromKgS(flow, segment.FlowFeedback.EngineeringUnit.Id, _configuration.Fluid.DensityKgPerM3) : null, Snapshot.FlowQuality, _flowSample?.SourceTimeUtc, writer);
            void Publish(SystemPointDefinition? target, double? value, SystemPointQuality quality, DateTime? time)
            { if (target != null) segment.Machine.PublishWaterFeedback(target, value is { } c ? ModularDeliveredCooling.TemperatureFromC(c, target.EngineeringUnit.Id) : null, quality, time, writer); }
        }
    }

    /// <summary>
    /// A resolved source: its configuration reference, owning machine runtime and checked unit.
    /// </summary>
    private sealed record Source(PlantWaterSource Reference, PlantMachineLogicRuntime Machine, EngineeringUnitDefinition Unit);
    private sealed class Segment
    {
        public required PlantWaterSegment Configuration { get; init; }
        public required PlantMachineLogicRuntime Machine { get; init; }
        /// <summary>
        /// These are settable because Compile fills them in its second pass.
        /// </summary>
        public required Source Cooling { get; set; }
        public required Source Proof { get; set; }
        public required Source Permit { get; set; }
        public SystemPointDefinition? InletFeedback { get; init; }
        public SystemPointDefinition? OutletFeedback { get; init; }
        public SystemPointDefinition? FlowFeedback { get; init; }
        /// <summary>
        /// Committed well-mixed temperature in °C, held unchanged through unavailable intervals.
        /// </summary>
        public double Temperature { get; set; }
        /// <summary>
        /// Time of the last integrated step; null makes the next step use zero elapsed time.
        /// </summary>
        public DateTime? LastTime { get; set; }
        public DateTime? SampleTime { get; set; }
        public MachineWaterSegmentSample? Sample { get; set; }
    }
}
