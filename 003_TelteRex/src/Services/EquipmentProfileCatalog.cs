/*
 * Holds a fixed set of built-in equipment profiles, each a list of point-role contracts built from
 * existing point catalogs, and checks devices and protocol map profiles against them. The
 * constructor builds every profile through Create, runs ValidateCatalog over the result and throws
 * if any error is found; after that the sorted list and the (ID, revision) lookup never change.
 * TryResolveBuiltInReference maps a device kind, and for compressors the model and overrides, to a
 * profile reference, and EnrichMissingProfiles writes such references into devices that have none.
 * The two Analyze overloads and ValidateMapCompatibility return diagnostics instead of throwing,
 * and validity depends on whether any diagnostic has Error severity.
 */
using System.Collections.ObjectModel;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Native, immutable equipment contracts shared by catalog/device workflows
/// and the protocol-neutral system simulation.
/// </summary>
public sealed class EquipmentProfileCatalog
{
    /// <summary>
    /// These profile ID constants are used both to build the profiles and as the results of
    /// TryResolveBuiltInReference, so a resolved built-in reference always names a profile in this
    /// catalog.
    /// </summary>
    public const string IoBridgeProfileId = "quavodor.io-bridge.generic";
    public const string TtCompressorProfileId = "quavodor.compressor.tt";
    public const string VtCompressorProfileId = "quavodor.compressor.vt";
    public const string FanProfileId = "quavodor.fan.generic";
    public const string PumpProfileId = "quavodor.pump.generic";
    public const string CoolingTowerProfileId = "quavodor.cooling-tower.generic";
    public const string ModulatingValveProfileId = "quavodor.modulating-valve.generic";
    /// <summary>
    /// Create gives every built-in profile this revision. Analyze, ValidateMapCompatibility and
    /// ValidateCatalog also use it as the lowest revision they accept.
    /// </summary>
    public const int CurrentRevision = 1;

    /// <summary>
    /// The shared instance is built on the first read of Default. Lazy&lt;T&gt; built from a
    /// factory alone is thread-safe by default, so concurrent first reads build it once, and a
    /// constructor exception is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<EquipmentProfileCatalog> LazyDefault = new(() => new());
    /// <summary>
    /// The lookup is keyed by profile ID and revision together. A reference with a known ID but a
    /// different revision therefore misses in TryGet.
    /// </summary>
    private readonly IReadOnlyDictionary<(EquipmentProfileId Id, int Revision), EquipmentProfileDefinition> _profiles;

    public static EquipmentProfileCatalog Default => LazyDefault.Value;
    /// <summary>
    /// Holds the same profiles as the lookup, sorted ordinally by ID text. It is scanned wherever
    /// every revision of one ID must be found.
    /// </summary>
    public IReadOnlyList<EquipmentProfileDefinition> Definitions { get; }

