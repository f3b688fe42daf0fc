/*
 * Compiles a package's authored protocol configuration into a projection plan, and turns the
 * package's system model into signal catalogs. CompileProtocolProjections checks the schema
 * version and validates map profiles. It then converts the authored definitions and compiles them
 * against registries built from the system model and the package's equipment, and adds conflict
 * diagnostics for Module Protocol Enable writers and graph outputs. EnsureSystemModelAvailable
 * loads a model into the shared _systemSignals registry and reports catalog errors as diagnostics.
 * EnrichSystemSignalLogicalRoles fills gaps in a saved model from one regenerated by
 * CreateSystemModel from the plant topology.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Writes a ZIP with one JSON project document plus copied user scripts and protocol-map profiles,
/// and restores a newly reconstructed Equipment composition together with all related authored state.
/// </summary>
public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>Compiles a self-contained protocol-projection package and rejects any conflicting authored definition before it can be published or saved.</summary>
    private ProtocolProjectionCompileResult CompileProtocolProjections(
        SystemIntegrationProjectPackage package,
        ProjectSystemModelDefinition? suppliedModel = null)
    {
        var protocol = package.Protocol ?? new ProjectProtocolConfiguration();
        // Version.TryParse needs at least major and minor parts, so "1.0" and "1.4" pass. "2.0"
        // fails the major check, and a bare "1" or a null version does not parse and is rejected
        // as well.
        if (!Version.TryParse(protocol.SchemaVersion, out var schemaVersion) || schemaVersion.Major != 1)
        {
            return new(false, null, new[]
            {
                new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Error, "UnsupportedProtocolSchema",
                    $"Protocol schema '{protocol.SchemaVersion}' is not supported. This build accepts schema 1.x.")
            });
        }

        // Every map profile is validated before any conversion. Only errors stop here; when none
        // is an error, these diagnostics are not part of the returned result.
        var schemaDiagnostics = (protocol.MapProfiles ?? []).SelectMany(ProtocolMapProfileFileService.ValidateProfile).ToArray();
        if (schemaDiagnostics.Any(x => x.Severity == ProtocolProjectionDiagnosticSeverity.Error))
            return new(false, null, Array.AsReadOnly(schemaDiagnostics));

        try
        {
            // Saved channels, map profiles and endpoints are turned into their runtime
            // definitions; a blank signal or equipment id stays unlinked rather than empty.
            var conversions = new ProtocolConversions();
            var authoredDefinition = new ProtocolConfigurationDefinition(
                (protocol.Channels ?? []).Select(x => new ProtocolChannelDefinition(
                    new ProtocolChannelId(x.Id), x.DisplayName, x.Protocol, x.Mode, x.TransportSettings)).ToArray(),
                (protocol.MapProfiles ?? []).Select(conversions.ToProtocolMapProfile).ToArray(),
                (protocol.Endpoints ?? []).Select(conversions.ToProtocolEndpoint).ToArray());
            // With nothing authored and no module enable in the topology, an empty successful plan
            // is returned without building registries. When a module enable is configured,
            // compilation continues even for an empty definition so the enable can be attached to
            // the plan.
            if (authoredDefinition.Channels.Count == 0
                && authoredDefinition.MapProfiles.Count == 0
                && authoredDefinition.Endpoints.Count == 0)
            {
                if (package.PlantTopology?.ProtocolEnable is null)
                    return new(true, new CompiledProtocolProjectionPlan(string.Empty, DateTime.UtcNow,
                        [], [], [], []), []);
            }

            // A supplied model takes precedence over the package's own, so a caller can compile
            // against a model that is not yet stored in the package.
            var signals = CreateSystemSignalRegistry(suppliedModel ?? package.SystemModel ?? new ProjectSystemModelDefinition());
            var equipment = CreatePackageEquipmentRegistry(package);
            var compiler = new ProtocolProjectionCompiler(signals, equipment);

            // A failed compile or a missing plan is returned unchanged, without the module-enable
            // or graph conflict checks below.
            var result = compiler.Compile(authoredDefinition);
            if (!result.Succeeded || result.Plan is null)
                return result;

            var diagnostics = result.Diagnostics.ToList();
            // A configured module enable is exclusive: if the compiled plan has any protocol
            // ingress of Module Protocol Enable, or any enabled equipment binding reads it into the
            // system, the plan is rejected as having a second writer.
            if (package.PlantTopology?.ProtocolEnable is not null)
            {
                bool tcpClientUsesEnable = result.Plan.Ingress.Any(conversions.IsModuleEnableProjection);
                bool equipmentAlsoDrivesEnable = package.EquipmentBindings.Any(conversions.IsModuleEnableReadBinding);
                if (tcpClientUsesEnable || equipmentAlsoDrivesEnable)
                    diagnostics.Add(new(ProtocolProjectionDiagnosticSeverity.Error, "ModuleEnableWriter",
                        "The controller TCP client already supplies Module Protocol Enable. Remove the second writer."));
            }

            // An output graph node and a protocol ingress must not produce the same signal;
            // Module Protocol Enable is not reported as such a conflict.
            var graphOutputs = new GraphOutputScope
            {
                graphOutputs = package.Integration?.Graph?.Nodes
                    .Where(IsOutputNode)
                    .Select(conversions.GetSystemPointId)
                    .Where(conversions.IsNotBlank)
                    .Where(x => !string.Equals(x, ModuleEnableTcpEndpoint.Signal.Value, StringComparison.Ordinal))
                    .Select(conversions.Identity)
                    .ToHashSet(StringComparer.Ordinal) ?? []
            };

            // Each ingress that writes a signal in the graph output set adds its own error,
            // carrying the endpoint id and entry id. Two conflicting projections therefore give
            // two diagnostics.
            foreach (var projection in result.Plan.Ingress.Where(graphOutputs.IsGraphOutput))
            {
                diagnostics.Add(new(ProtocolProjectionDiagnosticSeverity.Error, "GraphProtocolProducerConflict",
                    $"System Signal '{projection.Signal!.Id}' is produced by both the integration graph and protocol projection '{ProtocolProjectionRuntimeService.ProjectionId(projection)}'.",
                    projection.Endpoint.Id.Value, projection.Entry.Id));
            }

            // Compiler warnings are kept in both outcomes. On success the plan is copied with
            // ModuleEnable taken from the topology, which is null when none is configured.
            return diagnostics.Any(x => x.Severity == ProtocolProjectionDiagnosticSeverity.Error)
                ? new(false, null, diagnostics.AsReadOnly())
                : new(true, result.Plan with
                    {
                        ModuleEnable = package.PlantTopology?.ProtocolEnable
                    }, diagnostics.AsReadOnly());
        }
        catch (Exception ex) when (ex is ArgumentException or SystemSignalCatalogValidationException)
        {
            // Only argument and catalog validation exceptions become a single error diagnostic
            // with the exception message; any other exception propagates to the caller.
            return new(false, null, new[]
            {
                new ProtocolProjectionDiagnostic(ProtocolProjectionDiagnosticSeverity.Error, "InvalidProtocolProjection", ex.Message)
            });
        }
    }

    /// <summary>
    /// Builds a new registry for each call, so compiling does not replace the catalog in the shared
    /// _systemSignals registry. A blank ParentId becomes a null parent, and every signal starts
    /// with Disabled quality.
    /// </summary>
    private static SystemSignalRegistry CreateSystemSignalRegistry(ProjectSystemModelDefinition model)
    {
        var registry = new SystemSignalRegistry();
        registry.ReplaceCatalog(
            model.Objects.Select(item => new SystemObjectDefinition(
                new SystemObjectId(item.Id), item.DisplayName, item.Kind,
                string.IsNullOrWhiteSpace(item.ParentId) ? null : new SystemObjectId(item.ParentId),
                item.Description, item.PhysicalMemberCount)),
            model.Signals.Select(item => new SystemSignalDefinition(
                new SystemSignalId(item.Id), new SystemObjectId(item.OwnerId), item.DisplayName,
                item.Kind, item.Category, item.DataType,
                new EngineeringUnitDefinition(item.UnitId, item.UnitSymbol, item.Dimension, true),
                item.Access, item.ProducerPolicy, item.CommandPolicy, SystemPointQuality.Disabled,
                item.Description, item.LogicalRole)),
            model.CompatibilityAliases.Select(item => new SystemSignalCompatibilityAlias(
                new SystemPointId(item.LegacyPointId), new SystemSignalId(item.SignalId),
                item.Direction, item.Description)));
        return registry;
    }

    private IReadOnlyList<ProjectPackageDiagnostic> EnsureSystemModelAvailable(
        ProjectSystemModelDefinition model)
    {
        // Returns no diagnostics and leaves the shared catalog untouched when there is no shared
        // registry, no model, or a model with zero signals, even if it has objects.
        if (_systemSignals is null || model is null || model.Signals.Count == 0)
            return [];

        try
        {
            // All three sequences are materialized before ReplaceCatalog, so a conversion that
            // throws does so before the catalog replacement is called.
            var objects = model.Objects.Select(item => new SystemObjectDefinition(
                new SystemObjectId(item.Id),
                item.DisplayName,
                item.Kind,
                string.IsNullOrWhiteSpace(item.ParentId) ? null : new SystemObjectId(item.ParentId),
                item.Description,
                item.PhysicalMemberCount)).ToArray();
            var signals = model.Signals.Select(item => new SystemSignalDefinition(
                new SystemSignalId(item.Id),
                new SystemObjectId(item.OwnerId),
                item.DisplayName,
                item.Kind,
                item.Category,
                item.DataType,
                new EngineeringUnitDefinition(item.UnitId, item.UnitSymbol, item.Dimension, true),
                item.Access,
                item.ProducerPolicy,
                item.CommandPolicy,
                SystemPointQuality.Disabled,
                item.Description,
                item.LogicalRole)).ToArray();
            var aliases = model.CompatibilityAliases.Select(item => new SystemSignalCompatibilityAlias(
                new SystemPointId(item.LegacyPointId),
                new SystemSignalId(item.SignalId),
                item.Direction,
                item.Description)).ToArray();
            _systemSignals.ReplaceCatalog(objects, signals, aliases);
            return [];
        }
        catch (Exception ex) when (ex is ArgumentException or SystemSignalCatalogValidationException)
        {
            // A rejected catalog gives one error diagnostic instead of an exception, letting the
            // caller collect it with other package diagnostics.
            return [new(ProjectDiagnosticSeverity.Error, "InvalidSystemModelCatalog", ex.Message)];
        }
    }

    /// <summary>
    /// Returns how many signals received a logical role, and may replace or mutate
    /// package.SystemModel in place.
    /// </summary>
    private static int EnrichSystemSignalLogicalRoles(SystemIntegrationProjectPackage package)
    {
        // The generated model is rebuilt from the topology on every call and serves either as the
        // replacement model or as the lookup source for missing roles.
        var legacyModel = CreateSystemModel(package.PlantTopology);
        // With no saved signals, the whole saved model is replaced by the generated one. The count
        // then covers all its signals that have a role: for example, 12 generated signals of which
        // 9 have roles returns 9.
        if (package.SystemModel is null || package.SystemModel.Signals.Count == 0)
        {
            package.SystemModel = legacyModel;
            return legacyModel.Signals.Count(item => !string.IsNullOrWhiteSpace(item.LogicalRole));
        }

        // ToDictionary throws on a duplicate signal id. Keys compare ordinally, so ids that differ
        // only in case do not match.
        var legacyRoles = legacyModel.Signals.ToDictionary(
            item => item.Id,
            item => item,
            StringComparer.Ordinal);
        var legacyObjects = legacyModel.Objects.ToDictionary(
            item => item.Id,
            item => item,
            StringComparer.Ordinal);
        foreach (var item in package.SystemModel.Objects)
        {
            // Only fan-bank objects take their member count from the generated model, and the
            // saved value is overwritten whenever a generated object with the same id exists.
            if (item.Kind == SystemObjectKind.FanBank
                && legacyObjects.TryGetValue(item.Id, out var source))
            {
                item.PhysicalMemberCount = source.PhysicalMemberCount;
            }
        }

        var enriched = 0;
        // Only signals with a blank role are considered, so a saved role is never overwritten. The
        // counter rises only when a non-blank generated role was copied.
        foreach (var item in package.SystemModel.Signals.Where(item => string.IsNullOrWhiteSpace(item.LogicalRole)))
        {
            if (legacyRoles.TryGetValue(item.Id, out var source) && !string.IsNullOrWhiteSpace(source.LogicalRole))
            {
                item.LogicalRole = source.LogicalRole;
                enriched++;
            }
        }

        return enriched;
    }

    /// <summary>
    /// Converts the catalog service's objects, signals and aliases into the serializable project
    /// shape. A null logical role is stored as an empty string, which
    /// EnrichSystemSignalLogicalRoles treats as missing.
    /// </summary>
    internal static ProjectSystemModelDefinition CreateSystemModel(ProjectPlantTopologyDefinition? topology)
    {
        var objects = PlantSystemSignalCatalogService.BuildObjects(topology);
        var signals = PlantSystemSignalCatalogService.BuildSignals(topology);
        var aliases = PlantSystemSignalCatalogService.BuildCompatibilityAliases(topology);
        return new ProjectSystemModelDefinition
        {
            Objects = objects.Select(item => new ProjectSystemObjectDefinition
            {
                Id = item.Id.Value,
                DisplayName = item.DisplayName,
                Kind = item.Kind,
                ParentId = item.ParentId?.Value,
                PhysicalMemberCount = item.PhysicalMemberCount,
                Description = item.Description
            }).ToList(),
            Signals = signals.Select(item => new ProjectSystemSignalDefinition
            {
                Id = item.Id.Value,
                OwnerId = item.OwnerId.Value,
                LogicalRole = item.LogicalRole ?? string.Empty,
                DisplayName = item.DisplayName,
                Kind = item.Kind,
                Category = item.Category,
                DataType = item.DataType,
                UnitId = item.EngineeringUnit.Id,
                UnitSymbol = item.EngineeringUnit.Symbol,
                Dimension = item.EngineeringUnit.Dimension,
                Access = item.Access,
                ProducerPolicy = item.ProducerPolicy,
                CommandPolicy = item.CommandPolicy,
                Description = item.Description
            }).ToList(),
            CompatibilityAliases = aliases.Select(item => new ProjectSystemSignalAliasDefinition
            {
                LegacyPointId = item.LegacyPointId.Value,
                SignalId = item.SignalId.Value,
                Direction = item.Direction,
                Description = item.Description
            }).ToList()
        };
    }
}
