/*
 * Checks a plant composition draft, builds a runtime for each machine, water path and signal link,
 * and steps them all on one shared clock whose tick is the greatest common divisor of the machine
 * periods. Prepare must succeed before Activate, and Activate before Advance or SetInput. Each of
 * these re-checks the draft against the documents and metadata captured at prepare time. A
 * mismatch, or a failure during Activate or Advance, tears the run down through Dispose. Outside
 * assembly operation, each committed tick rewrites a JSON evidence snapshot, which can be exported
 * to a separate file.
 */
using System.IO;
using TelteRex.Models;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelteRex.Services;

/// <summary>Advances validated machine snapshots together from one plant clock.</summary>
public sealed class PlantCompositionLogicTestService : IDisposable
{
    /// <summary>
    /// Null means unprepared. It is set only at the end of a successful Prepare and cleared by
    /// Dispose, and IsPrepared reads it.
    /// </summary>
    private string? _fingerprint;
    private List<PlantMachineLogicRuntime> _machines = [];
    private List<PlantWaterPathRuntime> _waterPaths = [];
    /// <summary>
    /// The metadata bytes and machine documents captured at Prepare are what RequireCurrent
    /// compares the live draft against.
    /// </summary>
    private byte[] _preparedMetadata = [];
    private string[] _preparedDocuments = [];
    /// <summary>
    /// Counts ticks since activation, so SimulationTime is always the Unix epoch plus _tick *
    /// TickMilliseconds.
    /// </summary>
    private long _tick;
    private bool _recordEvidence = true;
    private Guid _runId;
    /// <summary>
    /// The draft serialized at activation, parsed again into every snapshot so each snapshot
    /// carries its configuration.
    /// </summary>
    private string _runConfiguration = "";
    public DateTime SimulationTime { get; private set; } = DateTime.UnixEpoch;
    private List<CompiledMachineSignalLink> _links = [];
    /// <summary>
    /// Builds a new array from the current path snapshots on every read.
    /// </summary>
    public IReadOnlyList<MachineWaterPathSample> WaterPathSnapshots
        => Array.AsReadOnly(_waterPaths.Select(p => p.Snapshot).ToArray());
    /// <summary>
    /// Replaced as a whole on each ApplySignalLinks call and emptied by Dispose.
    /// </summary>
    public IReadOnlyList<MachineSignalLinkObservation> SignalLinkObservations { get; private set; }
        = Array.Empty<MachineSignalLinkObservation>();

    public bool IsPrepared => _fingerprint is not null;
    public bool IsActive { get; private set; }
    public int TickMilliseconds { get; private set; }
    public IReadOnlyList<PlantMachineLogicRuntime> Machines => _machines.AsReadOnly();

    public void Prepare(PlantCompositionProject draft,
        Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult> validate)
        => Prepare(draft, validate, assemblyOperation: false);