    public EquipmentProfileCatalog()
    {
        // This device ID exists only to instantiate the point catalogs. Role names come from each
        // point's local ID, so this ID never appears in them, but it is part of the full point IDs
        // that Create uses to find Modbus bindings.
        SystemDeviceId templateDeviceId = new("equipment-profile-template");
        IoSystemPointCatalog io = new(templateDeviceId);
        CompressorSystemPointAdapter tt = new(templateDeviceId, new TTPointCatalog());
        CompressorSystemPointAdapter vt = new(templateDeviceId, new VTPointCatalog());
        FanEquipmentPointCatalog fan = new(templateDeviceId);
        PumpEquipmentPointCatalog pump = new(templateDeviceId);
        CoolingTowerEquipmentPointCatalog tower = new(templateDeviceId);
        ModulatingValveEquipmentPointCatalog valve =
            new(templateDeviceId);

        // Only the I/O bridge and the two compressor profiles pass Modbus bindings, so only their
        // roles can carry native register metadata. The other four profiles pass null and get
        // none.
        EquipmentProfileDefinition[] profiles =
        [
            Create(
                IoBridgeProfileId,
                "Generic remote I/O bridge",
                ["IoModule", "RemoteIo", "IoBridge"],
                EquipmentDeviceClassificationService.InferCapabilities("IoBridge"),
                io.Definitions,
                io.ModbusBindings,
                "Remote bridge profile with native I/O storage; protocol endpoints remain independently configurable."),
            Create(
                TtCompressorProfileId,
                "TT compressor",
                ["Compressor"],
                EquipmentDeviceClassificationService.InferCapabilities("Compressor"),
                tt.Definitions,
                tt.ModbusBindings,
                "TT-family executive and measuring aggregate interface."),
            Create(
                VtCompressorProfileId,
                "VT compressor",
                ["Compressor"],
                EquipmentDeviceClassificationService.InferCapabilities("Compressor"),
                vt.Definitions,
                vt.ModbusBindings,
                "VT/VTX-family executive and measuring aggregate interface."),
            Create(
                FanProfileId,
                "Generic condenser fan controller",
                ["Fan"],
                EquipmentDeviceClassificationService.InferCapabilities("Fan"),
                fan.Definitions,
                null,
                "Protocol-free fan controller roles; a reviewed manufacturer map may supply register storage."),
            Create(
                PumpProfileId,
                "Generic variable-speed pump",
                ["Pump"],
                EquipmentDeviceClassificationService.InferCapabilities("Pump"),
                pump.Definitions,
                null,
                "Protocol-free pump/drive roles; a reviewed manufacturer map may supply register storage."),
            Create(
                CoolingTowerProfileId,
                "Generic cooling-tower controller",
                ["CoolingTower"],
                EquipmentDeviceClassificationService.InferCapabilities("CoolingTower"),
                tower.Definitions,
                null,
                "Protocol-free cooling-tower roles; a reviewed manufacturer map may supply register storage."),
            Create(
                ModulatingValveProfileId,
                "Generic modulating valve",
                ["Valve", "EXV"],
                EquipmentDeviceClassificationService.InferCapabilities("Valve"),
                valve.Definitions,
                null,
                "Protocol-free AO/stepper valve roles for tower bypass and pressure-ratio relief.")
        ];

        // Validation runs before either field is assigned, so a catalog with any error never
        // becomes usable. ValidateCatalog emits only errors, so any diagnostic at all stops
        // construction.
        IReadOnlyList<EquipmentProfileDiagnostic> catalogDiagnostics =
            ValidateCatalog(profiles);
        // The messages of all diagnostics are joined one per line into the exception text.
        if (catalogDiagnostics.Any(item =>
                item.Severity == EquipmentProfileDiagnosticSeverity.Error))
            throw new InvalidOperationException(string.Join(
                Environment.NewLine,
                catalogDiagnostics.Select(item => item.Message)));

        Definitions = Array.AsReadOnly(profiles.OrderBy(item => item.Id.Value, StringComparer.Ordinal)
            .ToArray());
        // ToDictionary would throw on a repeated (ID, revision) pair, but ValidateCatalog has
        // already reported that case as an error and the constructor has thrown above.
        _profiles = new ReadOnlyDictionary<(EquipmentProfileId, int), EquipmentProfileDefinition>(
            profiles.ToDictionary(item => (item.Id, item.Revision)));
    }

    /// <summary>
    /// The match is exact on both ID and revision, with no fallback to another revision of the same
    /// ID.
    /// </summary>
    public bool TryGet(EquipmentProfileReference reference,
        out EquipmentProfileDefinition? profile) =>
        _profiles.TryGetValue(
            (reference.Id, reference.Revision),
            out profile);

    /// <summary>
    /// Returns false only for a kind outside the recognized list. Every compressor kind resolves,
    /// because ResolveCompressorProfile always returns one of the two compressor IDs.
    /// </summary>
    public bool TryResolveBuiltInReference(
        string deviceKind,
        string? model,
        IReadOnlyDictionary<string, string>? overrides,
        out EquipmentProfileReference? reference)
    {
        // A null kind becomes empty and falls to the default arm. The kind is trimmed and
        // lower-cased with invariant rules, so " Fan " and "FAN" both reach the fan profile, while
        // "remote io" with an inner space matches nothing.
        string profileId = (deviceKind ?? string.Empty).Trim()
            .ToLowerInvariant() switch
        {
            "iomodule" or "remoteio" or "iobridge" => IoBridgeProfileId,
            "fan" => FanProfileId,
            "pump" => PumpProfileId,
            "coolingtower" => CoolingTowerProfileId,
            "exv" or "valve" => ModulatingValveProfileId,
            "compressor" => ResolveCompressorProfile(model, overrides),
            _ => string.Empty
        };
        // An empty string here can only come from the default arm, which means no kind matched.
        if (string.IsNullOrEmpty(profileId))
        {
            reference = null;
            return false;
        }

        // Built-in references always take CurrentRevision, the same revision Create gives every
        // profile, so TryGet finds a profile for any reference produced here.
        reference = new(new(profileId), CurrentRevision);
        return true;
    }

