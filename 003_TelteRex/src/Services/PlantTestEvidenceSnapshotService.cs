/*
 * Records plant test evidence in two stages. CaptureContext runs once per run: it reads the active
 * graph document, the compiled reusable plan and the active signature from the graph service. It
 * marks the run replay-compatible only when both snapshots exist, the plan's signature equals the
 * active one, and the plan has no capacity actions. CaptureReplayFrame is called per cycle with an
 * expected signature. It returns null unless the plan and the runtime snapshot still carry that
 * signature, the runtime is not paused, the timestamp matches, and every declared input has a
 * value. The service holds no mutable state of its own.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Captures evidence for plant test runs from the active integration graph: the run context
/// (graph, topology, compiled plan manifest, parameter catalog and initial block state) and
/// per-cycle replay frames read directly from the compiled reusable plan.
/// </summary>
public sealed class PlantTestEvidenceSnapshotService
{
    /// <summary>
    /// The graph service supplies every document, plan, state and runtime snapshot; the registries
    /// and runtime service only add writer, source and ownership details to inputs.
    /// </summary>
    private readonly VisualIntegrationGraphService _graph;
    private readonly PlantIntegrationTopologyService _topology;
    private readonly PlantTestParameterCatalogService _catalog;
    private readonly SystemPointRegistry _points;
    private readonly SystemSignalRegistry _signals;
    private readonly SystemIntegrationRuntimeService _runtime;

    public PlantTestEvidenceSnapshotService(
        VisualIntegrationGraphService graph,
        PlantIntegrationTopologyService topology,
        PlantTestParameterCatalogService catalog,
        SystemPointRegistry points,
        SystemSignalRegistry signals,
        SystemIntegrationRuntimeService runtime)
    {
        // Each collaborator is required, so no method checks these fields for null.
        _graph = graph ?? throw new ArgumentNullException(nameof(graph));
        _topology = topology ?? throw new ArgumentNullException(nameof(topology));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _points = points ?? throw new ArgumentNullException(nameof(points));
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public PlantTestEvidenceCaptureContext CaptureContext(PlantTestPlan plan, string runId)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        // These are three separate reads, so the document, plan and signature are compared against
        // each other rather than assumed to match.
        VisualIntegrationGraphDocument? document = _graph.GetActiveDocumentSnapshot();
        CompiledReusableGraphPlan? compiled = _graph.GetActiveReusablePlanSnapshot();
        string activeSignature = _graph.ActiveSignature;
        bool compatible = document is not null
                          && compiled is not null
                          && string.Equals(compiled.Signature, activeSignature, StringComparison.Ordinal);

        List<string> notes = [];
        // Any capacity action forces observation-only evidence, even when the plan and signature
        // line up.
        if (plan.CapacityActions.Count > 0)
        {
            compatible = false;
            notes.Add("Capacity controller state and protection/output selection are recorded as observations, not replayed. This action run is not eligible for deterministic graph calibration.");
        }
        if (document is null)
        {
            notes.Add("The persisted active graph was unavailable; this bundle supports observation analysis only.");
        }
        // The missing-plan and signature-mismatch notes exclude each other, while the
        // missing-document note can appear alongside either.
        if (compiled is null)
        {
            notes.Add("The active integration is not a reusable compiled graph; deterministic block replay is unavailable.");
        }
        else if (!string.Equals(compiled.Signature, activeSignature, StringComparison.Ordinal))
        {
            notes.Add("The captured compiled plan signature did not match the active integration signature.");
        }
        if (compatible)
        {
            notes.Add("Replay inputs and expected outputs are captured on every deterministic scheduler cycle; CSV and keyed-signal evidence keep their configured reporting interval.");
        }

        return new PlantTestEvidenceCaptureContext
        {
            ActiveGraph = document,
            Topology = _topology.Active,
            CompiledPlan = compiled is null ? null : ToManifest(compiled),
            ParameterCatalog = compatible
                ? _catalog.Build(document!, compiled!).ToList()
                : [],
            InitialState = compatible ? new Dictionary<string, ReusableNodeStateSnapshot>(
                _graph.GetReusableStateSnapshot(), StringComparer.Ordinal) : new Dictionary<string, ReusableNodeStateSnapshot>(StringComparer.Ordinal),
            Manifest = new PlantTestEvidenceManifest
            {
                RunId = runId,
                PlanId = plan.Id,
                PlanName = plan.Name,
                CreatedUtc = DateTime.UtcNow,
                ApplicationVersion = PlantTestReportService.CurrentApplicationVersion(),
                IntegrationPlanSignature = activeSignature,
                IntegrationSourceRevision = compiled?.SourceRevision ?? _graph.ActiveRevision,
                Compatibility = compatible ? PlantTestEvidenceCompatibility.ReplayCompatible : PlantTestEvidenceCompatibility.ObservationOnly,
                ReplayCaptureMode = compatible ? "cycle" : "none",
                CompatibilityNotes = notes
            }
        };
    }

    public PlantTestReplayFrame? CaptureReplayFrame(DateTime timestampUtc, double elapsedSeconds, string phaseId, string expectedSignature)
    {
        CompiledReusableGraphPlan? compiled = _graph.GetActiveReusablePlanSnapshot();
        ReusableGraphRuntimeSnapshot runtime = _graph.GetReusableRuntimeSnapshot();
        // The frame is skipped if the graph was swapped, the runtime is paused, or the runtime has
        // moved to another simulation instant. Any of these would pair inputs and outputs from
        // different cycles.
        if (compiled is null
            || !string.Equals(compiled.Signature, expectedSignature, StringComparison.Ordinal)
            || !string.Equals(runtime.ActiveSignature, expectedSignature, StringComparison.Ordinal)
            || runtime.IsPaused
            || runtime.SimulationTimestampUtc != timestampUtc)
        {
            return null;
        }

        // Node ids from all three input kinds are merged, and duplicates are dropped by ordinal
        // comparison.
        IEnumerable<string> inputIds = compiled.PointInputs.Select(static item => item.NodeId)
            .Concat(compiled.RawInputs.Select(static item => item.NodeId))
            .Concat(compiled.SystemSignalInputs.Select(static item => item.NodeId))
            .Distinct(StringComparer.Ordinal);
        Dictionary<string, PlantTestReplaySignalValue> inputs = new(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two point inputs share a NodeId; the same applies to system
        // signal inputs below.
        Dictionary<string, CompiledReusablePointInput> pointInputsByNodeId = compiled.PointInputs.ToDictionary(
            static item => item.NodeId,
            StringComparer.Ordinal);
        Dictionary<string, CompiledReusableSystemSignalInput> systemSignalInputsByNodeId = compiled.SystemSignalInputs.ToDictionary(
            static item => item.NodeId,
            StringComparer.Ordinal);
        foreach (string nodeId in inputIds)
        {
            // Inputs without a runtime value are left out, which the count check below then
            // rejects.
            if (runtime.NodeValues.TryGetValue(nodeId, out ReusableSignalValue signal))
            {
                string? writer = null;
                string? source = null;
                // Point inputs take writer and source from the point registry, and signal inputs
                // from the signal registry. Raw inputs, or ids missing from a registry, keep both
                // as null.
                if (pointInputsByNodeId.TryGetValue(nodeId, out CompiledReusablePointInput? pointInput)
                    && _points.TryGetState(pointInput.PointId, out SystemPointState? state))
                {
                    writer = state.LastWriter;
                    source = state.Source.ToString();
                }
                else if (systemSignalInputsByNodeId.TryGetValue(nodeId, out CompiledReusableSystemSignalInput? signalInput)
                         && _signals.TryGetState(signalInput.SignalId, out SystemSignalState? signalState))
                {
                    writer = signalState.LastWriter;
                    source = signalState.Source.ToString();
                }
                // Only point inputs can carry ownership, and only when they have a register
                // target.
                PlantTestReplayOwnershipSnapshot? ownership = pointInputsByNodeId.TryGetValue(nodeId, out CompiledReusablePointInput? ownedInput)
                    ? CaptureOwnership(ownedInput)
                    : null;
                inputs[nodeId] = ToReplayValue(signal, writer, source, ownership);
            }
        }

        // For example, 2 point, 1 raw and 1 signal input give 4. If one node has no runtime value,
        // inputs holds 3 and the whole frame is dropped rather than saved partially. An id shared
        // across kinds is counted twice here but stored once, so that frame is also dropped.
        int expectedInputCount = compiled.PointInputs.Count + compiled.RawInputs.Count + compiled.SystemSignalInputs.Count;
        if (inputs.Count != expectedInputCount)
        {
            return null;
        }
        // Expected outputs carry no writer, source or ownership.
        Dictionary<string, PlantTestReplaySignalValue> outputs = runtime.Outputs.ToDictionary(
            static pair => pair.Key,
            static pair => ToReplayValue(pair.Value),
            StringComparer.OrdinalIgnoreCase);
        return new PlantTestReplayFrame
        {
            TimestampUtc = timestampUtc,
            ElapsedSeconds = elapsedSeconds,
            PhaseId = phaseId,
            Inputs = inputs,
            InjectionFactors = runtime.InjectionFactors
                .Where(pair => !inputs.ContainsKey(pair.Key))
                .ToDictionary(static pair => pair.Key, static pair => pair.Value),
            ExpectedOutputs = outputs
        };
    }

    /// <summary>
    /// Copies the runtime value's fields one to one. The optional arguments default to null, which
    /// is how outputs are converted.
    /// </summary>
    private static PlantTestReplaySignalValue ToReplayValue(
        ReusableSignalValue value,
        string? writer = null,
        string? source = null,
        PlantTestReplayOwnershipSnapshot? ownership = null)
        => new()
        {
            Value = value.Value,
            Type = value.Type,
            UnitId = value.UnitId,
            Dimension = value.Dimension,
            Quality = value.Quality,
            Writer = writer,
            Source = source,
            Ownership = ownership
        };

    private PlantTestReplayOwnershipSnapshot? CaptureOwnership(CompiledReusablePointInput input)
    {
        // Inputs without a register target have no ownership to record.
        if (input.RegisterTarget is not RegisterTarget target)
        {
            return null;
        }

        // The mask covers the bits this input would write under its encoding and bit index. Claims
        // are snapshotted against that mask, so each claim's relevant and resolved masks refer to
        // those bits.
        ushort requestedWriteMask = NamedPointRegisterCodec.WriteMask(input.RegisterEncoding, input.BitIndex);
        IReadOnlyList<OutputOwnershipClaimSnapshot> claims = _runtime.Ownership.CreateClaimSnapshot(target, requestedWriteMask);
        return new PlantTestReplayOwnershipSnapshot
        {
            Target = target.ToString(),
            RequestedWriteMask = requestedWriteMask,
            Claims = claims.Select(static item => new PlantTestReplayOwnershipClaim
            {
                OwnerId = item.Owner.Id,
                OwnerKind = item.Owner.Kind,
                Priority = item.Owner.Priority,
                WriteMask = item.WriteMask,
                RelevantWriteMask = item.RelevantWriteMask,
                ResolvedWriteMask = item.ResolvedWriteMask,
                ExplicitlyActivated = item.ExplicitlyActivated,
                ActivationSequence = item.ActivationSequence
            }).ToList()
        };
    }

    /// <summary>
    /// Reduces the compiled plan to counts plus a copied execution order, so the manifest does not
    /// share the plan's collections.
    /// </summary>
    private static PlantTestCompiledPlanManifest ToManifest(CompiledReusableGraphPlan plan)
        => new()
        {
            Name = plan.Name,
            SourceRevision = plan.SourceRevision,
            Signature = plan.Signature,
            CompiledUtc = plan.CompiledUtc,
            SlotCount = plan.SlotCount,
            PointInputCount = plan.PointInputs.Count,
            RawInputCount = plan.RawInputs.Count,
            ConstantCount = plan.Constants.Count,
            BlockCount = plan.Nodes.Count,
            PointOutputCount = plan.Outputs.Count,
            SystemSignalInputCount = plan.SystemSignalInputs.Count,
            SystemSignalOutputCount = plan.SystemSignalOutputs.Count,
            ExecutionOrder = plan.ExecutionOrder.ToList()
        };
}
