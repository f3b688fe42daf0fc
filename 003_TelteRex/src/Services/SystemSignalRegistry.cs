/*
 * Keeps an in-memory catalog of system objects, signal definitions and legacy-point aliases,
 * together with the current state of each signal and the claims that decide who may write it.
 * ReplaceCatalog validates a whole incoming catalog first, then merges it into the existing maps,
 * keeping a signal's state only when the new definition stays compatible with the old one.
 * Non-command signals are written through TryPublish, optionally gated by a single producer claim.
 * Commands are written through TryWriteCommand, where only the highest-priority claimed writer may
 * write. Both paths end in PublishCore, which checks the value's runtime type and stamps a new
 * version. All shared maps and the version counter sit behind one lock, and snapshots are copied
 * out while that lock is held.
 */
using System.Collections.ObjectModel;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Owns per-signal publication state and selection.
/// </summary>
public sealed class SystemSignalRegistry
{
    /// <summary>
    /// Single lock guarding every map and the version counter. Each public instance member takes
    /// it. ResolveCommandWriter and PublishCore do not lock, so they must only be called while it
    /// is held.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// ReplaceCatalog adds or overwrites entries here and in the definition, state and alias maps
    /// but never removes any. An object left out of a later catalog therefore stays registered.
    /// </summary>
    private readonly Dictionary<SystemObjectId, SystemObjectDefinition> _objects = new();
    private readonly Dictionary<SystemSignalId, SystemSignalDefinition> _definitions = new();
    /// <summary>
    /// Holds one entry for every known definition, because ReplaceCatalog writes a state for each
    /// definition it stores. CreateSnapshot indexes this map directly on that assumption.
    /// </summary>
    private readonly Dictionary<SystemSignalId, SystemSignalState> _states = new();
    private readonly Dictionary<SystemPointId, SystemSignalCompatibilityAlias> _aliases = new();
    /// <summary>
    /// Current producer per signal; only signals with a single-active-producer policy and
    /// non-Consume access can hold an entry.
    /// </summary>
    private readonly Dictionary<SystemSignalId, string> _activeProducers = new();
    /// <summary>
    /// Writer id to priority, per command signal. An inner map is removed once it becomes empty, so
    /// a present key always means at least one claim.
    /// </summary>
    private readonly Dictionary<SystemSignalId, Dictionary<string, int>> _commandWriterClaims = new();
    /// <summary>
    /// Incremented once per catalog replacement and once per accepted publish or command write.
    /// Producer and writer claims do not change it.
    /// </summary>
    private long _systemVersion;

    public long SystemVersion
    {
        get
        {
            lock (_syncRoot)
            {
                return _systemVersion;
            }
        }
    }

    /// <summary>
    /// Merges rather than replaces. Validation runs on the incoming data only, outside the lock,
    /// and throws with every error collected. A rejected catalog therefore leaves the registry
    /// untouched.
    /// </summary>
    public void ReplaceCatalog(
        IEnumerable<SystemObjectDefinition> objects,
        IEnumerable<SystemSignalDefinition> definitions,
        IEnumerable<SystemSignalCompatibilityAlias>? aliases = null)
    {
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(definitions);

        // Each sequence is materialized once, so validation and application see the same items.
        var objectDefinitions = objects.ToArray();
        var signalDefinitions = definitions.ToArray();
        var aliasDefinitions = aliases?.ToArray() ?? Array.Empty<SystemSignalCompatibilityAlias>();
        var validationErrors = Validate(objectDefinitions, signalDefinitions, aliasDefinitions);
        if (validationErrors.Count > 0)
        {
            throw new SystemSignalCatalogValidationException(validationErrors);
        }

        lock (_syncRoot)
        {
            // The old definitions and states are copied before the loop overwrites _definitions.
            // The compatibility check must compare against the previous definition, not the one
            // just stored.
            var previousDefinitions = new Dictionary<SystemSignalId, SystemSignalDefinition>(_definitions);
            var previousStates = new Dictionary<SystemSignalId, SystemSignalState>(_states);

            foreach (var definition in objectDefinitions)
            {
                _objects[definition.Id] = definition;
            }

            // One timestamp and one version number are shared by every state written in this call.
            // The version advances even when the catalog holds no signals.
            var timestampUtc = DateTime.UtcNow;
            var systemVersion = ++_systemVersion;
            foreach (var definition in signalDefinitions)
            {
                _definitions[definition.Id] = definition;
                // A state survives only when the signal existed before and both definitions share
                // the data type and engineering dimension; it then keeps its value and only takes
                // the new version. For example, a floating-point signal whose unit changes within
                // the same dimension keeps its last value. A changed data type, a changed
                // dimension or a new signal gets a configuration-sourced state with a null value
                // and the default quality, and any existing claims are dropped.
                if (previousDefinitions.TryGetValue(definition.Id, out var previousDefinition)
                    && previousStates.TryGetValue(definition.Id, out var previousState)
                    && Compatible(previousDefinition, definition))
                {
                    _states[definition.Id] = previousState with { SystemVersion = systemVersion };
                }
                else
                {
                    _states[definition.Id] = new SystemSignalState(
                        definition.Id,
                        null,
                        definition.DefaultQuality,
                        SystemPointValueSource.Configuration,
                        "SystemSignalRegistry",
                        systemVersion,
                        timestampUtc);
                    _activeProducers.Remove(definition.Id);
                    _commandWriterClaims.Remove(definition.Id);
                }

                // Runs even for compatible signals, so a definition that no longer accepts a
                // producer loses its current owner.
                if (definition.Access == SystemSignalAccess.Consume
                    || definition.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer)
                {
                    _activeProducers.Remove(definition.Id);
                }

                // A signal that is no longer a command loses any writer claims it held.
                if (definition.Kind != SystemSignalKind.Command)
                {
                    _commandWriterClaims.Remove(definition.Id);
                }
            }

            // Validation guarantees one alias per legacy point within the incoming set. A later
            // catalog overwrites an earlier alias for the same point.
            foreach (var alias in aliasDefinitions)
            {
                _aliases[alias.LegacyPointId] = alias;
            }
        }
    }