    /// <summary>
    /// Changes the given device objects in place. Returns how many devices were changed and the
    /// total number of point roles their new profiles carry.
    /// </summary>
    public EquipmentProfileEnrichmentResult EnrichMissingProfiles(
        IEnumerable<ProjectDeviceDefinition> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        int changedDevices = 0;
        int matchedRoles = 0;
        foreach (ProjectDeviceDefinition device in devices)
        {
            // A device is filled in only when both the ID and the revision are absent. A device
            // with just one of them is left untouched, and Analyze reports it as
            // IncompleteEquipmentProfileReference.
            bool hasStableId =
                !string.IsNullOrWhiteSpace(device.EquipmentProfileId);
            bool hasRevision =
                device.EquipmentProfileRevision.HasValue;
            if (!hasStableId && !hasRevision &&
                TryResolveBuiltInReference(
                    device.DeviceKind,
                    device.Model,
                    device.DeviceMapOverrides,
                    out EquipmentProfileReference? reference))
            {
                // The null-forgiving operator relies on TryResolveBuiltInReference setting the
                // reference whenever it returns true.
                device.EquipmentProfileId = reference!.Id.Value;
                device.EquipmentProfileRevision =
                    reference.Revision;
                changedDevices++;
                // Example: a device of kind "Pump" with no profile gets the pump profile at
                // revision 1. changedDevices rises by one and matchedRoles by the pump profile's
                // role count.
                if (TryGet(reference, out EquipmentProfileDefinition? profile))
                    matchedRoles += profile!.PointRoles.Count;
            }
        }
        return new(changedDevices, matchedRoles);
    }