    /// <summary>
    /// Builds every runtime into locals first and swaps them in only after all compilation
    /// succeeds, so a failed Prepare leaves any previously prepared run untouched.
    /// </summary>
    internal void Prepare(PlantCompositionProject draft,
        Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult> validate,
        bool assemblyOperation, bool useStartupCapacityFeedback = true)
    {
        AssemblyControlContractService.RequireExecutable(draft, assemblyOperation);
        if (draft.Machines.Count == 0)
            throw new InvalidDataException("Add at least one machine.");
        // Blank or repeated instance ids are rejected. The comparison is ordinal, so "A" and "a"
        // count as different machines.
        if (draft.Machines.Any(m => string.IsNullOrWhiteSpace(m.InstanceId)) ||
            draft.Machines.Select(m => m.InstanceId).Distinct(StringComparer.Ordinal).Count() != draft.Machines.Count)
            throw new InvalidDataException("Machine identities must be unique.");
        var machines = new List<PlantMachineLogicRuntime>();
        try
        {
            foreach (var machine in draft.Machines)
            {
                // Convert.ToHexString yields uppercase hex and != is case-sensitive, so the stored
                // hash must be uppercase hex of the UTF-8 project JSON to pass.
                if (machine.ContentSha256 != Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine.ProjectJson))))
                    throw new InvalidDataException($"{machine.Name}: embedded machine content has changed without updating its snapshot.");
                var result = validate(PlantCompositionService.ReadMachine(machine.ProjectJson));
                if (!result.Succeeded)
                    throw new InvalidDataException($"{machine.Name}: " + string.Join("\n", result.Diagnostics.Select(d => d.Message)));
                machines.Add(new PlantMachineLogicRuntime(machine, assemblyOperation,
                    draft.WaterAssembly, useStartupCapacityFeedback));
            }
        }
        catch
        {
            // Runtimes created before the failure are disposed before rethrowing, so none is left
            // behind.
            foreach (var machine in machines) machine.Dispose();
            throw;
        }
        List<CompiledMachineSignalLink> links;
        List<PlantWaterPathRuntime> waterPaths;
        try
        {
            // Both compilers need the complete machine list. CompileLinks also claims target
            // inputs, which is why a failure here still disposes every machine.
            waterPaths = PlantWaterPathRuntime.Compile(draft, machines);
            links = CompileLinks(draft, machines);
        }
        catch
        {
            foreach (var machine in machines) machine.Dispose();
            throw;
        }
        // Ends the previous run's evidence as "Stopped" and clears its state before the new
        // runtimes are assigned.
        Dispose();
        _machines = machines;
        _links = links;
        _waterPaths = waterPaths;
        _fingerprint = Fingerprint(draft);
        _preparedMetadata = PlantCompositionService.CaptureMetadata(draft);
        _preparedDocuments = draft.Machines.Select(m => m.ProjectJson).ToArray();
        _recordEvidence = !assemblyOperation;
        // Whole-millisecond GCD of all periods: with periods of 100 and 250 ms the clock ticks
        // every 50 ms. At least one machine is guaranteed above, so Aggregate has a seed. The int
        // cast drops fractional milliseconds.
        TickMilliseconds = _machines.Select(m => (int)m.Period.TotalMilliseconds).Aggregate(Gcd);
    }

    public void Activate(PlantCompositionProject draft)
    {
        RequireCurrent(draft);
        if (IsActive) throw new InvalidOperationException("The local test is already active. Stop and check machines to restart it.");
        try
        {
            // Order matters: machines activate first, water paths then publish feedback, and links
            // copy initial outputs so targets start from linked values before the tick-0 snapshot
            // is committed.
            foreach (var machine in _machines) machine.Activate();
            foreach (var waterPath in _waterPaths) waterPath.PublishPreviousFeedback();
            ApplySignalLinks();
            IsActive = true;
            if (_recordEvidence) BeginEvidence(draft);
        }
        catch { Dispose(); throw; }
    }

    public void Advance(PlantCompositionProject draft, int ticks = 1)
        => Advance(draft, ticks, null, null);
    /// <summary>
    /// The hooks run inside each tick, before link propagation and after water paths step.
    /// verifyDraft lets internal callers skip the draft comparison.
    /// </summary>
    internal void Advance(PlantCompositionProject draft, int ticks,
        Action? beforeMachines, Action? afterMachines, bool verifyDraft = true)
    {
        if (verifyDraft) RequireCurrent(draft);
        if (!IsActive) throw new InvalidOperationException("Activate the local machine logic test first.");
        // Allows 1 to 1000 ticks per call.
        if (ticks is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(ticks));
        try
        {
            for (var i = 0; i < ticks; i++)
            {
                _tick++;
                // For example, tick 3 on a 50 ms clock gives 150 ms after the Unix epoch.
                SimulationTime = DateTime.UnixEpoch.AddMilliseconds(_tick * TickMilliseconds);
                beforeMachines?.Invoke();
                // Links carry outputs produced on the previous tick, and water feedback is
                // likewise the previous completed sample, before any machine steps.
                ApplySignalLinks();
                foreach (var waterPath in _waterPaths) waterPath.PublishPreviousFeedback();
                // A machine steps only when elapsed time is a multiple of its period. On a 50 ms
                // clock, a 100 ms machine runs on ticks 2, 4, … and a 250 ms machine on ticks 5,
                // 10, ….
                foreach (var machine in _machines)
                    if ((_tick * TickMilliseconds) % (long)machine.Period.TotalMilliseconds == 0)
                        machine.Step(SimulationTime);
                // Water paths advance after all machine graphs of the tick, matching the order
                // stated in the evidence.
                foreach (var waterPath in _waterPaths) waterPath.Step(SimulationTime);
                afterMachines?.Invoke();
                // Each tick overwrites the single snapshot. No history is kept.
                if (_recordEvidence) CommitEvidence();
            }
        }
        catch
        {
            // Marks the snapshot aborted first. Dispose's "Stopped" then finds a non-Active status
            // and leaves this one in place.
            EndEvidence("Aborted: failed step; last committed tick retained");
            Dispose();
            throw;
        }
    }

    public void SetInput(PlantCompositionProject draft, string instanceId, SystemPointId pointId, double value)
    {
        RequireCurrent(draft);
        if (!IsActive) throw new InvalidOperationException("Activate the local machine logic test first.");
        // Single throws when no running machine has this instance id.
        _machines.Single(m => m.InstanceId == instanceId).SetInput(pointId, value, SimulationTime);
    }

    /// <summary>
    /// Compares the machine documents in order, ordinally, plus the metadata bytes. Any difference
    /// ends the run.
    /// </summary>
    public void RequireCurrent(PlantCompositionProject draft)
    {
        if (_fingerprint is null) throw new InvalidOperationException("Check machine logic before activating a local test.");
        if (!draft.Machines.Select(m => m.ProjectJson)
                .SequenceEqual(_preparedDocuments, StringComparer.Ordinal) ||
            !_preparedMetadata.AsSpan().SequenceEqual(PlantCompositionService.CaptureMetadata(draft)))
        {
            // Same ordering as in Advance, so the aborted status is kept rather than replaced by
            // "Stopped".
            EndEvidence("Aborted: configuration changed; last committed tick retained"); Dispose();
            throw new InvalidOperationException("The plant changed. Check machine logic again before continuing.");
        }
    }

    /// <summary>
    /// Hex SHA-256 of the whole serialized draft. It is stored only to flag a prepared state and to
    /// label evidence.
    /// </summary>
    private static string Fingerprint(PlantCompositionProject draft)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(draft))));

    /// <summary>
    /// Euclid's algorithm: Gcd(100, 250) → Gcd(250, 100) → Gcd(100, 50) → Gcd(50, 0) = 50.
    /// </summary>
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// Returns to the unprepared state but keeps LatestEvidenceJson, so the last snapshot can still
    /// be exported after a stop or abort.
    /// </summary>
    public void Dispose()
    {
        EndEvidence("Stopped");
        foreach (var machine in _machines) machine.Dispose();
        _preparedMetadata = [];
        _preparedDocuments = [];
        _machines = [];
        _links = [];
        _waterPaths = [];
        SignalLinkObservations = Array.Empty<MachineSignalLinkObservation>();
        _fingerprint = null;
        IsActive = false;
        _tick = 0; TickMilliseconds = 0; SimulationTime = DateTime.UnixEpoch;
    }

    /// <summary>
    /// Enums are written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions EvidenceOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
    public string? LatestEvidenceJson { get; private set; }

    private void BeginEvidence(PlantCompositionProject draft)
    {
        // Each activation gets a fresh run id. The old snapshot is dropped and replaced by the
        // tick-0 commit.
        _runId = Guid.NewGuid();
        _runConfiguration = JsonSerializer.Serialize(draft, EvidenceOptions);
        LatestEvidenceJson = null;
        CommitEvidence();
    }

    private void CommitEvidence()
    {
        // NumericValue is null unless the output is Good and finite. Inputs keep only points
        // declared as machine inputs. WaterBoundaryLiters sums DeliveredCoolingKw only when at
        // least one path exists, all paths are Good and the sum is finite, and is otherwise null.
        var evidence = new
        {
            Schema = "machine-execution-snapshot/1.0",
            RunId = _runId, Status = "Active",
            PreparedFingerprint = _fingerprint, Configuration = JsonNode.Parse(_runConfiguration),
            LastCommittedTick = _tick,
            SimulationTimestampUtc = SimulationTime, ClockTickMilliseconds = TickMilliseconds,
            GeneratedAtUtc = DateTime.UtcNow,
            Boundary = "Latest committed snapshot, not a trend history. Software-only RPM/power behavior; table provenance is retained. Optional explicit series water paths use configured fluid properties and identified cooling inputs; no calibrated capacity or physical controller acceptance is implied.",
            Machines = _machines.Select(m => new
            {
                m.InstanceId, m.Name, PeriodMilliseconds = m.Period.TotalMilliseconds,
                m.Snapshot.ExecutedCycles, m.Snapshot.SimulationTimestampUtc,
                Outputs = m.Snapshot.Outputs.Select(o => new
                {
                    Key = o.Key,
                    NumericValue = o.Value.Quality == SystemPointQuality.Good
                        && double.IsFinite(o.Value.Value) ? (double?)o.Value.Value : null,
                    o.Value.Quality, o.Value.UnitId, Dimension = o.Value.Dimension
                }),
                Inputs = m.CapturePoints().Points.Where(p => m.Inputs.Any(i => i.Id == p.Definition.Id)).Select(p => p.State),
                Compressors = m.CaptureCompressors()
            }),
            WaterPaths = WaterPathSnapshots,
            WaterBoundaryLiters = WaterPathSnapshots.Count > 0 &&
                WaterPathSnapshots.All(w => w.DeliveredQuality == SystemPointQuality.Good) &&
                double.IsFinite(WaterPathSnapshots.Sum(w => w.DeliveredCoolingKw!.Value))
                    ? (double?)WaterPathSnapshots.Sum(w => w.DeliveredCoolingKw!.Value) : null,
            WaterBoundaryOrder = "All water paths advance after committed machine graphs on the shared plant clock. Graph feedback uses the previous completed water sample; original source timestamps remain in WaterPaths.",
            SignalLinks = SignalLinkObservations
        };
        LatestEvidenceJson = JsonSerializer.Serialize(evidence, EvidenceOptions);
    }

    /// <summary>
    /// Only an "Active" snapshot is relabelled, so the first terminal status written is the one
    /// that stays.
    /// </summary>
    private void EndEvidence(string status)
    {
        if (LatestEvidenceJson is null) return;
        var node = JsonNode.Parse(LatestEvidenceJson)!;
        if (node["Status"]!.GetValue<string>() != "Active") return;
        node["Status"] = status;
        LatestEvidenceJson = node.ToJsonString(EvidenceOptions);
    }

    /// <summary>
    /// Writes a randomly named temp file beside the target as UTF-8 without BOM, then moves it over
    /// the target with overwrite. The finally block removes the temp file if the move did not
    /// happen.
    /// </summary>
    public void ExportLatestEvidence(string path, string plantProjectPath = "")
    {
        if (LatestEvidenceJson is null)
            throw new InvalidOperationException("Activate and advance a local test before exporting a snapshot.");
        // Refuses to write over the plant project file itself.
        if (PlantCompositionService.SameFile(path, plantProjectPath))
            throw new InvalidOperationException("Export to a separate JSON file, not the plant project.");
        var full = Path.GetFullPath(path);
        var temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, LatestEvidenceJson, new UTF8Encoding(false)); File.Move(temp, full, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static List<CompiledMachineSignalLink> CompileLinks(
        PlantCompositionProject draft, List<PlantMachineLogicRuntime> machines)
    {
        PlantCompositionSignalLinks.ValidateStructure(draft);
        var compiled = new List<CompiledMachineSignalLink>();
        foreach (var link in draft.SignalLinks)
        {
            // Single throws unless exactly one prepared machine has the link's source id, and
            // likewise for the target.
            var source = machines.Single(m => m.InstanceId == link.SourceMachineId);
            var target = machines.Single(m => m.InstanceId == link.TargetMachineId);
            var output = source.SignalOutputs.SingleOrDefault(o => o.Id == link.SourceOutputId)
                         ?? throw new InvalidDataException($"{source.Name}: signal output {link.SourceOutputId} is missing.");
            // Target inputs are matched by the raw value of their point id.
            var input = target.Inputs.SingleOrDefault(p => p.Id.Value == link.TargetInputId)
                        ?? throw new InvalidDataException($"{target.Name}: external input {link.TargetInputId} is missing or already produced inside the machine.");
            if (!PlantCompositionSignalLinks.Compatible(output, input))
                throw new InvalidDataException($"{source.Name} / {output.Name} and {target.Name} / {input.DisplayName} need identical types and units. No implicit conversion is applied.");
            // Marks the input as fed by this link before the compiled link is recorded.
            target.ClaimLinkedInput(input.Id);
            compiled.Add(new CompiledMachineSignalLink(link.Id, source, output.Id, target, input.Id));
        }
        return compiled;
    }

    private void ApplySignalLinks()
    {
        // All source values are read before any is published. A link whose source is another
        // link's target therefore sees the value from before this pass.
        var values = _links.Select(l => (Link: l, Value: l.Source.ReadSignalOutput(l.Output),
            Time: l.Source.SignalOutputTime(l.Output))).ToArray();
        var observations = new List<MachineSignalLinkObservation>();
        foreach (var item in values)
        {
            var source = $"{item.Link.Source.InstanceId}/{item.Link.Output}";
            item.Link.Target.PublishLinkedInput(item.Link.Input, item.Value, item.Time, source);
            // Reads the target point back after publishing, so the observation shows the value and
            // quality the target actually holds.
            var state = item.Link.Target.CapturePoints().Points.Single(p => p.Definition.Id == item.Link.Input).State;
            observations.Add(new MachineSignalLinkObservation(
                item.Link.Id,
                state.Value is null ? null : Convert.ToDouble(state.Value),
                state.Quality, item.Time, _tick, source,
                item.Link.Target.InstanceId + "/" + item.Link.Input.Value));
        }
        SignalLinkObservations = observations.AsReadOnly();
    }

    /// <summary>
    /// Binds a draft link to its resolved source and target runtimes, with the output and input ids
    /// it connects.
    /// </summary>
    private sealed record CompiledMachineSignalLink(string Id, PlantMachineLogicRuntime Source,
        string Output, PlantMachineLogicRuntime Target, SystemPointId Input);
}
