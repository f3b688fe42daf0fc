/*
 * Finds legacy routes in a project package and works out, for each, whether a canonical system
 * signal plus a protocol map entry or an equipment binding can replace it. Legacy routes here are
 * topology protocol adapters, raw register graph nodes, and graph nodes naming a point that is not
 * a declared signal. Analyze rebuilds these candidates, matches them to saved decisions by route
 * id and SHA-256 fingerprint, and counts the states; apart from filling null sections it changes
 * nothing. ApplyReviewed rebuilds the same candidates and rewrites graph nodes, adapters, role
 * bindings, equipment bindings and map profiles for each resolvable route. It then replaces the
 * saved decision list. Candidate building threads a working binding list so later routes see
 * bindings staged by earlier ones.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;

using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Stages exact legacy point/register routes through a canonical, durable replacement contract.</summary>
public sealed class LegacyRouteMigrationService
{
    /// <summary>
    /// ApplyReviewed writes this to the package's migration section; Analyze neither reads nor
    /// compares it.
    /// </summary>
    public const string CurrentSchemaVersion = "1.0";

    /// <summary>
    /// Registry of system point definitions; CreateBinding and FindEquivalentNativePoint only bind
    /// to points it can resolve.
    /// </summary>
    private readonly SystemPointRegistry _points;
    /// <summary>
    /// Catalog used to look up a device's equipment profile revision when proving a native
    /// register/bit point.
    /// </summary>
    private readonly EquipmentProfileCatalog _profiles;

    public LegacyRouteMigrationService(SystemPointRegistry points, EquipmentProfileCatalog? profiles = null)
    {
        _points = points ?? throw new ArgumentNullException(nameof(points));
        // A null catalog falls back to EquipmentProfileCatalog.Default, while a null point
        // registry throws.
        _profiles = profiles ?? EquipmentProfileCatalog.Default;
    }

    /// <summary>
    /// Reports each current candidate and each saved decision whose route no longer exists, with a
    /// state per entry and totals. The leading flag is true only when no entry is Ready,
    /// ReviewRequired or StaleReview.
    /// </summary>
    public LegacyRouteMigrationAnalysis Analyze(SystemIntegrationProjectPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Normalize fills missing collections on the package in place, so even analysis leaves the
        // package with non-null sections.
        Normalize(package);

        // Candidates are rebuilt from the package on every call; nothing from an earlier analysis
        // is kept.
        List<RouteCandidate> candidates = BuildCandidates(package);
        // Route ids hash only kind and source id, so a route keeps its id while its settings
        // change; the fingerprint is what detects such a change.
        HashSet<string> currentIds = candidates.Select(item => item.RouteId).ToHashSet(StringComparer.Ordinal);
        // If the saved list holds two decisions for one route id, the later one in list order is
        // used here.
        Dictionary<string, ProjectLegacyRouteMigrationDecision> currentDecisions = package.LegacyRouteMigration.Decisions
            .GroupBy(item => item.RouteId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        List<LegacyRouteMigrationEntry> entries = [];
        // Entries are ordered by route kind, then by ordinal source id, so repeated runs list them
        // identically.
        foreach (RouteCandidate candidate in candidates.OrderBy(item => item.RouteKind).ThenBy(item => item.SourceId, StringComparer.Ordinal))
        {
            currentDecisions.TryGetValue(candidate.RouteId, out ProjectLegacyRouteMigrationDecision? decision);

            LegacyRouteMigrationState state;

            // A decision counts as current only when its fingerprint equals the candidate's; any
            // change to the hashed settings, such as a new address or scale, breaks the match.
            if (decision is not null &&
                string.Equals(decision.FingerprintSha256, candidate.Fingerprint, StringComparison.Ordinal))
            {
                // A matching decision keeps its route only if it was RetainedLegacy; a matching
                // conversion decision whose route still exists is sent back for review.
                state = decision.Disposition == LegacyRouteMigrationDisposition.RetainedLegacy
                    ? LegacyRouteMigrationState.Retained
                    : LegacyRouteMigrationState.StaleReview;
            }
            else if (decision is null)
            {
                // With no saved decision, a candidate that found a disposition is Ready to apply,
                // and any other candidate needs a reviewer.
                state = candidate.Disposition is null
                    ? LegacyRouteMigrationState.ReviewRequired
                    : LegacyRouteMigrationState.Ready;
            }
            else
            {
                // Reached when a decision exists but its fingerprint differs from the current
                // route's.
                state = LegacyRouteMigrationState.StaleReview;
            }

            // Retained entries show the reviewer's saved reason, stale ones a fixed prompt, and
            // the rest the candidate's own explanation; decision is non-null whenever state is
            // Retained.
            string message = state switch
            {
                LegacyRouteMigrationState.Retained => decision!.Reason,
                LegacyRouteMigrationState.StaleReview => "The saved decision no longer matches the current route fingerprint; review it again.",
                LegacyRouteMigrationState.Ready => candidate.Message,
                _ => candidate.Message
            };

            // A saved replacement id takes precedence over the freshly computed one.
            entries.Add(ToEntry(candidate, state, decision?.ReplacementId ?? candidate.ReplacementId, message));
        }

        // Decisions for routes no longer found become entries too. A conversion decision is
        // reported as Converted, which is what follows once ApplyReviewed has rewritten or removed
        // the legacy route.
        foreach (ProjectLegacyRouteMigrationDecision decision in package.LegacyRouteMigration.Decisions
            .Where(item => !currentIds.Contains(item.RouteId))
            .OrderBy(item => item.RouteKind)
            .ThenBy(item => item.SourceId, StringComparer.Ordinal))
        {
            // A retained decision whose route has disappeared is stale, because the route it kept
            // no longer exists.
            bool retained = decision.Disposition == LegacyRouteMigrationDisposition.RetainedLegacy;
            // Built from the saved decision alone, since no candidate exists for it.
            entries.Add(new LegacyRouteMigrationEntry(
                decision.RouteId,
                decision.FingerprintSha256,
                decision.RouteKind,
                decision.SourceId,
                decision.LegacyTarget,
                decision.CanonicalSignalId,
                decision.Disposition,
                retained ? LegacyRouteMigrationState.StaleReview : LegacyRouteMigrationState.Converted,
                decision.ReplacementId,
                retained
                    ? "The retained route is no longer present. Stage another review to retire the obsolete decision."
                    : decision.Reason));
        }

        // Counts are taken over all entries, orphaned decisions included, so Converted can only
        // come from decisions whose routes are gone.
        int ready = entries.Count(item => item.State == LegacyRouteMigrationState.Ready);
        int converted = entries.Count(item => item.State == LegacyRouteMigrationState.Converted);
        int retainedCount = entries.Count(item => item.State == LegacyRouteMigrationState.Retained);
        int reviewCount = entries.Count(item => item.State == LegacyRouteMigrationState.ReviewRequired);
        int stale = entries.Count(item => item.State == LegacyRouteMigrationState.StaleReview);
        // The total passed second is candidates.Count, which leaves out orphaned decisions, so it
        // can be smaller than the entry list.
        return new LegacyRouteMigrationAnalysis(
            ready == 0 && reviewCount == 0 && stale == 0,
            candidates.Count,
            ready,
            converted,
            retainedCount,
            reviewCount,
            stale,
            new ReadOnlyCollection<LegacyRouteMigrationEntry>(entries));
    }

    /// <summary>
    /// Applies every candidate that has a disposition, optionally records unresolved candidates as
    /// retained, and replaces the saved decision list. It returns counts and route ids of what it
    /// changed. When retainUnresolved is false, unresolved candidates end up with no decision at
    /// all.
    /// </summary>
    public LegacyRouteMigrationApplySummary ApplyReviewed(
        SystemIntegrationProjectPackage package,
        bool retainUnresolved,
        string? reviewerReason)
    {
        ArgumentNullException.ThrowIfNull(package);
        Normalize(package);
        // One timestamp is stamped on every decision written in this call and on the section's
        // last-review time.
        DateTime reviewedUtc = DateTime.UtcNow;
        // All candidates are built before any mutation, so each is judged against the package as
        // it stood on entry.
        List<RouteCandidate> candidates = BuildCandidates(package);
        int converted = 0;
        int deprecated = 0;
        int retained = 0;
        List<string> convertedIds = [];
        List<string> retainedIds = [];
        // Carries forward only non-retained decisions for routes that no longer exist, cloned into
        // new objects. Decisions for current routes and every retained decision are dropped and
        // rebuilt below, so a retained route that is not retained again in this call loses its
        // decision.
        Dictionary<string, ProjectLegacyRouteMigrationDecision> decisions = package.LegacyRouteMigration.Decisions
            .Where(item => item.Disposition != LegacyRouteMigrationDisposition.RetainedLegacy &&
                candidates.All(candidate => !string.Equals(candidate.RouteId, item.RouteId, StringComparison.Ordinal)))
            .ToDictionary(item => item.RouteId, CloneDecision, StringComparer.Ordinal);

        // Candidates are applied in build order, not in the sorted order used for reporting.
        foreach (RouteCandidate candidate in candidates)
        {
            // A route retained earlier that now resolves is converted whatever the old decision
            // said.
            if (candidate.Disposition is not null)
            {
                ApplyCandidate(package, candidate);
                // Equipment-binding dispositions count as converted; the only other disposition a
                // candidate gets is a protocol projection, which counts as deprecated.
                if (candidate.Disposition == LegacyRouteMigrationDisposition.SystemSignalAndEquipmentBinding)
                {
                    converted++;
                }
                else
                {
                    deprecated++;
                }

                convertedIds.Add(candidate.RouteId);
                // The decision stores the current fingerprint, so the next Analyze matches it
                // until the route's settings change.
                decisions[candidate.RouteId] = Decision(
                    candidate,
                    candidate.Disposition.Value,
                    candidate.ReplacementId,
                    "Reviewed conversion staged without runtime activation. " + candidate.Message,
                    reviewedUtc);
            }
            else if (retainUnresolved)
            {
                // Unresolved routes become RetainedLegacy with an empty replacement id. A blank
                // reviewer reason falls back to a generated one that includes the candidate
                // message.
                retained++;
                retainedIds.Add(candidate.RouteId);
                decisions[candidate.RouteId] = Decision(
                    candidate,
                    LegacyRouteMigrationDisposition.RetainedLegacy,
                    string.Empty,
                    string.IsNullOrWhiteSpace(reviewerReason)
                        ? "Reviewed and retained because no unambiguous canonical replacement is available. " + candidate.Message
                        : reviewerReason.Trim(),
                    reviewedUtc);
            }
        }

        package.LegacyRouteMigration.SchemaVersion = CurrentSchemaVersion;
        package.LegacyRouteMigration.LastReviewedUtc = reviewedUtc;
        package.LegacyRouteMigration.Decisions = decisions.Values
            .OrderBy(item => item.RouteKind)
            .ThenBy(item => item.SourceId, StringComparer.Ordinal)
            .ToList();
        // The decision list was replaced just above with kept and new decisions sorted by kind and
        // source id; the returned id lists follow build order instead.
        return new LegacyRouteMigrationApplySummary(converted, deprecated, retained, convertedIds.AsReadOnly(), retainedIds.AsReadOnly());
    }

    /// <summary>
    /// Collects candidates in three passes: topology protocol adapters, then raw register nodes
    /// without a known adapter, then point and output nodes naming a point that is not a declared
    /// signal. Order matters, because RejectOverlappingProjection and the working binding list only
    /// see candidates from earlier iterations.
    /// </summary>
    private List<RouteCandidate> BuildCandidates(SystemIntegrationProjectPackage package)
    {
        List<RouteCandidate> candidates = [];
        VisualIntegrationGraphDocument graph = package.Integration.Graph;
        // Adapter ids let the second pass skip raw nodes that the first pass already covered
        // through their adapter.
        HashSet<string> adapterIds = package.PlantTopology.ProtocolAdapters
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A copy of the package bindings, extended as candidates stage new ones, so two routes
        // cannot both create conflicting bindings; the package list itself is untouched here.
        List<ProjectEquipmentBindingDefinition> workingBindings = package.EquipmentBindings.ToList();

        foreach (ProjectProtocolAdapterDefinition adapter in package.PlantTopology.ProtocolAdapters)
        {
            // Each adapter's route covers every raw input node pointing at it; an adapter with no
            // such node yields a candidate that cannot convert.
            VisualGraphNode[] nodes = graph.Nodes
                .Where(node => node.Kind == VisualGraphNodeKind.RawRegisterInput &&
                    string.Equals(node.ProtocolAdapterId, adapter.Id, StringComparison.Ordinal))
                .ToArray();
            RouteCandidate candidate = CreateRawCandidate(
                package,
                adapter.Id,
                adapter.RoleId,
                adapter.RawBinding,
                adapter.Codec,
                adapter.BitIndex,
                LegacyRouteKind.TopologyProtocolAdapter,
                nodes,
                workingBindings,
                $"plantTopology.protocolAdapters/{adapter.Id}");
            // A new projection that overlaps one staged earlier loses its disposition before it is
            // recorded.
            candidate = RejectOverlappingProjection(candidate, candidates);
            candidates.Add(candidate);
            // Bindings staged by this candidate join the working list, so later CreateBinding
            // calls treat them as existing.
            if (candidate.Binding is not null &&
                workingBindings.All(item => item.Id != candidate.Binding.Id))
            {
                workingBindings.Add(candidate.Binding);
            }
        }

        // Raw input or output nodes whose adapter id is blank or unknown each form their own
        // route.
        foreach (VisualGraphNode node in graph.Nodes.Where(
            item => item.Kind is VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.RawRegisterOutput &&
                (string.IsNullOrWhiteSpace(item.ProtocolAdapterId) ||
                    !adapterIds.Contains(item.ProtocolAdapterId))))
        {
            // The BitIndex parameter is a double. Convert.ToInt32 rounds it to the nearest integer
            // with halves going to even, so 2.5 becomes 2, and throws OverflowException outside
            // the int range.
            int? bitIndex = node.Parameters.TryGetValue("BitIndex", out double rawBit)
                ? Convert.ToInt32(rawBit)
                : null;
            RouteCandidate candidate = CreateRawCandidate(
                package,
                node.Id,
                node.LogicalRoleId ?? string.Empty,
                node.RawBinding,
                node.RawCodec,
                bitIndex,
                node.Kind == VisualGraphNodeKind.RawRegisterInput
                    ? LegacyRouteKind.RawGraphInput
                    : LegacyRouteKind.RawGraphOutput,
                [node],
                workingBindings,
                $"integration.graph.nodes/{node.Id}");
            candidate = RejectOverlappingProjection(candidate, candidates);
            candidates.Add(candidate);
            if (candidate.Binding is not null &&
                workingBindings.All(item => item.Id != candidate.Binding.Id))
            {
                workingBindings.Add(candidate.Binding);
            }
        }

        // Direct point routes: system point or output nodes whose point id matches no declared
        // signal id.
        foreach (VisualGraphNode node in graph.Nodes.Where(
            item => (item.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output) &&
                !string.IsNullOrWhiteSpace(item.SystemPointId) &&
                package.SystemModel.Signals.All(signal =>
                    !string.Equals(signal.Id, item.SystemPointId, StringComparison.Ordinal))))
        {
            LegacyRouteKind kind = node.Kind == VisualGraphNodeKind.SystemPoint
                ? LegacyRouteKind.DirectEquipmentPointInput
                : LegacyRouteKind.DirectEquipmentPointOutput;
            EquipmentBindingDirection direction = node.Kind == VisualGraphNodeKind.SystemPoint
                ? EquipmentBindingDirection.ToSystem
                : EquipmentBindingDirection.FromSystem;
            string source = $"integration.graph.nodes/{node.Id}";
            string routeId = RouteId(kind, node.Id);
            // The fingerprint covers only node id, point id, role and kind, so other changes on
            // the node do not invalidate a saved decision.
            string fingerprint = Fingerprint(
                $"{kind}|{node.Id}|{node.SystemPointId}|{node.LogicalRoleId}|{node.Kind}");
            // Aliases for the legacy point id are tried before the logical role.
            ProjectSystemSignalDefinition? canonical = ResolveCanonicalSignal(
                package,
                node.SystemPointId,
                node.LogicalRoleId,
                direction);
            if (canonical is null)
            {
                candidates.Add(new RouteCandidate(
                    routeId,
                    fingerprint,
                    kind,
                    node.Id,
                    node.SystemPointId,
                    string.Empty,
                    null,
                    string.Empty,
                    source + " has no unambiguous System Signal alias or logical-role replacement.",
                    [node]));
                continue;
            }

            // An output node is not converted when another output node already carries the
            // resolved signal, because conversion would give the graph two output nodes for the
            // same signal.
            if (direction == EquipmentBindingDirection.FromSystem && graph.Nodes.Any(other =>
                other != node &&
                other.Kind == VisualGraphNodeKind.Output &&
                string.Equals(other.SystemPointId, canonical.Id, StringComparison.Ordinal)))
            {
                candidates.Add(new RouteCandidate(
                    routeId,
                    fingerprint,
                    kind,
                    node.Id,
                    node.SystemPointId,
                    canonical.Id,
                    null,
                    string.Empty,
                    source + $" is retained because the graph already publishes canonical signal '{canonical.Id}'; removing the parallel legacy output requires a separate behavior-preserving graph edit.",
                    [node]));
                continue;
            }

            // CreateBinding may return an existing matching binding rather than a new one; null
            // means type, dimension, access or ownership rules rejected the pair.
            ProjectEquipmentBindingDefinition? binding = CreateBinding(
                package,
                workingBindings,
                node.SystemPointId,
                canonical,
                direction);
            if (binding is null)
            {
                candidates.Add(new RouteCandidate(
                    routeId,
                    fingerprint,
                    kind,
                    node.Id,
                    node.SystemPointId,
                    canonical.Id,
                    null,
                    string.Empty,
                    source + $" resolves to '{canonical.Id}', but its point access, type, dimension, or existing ownership prevents a deterministic equipment binding.",
                    [node]));
                continue;
            }

            // A reused existing binding is already in the list, so only a new id is added.
            if (workingBindings.All(item => item.Id != binding.Id))
            {
                workingBindings.Add(binding);
            }

            // Only this path gives a direct point route a disposition; every earlier exit leaves
            // it for review.
            candidates.Add(new RouteCandidate(
                routeId,
                fingerprint,
                kind,
                node.Id,
                node.SystemPointId,
                canonical.Id,
                LegacyRouteMigrationDisposition.SystemSignalAndEquipmentBinding,
                binding.Id,
                $"Replace {source} with canonical signal '{canonical.Id}' and binding '{binding.Id}'.",
                [node],
                binding));
        }

        return candidates;
    }

    /// <summary>
    /// Builds a candidate for one raw register route by trying a protocol map projection and then a
    /// profile-proven native point binding. Bit-addressed routes can only take the second path, and
    /// whole-register routes only the first.
    /// </summary>
    private RouteCandidate CreateRawCandidate(
        SystemIntegrationProjectPackage package,
        string sourceId,
        string logicalRole,
        RawRegisterBinding? raw,
        RawCodecConfiguration? codec,
        int? bitIndex,
        LegacyRouteKind kind,
        IReadOnlyList<VisualGraphNode> nodes,
        IReadOnlyList<ProjectEquipmentBindingDefinition> workingBindings,
        string source)
    {
        // A missing raw binding or codec is replaced by defaults, so the fingerprint and target
        // text can still be formed.
        raw ??= new RawRegisterBinding();
        codec ??= new RawCodecConfiguration();
        string routeId = RouteId(kind, sourceId);
        // Readable target; for example, device pump1, table HoldingRegister, address 40010 and bit
        // 3 give "pump1:HoldingRegister:40010 bit 3".
        string legacyTarget = $"{raw.StableDeviceId}:{raw.Table}:{raw.Address}" +
            (bitIndex.HasValue ? $" bit {bitIndex.Value}" : string.Empty);
        // Every setting that affects how the register is read or written goes into the
        // fingerprint. Doubles use round-trip "R" format with invariant culture so a value hashes
        // the same under any culture, and a null bit index joins as an empty field.
        string fingerprint = Fingerprint(string.Join('|',
            kind,
            sourceId,
            logicalRole,
            raw.StableDeviceId,
            raw.Table,
            raw.Address,
            raw.ValueType,
            raw.ByteOrder,
            raw.WordOrder,
            raw.AllowWrite,
            codec.Kind,
            codec.Scale.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            codec.Offset.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            codec.Precision.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            codec.UnitId,
            bitIndex));
        // Only raw graph outputs flow from the system; adapters and raw inputs are treated as
        // flowing to it.
        EquipmentBindingDirection direction = kind == LegacyRouteKind.RawGraphOutput
            ? EquipmentBindingDirection.FromSystem
            : EquipmentBindingDirection.ToSystem;
        // With an empty legacy point id, only aliases whose legacy id is also empty can match;
        // otherwise the logical role decides.
        ProjectSystemSignalDefinition? signal = ResolveCanonicalSignal(package, string.Empty, logicalRole, direction);
        if (signal is null)
        {
            return new RouteCandidate(
                routeId,
                fingerprint,
                kind,
                sourceId,
                legacyTarget,
                string.Empty,
                null,
                string.Empty,
                source + $" has no unambiguous canonical signal for logical role '{logicalRole}'.",
                nodes);
        }

        // An adapter that no raw input node references has nothing to rewrite, so it is left for
        // review.
        if (nodes.Count == 0)
        {
            return new RouteCandidate(
                routeId,
                fingerprint,
                kind,
                sourceId,
                legacyTarget,
                signal.Id,
                null,
                string.Empty,
                source + " is not represented by an executable graph node and cannot be converted automatically.",
                nodes);
        }

        // As for direct outputs, a raw output is kept when another output node already carries the
        // same signal.
        if (direction == EquipmentBindingDirection.FromSystem && nodes.Any(node =>
            package.Integration.Graph.Nodes.Any(other =>
                other != node &&
                other.Kind == VisualGraphNodeKind.Output &&
                string.Equals(other.SystemPointId, signal.Id, StringComparison.Ordinal))))
        {
            return new RouteCandidate(
                routeId,
                fingerprint,
                kind,
                sourceId,
                legacyTarget,
                signal.Id,
                null,
                string.Empty,
                source + $" is retained because the graph already publishes canonical signal '{signal.Id}'.",
                nodes);
        }

        // A projection is tried first; when one is found, the native-point path is not consulted.
        ProtocolCandidate? protocolProjection = FindOrCreateProtocolProjection(
            package,
            raw,
            codec,
            bitIndex,
            signal,
            direction);
        if (protocolProjection is not null)
        {
            return new RouteCandidate(
                routeId,
                fingerprint,
                kind,
                sourceId,
                legacyTarget,
                signal.Id,
                LegacyRouteMigrationDisposition.SystemSignalAndProtocolProjection,
                protocolProjection.Entry.Id,
                protocolProjection.IsExisting
                    ? $"Replace {source} with canonical signal '{signal.Id}'; protocol projection '{protocolProjection.Entry.Id}' already covers the register route."
                    : $"Replace {source} with canonical signal '{signal.Id}' and stage protocol projection '{protocolProjection.Entry.Id}' on endpoint '{protocolProjection.Endpoint.Id}'.",
                nodes,
                Projection: protocolProjection);
        }

        // Reached when no projection applies, which includes every bit-addressed route.
        string? nativePointId = FindEquivalentNativePoint(package, raw, bitIndex);
        if (nativePointId is not null)
        {
            ProjectEquipmentBindingDefinition? binding = CreateBinding(
                package,
                workingBindings,
                nativePointId,
                signal,
                direction);
            if (binding is not null)
            {
                return new RouteCandidate(
                    routeId,
                    fingerprint,
                    kind,
                    sourceId,
                    legacyTarget,
                    signal.Id,
                    LegacyRouteMigrationDisposition.SystemSignalAndEquipmentBinding,
                    binding.Id,
                    $"Replace {source} with canonical signal '{signal.Id}'; equipment profile metadata proves equivalent native point '{nativePointId}'.",
                    nodes,
                    Binding: binding);
            }
        }

        return new RouteCandidate(
            routeId,
            fingerprint,
            kind,
            sourceId,
            legacyTarget,
            signal.Id,
            null,
            string.Empty,
            source + $" resolves to '{signal.Id}', but no unique endpoint projection or profile-proven native register/bit replacement is available.",
            nodes);
    }

    /// <summary>
    /// A new projection that overlaps one already staged by an earlier candidate in the same run
    /// on the same map profile and table leaves the later route without a disposition.
    /// </summary>
    private static RouteCandidate RejectOverlappingProjection(RouteCandidate candidate, IReadOnlyList<RouteCandidate> staged)
    {
        // Existing entries are already in their map, so only pairs of newly created projections
        // are compared, and profiles are matched by reference. The word ranges must overlap, not
        // just touch.
        if (candidate.Projection is not { IsExisting: false } projection ||
            !staged.Any(item => item.Projection is { IsExisting: false } other &&
                ReferenceEquals(other.Profile, projection.Profile) &&
                other.Entry.Table == projection.Entry.Table &&
                RangesOverlap(
                    projection.Entry.RegisterOffset,
                    RawModbusCodec.WordCount(projection.Entry.ValueType),
                    other.Entry.RegisterOffset,
                    RawModbusCodec.WordCount(other.Entry.ValueType))))
        {
            return candidate;
        }

        // The record copy keeps the signal id and nodes but clears everything ApplyReviewed would
        // act on, so the route is treated as review-required.
        return candidate with
        {
            Disposition = null,
            ReplacementId = string.Empty,
            Projection = null,
            Message = $"Route '{candidate.SourceId}' resolves to '{candidate.CanonicalSignalId}', but its protocol projection overlaps one staged by another route; no unique endpoint projection is available."
        };
    }

    /// <summary>
    /// Rewrites the package for one resolved candidate. Nodes become canonical point or output
    /// nodes, a converted adapter is removed, and role bindings for the nodes' roles switch to the
    /// signal. Any staged binding or projection is added.
    /// </summary>
    private static void ApplyCandidate(SystemIntegrationProjectPackage package, RouteCandidate candidate)
    {
        foreach (VisualGraphNode node in candidate.Nodes)
        {
            // Output route kinds become Output nodes and all others SystemPoint nodes; all raw
            // addressing is cleared so the node refers to the signal instead.
            node.Kind = candidate.RouteKind == LegacyRouteKind.RawGraphOutput ||
                candidate.RouteKind == LegacyRouteKind.DirectEquipmentPointOutput
                    ? VisualGraphNodeKind.Output
                    : VisualGraphNodeKind.SystemPoint;
            node.SystemPointId = candidate.CanonicalSignalId;
            node.ProtocolAdapterId = null;
            node.RawBinding = null;
            node.RawCodec = null;
            _ = node.Parameters.Remove("BitIndex");
        }

        // Only the adapter route kind owns a topology adapter, and its source id is the adapter
        // id.
        if (candidate.RouteKind == LegacyRouteKind.TopologyProtocolAdapter)
        {
            _ = package.PlantTopology.ProtocolAdapters.RemoveAll(
                item => string.Equals(item.Id, candidate.SourceId, StringComparison.Ordinal));
        }

        // Every role binding whose role id matches a logical role on any of the candidate's nodes
        // is redirected, including roles shared with other routes.
        foreach (ProjectIoRoleBindingDefinition role in package.PlantTopology.IoRoleBindings.Where(item =>
            candidate.Nodes.Any(node => string.Equals(node.LogicalRoleId, item.RoleId, StringComparison.Ordinal))))
        {
            role.SourceKind = "SystemSignal";
            role.PointId = candidate.CanonicalSignalId;
            role.ProtocolAdapterId = string.Empty;
        }

        // The id check keeps a reused existing binding from being added twice.
        if (candidate.Binding is not null &&
            package.EquipmentBindings.All(item => item.Id != candidate.Binding.Id))
        {
            package.EquipmentBindings.Add(candidate.Binding);
        }

        // Existing projections are already in the map, so only new ones are added and grow the
        // endpoint's counts.
        ProtocolCandidate? projection = candidate.Projection;
        if (projection is { IsExisting: false })
        {
            projection.Profile.Entries.Add(projection.Entry);
            int entryWords = RawModbusCodec.WordCount(projection.Entry.ValueType);
            // The count for the entry's table is raised to cover offset plus word count and is
            // never lowered; offset 9 with a two-word type makes it at least 11. Other tables
            // leave the counts unchanged.
            if (projection.Entry.Table == RawModbusTable.HoldingRegister)
            {
                projection.Endpoint.HoldingRegisterCount = Math.Max(
                    projection.Endpoint.HoldingRegisterCount,
                    projection.Entry.RegisterOffset + entryWords);
            }
            else if (projection.Entry.Table == RawModbusTable.InputRegister)
            {
                projection.Endpoint.InputRegisterCount = Math.Max(
                    projection.Endpoint.InputRegisterCount,
                    projection.Entry.RegisterOffset + entryWords);
            }
            else if (projection.Entry.Table == RawModbusTable.Coil)
            {
                projection.Endpoint.CoilCount = Math.Max(
                    projection.Endpoint.CoilCount,
                    projection.Entry.RegisterOffset + entryWords);
            }
        }
    }

    /// <summary>
    /// First looks for an enabled entry on any enabled endpoint's map that already carries this
    /// signal at the same table, offset and flow. Otherwise it creates one on the single enabled
    /// endpoint for the device. That endpoint's map must be referenced by no other endpoint, list
    /// no compatible equipment profiles and hold no overlapping enabled entry. Any ambiguity
    /// returns null.
    /// </summary>
    private ProtocolCandidate? FindOrCreateProtocolProjection(
        SystemIntegrationProjectPackage package,
        RawRegisterBinding raw,
        RawCodecConfiguration codec,
        int? bitIndex,
        ProjectSystemSignalDefinition signal,
        EquipmentBindingDirection direction)
    {
        ProtocolProjectionFlow flow = direction == EquipmentBindingDirection.ToSystem
            ? ProtocolProjectionFlow.Ingress
            : ProtocolProjectionFlow.Egress;
        // Address 40010 gives offset 9; an address below 40001 gives a negative offset and no
        // projection.
        int offset = raw.Address - 40001;
        // Bit routes never project, and ingress projections require the holding register table.
        if (bitIndex.HasValue || offset < 0 || (flow == ProtocolProjectionFlow.Ingress && raw.Table != RawModbusTable.HoldingRegister))
        {
            return null;
        }

        // The first match in endpoint order wins, and the endpoint's device is not compared on
        // this search.
        foreach (ProjectProtocolEndpointDefinition endpoint in package.Protocol.Endpoints.Where(item => item.Enabled))
        {
            ProjectProtocolMapProfileDefinition? endpointMap = package.Protocol.MapProfiles
                .FirstOrDefault(item => item.Id == endpoint.MapProfileId);
            ProjectProtocolMapEntryDefinition? entry = endpointMap?.Entries.FirstOrDefault(item =>
                item.Enabled &&
                item.Flow == flow &&
                item.Table == raw.Table &&
                item.RegisterOffset == offset &&
                string.Equals(item.SignalId, signal.Id, StringComparison.Ordinal));
            if (endpointMap is not null && entry is not null)
            {
                return new ProtocolCandidate(endpoint, endpointMap, entry, true);
            }
        }

        // Exactly one enabled endpoint must serve the raw device id; zero or several leave no
        // deterministic target.
        ProjectProtocolEndpointDefinition[] targets = package.Protocol.Endpoints
            .Where(item => item.Enabled && string.Equals(item.EquipmentDeviceId, raw.StableDeviceId, StringComparison.Ordinal))
            .ToArray();
        if (targets.Length != 1)
        {
            return null;
        }

        ProjectProtocolEndpointDefinition target = targets[0];
        ProjectProtocolMapProfileDefinition? map = package.Protocol.MapProfiles
            .FirstOrDefault(item => item.Id == target.MapProfileId);
        // No entry is added to a map that more than one endpoint references or that lists
        // compatible equipment profiles.
        if (map is null ||
            package.Protocol.Endpoints.Count(item => item.MapProfileId == map.Id) != 1 ||
            (map.CompatibleEquipmentProfiles?.Count ?? 0) > 0)
        {
            return null;
        }

        // Overlap uses the word counts of both value types; a two-word value at offset 9 collides
        // with entries starting at 9 or 10, or with a multi-word entry that starts earlier and
        // reaches 9.
        int words = RawModbusCodec.WordCount(raw.ValueType);
        if (map.Entries.Any(item => item.Enabled &&
            item.Table == raw.Table &&
            RangesOverlap(offset, words, item.RegisterOffset, RawModbusCodec.WordCount(item.ValueType))))
        {
            return null;
        }

        // The id hashes endpoint, table, offset, signal and flow, so re-running on the same inputs
        // yields the same id.
        string entryId = "legacy-projection-" + ShortHash($"{target.Id}|{raw.Table}|{offset}|{signal.Id}|{flow}");
        // Unit and dimension come from the signal, while encoding and scaling come from the legacy
        // raw binding and codec. Ingress entries get Write access, and measurement ingress entries
        // get priority 100.
        ProjectProtocolMapEntryDefinition created = new()
        {
            Id = entryId,
            SignalId = signal.Id,
            Flow = flow,
            Table = raw.Table,
            RegisterOffset = offset,
            ValueType = raw.ValueType,
            ByteOrder = raw.ByteOrder,
            WordOrder = raw.WordOrder,
            CodecKind = codec.Kind,
            Scale = codec.Scale,
            Offset = codec.Offset,
            Precision = codec.Precision,
            UnitId = signal.UnitId,
            UnitSymbol = signal.UnitSymbol,
            Dimension = signal.Dimension,
            Access = flow == ProtocolProjectionFlow.Ingress
                ? ProtocolProjectionAccess.Write
                : ProtocolProjectionAccess.Read,
            Priority = flow == ProtocolProjectionFlow.Ingress &&
                signal.Kind == SystemSignalKind.Measurement
                    ? 100
                    : 0,
            Enabled = true,
            Description = $"Reviewed migration of raw route on {raw.StableDeviceId}; bit={bitIndex?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"}."
        };
        return new ProtocolCandidate(target, map, created, false);
    }

    /// <summary>
    /// Returns a point id only when the device's profile revision has exactly one point role with
    /// the same native table, address and bit, and the registry defines the resulting point.
    /// </summary>
    private string? FindEquivalentNativePoint(
        SystemIntegrationProjectPackage package,
        RawRegisterBinding raw,
        int? bitIndex)
    {
        if (!bitIndex.HasValue)
        {
            return null;
        }

        // The first device with the raw stable id is used.
        ProjectDeviceDefinition? device = package.Devices.FirstOrDefault(item => item.StableId == raw.StableDeviceId);
        if (device is null || string.IsNullOrWhiteSpace(device.EquipmentProfileId) || !device.EquipmentProfileRevision.HasValue)
        {
            return null;
        }

        EquipmentProfileReference reference;
        // Any ArgumentException raised while building the profile reference is treated as no
        // match.
        try
        {
            reference = new EquipmentProfileReference(new EquipmentProfileId(device.EquipmentProfileId), device.EquipmentProfileRevision.Value);
        }
        catch (ArgumentException)
        {
            return null;
        }

        if (!_profiles.TryGet(reference, out EquipmentProfileDefinition profile))
        {
            return null;
        }

        // Several roles with the same native register and bit count as ambiguous and give null.
        EquipmentPointRoleContract[] matches = profile.PointRoles.Where(item =>
                item.NativeRegister is { } metadata &&
                metadata.Table == raw.Table &&
                metadata.Address == raw.Address &&
                metadata.BitIndex == bitIndex)
            .ToArray();
        if (matches.Length != 1)
        {
            return null;
        }

        // The point id is composed from the raw device id and the matched role.
        string pointId = SystemPointId.Create(new SystemDeviceId(raw.StableDeviceId), matches[0].Role).Value;
        return _points.TryGetDefinition(new SystemPointId(pointId), out _) ? pointId : null;
    }

    /// <summary>
    /// Returns an existing or new unit-scale binding between a point and a signal. It returns null
    /// when data type, dimension, access direction or existing ownership forbids the binding.
    /// </summary>
    private ProjectEquipmentBindingDefinition? CreateBinding(
        SystemIntegrationProjectPackage package,
        IReadOnlyList<ProjectEquipmentBindingDefinition> workingBindings,
        string pointId,
        ProjectSystemSignalDefinition signal,
        EquipmentBindingDirection direction)
    {
        // The numeric types are interchangeable. The signal dimension must equal the point unit's
        // dimension exactly, and a point with no unit matches only a signal whose dimension is
        // null.
        if (!_points.TryGetDefinition(new SystemPointId(pointId), out SystemPointDefinition point) ||
            !CompatibleTypes(signal.DataType, point.DataType) ||
            !string.Equals(signal.Dimension, point.EngineeringUnit?.Dimension, StringComparison.Ordinal))
        {
            return null;
        }

        // Values flowing to the system cannot come from configuration points, and cannot feed
        // calculated-result signals or signals with Publish access.
        if (direction == EquipmentBindingDirection.ToSystem &&
            (point.Access == SystemPointAccess.Configuration ||
             signal.Kind == SystemSignalKind.CalculatedResult ||
             signal.Access == SystemSignalAccess.Publish))
        {
            return null;
        }

        // Values from the system can only reach command, read-write or integration-output points.
        if (direction == EquipmentBindingDirection.FromSystem &&
            point.Access is not (SystemPointAccess.Command or SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput))
        {
            return null;
        }

        // An enabled binding with the same signal, point and direction and identity scaling (scale
        // 1, offset 0) is reused instead of duplicated; the epsilon comparison effectively demands
        // exact values.
        ProjectEquipmentBindingDefinition? existing = workingBindings.FirstOrDefault(item =>
            item.Enabled &&
            item.SignalId == signal.Id &&
            item.EquipmentPointId == pointId &&
            item.Direction == direction &&
            Math.Abs(item.Scale - 1d) < double.Epsilon &&
            Math.Abs(item.Offset) < double.Epsilon);
        if (existing is not null)
        {
            return existing;
        }

        // A point accepts only one enabled from-system binding, so any existing one blocks a new
        // binding.
        if (direction == EquipmentBindingDirection.FromSystem &&
            workingBindings.Any(item => item.Enabled && item.EquipmentPointId == pointId &&
                item.Direction == EquipmentBindingDirection.FromSystem))
        {
            return null;
        }

        // A non-measurement signal allows one enabled to-system source, while a measurement may
        // have several; new measurement bindings get priority 100.
        if (direction == EquipmentBindingDirection.ToSystem &&
            signal.Kind != SystemSignalKind.Measurement &&
            workingBindings.Any(item => item.Enabled && item.SignalId == signal.Id &&
                item.Direction == EquipmentBindingDirection.ToSystem))
        {
            return null;
        }

        // The deterministic id lets the working-list and package checks detect the same binding
        // staged twice.
        string bindingId = "legacy-binding-" + ShortHash($"{pointId}|{signal.Id}|{direction}");
        return new ProjectEquipmentBindingDefinition
        {
            Id = bindingId,
            SignalId = signal.Id,
            EquipmentPointId = pointId,
            Direction = direction,
            Scale = 1d,
            Offset = 0d,
            Priority = direction == EquipmentBindingDirection.ToSystem &&
                signal.Kind == SystemSignalKind.Measurement
                    ? 100
                    : 0,
            Enabled = true,
            Description = "Reviewed migration of a direct legacy equipment route."
        };
    }

    /// <summary>
    /// Resolves in priority order: a single distinct alias for the legacy point and direction, then
    /// a fixed role table, then the only signal with that logical role. Several aliases or several
    /// role matches give null.
    /// </summary>
    private static ProjectSystemSignalDefinition? ResolveCanonicalSignal(
        SystemIntegrationProjectPackage package,
        string legacyPointId,
        string logicalRole,
        EquipmentBindingDirection direction)
    {
        SystemSignalAliasDirection aliasDirection = direction == EquipmentBindingDirection.ToSystem
            ? SystemSignalAliasDirection.ToSystem
            : SystemSignalAliasDirection.FromSystem;
        string[] aliasIds = package.SystemModel.CompatibilityAliases
            .Where(item => string.Equals(item.LegacyPointId, legacyPointId, StringComparison.Ordinal) &&
                item.Direction == aliasDirection)
            .Select(item => item.SignalId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Duplicate aliases naming one signal collapse through Distinct and count once; an alias
        // whose signal is missing yields null with no fallback to the role.
        if (aliasIds.Length == 1)
        {
            return package.SystemModel.Signals.FirstOrDefault(item => item.Id == aliasIds[0]);
        }

        if (string.IsNullOrWhiteSpace(logicalRole))
        {
            return null;
        }

        // A known role whose mapped id is absent from the signal list gives null; it does not fall
        // back to the role search.
        string knownId = KnownSignalId(logicalRole);
        if (!string.IsNullOrWhiteSpace(knownId))
        {
            return package.SystemModel.Signals.FirstOrDefault(item => item.Id == knownId);
        }

        ProjectSystemSignalDefinition[] matches = package.SystemModel.Signals
            .Where(item => string.Equals(item.LogicalRole, logicalRole, StringComparison.Ordinal))
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Maps a few fixed logical roles to plant signal ids; any other role yields an empty string,
    /// which the caller treats as unknown.
    /// </summary>
    private static string KnownSignalId(string logicalRole)
    {
        if (logicalRole == "Plant.EnableRequest")
        {
            return PlantSystemSignalIds.EvaporatorWaterEnableRequest().Value;
        }

        if (logicalRole == "Water.PumpEnableRequest")
        {
            return PlantSystemSignalIds.EvaporatorWaterPumpEnableRequest().Value;
        }

        if (logicalRole is "Water.FlowSensor" or "Water.FlowSwitch")
        {
            return PlantSystemSignalIds.EvaporatorWaterFlowPercent().Value;
        }

        if (logicalRole == "Water.Proven")
        {
            return PlantSystemSignalIds.EvaporatorWaterProven().Value;
        }

        // Roles of the form Compressor<n>.Economizer.StepperCommand map to the per-compressor
        // signal; "Compressor2.Economizer.StepperCommand" yields 2.
        if (logicalRole.StartsWith("Compressor", StringComparison.Ordinal) &&
            logicalRole.EndsWith(".Economizer.StepperCommand", StringComparison.Ordinal))
        {
            // Takes the text between prefix and suffix. NumberStyles.None rejects signs and
            // spaces, an empty middle fails to parse, and 0 is rejected below.
            string number = logicalRole["Compressor".Length..^".Economizer.StepperCommand".Length];
            if (int.TryParse(number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int compressorNumber) &&
                compressorNumber > 0)
            {
                return PlantSystemSignalIds.CompressorEconomizerStepperCommand(compressorNumber).Value;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the candidate's own disposition even when the replacement id comes from a saved
    /// decision.
    /// </summary>
    private static LegacyRouteMigrationEntry ToEntry(
        RouteCandidate candidate,
        LegacyRouteMigrationState state,
        string replacementId,
        string message) => new(
            candidate.RouteId,
            candidate.Fingerprint,
            candidate.RouteKind,
            candidate.SourceId,
            candidate.LegacyTarget,
            candidate.CanonicalSignalId,
            candidate.Disposition,
            state,
            replacementId,
            message);

    /// <summary>
    /// Builds a saved decision that records the candidate's current fingerprint.
    /// </summary>
    private static ProjectLegacyRouteMigrationDecision Decision(
        RouteCandidate candidate,
        LegacyRouteMigrationDisposition disposition,
        string replacementId,
        string reason,
        DateTime reviewedUtc) => new()
    {
        RouteId = candidate.RouteId,
        FingerprintSha256 = candidate.Fingerprint,
        RouteKind = candidate.RouteKind,
        SourceId = candidate.SourceId,
        LegacyTarget = candidate.LegacyTarget,
        Disposition = disposition,
        CanonicalSignalId = candidate.CanonicalSignalId,
        ReplacementId = replacementId,
        Reason = reason,
        ReviewedUtc = reviewedUtc
    };

    /// <summary>
    /// Field-by-field copy, so carried-forward decisions are new objects in the rebuilt list.
    /// </summary>
    private static ProjectLegacyRouteMigrationDecision CloneDecision(ProjectLegacyRouteMigrationDecision source) => new()
    {
        RouteId = source.RouteId,
        FingerprintSha256 = source.FingerprintSha256,
        RouteKind = source.RouteKind,
        SourceId = source.SourceId,
        LegacyTarget = source.LegacyTarget,
        Disposition = source.Disposition,
        CanonicalSignalId = source.CanonicalSignalId,
        ReplacementId = source.ReplacementId,
        Reason = source.Reason,
        ReviewedUtc = source.ReviewedUtc
    };

    /// <summary>
    /// Equal types match, and any two of signed, unsigned and floating point also match each other.
    /// </summary>
    private static bool CompatibleTypes(SystemPointDataType left, SystemPointDataType right) =>
        left == right || (IsNumeric(left) && IsNumeric(right));

    private static bool IsNumeric(SystemPointDataType type) =>
        type is SystemPointDataType.SignedInteger or SystemPointDataType.UnsignedInteger or SystemPointDataType.FloatingPoint;

    /// <summary>
    /// Treats each range as start up to start plus count, exclusive; 10 with 2 words and 11 with 1
    /// overlap, while 10 with 2 and 12 with 2 only touch.
    /// </summary>
    private static bool RangesOverlap(int left, int leftCount, int right, int rightCount) =>
        left < right + rightCount && right < left + leftCount;

    /// <summary>
    /// Depends only on kind and source id, so the id survives changes to the route's settings.
    /// </summary>
    private static string RouteId(LegacyRouteKind kind, string sourceId) =>
        "legacy-route-" + ShortHash($"{kind}|{sourceId}");

    /// <summary>
    /// First 16 hex characters of the fingerprint, which is 64 bits of the digest.
    /// </summary>
    private static string ShortHash(string value) => Fingerprint(value)[..16];

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, 64 characters long.
    /// </summary>
    private static string Fingerprint(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Replaces null sections and lists with empty ones, mutating the package; both public methods
    /// call it before reading.
    /// </summary>
    private static void Normalize(SystemIntegrationProjectPackage package)
    {
        package.LegacyRouteMigration ??= new ProjectLegacyRouteMigrationDefinition();
        package.LegacyRouteMigration.Decisions ??= [];
        package.EquipmentBindings ??= [];
        package.Protocol ??= new ProjectProtocolConfiguration();
        package.Protocol.Endpoints ??= [];
        package.Protocol.MapProfiles ??= [];
        package.PlantTopology ??= new ProjectPlantTopologyDefinition();
        package.PlantTopology.ProtocolAdapters ??= [];
        package.PlantTopology.IoRoleBindings ??= [];
        package.SystemModel ??= new ProjectSystemModelDefinition();
        package.SystemModel.Signals ??= [];
        package.SystemModel.CompatibilityAliases ??= [];
        package.Integration ??= new ProjectIntegrationDefinition();
        package.Integration.Graph ??= new VisualIntegrationGraphDocument();
    }

    /// <summary>
    /// One route's result. A null Disposition means unresolved, and Binding or Projection carries
    /// the staged change ApplyCandidate will make.
    /// </summary>
    private sealed record RouteCandidate(
        string RouteId,
        string Fingerprint,
        LegacyRouteKind RouteKind,
        string SourceId,
        string LegacyTarget,
        string CanonicalSignalId,
        LegacyRouteMigrationDisposition? Disposition,
        string ReplacementId,
        string Message,
        IReadOnlyList<VisualGraphNode> Nodes,
        ProjectEquipmentBindingDefinition? Binding = null,
        ProtocolCandidate? Projection = null);

    /// <summary>
    /// IsExisting marks an entry already in the profile, which ApplyCandidate does not add again.
    /// </summary>
    private sealed record ProtocolCandidate(
        ProjectProtocolEndpointDefinition Endpoint,
        ProjectProtocolMapProfileDefinition Profile,
        ProjectProtocolMapEntryDefinition Entry,
        bool IsExisting);
}