    /// <summary>
    /// Checks run in a fixed order: missing reference, half reference, malformed identity, revision
    /// below 1, then unknown ID or revision. Each of these returns at once, while the later kind,
    /// capability and point-role checks all run and add their errors together.
    /// </summary>
    public EquipmentProfileInstanceAnalysis Analyze(
        ProjectDeviceDefinition device,
        IReadOnlySet<string>? packagedPointIds = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        List<EquipmentProfileDiagnostic> diagnostics = [];
        bool hasStableId =
            !string.IsNullOrWhiteSpace(device.EquipmentProfileId);
        bool hasRevision =
            device.EquipmentProfileRevision.HasValue;
        // A device with no reference at all gets only a warning, so its result stays valid.
        if (!hasStableId && !hasRevision)
        {
            diagnostics.Add(Warning(
                "MissingEquipmentProfile",
                $"Device '{device.StableId}' has no equipment profile. " +
                "A recognized legacy device will be assigned one only in the pending draft."));
            return Result(null, null, diagnostics);
        }
        // Reached only when exactly one of ID and revision is present, since the case where both
        // are absent has already returned.
        if (hasStableId != hasRevision)
        {
            diagnostics.Add(Error(
                "IncompleteEquipmentProfileReference",
                $"Device '{device.StableId}' must declare both equipment profile ID and revision."));
            return Result(null, null, diagnostics);
        }

        EquipmentProfileReference reference;
        // Any ArgumentException thrown while building the identity becomes a diagnostic carrying
        // the exception message, instead of escaping to the caller.
        try
        {
            reference = new(
                new(device.EquipmentProfileId!),
                device.EquipmentProfileRevision!.Value);
        }
        catch (ArgumentException exception)
        {
            diagnostics.Add(Error(
                "InvalidEquipmentProfileIdentity",
                exception.Message));
            return Result(null, null, diagnostics);
        }
        // Revisions below CurrentRevision, such as 0 or -2, are rejected before the lookup. The
        // result still carries the declared reference, but no profile.
        if (reference.Revision < CurrentRevision)
        {
            diagnostics.Add(Error(
                "InvalidEquipmentProfileRevision",
                $"Device '{device.StableId}' declares invalid equipment profile revision {reference.Revision}."));
            return Result(reference, null, diagnostics);
        }
        // On a miss, the error code separates an unknown ID from an unsupported revision of a
        // known ID.
        if (!TryGet(reference, out EquipmentProfileDefinition? profileDefinition))
        {
            // Example: a known ID declared at revision 2 finds availableRevisions [1] and gets
            // UnsupportedEquipmentProfileRevision, whose message lists "1". An ID missing from
            // Definitions gives an empty array and UnknownEquipmentProfile.
            int[] availableRevisions = Definitions
                .Where(item => item.Id == reference.Id)
                .Select(item => item.Revision)
                .OrderBy(item => item)
                .ToArray();
            diagnostics.Add(Error(
                availableRevisions.Length == 0
                    ? "UnknownEquipmentProfile"
                    : "UnsupportedEquipmentProfileRevision",
                availableRevisions.Length == 0
                    ? $"Device '{device.StableId}' refers to unknown equipment profile '{reference.Id}'."
                    : $"Device '{device.StableId}' requires equipment profile '{reference.Id}' revision {reference.Revision}; supported revisions: {string.Join(", ", availableRevisions)}."));
            return Result(reference, null, diagnostics);
        }

        // The kind comparison ignores case but not surrounding spaces, unlike
        // TryResolveBuiltInReference, which trims. A mismatch is recorded, but checking continues.
        if (!profileDefinition!.SupportedDeviceKinds.Contains(
                device.DeviceKind,
                StringComparer.OrdinalIgnoreCase))
        {
            diagnostics.Add(Error(
                "EquipmentProfileDeviceKindMismatch",
                $"Device '{device.StableId}' kind '{device.DeviceKind}' cannot implement profile '{reference}'."));
        }

        // Null capabilities count as none, so every capability the profile requires is reported
        // missing, one error each.
        HashSet<EquipmentDeviceCapability> capabilities =
            (device.Capabilities ?? []).ToHashSet();
        foreach (EquipmentDeviceCapability required in
                 profileDefinition.RequiredCapabilities.Where(@required =>
                     !capabilities.Contains(@required)))
        {
            diagnostics.Add(Error(
                "EquipmentProfileCapabilityMissing",
                $"Device '{device.StableId}' profile '{reference}' requires capability '{required}'."));
        }

        // The point-role check runs only when the caller passes the set of packaged point IDs.
        // Without that set, a device can be valid with no points checked at all.
        if (packagedPointIds is not null)
        {
            foreach (EquipmentPointRoleContract role in
                     profileDefinition.PointRoles)
            {
                // Each role becomes a full point ID built from the device's stable ID and the role
                // name. That ID is looked up in the set using the set's own comparer.
                string pointId = SystemPointId.Create(
                        new(device.StableId), role.Role)
                    .Value;
                if (!packagedPointIds.Contains(pointId))
                    diagnostics.Add(Error(
                        "EquipmentProfilePointRoleMissing",
                        $"Device '{device.StableId}' profile '{reference}' requires native point role '{role.Role}'."));
            }
        }

        return Result(reference, profileDefinition, diagnostics);
    }

    /// <summary>
    /// The system device is first projected into a project device and run through the other
    /// overload without packaged IDs. Its point definitions are then checked role by role against
    /// the profile's contracts.
    /// </summary>
    public EquipmentProfileInstanceAnalysis Analyze(
        SystemDeviceDefinition device,
        IEnumerable<SystemPointDefinition> pointDefinitions)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(pointDefinitions);
        // Capabilities are inferred from the device kind rather than read from the device, so the
        // capability check passes whenever the profile's required capabilities are a subset of
        // what that kind infers. A null profile becomes an empty ID and null revision, which the
        // other overload reports as the missing-profile warning.
        ProjectDeviceDefinition projection = new()
        {
            StableId = device.Id.Value,
            DeviceKind = device.DeviceKind,
            Model = device.Model,
            Capabilities = EquipmentDeviceClassificationService
                .InferCapabilities(device.DeviceKind)
                .ToList(),
            EquipmentProfileId = device.EquipmentProfile?.Id.Value ?? string.Empty,
            EquipmentProfileRevision = device.EquipmentProfile?.Revision
        };
        // Only the diagnostics are kept. Result below recomputes validity from these together with
        // the point checks.
        List<EquipmentProfileDiagnostic> diagnostics =
            Analyze(projection)
                .Diagnostics
                .ToList();
        // Point checks need a resolved profile. An unresolved reference has already produced an
        // error through the projection and adds nothing here.
        if (device.EquipmentProfile is not null &&
            TryGet(device.EquipmentProfile, out EquipmentProfileDefinition? profile))
        {
            // Only this device's points are kept, keyed by local point ID, which is the value
            // Create used as the role name. ToDictionary throws ArgumentException if two of them
            // share a local ID.
            Dictionary<string, SystemPointDefinition> points = pointDefinitions
                .Where(item => item.DeviceId == device.Id)
                .ToDictionary(item => item.LocalPointId, StringComparer.Ordinal);
            foreach (EquipmentPointRoleContract role in profile!.PointRoles)
            {
                if (!points.TryGetValue(
                        role.Role,
                        out SystemPointDefinition? point))
                {
                    diagnostics.Add(Error(
                        "EquipmentProfilePointRoleMissing",
                        $"Device '{device.Id}' profile '{device.EquipmentProfile}' requires native point role '{role.Role}'."));
                    continue;
                }

                // A point must match the role exactly on data type, access, unit ID and dimension,
                // all compared ordinally. A point with a null unit is compared as unitless, the
                // same substitution Create applies when building the role.
                if (point.DataType != role.DataType ||
                    point.Access != role.Access ||
                    !string.Equals((point.EngineeringUnit ?? EngineeringUnits.Unitless).Id, role.EngineeringUnit.Id, StringComparison.Ordinal) ||
                    !string.Equals((point.EngineeringUnit ?? EngineeringUnits.Unitless).Dimension, role.EngineeringUnit.Dimension, StringComparison.Ordinal))
                {
                    diagnostics.Add(Error(
                        "EquipmentProfilePointContractMismatch",
                        $"Device '{device.Id}' point role '{role.Role}' does not match profile '{device.EquipmentProfile}' type, access, or engineering unit."));
                }
            }
        }