    public bool TryGetDefinition(SystemSignalId signalId, out SystemSignalDefinition? definition)
    {
        lock (_syncRoot)
        {
            return _definitions.TryGetValue(signalId, out definition);
        }
    }

    public bool TryGetObjectDefinition(SystemObjectId objectId, out SystemObjectDefinition? definition)
    {
        lock (_syncRoot)
        {
            return _objects.TryGetValue(objectId, out definition);
        }
    }

    /// <summary>
    /// Resolves a stable role inside one selected structural scope without creating a new identity.
    /// Demo object names and layout are intentionally irrelevant to this lookup.
    /// </summary>
    public bool TryResolveLogicalRole(
        SystemObjectId scopeId,
        string logicalRole,
        out SystemSignalDefinition? definition,
        out string? diagnostic)
    {
        // Set first so that every failure path returns a null definition.
        definition = null;
        if (string.IsNullOrWhiteSpace(logicalRole))
        {
            diagnostic = "A logical System Signal role is required.";
            return false;
        }

        lock (_syncRoot)
        {
            if (!_objects.ContainsKey(scopeId))
            {
                diagnostic = $"Unknown System object scope '{scopeId}'.";
                return false;
            }

            // Builds the full subtree under the scope by repeating passes until a pass adds
            // nothing. For A, B (parent A) and C (parent B), the first pass adds B and possibly C,
            // and the final pass adds nothing. Because the set only grows, the loop ends even if
            // parent links form a cycle.
            var scopedObjects = new HashSet<SystemObjectId> { scopeId };
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var descendant in _objects.Values.Where(item => item.ParentId is { } parent && scopedObjects.Contains(parent)))
                {
                    changed |= scopedObjects.Add(descendant.Id);
                }
            }

            // Roles match ordinally. Validate only rejects a duplicate role under one owner, so
            // two owners inside the same subtree can still share a role. That case leads to the
            // ambiguity diagnostic below, which lists the ids in ordinal order so the text is
            // deterministic.
            var matches = _definitions.Values
                .Where(item => scopedObjects.Contains(item.OwnerId)
                    && string.Equals(item.LogicalRole, logicalRole, StringComparison.Ordinal))
                .OrderBy(item => item.Id.Value, StringComparer.Ordinal)
                .ToArray();

            if (matches.Length == 0)
            {
                diagnostic = $"System object scope '{scopeId}' has no signal with logical role '{logicalRole}'.";
                return false;
            }

            if (matches.Length > 1)
            {
                diagnostic = $"System object scope '{scopeId}' contains multiple signals with logical role '{logicalRole}': "
                    + string.Join(", ", matches.Select(item => item.Id.Value))
                    + ". Select a narrower System object.";
                return false;
            }

