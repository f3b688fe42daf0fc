/*
 * Checks a protocol configuration of channels, map profiles and endpoints, and compiles it into a
 * projection plan. A registry-independent pass checks the catalog first. Each enabled endpoint on
 * a server channel is then expanded against its map profile, and every enabled entry becomes a
 * projection bound to a System Signal, an equipment point or a template value. A final pass looks
 * across all endpoints for conflicting writers. Every check adds an Error diagnostic instead of
 * throwing, and any diagnostic turns the result into a failure with no plan. Otherwise the plan
 * carries projections split by flow and sorted, plus a SHA-256 signature of the configuration.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Compiles Modbus endpoint maps into a validated projection plan.
/// </summary>
public sealed class ProtocolProjectionCompiler
{
    /// <summary>
    /// Upper bound for each of an endpoint's three table sizes, checked in ValidateCatalog; 65,536
    /// is the full 16-bit Modbus address space, offsets 0 to 65535.
    /// </summary>
    private const int MaximumRegisterCount = 65_536;
    /// <summary>
    /// Required registry for System objects and signals. It resolves endpoint object scopes,
    /// logical roles, absolute signal IDs and fan-bank owners.
    /// </summary>
    private readonly SystemSignalRegistry _signals;
    /// <summary>
    /// Optional equipment catalog. When it is null, any profile that lists compatible equipment
    /// profiles, and any entry that uses an equipment point role, fails with a diagnostic instead
    /// of compiling.
    /// </summary>
    private readonly SystemPointRegistry? _points;

    /// <summary>
    /// Only the signal registry is required; leaving out the point registry still allows compiling
    /// configurations that never touch equipment devices.
    /// </summary>
    public ProtocolProjectionCompiler(SystemSignalRegistry signals, SystemPointRegistry? points = null)
    {
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _points = points;
    }

    /// <summary>
    /// Compile order matters: catalog checks, then per-endpoint expansion, then cross-endpoint
    /// checks, and a plan is built only after all three have run. Because every diagnostic here is
    /// built by Error, a successful result always carries an empty diagnostics list.
    /// </summary>
    public ProtocolProjectionCompileResult Compile(ProtocolConfigurationDefinition configuration)
    {
        // A null configuration throws; every other problem becomes a diagnostic.
        ArgumentNullException.ThrowIfNull(configuration);
        var diagnostics = new List<ProtocolProjectionDiagnostic>();
        ValidateCatalog(configuration, diagnostics);
        // Duplicate channel or profile IDs keep the first item. ValidateCatalog has already
        // reported the duplicate as an error, so such a run still fails.
        var channels = configuration.Channels.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        var profiles = configuration.MapProfiles.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        var projections = new List<CompiledProtocolProjection>();
        // Disabled endpoints are skipped here and are also left out of the plan's endpoint list.
        foreach (var endpoint in configuration.Endpoints.Where(item => item.Enabled))
        {
            // A dangling channel or profile reference was already reported by ValidateCatalog, so
            // the endpoint is skipped silently rather than reported twice.
            if (!channels.TryGetValue(endpoint.ChannelId, out var channel)
                || !profiles.TryGetValue(endpoint.MapProfileId, out var profile))
            {
                continue;
            }
            // Only server channels are expanded. ValidateCatalog reports enabled endpoints on
            // other modes as ClientEndpointRuntimeUnsupported, so skipping them cannot yield a
            // successful plan.
            if (channel.Mode != ProtocolChannelMode.Server)
            {
                continue;
            }
            // A failed object scope or equipment check stops this endpoint's entries from being
            // compiled, which avoids a cascade of role-resolution errors.
            if (!ValidateEndpointTarget(endpoint, profile, diagnostics))
            {
                continue;
            }
            // Disabled entries are never compiled; their selector and overlap rules were checked
            // in ValidateCatalog.
            foreach (var entry in profile.Entries.Where(item => item.Enabled))
            {
                ValidateAndCompile(endpoint, profile, entry, diagnostics, projections);
            }
        }
        // Runs only after every endpoint has been expanded. One profile shared by several
        // endpoints can make them target the same signal or point, and that is visible only across
        // the whole list.
        ValidateExpandedTopology(projections, diagnostics);
        // Any error discards the projections built so far; a partial plan is never returned.
        if (diagnostics.Any(item => item.Severity == ProtocolProjectionDiagnosticSeverity.Error))
        {
            return new ProtocolProjectionCompileResult(false, null, diagnostics.AsReadOnly());
        }
        // Ingress projections are sorted by endpoint ID (ordinal), then by table enum value, then
        // by register offset, so the plan order does not depend on configuration order.
        var orderedProjections = projections
            .Where(item => item.Entry.Flow == ProtocolProjectionFlow.Ingress)
            .OrderBy(item => item.Endpoint.Id.Value, StringComparer.Ordinal)
            .ThenBy(item => item.Entry.Table)
            .ThenBy(item => item.Entry.RegisterOffset)
            .ToArray();
        // Egress projections get the same ordering in a separate array, so consumers can handle
        // each direction independently.
        var egressProjections = projections
            .Where(item => item.Entry.Flow == ProtocolProjectionFlow.Egress)
            .OrderBy(item => item.Endpoint.Id.Value, StringComparer.Ordinal)
            .ThenBy(item => item.Entry.Table)
            .ThenBy(item => item.Entry.RegisterOffset)
            .ToArray();
        // The signature is hashed from configuration and projection content only; the UTC
        // timestamp is kept outside it, so recompiling an unchanged configuration against
        // unchanged registries gives the same signature. All channels are carried, including
        // channels without enabled endpoints.
        var plan = new CompiledProtocolProjectionPlan(
            ComputeSignature(configuration, projections),
            DateTime.UtcNow,
            Array.AsReadOnly(configuration.Channels.OrderBy(item => item.Id.Value, StringComparer.Ordinal).ToArray()),
            Array.AsReadOnly(configuration.Endpoints.Where(item => item.Enabled)
                .OrderBy(item => item.Id.Value, StringComparer.Ordinal).ToArray()),
            Array.AsReadOnly(orderedProjections),
            Array.AsReadOnly(egressProjections));
        return new ProtocolProjectionCompileResult(true, plan, diagnostics.AsReadOnly());
    }

    /// <summary>
    /// Checks that an endpoint satisfies its profile's System object scope and equipment
    /// compatibility requirements. The object checks form one if/else chain, so at most one object
    /// error is reported. The equipment checks then run anyway and return false at their first
    /// failure.
    /// </summary>
    private bool ValidateEndpointTarget(
        ProtocolEndpointDefinition endpoint,
        ProtocolMapProfileDefinition profile,
        ICollection<ProtocolProjectionDiagnostic> diagnostics)
    {
        var valid = true;
        // Filled by TryGetObjectDefinition in the second condition. The third branch can only be
        // reached after that lookup succeeded, which is why it may dereference the object.
        TelteRex.Models.SystemObjectDefinition? expectedObject = null;
        // A profile that names a target object kind needs the endpoint to name the object it
        // serves.
        if (profile.TargetSystemObjectKind is not null && endpoint.SystemObjectId is null)
        {
            diagnostics.Add(Error(
                "MissingEndpointSystemObject",
                $"Endpoint '{endpoint.Id}' map profile '{profile.Id}' requires a {profile.TargetSystemObjectKind.Value} System object.",
                endpoint.Id.Value));
            valid = false;
        }
        else if (profile.TargetSystemObjectKind is not null
            && endpoint.SystemObjectId is TelteRex.Models.SystemObjectId objectId
            && !_signals.TryGetObjectDefinition(objectId, out expectedObject))
        {
            diagnostics.Add(Error(
                "UnknownEndpointSystemObject",
                $"Endpoint '{endpoint.Id}' refers to unknown System object '{endpoint.SystemObjectId.Value}'.",
                endpoint.Id.Value));
            valid = false;
        }
        else if (profile.TargetSystemObjectKind is not null
            && expectedObject!.Kind != profile.TargetSystemObjectKind.Value)
        {
            diagnostics.Add(Error(
                    "MapTargetKindMismatch",
                    $"Endpoint '{endpoint.Id}' map profile '{profile.Id}' requires " +
                    $"{profile.TargetSystemObjectKind.Value}, " +
                    $"but System object '{expectedObject.Id}' is {expectedObject.Kind}.",
                    endpoint.Id.Value));
            valid = false;
        }

        // A null or empty compatibility list means the profile accepts any equipment, or none at
        // all; only the object checks above then decide.
        var compatibleProfiles = profile.CompatibleEquipmentProfiles ?? [];
        if (compatibleProfiles.Count == 0)
        {
            return valid;
        }
        // Once compatibility is declared, the endpoint must name the equipment device that owns
        // it.
        if (endpoint.EquipmentDeviceId is not TelteRex.Models.SystemDeviceId equipmentDeviceId)
        {
            diagnostics.Add(Error(
                "MissingEndpointEquipmentDevice",
                $"Endpoint '{endpoint.Id}' map profile '{profile.Id}' requires a compatible equipment owner.",
                endpoint.Id.Value));
            return false;
        }
        // A missing point registry is reported the same way as a device the registry does not
        // know.
        if (_points is null || !_points.TryGetDevice(equipmentDeviceId, out var equipmentDevice))
        {
            diagnostics.Add(Error(
                "UnknownEndpointEquipmentDevice",
                $"Endpoint '{endpoint.Id}' refers to unavailable equipment device '{endpoint.EquipmentDeviceId.Value}'.",
                endpoint.Id.Value));
            return false;
        }
        // Compatibility is judged on the device's equipment profile, so a device without one
        // cannot match.
        if (equipmentDevice.EquipmentProfile is null)
        {
            diagnostics.Add(Error(
                "MissingEndpointEquipmentProfile",
                $"Endpoint '{endpoint.Id}' equipment '{equipmentDevice.Id}' has no versioned equipment profile.",
                endpoint.Id.Value));
            return false;
        }
        // Passing needs only one contract to accept the device's profile; the revision bounds
        // applied are those checked in ValidateCatalog.
        if (!compatibleProfiles.Any(item => item.Accepts(equipmentDevice.EquipmentProfile)))
        {
            diagnostics.Add(Error(
                "IncompatibleEndpointEquipmentProfile",
                $"Endpoint '{endpoint.Id}' map profile '{profile.Id}' is not compatible with equipment profile '{equipmentDevice.EquipmentProfile}'.",
                endpoint.Id.Value));
            return false;
        }
        return valid;
    }

    /// <summary>
    /// Checks the configuration as written, before any registry lookups or endpoint expansion. It
    /// covers duplicate IDs, enum values outside their definitions, dangling references, table
    /// sizes, unit IDs, transport bindings, profile contracts, entry selectors and register
    /// overlaps. Every problem found is collected instead of stopping at the first, so one compile
    /// reports them all.
    /// </summary>
    private static void ValidateCatalog(
        ProtocolConfigurationDefinition configuration,
        ICollection<ProtocolProjectionDiagnostic> diagnostics)
    {
        // Grouping on Id reports each duplicated ID once, however many copies it has.
        foreach (var duplicate in configuration.Channels.GroupBy(item => item.Id).Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("DuplicateProtocolChannel", $"Protocol channel '{duplicate.Key}' is duplicated."));
        }

        foreach (var duplicate in configuration.MapProfiles.GroupBy(item => item.Id).Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("DuplicateMapProfile", $"Protocol map profile '{duplicate.Key}' is duplicated."));
        }

        foreach (var duplicate in configuration.Endpoints.GroupBy(item => item.Id).Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error("DuplicateProtocolEndpoint", $"Protocol endpoint '{duplicate.Key}' is duplicated."));
        }

        foreach (var channel in configuration.Channels)
        {
            // Enum.IsDefined rejects numeric values that lie outside the declared enum members,
            // which a plain cast or deserialization would accept.
            if (!Enum.IsDefined(channel.Protocol) || !Enum.IsDefined(channel.Mode))
            {
                diagnostics.Add(Error(
                    "InvalidProtocolChannelKind",
                    $"Protocol channel '{channel.Id}' has an unsupported protocol or mode."));
            }
        }

        var channelIds = configuration.Channels.Select(item => item.Id).ToHashSet();
        var profileIds = configuration.MapProfiles.Select(item => item.Id).ToHashSet();
        // Lookup keyed by channel ID with the first duplicate winning, used for the mode, protocol
        // and transport checks below.
        var channels = configuration.Channels.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        foreach (var endpoint in configuration.Endpoints)
        {
            if (!channelIds.Contains(endpoint.ChannelId))
            {
                diagnostics.Add(Error(
                    "UnknownEndpointChannel",
                    $"Protocol endpoint '{endpoint.Id}' refers to unknown channel '{endpoint.ChannelId}'.",
                    endpoint.Id.Value));
            }
            if (!profileIds.Contains(endpoint.MapProfileId))
            {
                diagnostics.Add(Error(
                    "UnknownEndpointMapProfile",
                    $"Protocol endpoint '{endpoint.Id}' refers to unknown map profile '{endpoint.MapProfileId}'.",
                    endpoint.Id.Value));
            }
            // Each table size must lie between 0 and 65536 and at least one must be non-zero.
            // Example: sizes (0, 0, 0) fail and (10, 0, 0) pass. A negative size fails even if the
            // sum is positive.
            if (endpoint.HoldingRegisterCount is < 0 or > MaximumRegisterCount
                || endpoint.InputRegisterCount is < 0 or > MaximumRegisterCount
                || endpoint.CoilCount is < 0 or > MaximumRegisterCount
                || endpoint.HoldingRegisterCount + endpoint.InputRegisterCount + endpoint.CoilCount == 0)
            {
                diagnostics.Add(Error(
                    "InvalidEndpointRegisterCount",
                    $"Protocol endpoint '{endpoint.Id}' requires 1..{MaximumRegisterCount} registers in at least one table.",
                    endpoint.Id.Value));
            }
            // Only enabled endpoints on non-server channels are flagged, so disabled client
            // endpoints can stay in the configuration.
            if (endpoint.Enabled && channels.TryGetValue(endpoint.ChannelId, out var serverChannel)
                && serverChannel.Mode != ProtocolChannelMode.Server)
            {
                diagnostics.Add(Error(
                    "ClientEndpointRuntimeUnsupported",
                    $"Endpoint '{endpoint.Id}' uses client channel '{serverChannel.Id}'. " +
                    "This slice supports independent server images only.",
                    endpoint.Id.Value));
            }
            if (endpoint.Enabled
                && channels.TryGetValue(endpoint.ChannelId, out var rtuChannel)
                && rtuChannel.Protocol == ProtocolKind.ModbusRtu
                && (endpoint.UnitId is 0 or > 247))
            {
                diagnostics.Add(Error(
                    "InvalidRtuUnitId",
                    $"Modbus RTU endpoint '{endpoint.Id}' requires Unit ID 1..247.",
                    endpoint.Id.Value));
            }
        }

        // The anonymous-type key compares ChannelId and UnitId by value, so two enabled endpoints
        // on one channel with the same unit ID collide. A disabled endpoint never does.
        foreach (var duplicate in configuration.Endpoints
            .Where(item => item.Enabled)
            .GroupBy(item => new { item.ChannelId, item.UnitId })
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error(
                "DuplicateEndpointUnitId",
                $"Channel '{duplicate.Key.ChannelId}' contains duplicate endpoint Unit ID {duplicate.Key.UnitId}."));
        }

        // Collects the parsed transports of auto-start channels so that two channels trying to
        // claim the same binding can be caught before runtime.
        var tcpBindings = new List<(ProtocolChannelDefinition Channel, ProtocolServerTransportOptions Options)>();
        // Only channels used by at least one enabled endpoint are parsed, each once thanks to
        // Distinct; unused channels are not checked for transport settings.
        foreach (var channelId in configuration.Endpoints
                     .Where(item => item.Enabled)
                     .Select(item => item.ChannelId)
                     .Distinct())
        {
            if (!channels.TryGetValue(channelId, out var channel))
            {
                continue;
            }
            // The parser's own error text is preferred, with a generic message as fallback when it
            // returns none.
            if (!ProtocolTransportSettingsParser.TryParse(
                    channel,
                    out var transport,
                    out var error))
            {
                diagnostics.Add(Error(
                    "InvalidProtocolTransport",
                    error ?? $"Protocol channel '{channel.Id}' has invalid transport settings."));
                continue;
            }
            // Channels that do not start on their own are left out of the binding check, so they
            // may share a binding key.
            if (transport.AutoStart)
            {
                tcpBindings.Add((channel, transport));
            }
        }

        // Binding keys are compared case-insensitively, so keys differing only in letter case
        // count as the same binding.
        foreach (var duplicate in tcpBindings.GroupBy(item => item.Options.BindingKey,
            StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add(Error(
                "DuplicateProtocolTransportBinding",
                $"Protocol channels {string.Join(", ", duplicate.Select(item => $"'{item.Channel.Id}'"))} " +
                $"share transport binding '{duplicate.Key}'."));
        }

        foreach (var profile in configuration.MapProfiles)
        {
            // Revision must be at least 1.
            if (profile.Revision < 1)
            {
                diagnostics.Add(Error(
                    "InvalidMapProfileRevision",
                    $"Protocol map profile '{profile.Id}' requires revision 1 or later."));
            }
            if (profile.TargetSystemObjectKind is not null
                && !Enum.IsDefined(profile.TargetSystemObjectKind.Value))
            {
                diagnostics.Add(Error(
                    "InvalidMapTargetSystemObjectKind",
                    $"Protocol map profile '{profile.Id}' declares an unsupported target System object kind."));
            }
            var compatibleProfiles = profile.CompatibleEquipmentProfiles ?? [];
            // Each equipment profile may appear once per map profile.
            foreach (var duplicateProfile in compatibleProfiles.GroupBy(item => item.ProfileId)
                         .Where(group => group.Count() > 1))
            {
                diagnostics.Add(Error(
                    "DuplicateCompatibleEquipmentProfile",
                    $"Protocol map profile '{profile.Id}' declares equipment profile '{duplicateProfile.Key}' more than once."));
            }
            foreach (var contract in compatibleProfiles)
            {
                // The minimum revision must be at least 1. When the maximum is null, the lifted
                // comparison is false, so an open-ended range passes. Example: min 2, max 1 fails;
                // min 2, max null passes.
                if (contract.MinimumRevision < 1
                    || contract.MaximumRevision < contract.MinimumRevision)
                {
                    diagnostics.Add(Error(
                        "InvalidCompatibleEquipmentProfileRevision",
                        $"Protocol map profile '{profile.Id}' has an invalid revision range for equipment profile '{contract.ProfileId}'."));
                }
            }
            // Entry IDs are plain strings compared ordinally, so IDs that differ only in letter
            // case are distinct.
            foreach (var duplicate in profile.Entries.GroupBy(item => item.Id, StringComparer.Ordinal).Where(group => group.Count() > 1))
            {
                diagnostics.Add(Error("DuplicateMapEntry", $"Protocol map profile '{profile.Id}' contains duplicate entry '{duplicate.Key}'.", entryId: duplicate.Key));
            }
            foreach (var entry in profile.Entries)
            {
                // StableIdentity.Validate reports a bad identifier by throwing ArgumentException.
                // Its message becomes the diagnostic, and checking of this entry continues.
                try
                {
                    StableIdentity.Validate(entry.Id, nameof(ProtocolMapEntryDefinition.Id));
                }
                catch (ArgumentException exception)
                {
                    diagnostics.Add(Error("InvalidMapEntryId", exception.Message, entryId: entry.Id));
                }
                if (!Enum.IsDefined(entry.Flow) || !Enum.IsDefined(entry.Table) || !Enum.IsDefined(entry.ValueType)
                    || !Enum.IsDefined(entry.ByteOrder) || !Enum.IsDefined(entry.WordOrder)
                    || !Enum.IsDefined(entry.Codec.Kind) || !Enum.IsDefined(entry.Access)
                    || !Enum.IsDefined(entry.ValueSource))
                {
                    diagnostics.Add(Error("InvalidMapEntryEncoding",
                        $"Protocol map entry '{entry.Id}' contains an unsupported flow, table, value type, order, codec, or access value.",
                        entryId: entry.Id));
                }
                // Every entry, template ones included, must declare unit ID and dimension;
                // ValidateAndCompile later compares this dimension with the target's unit.
                if (string.IsNullOrWhiteSpace(entry.EngineeringUnit.Id)
                    || string.IsNullOrWhiteSpace(entry.EngineeringUnit.Dimension))
                {
                    diagnostics.Add(Error("MissingProjectionUnit",
                        $"Protocol map entry '{entry.Id}' requires engineering unit and dimension metadata.",
                        entryId: entry.Id));
                }
                // The three selectors are counted by non-blank text. A target entry picks its
                // value through exactly one of them.
                var hasSignalId = !string.IsNullOrWhiteSpace(entry.SignalId.Value);
                var hasLogicalRole = !string.IsNullOrWhiteSpace(entry.SignalRole);
                var hasEquipmentRole = !string.IsNullOrWhiteSpace(entry.EquipmentPointRole);
                var selectorCount = (hasSignalId ? 1 : 0) + (hasLogicalRole ? 1 : 0)
                    + (hasEquipmentRole ? 1 : 0);
                // Because && binds tighter than ||, this reads: an enabled target entry needs
                // exactly one selector, and a disabled one may have zero or one. Example: an
                // enabled entry with both SignalId and SignalRole set (count 2) fails, and a
                // disabled entry with none set (count 0) passes.
                if (entry.ValueSource == ProtocolMapEntryValueSource.Target
                    && (entry.Enabled && selectorCount != 1 || !entry.Enabled && selectorCount > 1))
                {
                    diagnostics.Add(Error("InvalidProjectionSignalSelector",
                        $"Enabled target map entry '{entry.Id}' requires exactly one absolute " +
                        "System Signal ID, logical signal role, or equipment point role; a disabled row may remain unassigned.",
                        entryId: entry.Id));
                }
                else if (entry.ValueSource != ProtocolMapEntryValueSource.Target && selectorCount != 0)
                {
                    diagnostics.Add(Error("InvalidTemplateValueSelector",
                        $"Template-value entry '{entry.Id}' cannot also select a System Signal or equipment point.",
                        entryId: entry.Id));
                }
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Constant
                         && (entry.ConstantValue is null || !double.IsFinite(entry.ConstantValue.Value)))
                {
                    diagnostics.Add(Error("InvalidTemplateConstant",
                        $"Constant template entry '{entry.Id}' requires a finite constant value.",
                        entryId: entry.Id));
                }
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && hasLogicalRole)
                {
                    try { StableIdentity.Validate(entry.SignalRole!, nameof(ProtocolMapEntryDefinition.SignalRole)); }
                    catch (ArgumentException exception)
                    {
                        diagnostics.Add(Error("InvalidProjectionSignalRole", exception.Message, entryId: entry.Id));
                    }
                }
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && hasEquipmentRole)
                {
                    try { StableIdentity.Validate(entry.EquipmentPointRole!, nameof(ProtocolMapEntryDefinition.EquipmentPointRole)); }
                    catch (ArgumentException exception)
                    {
                        diagnostics.Add(Error("InvalidProjectionEquipmentPointRole", exception.Message, entryId: entry.Id));
                    }
                }
                // The pattern reads as (Constant or EndpointUnitId) and then the flow/access
                // condition. These values exist only on the server side, so they may only be
                // published outward as read-only. RegisterOnly entries are not limited here.
                if (entry.ValueSource is ProtocolMapEntryValueSource.Constant
                    or ProtocolMapEntryValueSource.EndpointUnitId
                    && (entry.Flow != ProtocolProjectionFlow.Egress || entry.Access != ProtocolProjectionAccess.Read))
                {
                    diagnostics.Add(Error("InvalidTemplateValueDirection",
                        $"Template-value entry '{entry.Id}' must be a read-only egress projection.",
                        entryId: entry.Id));
                }
            }
            // Overlap is checked per profile on enabled entries only; a disabled entry may share
            // addresses with an enabled one.
            var enabledEntries = profile.Entries.Where(entry => entry.Enabled).ToArray();
            foreach (RawModbusTable table in Enum.GetValues<RawModbusTable>())
            {
                // Maps each word offset in the current table to the entry that first claimed it.
                // Sorting by offset makes the lower entry the owner named in a report.
                var owners = new Dictionary<int, string>();
                foreach (var entry in enabledEntries.Where(item => item.Table == table).OrderBy(item => item.RegisterOffset))
                {
                    // Example: an entry two words wide at offset 10 claims 10 and 11; a later
                    // entry starting at 11 is reported as overlapping at 11. The loop keeps going
                    // after a clash, so a wide entry can produce one diagnostic per shared word.
                    var width = RawModbusCodec.WordCount(entry.ValueType);
                    for (var offset = 0; offset < width; offset++)
                    {
                        var address = entry.RegisterOffset + offset;
                        if (owners.TryGetValue(address, out var owner))
                        {
                            diagnostics.Add(Error("OverlappingMapEntries", $"Map profile '{profile.Id}' entries '{owner}' and '{entry.Id}' overlap at {table} offset {address}.", entryId: entry.Id));
                            continue;
                        }
                        owners[address] = entry.Id;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves one enabled entry of one endpoint to its value target, checks address range, units,
    /// codec, table and direction rules, and records a projection. Most failures add a diagnostic
    /// but still compile the projection, so one pass reports every problem; the earlier return
    /// paths leave out only entries whose target could not be resolved.
    /// </summary>
    private void ValidateAndCompile(
        ProtocolEndpointDefinition endpoint,
        ProtocolMapProfileDefinition profile,
        ProtocolMapEntryDefinition entry,
        ICollection<ProtocolProjectionDiagnostic> diagnostics,
        ICollection<CompiledProtocolProjection> compiled)
    {
        var selectorCount = (!string.IsNullOrWhiteSpace(entry.SignalId.Value) ? 1 : 0)
            + (!string.IsNullOrWhiteSpace(entry.SignalRole) ? 1 : 0)
            + (!string.IsNullOrWhiteSpace(entry.EquipmentPointRole) ? 1 : 0);
        // A wrong selector count was already reported by ValidateCatalog for this enabled entry,
        // so the entry is dropped here without a second diagnostic.
        if (entry.ValueSource == ProtocolMapEntryValueSource.Target && selectorCount != 1
            || entry.ValueSource != ProtocolMapEntryValueSource.Target && selectorCount != 0)
        {
            return;
        }
        TelteRex.Models.SystemSignalDefinition? signal = null;
        SystemPointDefinition? equipmentPoint = null;
        // With exactly one selector set, one branch applies, checked in this order: equipment
        // point role, then logical signal role, then absolute signal ID. Template entries skip all
        // three and keep both targets null.
        if (entry.ValueSource == ProtocolMapEntryValueSource.Target
            && !string.IsNullOrWhiteSpace(entry.EquipmentPointRole))
        {
            // An equipment role is resolved against the endpoint's own device, so the endpoint
            // must name one.
            if (endpoint.EquipmentDeviceId is null)
            {
                diagnostics.Add(Error(
                    "MissingEndpointEquipmentDevice",
                    $"Endpoint '{endpoint.Id}' uses equipment point role '{entry.EquipmentPointRole}' but has no equipment owner.",
                    endpoint.Id.Value,
                    entry.Id));
                return;
            }
            if (_points is null)
            {
                diagnostics.Add(Error(
                    "EquipmentPointCatalogUnavailable",
                    $"Endpoint '{endpoint.Id}' map entry '{entry.Id}' requires the equipment point catalog.",
                    endpoint.Id.Value,
                    entry.Id));
                return;
            }
            // The same profile role resolves to a different point on each endpoint's device, which
            // lets one profile serve many devices.
            if (!_points.TryResolvePoint(
                    endpoint.EquipmentDeviceId.Value,
                    entry.EquipmentPointRole!,
                    out equipmentPoint))
            {
                diagnostics.Add(Error(
                    "UnresolvedProjectionEquipmentRole",
                    $"Endpoint '{endpoint.Id}' equipment '{endpoint.EquipmentDeviceId.Value}' does not define point role '{entry.EquipmentPointRole}'.",
                    endpoint.Id.Value,
                    entry.Id));
                return;
            }
        }
        else if (entry.ValueSource == ProtocolMapEntryValueSource.Target
                 && !string.IsNullOrWhiteSpace(entry.SignalRole))
        {
            // A logical role is resolved within the endpoint's System object, so the same role can
            // bind to different signals on different endpoints.
            if (endpoint.SystemObjectId is null)
            {
                diagnostics.Add(Error(
                    "MissingEndpointSystemObject",
                    $"Endpoint '{endpoint.Id}' uses logical role '{entry.SignalRole}' but has no System object scope.",
                    endpoint.Id.Value,
                    entry.Id));
                return;
            }
            // The registry's error text is put into the message to explain why the role did not
            // resolve.
            if (!_signals.TryResolveLogicalRole(endpoint.SystemObjectId.Value, entry.SignalRole!, out signal, out var roleError))
            {
                diagnostics.Add(Error(
                    "UnresolvedProjectionSignalRole",
                    $"Endpoint '{endpoint.Id}' map entry '{entry.Id}' could not resolve role '{entry.SignalRole}': {roleError}",
                    endpoint.Id.Value,
                    entry.Id));
                return;
            }
        }
        else if (entry.ValueSource == ProtocolMapEntryValueSource.Target
            && !_signals.TryGetDefinition(entry.SignalId, out signal))
        {
            diagnostics.Add(Error(
                "UnknownProjectionSignal",
                $"Endpoint '{endpoint.Id}' map entry '{entry.Id}' refers to unknown System Signal '{entry.SignalId}'.",
                endpoint.Id.Value,
                entry.Id));
            return;
        }

        var wordCount = RawModbusCodec.WordCount(entry.ValueType);
        // Each entry is bounds-checked against the size of its own table on this endpoint. An
        // undefined table maps to size 0, so any entry in it fails the check.
        var imageSize = entry.Table switch
        {
            RawModbusTable.HoldingRegister => endpoint.HoldingRegisterCount,
            RawModbusTable.InputRegister => endpoint.InputRegisterCount,
            RawModbusTable.Coil => endpoint.CoilCount,
            _ => 0
        };
        // The entry spans RegisterOffset through RegisterOffset + wordCount - 1. Example: a
        // 100-word holding image with a two-word value at offset 99 needs 99..100, and 101 > 100
        // fails. Unlike the resolution errors, this one still lets the projection be compiled.
        if (entry.RegisterOffset < 0 || entry.RegisterOffset + wordCount > imageSize)
        {
            diagnostics.Add(Error(
                "ProjectionOutsideEndpointImage",
                $"Endpoint '{endpoint.Id}' entry '{entry.Id}' requires {entry.Table} offsets {entry.RegisterOffset}..{entry.RegisterOffset + wordCount - 1}, outside its {imageSize}-word image.",
                endpoint.Id.Value,
                entry.Id));
        }
        // The target's own unit comes first: the equipment point's, then the signal's. The entry's
        // declared unit is used only for template sources, which have no target. A resolved target
        // without unit metadata leaves this null.
        var unit = equipmentPoint?.EngineeringUnit
            ?? signal?.EngineeringUnit
            ?? (entry.ValueSource != ProtocolMapEntryValueSource.Target ? entry.EngineeringUnit : null);
        // A readable target name used in messages: the point or signal ID, or a synthetic label
        // for template sources.
        var targetId = equipmentPoint?.Id.Value ?? signal?.Id.Value ?? entry.ValueSource switch
        {
            ProtocolMapEntryValueSource.Constant => $"constant:{entry.ConstantValue}",
            ProtocolMapEntryValueSource.EndpointUnitId => "endpoint:unit-id",
            ProtocolMapEntryValueSource.RegisterOnly => "register-only",
            _ => string.Empty
        };
        // A target without unit metadata cannot be checked for dimension, so the entry is
        // rejected.
        if (unit is null)
        {
            diagnostics.Add(Error(
                "ProjectionTargetMissingUnit",
                $"Projection target '{targetId}' does not define engineering unit metadata.",
                endpoint.Id.Value,
                entry.Id));
        }
        else if (!string.Equals(entry.EngineeringUnit.Dimension, unit.Dimension, StringComparison.Ordinal))
        {
            diagnostics.Add(Error(
                "ProjectionDimensionMismatch",
                $"Endpoint '{endpoint.Id}' entry '{entry.Id}' is {entry.EngineeringUnit.Dimension}, but target " +
                $"'{targetId}' is {unit.Dimension}.",
                endpoint.Id.Value,
                entry.Id));
        }
        // Scale, offset and precision must be finite and precision must be positive. A linear
        // codec also needs a scale magnitude of at least 1e-12; for example, scale 0 fails and
        // scale -0.1 passes.
        if (!double.IsFinite(entry.Codec.Scale)
            || !double.IsFinite(entry.Codec.Offset)
            || !double.IsFinite(entry.Codec.Precision)
            || entry.Codec.Precision <= 0
            || entry.Codec.Kind == RawCodecKind.Linear && Math.Abs(entry.Codec.Scale) < 0.000_000_000_001)
        {
            diagnostics.Add(Error(
                "InvalidProjectionCodec",
                $"Endpoint '{endpoint.Id}' entry '{entry.Id}' has an invalid codec scale, offset, or precision.",
                endpoint.Id.Value,
                entry.Id));
        }
        // Coils carry single bits, so they need Unsigned16 encoding and a target with the Boolean
        // dimension. A null unit gives a null dimension, which also fails.
        if (entry.Table == RawModbusTable.Coil
            && (entry.ValueType != RawRegisterValueType.Unsigned16 || unit?.Dimension != EngineeringUnits.Boolean.Dimension))
        {
            diagnostics.Add(Error(
                "InvalidCoilProjectionType",
                $"Endpoint '{endpoint.Id}' coil entry '{entry.Id}' requires Unsigned16 encoding and a Boolean target.",
                endpoint.Id.Value,
                entry.Id));
        }
        // This percentage codec is accepted only on an Unsigned16 holding register whose declared
        // unit is percent; the check uses the entry's declared unit, not the target's.
        if (entry.Codec.Kind == RawCodecKind.Adam6217Percent
            && (entry.Table != RawModbusTable.HoldingRegister
                || entry.ValueType != RawRegisterValueType.Unsigned16
                || entry.EngineeringUnit.Id != EngineeringUnits.Percent.Id))
        {
            diagnostics.Add(Error(
                "InvalidAdam6217Codec",
                "ADAM-6217 percentage encoding requires an Unsigned16 holding register and percent unit.",
                endpoint.Id.Value,
                entry.Id));
        }
        // Ingress means external clients write into the system. Only holding registers and coils
        // are writable in Modbus, so input registers and undefined tables are rejected.
        if (entry.Flow == ProtocolProjectionFlow.Ingress)
        {
            switch (entry.Table)
            {
                case RawModbusTable.HoldingRegister:
                case RawModbusTable.Coil:
                    break;
                default:
                    diagnostics.Add(Error(
                        "InputRegisterIngress",
                        $"Endpoint '{endpoint.Id}' entry '{entry.Id}' cannot accept external writes through {entry.Table}.",
                        endpoint.Id.Value,
                        entry.Id));
                    break;
            }
            if (entry.Access != ProtocolProjectionAccess.Write)
            {
                diagnostics.Add(Error(
                    "IngressAccessMismatch",
                    $"Ingress entry '{entry.Id}' must grant external Write access.",
                    endpoint.Id.Value,
                    entry.Id));
            }
            // A signal written by ingress must be writable: calculated results and publish-only
            // signals are refused. A non-command signal must also allow a single active producer,
            // because ValidateExpandedTopology then allows only one ingress writer for it.
            if (signal is not null)
            {
                if (signal.Kind == SystemSignalKind.CalculatedResult
                    || signal.Access == SystemSignalAccess.Publish)
                {
                    diagnostics.Add(Error(
                        "IngressResultBoundary",
                        $"Ingress entry '{entry.Id}' cannot write calculated/publish-only System Signal '{signal.Id}'.",
                        endpoint.Id.Value,
                        entry.Id));
                }
                if (signal.Kind != SystemSignalKind.Command
                    && signal.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer)
                {
                    diagnostics.Add(Error(
                        "ProjectionMissingProducerPolicy",
                        $"Ingress System Signal '{signal.Id}' must declare one active producer.",
                        endpoint.Id.Value,
                        entry.Id));
                }
            }
            else if (equipmentPoint is not null
                     && equipmentPoint.Access is not (
                         SystemPointAccess.Command or
                         SystemPointAccess.ReadWrite or
                         SystemPointAccess.IntegrationOutput))
            {
                diagnostics.Add(Error(
                    "EquipmentPointIngressAccessMismatch",
                    $"Ingress entry '{entry.Id}' cannot write equipment point '{equipmentPoint.Id}' with access {equipmentPoint.Access}.",
                    endpoint.Id.Value,
                    entry.Id));
            }
        }
        else if (entry.Access != ProtocolProjectionAccess.Read)
        {
            diagnostics.Add(Error(
                "EgressAccessMismatch",
                $"Egress entry '{entry.Id}' must grant external Read access.",
                endpoint.Id.Value,
                entry.Id));
        }
        else if (equipmentPoint?.Access == SystemPointAccess.Configuration)
        {
            diagnostics.Add(Error(
                "EquipmentPointEgressAccessMismatch",
                $"Egress entry '{entry.Id}' cannot publish configuration point '{equipmentPoint.Id}'.",
                endpoint.Id.Value,
                entry.Id));
        }

        // Input register 53287 of this fan profile carries the fan bank's aggregate power;
        // dividing by the bank's member count publishes the mean per fan on egress.
        var egressValueDivisor = 1;
        // Every condition must hold, including a signal resolved from the role and owned by an
        // object whose kind is FanBank. Any other entry keeps divisor 1.
        if (profile.Id.Value == "ebm-papst-fan-850rpm-v1"
            && entry.SignalRole == "fan.power"
            && entry.Flow == ProtocolProjectionFlow.Egress
            && entry.Table == RawModbusTable.InputRegister
            && entry.RegisterOffset == 53_287
            && signal is not null
            && _signals.TryGetObjectDefinition(signal.OwnerId, out var owner)
            && owner.Kind == SystemObjectKind.FanBank)
        {
            // Math.Max keeps the divisor at least 1, so a member count of 0 or below does not
            // divide by zero. Example: a bank with 4 members gives divisor 4.
            egressValueDivisor = Math.Max(1, owner.PhysicalMemberCount);
        }

        // The runtime device ID, derived from the endpoint ID and table, is passed both as the
        // projection's device and inside its register target, so each table of each endpoint is
        // addressed on its own.
        compiled.Add(new CompiledProtocolProjection(
            endpoint,
            profile,
            entry,
            signal,
            equipmentPoint,
            ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, entry.Table),
            new RegisterTarget(ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, entry.Table), entry.RegisterOffset),
            wordCount)
        {
            EgressValueDivisor = egressValueDivisor
        });
    }

    /// <summary>
    /// Checks rules that hold only across the fully expanded list, for example two endpoints
    /// sharing a profile and object scope and so resolving one role to the same signal. Each rule
    /// becomes a global diagnostic with no endpoint or entry attached.
    /// </summary>
    private static void ValidateExpandedTopology(
        IReadOnlyCollection<CompiledProtocolProjection> projections,
        ICollection<ProtocolProjectionDiagnostic> diagnostics)
    {
        // Only ingress projections with a resolved signal are grouped here; template and
        // equipment-point projections are handled below.
        foreach (var group in projections
            .Where(item => item.Entry.Flow == ProtocolProjectionFlow.Ingress && item.Signal is not null)
            .GroupBy(item => item.Signal!.Id))
        {
            var signal = group.First().Signal!;
            // A non-command signal may have at most one ingress producer anywhere in the
            // configuration, which matches the single-producer rule checked per entry.
            if (signal.Kind != SystemSignalKind.Command)
            {
                if (group.Count() > 1)
                {
                    diagnostics.Add(Error(
                        "DuplicateProjectionProducer",
                        $"System Signal '{group.Key}' has more than one protocol ingress producer."));
                }
                continue;
            }

            // Commands may have several protocol writers, but no two at the same priority.
            // Example: writers at priorities 1 and 2 pass, while two at priority 1 fail.
            foreach (var priority in group.GroupBy(item => item.Entry.Priority).Where(item => item.Count() > 1))
            {
                diagnostics.Add(Error(
                    "DuplicateProjectionCommandPriority",
                    $"System Command '{group.Key}' has multiple protocol writers at priority {priority.Key}."));
            }
        }

        // An equipment point may have only one ingress writer, whatever priorities its writers
        // use.
        foreach (var group in projections
            .Where(item => item.Entry.Flow == ProtocolProjectionFlow.Ingress && item.EquipmentPoint is not null)
            .GroupBy(item => item.EquipmentPoint!.Id))
        {
            if (group.Count() > 1)
            {
                diagnostics.Add(Error(
                    "DuplicateEquipmentProjectionWriter",
                    $"Equipment point '{group.Key}' has more than one protocol ingress writer."));
            }
        }

        // Grouping over both flows finds points that are written by ingress and also published by
        // egress, which would form a loop through the protocol image.
        foreach (var group in projections
                     .Where(item => item.EquipmentPoint is not null)
                     .GroupBy(item => item.EquipmentPoint!.Id)
                     .Where(group => group.Select(item => item.Entry.Flow).Distinct().Count() > 1))
        {
            diagnostics.Add(Error(
                "BidirectionalEquipmentProjection",
                $"Equipment point '{group.Key}' cannot be projected in both directions without an explicit loop policy."));
        }
    }

    /// <summary>
    /// Every diagnostic in this class is built here, always with Error severity; the endpoint and
    /// entry IDs are optional context.
    /// </summary>
    private static ProtocolProjectionDiagnostic Error(
        string code,
        string message,
        string? endpointId = null,
        string? entryId = null) =>
        new ProtocolProjectionDiagnostic(
            ProtocolProjectionDiagnosticSeverity.Error,
            code,
            message,
            endpointId,
            entryId);

    /// <summary>
    /// Builds a deterministic text form of the configuration and hashes it with SHA-256 into
    /// lowercase hex. Every collection is sorted ordinally by ID first, so item order in the
    /// configuration does not change the result. The compiled divisors are included as well, so a
    /// change in a fan bank's member count changes the signature even when the configuration text
    /// is the same.
    /// </summary>
    private static string ComputeSignature(
        ProtocolConfigurationDefinition configuration,
        IEnumerable<CompiledProtocolProjection> projections)
    {
        var builder = new StringBuilder();
        // One line per compiled projection records its egress divisor. Sorting here keeps the
        // result stable whatever the projection list order.
        foreach (var projection in projections.OrderBy(item => item.Endpoint.Id.Value, StringComparer.Ordinal)
                     .ThenBy(item => item.Entry.Id, StringComparer.Ordinal))
        {
            builder.Append("distribution|")
                .Append(projection.Endpoint.Id.Value)
                .Append('|')
                .Append(projection.Entry.Id)
                .Append('|')
                .Append(projection.EgressValueDivisor.ToString("R", CultureInfo.InvariantCulture))
                .Append('\n');
        }
        foreach (var channel in configuration.Channels.OrderBy(item => item.Id.Value, StringComparer.Ordinal))
        {
            builder.Append(channel.Id.Value).Append('|').Append(channel.Protocol).Append('|').Append(channel.Mode).Append('\n');
        }
        foreach (var profile in configuration.MapProfiles.OrderBy(item => item.Id.Value, StringComparer.Ordinal))
        {
            builder.Append(profile.Id.Value).Append('|')
                .Append(profile.Revision).Append('|')
                .Append(profile.TargetSystemObjectKind).Append('\n');
            // A null contract list adds nothing, and a null maximum revision becomes an empty
            // field.
            foreach (var contract in (profile.CompatibleEquipmentProfiles ?? [])
                         .OrderBy(item => item.ProfileId.Value, StringComparer.Ordinal))
            {
                builder.Append("profile-contract|")
                    .Append(contract.ProfileId.Value).Append('|')
                    .Append(contract.MinimumRevision).Append('|')
                    .Append(contract.MaximumRevision?.ToString() ?? string.Empty).Append('\n');
            }
            // All entries are written, disabled ones included, so toggling an entry's Enabled flag
            // also changes the signature.
            foreach (var entry in profile.Entries.OrderBy(item => item.Id, StringComparer.Ordinal))
            {
                builder.Append(entry.Id).Append('|').Append(entry.SignalId.Value).Append('|')
                    .Append(entry.SignalRole).Append('|')
                    .Append(entry.EquipmentPointRole).Append('|')
                    .Append(entry.Flow).Append('|')
                    .Append(entry.ValueSource).Append('|')
                    .Append(entry.ConstantValue?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty).Append('|')
                    .Append(entry.Table).Append('|')
                    .Append(entry.RegisterOffset).Append('|')
                    .Append(entry.ValueType).Append('|')
                    .Append(entry.ByteOrder).Append('|')
                    .Append(entry.WordOrder).Append('|')
                    .Append(entry.Codec.Kind).Append('|')
                    .Append(entry.Codec.Scale.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(entry.Codec.Offset.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                    .Append(entry.Priority).Append('|')
                    .Append(entry.Enabled).Append('\n');
            }
        }
        // All endpoints are written, including disabled ones. Null object or device IDs become
        // empty fields.
        foreach (var endpoint in configuration.Endpoints.OrderBy(item => item.Id.Value, StringComparer.Ordinal))
        {
            builder.Append(endpoint.Id.Value).Append('|')
                .Append(endpoint.ChannelId.Value).Append('|')
                .Append(endpoint.UnitId).Append('|')
                .Append(endpoint.MapProfileId.Value).Append('|')
                .Append(endpoint.HoldingRegisterCount).Append('|')
                .Append(endpoint.InputRegisterCount).Append('|')
                .Append(endpoint.CoilCount).Append('|')
                .Append(endpoint.Enabled).Append('|')
                .Append(endpoint.SystemObjectId?.Value).Append('|')
                .Append(endpoint.EquipmentDeviceId?.Value)
                .Append('\n');
        }
        // UTF-8 bytes of the whole text are hashed in one call; the hex string is lowercased so
        // signatures compare as plain strings.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }
}