        // TryGet runs again to fill in the profile. The result is invalid whenever any error was
        // collected, including errors from the projection.
        return Result(
            device.EquipmentProfile,
            device.EquipmentProfile is not null && TryGet(device.EquipmentProfile, out EquipmentProfileDefinition? resolved)
                ? resolved
                : null,
            diagnostics);
    }

    /// <summary>
    /// Checks a protocol map profile's declared compatible equipment profiles against this catalog
    /// and against the map's own enabled entries that name a point role. Every problem is collected
    /// as an error, and none of them ends the method early.
    /// </summary>
    public IReadOnlyList<EquipmentProfileDiagnostic> ValidateMapCompatibility(
        ProjectProtocolMapProfileDefinition mapProfile)
    {
        ArgumentNullException.ThrowIfNull(mapProfile);
        List<EquipmentProfileDiagnostic> diagnostics = [];
        List<ProjectEquipmentProfileCompatibilityDefinition> compatibilities =
            mapProfile.CompatibleEquipmentProfiles ?? [];

        // Duplicates are found by ordinal text, so IDs differing only in case do not count as
        // duplicates. Each repeated ID is reported once, but every occurrence is still validated
        // below.
        foreach (var duplicateProfile in compatibilities
                     .GroupBy(item => item.ProfileId, StringComparer.Ordinal)
                     .Where(item => item.Count() > 1))
        {
            diagnostics.Add(Error(
                "DuplicateCompatibleEquipmentProfile",
                $"Protocol map profile '{mapProfile.Id}' declares equipment profile '{duplicateProfile.Key}' more than once."));
        }

        // Disabled entries and entries with a blank role are ignored by every later check. A null
        // entry list counts as empty.
        ProjectProtocolMapEntryDefinition[] enabledEquipmentEntries =
            (mapProfile.Entries ?? [])
            .Where(item => item.Enabled &&
                           !string.IsNullOrWhiteSpace(
                               item.EquipmentPointRole))
            .ToArray();
        // Declaring compatibility without any enabled role entry is an error on its own, because
        // the nested role loop below would then report nothing.
        if (compatibilities.Count > 0 && enabledEquipmentEntries.Length == 0)
        {
            diagnostics.Add(Error(
                "EquipmentCompatibilityWithoutNativeRoles",
                $"Protocol map profile '{mapProfile.Id}' declares compatible equipment profiles but contains no enabled equipment point roles."));
        }

        foreach (ProjectEquipmentProfileCompatibilityDefinition contract in compatibilities)
        {
            EquipmentProfileId id;
            try
            {
                id = new(contract.ProfileId);
            }
            catch (ArgumentException exception)
            {
                diagnostics.Add(Error(
                    "InvalidCompatibleEquipmentProfile",
                    exception.Message));
                continue;
            }
            // Example: min 1 with a null max accepts every revision from 1 on, while min 0, max 0,
            // or min 2 with max 1 are rejected. With a null max both lifted comparisons are false,
            // so only the minimum is tested.
            if (contract.MinimumRevision < CurrentRevision ||
                contract.MaximumRevision is < CurrentRevision ||
                contract.MaximumRevision < contract.MinimumRevision)
            {
                diagnostics.Add(Error(
                    "InvalidCompatibleEquipmentProfileRevision",
                    $"Protocol map profile '{mapProfile.Id}' has an invalid revision range for equipment profile '{id}'."));
                continue;
            }

            // A null maximum means no upper bound. The error message below shows it as "latest".
            EquipmentProfileDefinition[] compatibleProfiles = Definitions
                .Where(item => item.Id == id &&
                               item.Revision >= contract.MinimumRevision &&
                               (!contract.MaximumRevision.HasValue || item.Revision <= contract.MaximumRevision.Value))
                .ToArray();
            if (compatibleProfiles.Length == 0)
            {
                diagnostics.Add(Error(
                    "UnknownCompatibleEquipmentProfile",
                    $"Protocol map profile '{mapProfile.Id}' references unavailable equipment profile '{id}' revision range {contract.MinimumRevision}..{contract.MaximumRevision?.ToString() ?? "latest"}."));
                continue;
            }
            // Every enabled entry is checked against every compatible revision. A role missing
            // from two matching revisions therefore gives two errors, one per revision.
            foreach (ProjectProtocolMapEntryDefinition entry in enabledEquipmentEntries)
            {
                foreach (EquipmentProfileDefinition profile in compatibleProfiles)
                {
                    EquipmentPointRoleContract? role = profile.PointRoles
                        .FirstOrDefault(item =>
                            string.Equals(item.Role, entry.EquipmentPointRole, StringComparison.Ordinal));
                    if (role is null)
                    {
                        diagnostics.Add(Error(
                            "EquipmentMapRoleNotInProfile",
                            $"Protocol map profile '{mapProfile.Id}' role '{entry.EquipmentPointRole}' is not provided by equipment profile '{profile.Id}' r{profile.Revision}."));
                    }
                    else if (!string.Equals(
                                 role.EngineeringUnit.Dimension,
                                 entry.Dimension,
                                 StringComparison.Ordinal))
                    {
                        // Only the unit dimension of the entry is compared, ordinally. The unit
                        // ID, data type and access are not checked here.
                        diagnostics.Add(Error(
                            "EquipmentMapRoleDimensionMismatch",
                            $"Protocol map profile '{mapProfile.Id}' role '{entry.EquipmentPointRole}' is {entry.Dimension}, but equipment profile '{profile.Id}' r{profile.Revision} requires {role.EngineeringUnit.Dimension}."));
                    }
                }
            }
        }

        return Array.AsReadOnly(diagnostics.ToArray());
    }

    /// <summary>
    /// This method is static and independent of any instance, so it can check any set of profiles.
    /// The constructor uses it to reject a broken built-in catalog.
    /// </summary>
    public static IReadOnlyList<EquipmentProfileDiagnostic> ValidateCatalog(
        IEnumerable<EquipmentProfileDefinition> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        EquipmentProfileDefinition[] values = profiles.ToArray();
        List<EquipmentProfileDiagnostic> diagnostics = [];
        // The key is the (ID, revision) pair, so two different revisions of one ID are allowed.
        foreach (var duplicate in values
                     .GroupBy(item => (item.Id, item.Revision))
                     .Where(item => item.Count() > 1))
        {
            diagnostics.Add(Error(
                "DuplicateEquipmentProfile",
                $"Equipment profile '{duplicate.Key.Item1}' revision {duplicate.Key.Revision} is duplicated."));
        }

        foreach (EquipmentProfileDefinition profile in values)
        {
            // Each check below adds its own error and none skips the rest, so one profile can
            // produce several diagnostics.
            if (profile.Revision < CurrentRevision)
                diagnostics.Add(Error(
                    "InvalidEquipmentProfileRevision",
                    $"Equipment profile '{profile.Id}' requires revision 1 or later."));
            if (profile.SupportedDeviceKinds.Count == 0)
                diagnostics.Add(Error(
                    "MissingEquipmentProfileDeviceKind",
                    $"Equipment profile '{profile.Id}' has no supported device kind."));
            // Create already makes capabilities distinct, so this check can only fire for profiles
            // that were not built through Create.
            foreach (var duplicate in profile.RequiredCapabilities
                         .GroupBy(item => item)
                         .Where(item => item.Count() > 1))
                diagnostics.Add(Error(
                    "DuplicateEquipmentProfileCapability",
                    $"Equipment profile '{profile.Id}' repeats capability '{duplicate.Key}'."));
            foreach (EquipmentDeviceCapability capability in
                     profile.RequiredCapabilities.Where(item =>
                         !Enum.IsDefined(item)))
                diagnostics.Add(Error(
                    "InvalidEquipmentProfileCapability",
                    $"Equipment profile '{profile.Id}' declares unsupported capability '{capability}'."));
            foreach (var duplicateRole in profile.PointRoles
                         .GroupBy(item => item.Role, StringComparer.Ordinal)
                         .Where(item => item.Count() > 1))
                diagnostics.Add(Error(
                    "DuplicateEquipmentPointRole",
                    $"Equipment profile '{profile.Id}' repeats point role '{duplicateRole.Key}'."));
            // Each role is checked on its own. An invalid role name does not skip the contract and
            // register checks that follow.
            foreach (EquipmentPointRoleContract role in profile.PointRoles)
            {
                try
                {
                    StableIdentity.Validate(role.Role, "Role");
                }
                catch (ArgumentException exception)
                {
                    diagnostics.Add(Error(
                        "InvalidEquipmentPointRole",
                        exception.Message));
                }
                // Enum.IsDefined catches values cast from integers that are not declared members
                // of their enum.
                if (!Enum.IsDefined(role.Category) ||
                    !Enum.IsDefined(role.DataType) ||
                    !Enum.IsDefined(role.Access) ||
                    string.IsNullOrWhiteSpace(role.EngineeringUnit.Id) ||
                    string.IsNullOrWhiteSpace(role.EngineeringUnit.Dimension))
                    diagnostics.Add(Error(
                        "InvalidEquipmentPointContract",
                        $"Equipment profile '{profile.Id}' role '{role.Role}' has incomplete type, access, or engineering metadata."));
                // Register metadata is optional, and a role without it never enters the overlap
                // checks below. When a bit index is present it must be 0 to 31.
                EquipmentNativeRegisterMetadata? register = role.NativeRegister;
                if (register is not null &&
                    (!Enum.IsDefined(register.Table) ||
                     register.Address < 0 ||
                     string.IsNullOrWhiteSpace(register.Encoding) ||
                     register.BitIndex is < 0 or > 31))
                    diagnostics.Add(Error(
                        "InvalidEquipmentNativeRegister",
                        $"Equipment profile '{profile.Id}' role '{role.Role}' has invalid native register metadata."));
            }
            // Roles that share a table and address may coexist only as distinct packed bits.
            // Example: two roles at one holding register with bits 0 and 1 pass, bits 0 and 0 give
            // the bit error, and one role with no bit plus one with bit 3 gives the overlap error.
            foreach (var group in profile.PointRoles
                         .Where(item => item.NativeRegister is not null)
                         .GroupBy(item => (
                             item.NativeRegister!.Table,
                             item.NativeRegister.Address)))
            {
                // A group with one role is never an overlap, even when that role has a null bit
                // index.
                if (group.Count() > 1 &&
                    group.Any(item => item.NativeRegister!.BitIndex is null))
                {
                    diagnostics.Add(Error(
                        "OverlappingEquipmentNativeRegister",
                        $"Equipment profile '{profile.Id}' assigns multiple roles to {group.Key.Table} address {group.Key.Address} without distinct packed bits."));
                }
                // A group containing a null bit gets the overlap error above, and its remaining
                // roles can still add bit errors here.
                foreach (var duplicateBit in group
                             .Where(item => item.NativeRegister!.BitIndex is not null)
                             .GroupBy(item => item.NativeRegister!.BitIndex)
                             .Where(item => item.Count() > 1))
                {
                    diagnostics.Add(Error(
                        "OverlappingEquipmentNativeRegisterBit",
                        $"Equipment profile '{profile.Id}' assigns packed bit {duplicateBit.Key} more than once at {group.Key.Table} address {group.Key.Address}."));
                }
            }
        }

        return Array.AsReadOnly(diagnostics.ToArray());
    }

    /// <summary>
    /// Builds a profile at CurrentRevision from a point catalog's definitions. The role list,
    /// supported kinds and capabilities are copied into read-only arrays.
    /// </summary>
    private static EquipmentProfileDefinition Create(
        string id,
        string displayName,
        IReadOnlyList<string> supportedKinds,
        IReadOnlyList<EquipmentDeviceCapability> requiredCapabilities,
        IReadOnlyList<SystemPointDefinition> points,
        IReadOnlyDictionary<SystemPointId, ModbusPointBinding>? bindings,
        string description)
    {
        // Roles are sorted ordinally by local point ID, so the profile's role order does not
        // depend on the order of the source catalog.
        EquipmentPointRoleContract[] roleContracts = points
            .OrderBy(item => item.LocalPointId, StringComparer.Ordinal)
            .Select(point =>
            {
                EquipmentNativeRegisterMetadata? register = null;
                // Bindings are looked up by the full point ID, not the local ID. Every binding
                // found is recorded as a holding register with its address, encoding and bit
                // index.
                if (bindings is not null &&
                    bindings.TryGetValue(point.Id, out ModbusPointBinding? binding))
                {
                    register = new(
                        RawModbusTable.HoldingRegister,
                        binding.RegisterAddress,
                        binding.Encoding,
                        binding.BitIndex);
                }
                // The local point ID becomes the role name, so the roles are the same whatever
                // device ID was used to build the point catalog.
                return new EquipmentPointRoleContract(
                    point.LocalPointId,
                    point.DisplayName,
                    point.Category,
                    point.DataType,
                    point.EngineeringUnit ??
                        EngineeringUnits.Unitless,
                    point.Access,
                    register,
                    point.Description);
            }).ToArray();
        // Capabilities are made distinct and sorted by enum value, so a capability passed twice
        // appears once.
        return new EquipmentProfileDefinition(
            new EquipmentProfileId(id),
            CurrentRevision,
            displayName,
            Array.AsReadOnly(supportedKinds.ToArray()),
            Array.AsReadOnly(requiredCapabilities
                .Distinct()
                .OrderBy(item => item)
                .ToArray()),
            Array.AsReadOnly(roleContracts),
            description);
    }

    /// <summary>
    /// Picks the variable-speed profile when the text built from the compressorType override and
    /// the model, upper-cased with invariant rules, contains "VT". Otherwise it picks the TT
    /// profile, which is also the result for a null model with no override.
    /// </summary>
    private static string ResolveCompressorProfile(
        string? model,
        IReadOnlyDictionary<string, string>? overrides)
    {
        // When the override map exists but lacks the key, TryGetValue sets this to null.
        // Interpolation renders null as empty, so that case gives the same text as a null map.
        string? declaredType = string.Empty;
        overrides?.TryGetValue(
            "compressorType",
            out declaredType);
        // Example: model "vtx-12" with no override gives " VTX-12" and the VT profile, while
        // "TT-8" gives " TT-8" and the TT profile. Any text merely containing those two letters in
        // sequence also counts as VT.
        string profileText =
            $"{declaredType} {model}".ToUpperInvariant();
        bool variableSpeed = profileText.Contains(
                                 "VT",
                                 StringComparison.Ordinal) ||
                             profileText.Contains(
                                 "VTX",
                                 StringComparison.Ordinal);
        return variableSpeed
            ? VtCompressorProfileId
            : TtCompressorProfileId;
    }

    /// <summary>
    /// A result is valid when it has no Error diagnostics; warnings are kept but do not make it
    /// invalid. Diagnostics are copied into a read-only array, so later changes to the caller's
    /// list do not reach the result.
    /// </summary>
    private static EquipmentProfileInstanceAnalysis Result(
        EquipmentProfileReference? reference,
        EquipmentProfileDefinition? profile,
        IReadOnlyList<EquipmentProfileDiagnostic> diagnostics) =>
        new(!diagnostics.Any(item =>
                item.Severity == EquipmentProfileDiagnosticSeverity.Error),
            reference,
            profile,
            Array.AsReadOnly(diagnostics.ToArray()));

    /// <summary>
    /// Error and Warning only set the severity, and pass the code and message through unchanged.
    /// </summary>
    private static EquipmentProfileDiagnostic Error(
        string code,
        string message) =>
        new(EquipmentProfileDiagnosticSeverity.Error, code, message);

    private static EquipmentProfileDiagnostic Warning(
        string code,
        string message) =>
        new(EquipmentProfileDiagnosticSeverity.Warning, code, message);
}