            definition = matches[0];
            diagnostic = null;
            return true;
        }
    }

    public bool TryGetState(SystemSignalId signalId, out SystemSignalState state)
    {
        lock (_syncRoot)
        {
            return _states.TryGetValue(signalId, out state!);
        }
    }

    public bool TryGetCompatibilityAlias(SystemPointId legacyPointId, out SystemSignalCompatibilityAlias alias)
    {
        lock (_syncRoot)
        {
            return _aliases.TryGetValue(legacyPointId, out alias!);
        }
    }

    /// <summary>
    /// The claim is idempotent for the current owner. It only considers access and producer policy,
    /// not the signal kind.
    /// </summary>
    public bool TryClaimProducer(SystemSignalId signalId, string producerId, out string? diagnostic)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(producerId);
        lock (_syncRoot)
        {
            if (!_definitions.TryGetValue(signalId, out var definition))
            {
                diagnostic = $"Unknown System Signal '{signalId}'.";
                return false;
            }

            if (definition.Access == SystemSignalAccess.Consume
                || definition.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer)
            {
                diagnostic = $"System Signal '{signalId}' does not accept a result producer.";
                return false;
            }

            if (_activeProducers.TryGetValue(signalId, out var existing)
                && !string.Equals(existing, producerId, StringComparison.Ordinal))
            {
                diagnostic = $"System Signal '{signalId}' is already produced by '{existing}'.";
                return false;
            }

            _activeProducers[signalId] = producerId;
            diagnostic = null;
            return true;
        }
    }

    /// <summary>
    /// Only the current owner can release the claim; a release by any other producer, or of an
    /// unclaimed signal, does nothing.
    /// </summary>
    public void ReleaseProducer(SystemSignalId signalId, string producerId)
    {
        lock (_syncRoot)
        {
            if (_activeProducers.TryGetValue(signalId, out var existing)
                && string.Equals(existing, producerId, StringComparison.Ordinal))
            {
                _activeProducers.Remove(signalId);
            }
        }
    }

    /// <summary>
    /// A writer re-claiming the same command replaces its priority. Two different writers may never
    /// hold equal priorities, whatever the policy. For example, with claims {A:5}, B at priority 5
    /// conflicts, while B at 7 is accepted and becomes the active writer.
    /// </summary>
    public bool TryClaimCommandWriter(SystemSignalId signalId, string writerId, int priority, out string? diagnostic)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writerId);
        lock (_syncRoot)
        {
            if (!_definitions.TryGetValue(signalId, out var definition))
            {
                diagnostic = $"Unknown System Signal '{signalId}'.";
                return false;
            }

            if (definition.Kind != SystemSignalKind.Command
                || definition.CommandPolicy == SystemCommandArbitrationPolicy.NotApplicable)
            {
                diagnostic = $"System Signal '{signalId}' is not an arbitrated command.";
                return false;
            }

            // The map is created lazily with ordinal, case-sensitive writer ids. The rejections
            // below need an existing claim, so a newly created map always receives this writer and
            // is never left empty.
            if (!_commandWriterClaims.TryGetValue(signalId, out var claims))
            {
                claims = new Dictionary<string, int>(StringComparer.Ordinal);
                _commandWriterClaims.Add(signalId, claims);
            }

            if (definition.CommandPolicy == SystemCommandArbitrationPolicy.SingleWriter
                && claims.Keys.Any(existing => !string.Equals(existing, writerId, StringComparison.Ordinal)))
            {
                diagnostic = $"Command '{signalId}' already has a writer; its policy permits only one.";
                return false;
            }

            // FirstOrDefault on key/value pairs yields a default pair with a null key when nothing
            // matches. Writer ids are checked to be non-blank, so an empty key here can only mean
            // "no conflict".
            var conflict = claims.FirstOrDefault(item =>
                item.Value == priority && !string.Equals(item.Key, writerId, StringComparison.Ordinal));
            if (!string.IsNullOrEmpty(conflict.Key))
            {
                diagnostic = $"Command '{signalId}' writer '{writerId}' conflicts with '{conflict.Key}' at priority {priority}.";
                return false;
            }

            claims[writerId] = priority;
            diagnostic = null;
            return true;
        }
    }

    /// <summary>
    /// Releasing a writer that holds no claim does nothing. Removing the emptied map keeps the
    /// invariant on _commandWriterClaims.
    /// </summary>
    public void ReleaseCommandWriter(SystemSignalId signalId, string writerId)
    {
        lock (_syncRoot)
        {
            if (!_commandWriterClaims.TryGetValue(signalId, out var claims))
            {
                return;
            }

            claims.Remove(writerId);
            if (claims.Count == 0)
            {
                _commandWriterClaims.Remove(signalId);
            }
        }
    }

    /// <summary>
    /// Holding a claim is not enough; only the writer that ResolveCommandWriter picks may write.
    /// </summary>
    public bool TryWriteCommand(
        SystemSignalId signalId,
        object? value,
        SystemPointQuality quality,
        SystemPointValueSource source,
        string writer,
        DateTime timestampUtc,
        out string? diagnostic)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writer);
        lock (_syncRoot)
        {
            if (!_definitions.TryGetValue(signalId, out var definition)
                || definition.Kind != SystemSignalKind.Command)
            {
                diagnostic = $"System Signal '{signalId}' is not a command.";
                return false;
            }

            // With claims {X:10, Y:20}, Y is active, so a write from X is rejected and the
            // diagnostic names Y.
            var activeWriter = ResolveCommandWriter(signalId);
            if (activeWriter is null || !string.Equals(activeWriter.WriterId, writer, StringComparison.Ordinal))
            {
                diagnostic = $"Writer '{writer}' does not own command '{signalId}'; active writer is '{activeWriter?.WriterId ?? "none"}'.";
                return false;
            }

            return PublishCore(definition, value, quality, source, writer, timestampUtc, out diagnostic);
        }
    }

    /// <summary>
    /// When requireProducerClaim is false, any non-blank writer may publish a non-command signal,
    /// whatever producer claim exists.
    /// </summary>
    public bool TryPublish(
        SystemSignalId signalId,
        object? value,
        SystemPointQuality quality,
        SystemPointValueSource source,
        string writer,
        DateTime timestampUtc,
        bool requireProducerClaim,
        out string? diagnostic)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(writer);
        lock (_syncRoot)
        {
            if (!_definitions.TryGetValue(signalId, out var definition))
            {
                diagnostic = $"Unknown System Signal '{signalId}'.";
                return false;
            }

            // Physical or external observations cannot create a command wishlist; they must use explicit command arbitration.
            if (definition.Kind == SystemSignalKind.Command)
            {
                diagnostic = $"Command '{signalId}' must be written through command arbitration.";
                return false;
            }

            // A claim is required here only at the caller's request. When required, the writer
            // must match the recorded owner exactly under ordinal comparison, and an unclaimed
            // signal always fails.
            if (requireProducerClaim
                && (!_activeProducers.TryGetValue(signalId, out var owner)
                    || !string.Equals(owner, writer, StringComparison.Ordinal)))
            {
                diagnostic = $"Writer '{writer}' does not own System Signal '{signalId}'.";
                return false;
            }

            return PublishCore(definition, value, quality, source, writer, timestampUtc, out diagnostic);
        }
    }

    /// <summary>
    /// Everything is gathered under one lock, so the version, states, producers and active writers
    /// describe a single moment. Collections are sorted ordinally by id, which gives the same order
    /// on every call. Active writers are resolved per command with the same rule TryWriteCommand
    /// uses.
    /// </summary>
    public SystemSignalSnapshot CreateSnapshot()
    {
        lock (_syncRoot)
        {
            var writerSnapshot = _commandWriterClaims.Keys
                .Select(id => (Id: id, Writer: ResolveCommandWriter(id)))
                .Where(item => item.Writer is not null)
                .ToDictionary(item => item.Id, item => item.Writer!);
            return new SystemSignalSnapshot(
                _systemVersion,
                DateTime.UtcNow,
                Array.AsReadOnly(_objects.Values.OrderBy(item => item.Id.Value, StringComparer.Ordinal).ToArray()),
                Array.AsReadOnly(_definitions.Values.OrderBy(item => item.Id.Value, StringComparer.Ordinal)
                    .Select(definition => new SystemSignalSnapshotEntry(definition, _states[definition.Id])).ToArray()),
                Array.AsReadOnly(_aliases.Values.OrderBy(item => item.LegacyPointId.Value, StringComparer.Ordinal).ToArray()),
                new ReadOnlyDictionary<SystemSignalId, string>(new Dictionary<SystemSignalId, string>(_activeProducers)),
                new ReadOnlyDictionary<SystemSignalId, SystemSignalCommandWriter>(writerSnapshot));
        }
    }

    /// <summary>
    /// Both the outer and the inner maps are copied, so later claims or releases do not show
    /// through the returned dictionaries.
    /// </summary>
    public IReadOnlyDictionary<SystemSignalId, IReadOnlyDictionary<string, int>> CreateCommandWriterClaimsSnapshot()
    {
        lock (_syncRoot)
        {
            return new ReadOnlyDictionary<SystemSignalId, IReadOnlyDictionary<string, int>>(
                _commandWriterClaims.ToDictionary(
                    item => item.Key,
                    item => (IReadOnlyDictionary<string, int>)new ReadOnlyDictionary<string, int>(
                        new Dictionary<string, int>(item.Value, StringComparer.Ordinal))));
        }
    }

    /// <summary>
    /// A static, pure check that gathers every error instead of stopping at the first one.
    /// References are checked only against the incoming collections, so parents, owners and alias
    /// targets must be part of the same catalog even if the registry already knows them.
    /// </summary>
    public static IReadOnlyList<string> Validate(
        IReadOnlyCollection<SystemObjectDefinition> objects,
        IReadOnlyCollection<SystemSignalDefinition> definitions,
        IReadOnlyCollection<SystemSignalCompatibilityAlias> aliases)
    {
        var errors = new List<string>();
        foreach (var duplicate in objects.GroupBy(item => item.Id).Where(group => group.Count() > 1))
        {
            errors.Add($"Duplicate System object ID '{duplicate.Key}'.");
        }

        foreach (var duplicate in definitions.GroupBy(item => item.Id).Where(group => group.Count() > 1))
        {
            errors.Add($"Duplicate System Signal ID '{duplicate.Key}'.");
        }

        // Blank roles are skipped. Duplicates count only under the same owner, because the (owner,
        // role) tuple compares strings ordinally.
        foreach (var duplicate in definitions
            .Where(item => !string.IsNullOrWhiteSpace(item.LogicalRole))
            .GroupBy(item => (item.OwnerId, item.LogicalRole))
            .Where(group => group.Count() > 1))
        {
            errors.Add($"System object '{duplicate.Key.OwnerId}' has duplicate logical role '{duplicate.Key.LogicalRole}'.");
        }

        foreach (var duplicate in aliases.GroupBy(item => item.LegacyPointId).Where(group => group.Count() > 1))
        {
            errors.Add($"Legacy point '{duplicate.Key}' has more than one compatibility alias.");
        }

        var objectIds = objects.Select(item => item.Id).ToHashSet();
        var signalIds = definitions.Select(item => item.Id).ToHashSet();

        foreach (var objectDefinition in objects)
        {
            // ParentId is nullable, so root objects with no parent pass this check.
            if (objectDefinition.ParentId is not null && !objectIds.Contains(objectDefinition.ParentId.Value))
            {
                errors.Add($"System object '{objectDefinition.Id}' refers to missing parent '{objectDefinition.ParentId}'.");
            }
        }

        foreach (var definition in definitions)
        {
            if (!objectIds.Contains(definition.OwnerId))
            {
                errors.Add($"System Signal '{definition.Id}' refers to missing owner '{definition.OwnerId}'.");
            }

            if (!string.IsNullOrWhiteSpace(definition.LogicalRole))
            {
                try
                {
                    // The identity rules throw ArgumentException. Its message is turned into a
                    // catalog error so that validation continues.
                    StableIdentity.Validate(definition.LogicalRole, nameof(SystemSignalDefinition.LogicalRole));
                }
                catch (ArgumentException ex)
                {
                    errors.Add($"System Signal '{definition.Id}' has invalid logical role: {ex.Message}");
                }
            }

            // Compatible reads EngineeringUnit.Dimension during ReplaceCatalog, so a definition
            // without a unit would fail there.
            if (definition.EngineeringUnit is null)
            {
                errors.Add($"System Signal '{definition.Id}' is missing engineering-unit metadata.");
            }

            // A command can be consumed or written but never publish-only, and it must name an
            // arbitration policy. Non-commands must not name one, which TryClaimCommandWriter
            // relies on.
            if (definition.Kind == SystemSignalKind.Command
                && definition.Access == SystemSignalAccess.Publish)
            {
                errors.Add($"Command '{definition.Id}' cannot be publish-only.");
            }

            if (definition.Kind == SystemSignalKind.Command
                && definition.CommandPolicy == SystemCommandArbitrationPolicy.NotApplicable)
            {
                errors.Add($"Command '{definition.Id}' requires an arbitration policy.");
            }

            if (definition.Kind != SystemSignalKind.Command
                && definition.CommandPolicy != SystemCommandArbitrationPolicy.NotApplicable)
            {
                errors.Add($"Non-command System Signal '{definition.Id}' cannot declare command arbitration.");
            }

            // Calculated results must be claimable through TryClaimProducer, which accepts only
            // this access and policy combination.
            if (definition.Kind == SystemSignalKind.CalculatedResult)
            {
                if (definition.Access == SystemSignalAccess.Consume
                    || definition.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer)
                {
                    errors.Add($"Calculated System Result '{definition.Id}' must publish through one active producer.");
                }
            }
        }

        foreach (var alias in aliases)
        {
            if (!signalIds.Contains(alias.SignalId))
            {
                errors.Add($"Compatibility alias '{alias.LegacyPointId}' refers to missing System Signal '{alias.SignalId}'.");
            }
        }

        return errors.AsReadOnly();
    }

    /// <summary>
    /// Version 1 changes only consumer/display compatibility. Data type or engineering
    /// dimension changes reset to input-owned defaults instead of reinterpreting history.
    /// </summary>
    private static bool Compatible(SystemSignalDefinition previous, SystemSignalDefinition current)
        => previous.DataType == current.DataType
            && string.Equals(previous.EngineeringUnit.Dimension, current.EngineeringUnit.Dimension, StringComparison.Ordinal);

    /// <summary>
    /// The caller must hold the lock. The highest priority wins, and ties go to the ordinally first
    /// writer id. Equal priorities are rejected when claimed, so that tie-break only keeps the
    /// result deterministic.
    /// </summary>
    private SystemSignalCommandWriter? ResolveCommandWriter(SystemSignalId signalId)
    {
        if (!_commandWriterClaims.TryGetValue(signalId, out var claims))
        {
            return null;
        }

        return claims
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => new SystemSignalCommandWriter(item.Key, item.Value))
            .FirstOrDefault();
    }

    /// <summary>
    /// The caller must hold the lock. The version advances only after both value checks pass, so a
    /// rejected write leaves state and version unchanged.
    /// </summary>
    private bool PublishCore(
        SystemSignalDefinition definition,
        object? value,
        SystemPointQuality quality,
        SystemPointValueSource source,
        string writer,
        DateTime timestampUtc,
        out string? diagnostic)
    {
        // A null value is accepted only with a quality other than Good.
        if (value is null && quality == SystemPointQuality.Good)
        {
            diagnostic = $"Value for System Signal '{definition.Id}' is not compatible with {definition.DataType}.";
            return false;
        }

        // Do not coerce protocol/model values at this foundation boundary. The accepted
        // shape set prevents a malformed adapter payload from becoming a trusted snapshot.
        if (value is not null && !IsCompatibleValue(definition.DataType, value))
        {
            diagnostic = $"Value for System Signal '{definition.Id}' is not compatible with {definition.DataType}.";
            return false;
        }

        // A timestamp of Local or Unspecified kind goes through ToUniversalTime, which treats
        // Unspecified as local time.
        var systemVersion = ++_systemVersion;
        _states[definition.Id] = new SystemSignalState(
            definition.Id,
            value,
            quality,
            source,
            writer,
            systemVersion,
            timestampUtc.Kind == DateTimeKind.Utc ? timestampUtc : timestampUtc.ToUniversalTime());

        diagnostic = null;
        return true;
    }

    /// <summary>
    /// The check is on exact runtime types, with no conversion. An int 5 is rejected for an
    /// UnsignedInteger signal but accepted for FloatingPoint, which takes any integral or floating
    /// numeric type. Enumeration also accepts Enum values and strings. Any data type not listed is
    /// rejected.
    /// </summary>
    private static bool IsCompatibleValue(SystemPointDataType dataType, object value)
        => dataType switch
        {
            SystemPointDataType.Boolean => value is bool,
            SystemPointDataType.SignedInteger => value is sbyte or short or int or long,
            SystemPointDataType.UnsignedInteger => value is byte or ushort or uint or ulong,
            SystemPointDataType.FloatingPoint => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal,
            SystemPointDataType.Enumeration => value is Enum or string or byte or sbyte or short or ushort or int or uint or long or ulong,
            SystemPointDataType.Bitfield => value is byte or sbyte or short or ushort or int or uint or long or ulong,
            _ => false
        };
}
