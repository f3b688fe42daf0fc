/*
 * Prepares equipment-related edits on a working copy of the project package: reviewing legacy
 * routes, replacing typed equipment bindings, and building an editable equipment/connection draft.
 * Each path starts from a clone of PendingPackage, or a fresh capture of the current state when
 * nothing is pending. Staging methods change that copy, refresh derived data such as activation
 * safety, and validate it. They assign PendingPackage only on success, so a failed attempt keeps
 * the previous pending project. Capture methods hand out copies, so callers can edit them without
 * touching pending state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// Needs authoring permission. Returns success without staging anything when the ledger is
    /// already complete or no route needs review. Otherwise it converts or retains reviewed routes
    /// on a copy, rebuilds the derived data, validates, and compiles the graph as a draft before
    /// staging.
    /// </summary>
    public ProjectPackageOperationResult StageReviewedLegacyRouteMigration(bool retainUnresolved = true, string reviewerReason = "")
    {
        if (!CanAuthorPreparation)
        {
            return AuthoringDenied();
        }

        // Cloning here means every early return below leaves PendingPackage exactly as it was.
        SystemIntegrationProjectPackage candidate = PendingPackage == null
            ? CaptureCurrent("System Integration Project", "Draft captured to review legacy routes.", null)
            : CloneValue(PendingPackage);
        LegacyRouteMigrationAnalysis analysis = _legacyRouteMigration.Analyze(candidate);
        if (analysis.IsComplete)
        {
            return new ProjectPackageOperationResult(true,
                "The legacy-route ledger is already complete for the current fingerprints; no pending or runtime state changed.",
                Array.Empty<ProjectPackageDiagnostic>());
        }
        // Both counts being zero means there are no current routes and no stale reviews, so there
        // is nothing to apply.
        if (analysis.CurrentRouteCount == 0 && analysis.StaleReviewCount == 0)
        {
            return new ProjectPackageOperationResult(true,
                "No legacy raw adapter or direct equipment-point graph route requires review.",
                Array.Empty<ProjectPackageDiagnostic>());
        }

        // The converted and retained counts returned here feed both the migration history message
        // and the final result message.
        LegacyRouteMigrationApplySummary summary = _legacyRouteMigration.ApplyReviewed(
            candidate,
            retainUnresolved,
            reviewerReason);
        // The manifest is rebuilt because ApplyReviewed can change the graph. The legacy-wrapper
        // flag carries over from the existing program and is false when PlantProgram is null.
        candidate.PlantProgram = _plantProgram.CreateManifest(
            candidate.Integration.Graph,
            candidate.PlantProgram,
            candidate.PlantProgram?.IsLegacyWrapper == true);
        candidate.System.ModifiedUtc = DateTime.UtcNow;
        // Activation safety is recomputed from the migrated graph so it never describes the
        // pre-migration routes.
        candidate.ActivationSafety = CreateActivationSafety(candidate.Integration.Graph, DateTime.UtcNow);
        // A second analysis after applying gives the closure state reported in the success
        // message. The route count in the messages still comes from the first analysis.
        LegacyRouteMigrationAnalysis finalAnalysis = _legacyRouteMigration.Analyze(candidate);
        // For example, with 5 routes reviewed, 3 converted through bindings, 1 through projections
        // and 1 retained, the message reads "Reviewed 5 legacy route(s): converted 3 … and 1 …;
        // retained 1 explicitly."
        candidate.MigrationHistory.Add(new ProjectMigrationRecord
        {
            TimestampUtc = DateTime.UtcNow,
            FromSchema = "legacy-raw-and-direct-routes",
            ToSchema = "legacy-route-review-1.0",
            Message = $"Reviewed {analysis.CurrentRouteCount} legacy route(s): " +
                      $"converted {summary.ConvertedEquipmentBindingCount} through equipment bindings and " +
                      $"{summary.ConvertedProtocolProjectionCount} through protocol projections; " +
                      $"retained {summary.RetainedCount} explicitly. Active runtime was unchanged."
        });

        ProjectPackageValidationResult validation = Validate(candidate);
        if (!validation.Succeeded)
        {
            return new ProjectPackageOperationResult(false,
                "Legacy-route migration validation failed; the previous pending project and active runtime were retained.",
                validation.Diagnostics);
        }

        // The active signature is read before loading the draft. Any change after compiling counts
        // as failure, even when compilation succeeded.
        string beforeSignature = _graph.ActiveSignature;
        _graph.LoadPackagedDraft(candidate.Integration.ProjectId, candidate.Integration.Graph,
            candidate.System.Name + " · reviewed legacy migration");
        VisualGraphCompileResult compile = _graph.CompileDraft();
        if (!compile.Succeeded || !string.Equals(beforeSignature, _graph.ActiveSignature, StringComparison.Ordinal))
        {
            // Validation diagnostics come first, followed by the compile diagnostics converted to
            // package form.
            ProjectPackageDiagnostic[] diagnostics = validation.Diagnostics
                .Concat(compile.Diagnostics.Select(ToPackageDiagnostic))
                .ToArray();
            return new ProjectPackageOperationResult(false,
                "The reviewed migration could not be compiled as a draft; the previous pending project and active runtime were retained.",
                diagnostics);
        }

        // This is the only place this method stages. It is reached only after validation and the
        // unchanged-signature compile check both pass.
        PendingPackage = candidate;
        return new ProjectPackageOperationResult(true,
            $"Reviewed and staged {analysis.CurrentRouteCount} legacy route(s): " +
            $"{summary.ConvertedEquipmentBindingCount + summary.ConvertedProtocolProjectionCount} converted, " +
            $"{summary.RetainedCount} explicitly retained. Closure complete={finalAnalysis.IsComplete}. " +
            "The active runtime is unchanged; select Apply / Activate only after reviewing the staged graph, bindings, projections, and retained-route ledger.",
            validation.Diagnostics);
    }
    /// <summary>
    /// Returns clones of the pending bindings. It returns an empty array when nothing is pending or
    /// the pending package has no binding list.
    /// </summary>
    public IReadOnlyList<ProjectEquipmentBindingDefinition> CaptureEquipmentBindingsDraft()
    {
        IReadOnlyList<ProjectEquipmentBindingDefinition>? source = PendingPackage?.EquipmentBindings;
        return source?.Select(CloneValue).ToArray() ?? Array.Empty<ProjectEquipmentBindingDefinition>();
    }

    /// <summary>
    /// Replaces the whole binding list on a copy of the pending package, validates the result, and
    /// stages it only on success.
    /// </summary>
    public ProjectPackageOperationResult StageEquipmentBindings(IEnumerable<ProjectEquipmentBindingDefinition> bindings)
    {
        if (!CanAuthorPreparation)
        {
            return AuthoringDenied();
        }
        // This runs after the permission check, so a caller without permission gets
        // AuthoringDenied even when bindings is null.
        ArgumentNullException.ThrowIfNull(bindings);

        SystemIntegrationProjectPackage candidate = PendingPackage == null
            ? CaptureCurrent("System Integration Project", "Draft captured to configure typed equipment bindings.", null)
            : CloneValue(PendingPackage);
        // Each binding is cloned, so later edits to the caller's objects cannot reach the staged
        // package.
        candidate.EquipmentBindings = bindings.Select(CloneValue).ToList();
        candidate.System.ModifiedUtc = DateTime.UtcNow;
        candidate.ActivationSafety = CreateActivationSafety(candidate.Integration.Graph, DateTime.UtcNow);

        ProjectPackageValidationResult validation = Validate(candidate);
        if (!validation.Succeeded)
        {
            return new ProjectPackageOperationResult(false,
                "Equipment binding validation failed; the previous pending project was retained.",
                validation.Diagnostics);
        }

        PendingPackage = candidate;
        return new ProjectPackageOperationResult(true,
            $"Validated and staged {candidate.EquipmentBindings.Count} equipment binding(s). " +
            "The active runtime was not changed; select Apply / Activate after review.",
            validation.Diagnostics);
    }

    /// <summary>Captures an isolated equipment and connection working copy.</summary>
    public ProjectEquipmentManagementDraft CaptureEquipmentManagementDraft()
    {
        // No permission check applies here. The captured or cloned package is used only to build
        // the returned draft and is never stored.
        SystemIntegrationProjectPackage source = PendingPackage == null
            ? CaptureCurrent("System Integration Project", "Draft captured to configure equipment instances and connections.", null)
            : CloneValue(PendingPackage);
        // Maps device ids to aggregate ids. Only the first aggregate per device is kept, and a
        // device with no membership gets an empty AggregateId.
        IReadOnlyDictionary<string, IReadOnlyList<string>> memberships =
            EquipmentDeviceClassificationService.ResolveAggregateMemberships(source.PlantTopology);
        ProjectEquipmentManagementDraft draft = new ProjectEquipmentManagementDraft
        {
            Connections = source.Connections.Select(CloneValue).ToList(),
            Devices = source.Devices.Select(CloneValue).ToList(),
            AggregateAssignments = source.Devices.Select(device => new ProjectEquipmentAggregateAssignment
            {
                DeviceId = device.StableId,
                AggregateId = memberships.TryGetValue(device.StableId, out IReadOnlyList<string>? assigned)
                    ? assigned.FirstOrDefault() ?? string.Empty
                    : string.Empty
            }).ToList()
        };
        // Aggregate ids built here must follow the same "compressor-N" and "cooling-tower-N"
        // patterns as the parent overrides below. Otherwise the circuit lookup cannot resolve
        // them.
        List<ProjectEquipmentAggregateTarget> targets =
        [
            .. source.PlantTopology.Compressors.Select(item => new ProjectEquipmentAggregateTarget
            {
                AggregateId = $"compressor-{item.Number}",
                DisplayName = $"Compressor {item.Number}",
                RequiredDeviceKind = "Compressor"
            })
        ];
        targets.AddRange((source.PlantTopology.FanBanks ?? []).Select(item => new ProjectEquipmentAggregateTarget
        {
            AggregateId = $"fan-bank-{item.Number}",
            DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? $"Fan Bank {item.Number}" : item.DisplayName,
            RequiredDeviceKind = "Fan"
        }));
        // Disabled cooling towers produce no target, and neither do their bypass valves below.
        targets.AddRange((source.PlantTopology.CoolingTowers ?? []).Where(item => item.Enabled).Select(item =>
            new ProjectEquipmentAggregateTarget
            {
                AggregateId = $"cooling-tower-{item.Number}",
                DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? $"Cooling Tower {item.Number}" : item.DisplayName,
                RequiredDeviceKind = "CoolingTower"
            }));
        // A bypass target needs both the tower and its valve enabled. Its display name uses the
        // tower's DisplayName with no numbered fallback.
        targets.AddRange((source.PlantTopology.CoolingTowers ?? []).Where(item => item.Enabled && item.BypassValve?.Enabled == true).Select(
            item => new ProjectEquipmentAggregateTarget
            {
                AggregateId = $"cooling-tower-{item.Number}-bypass",
                DisplayName = item.DisplayName + " Bypass Valve",
                RequiredDeviceKind = "Valve"
            }));
        // A null relief is treated as not configured and produces no target, so the DisplayName
        // call below always sees a PressureRatioRelief.
        targets.AddRange(source.PlantTopology.Circuits.Where(item => item.PressureRatioRelief != null && item.PressureRatioRelief.Type != "NotUsed").Select(
            item => new ProjectEquipmentAggregateTarget
            {
                AggregateId = $"circuit-{item.Number}-pressure-relief",
                DisplayName = $"Circuit {item.Number} {PlantPressureReliefTypes.DisplayName(item.PressureRatioRelief!.Type)}",
                RequiredDeviceKind = "Valve"
            }));
        // The aggregate id uses the tokenized water-system id, while the display name keeps the
        // raw id.
        targets.AddRange((source.PlantTopology.WaterSystems ?? []).Select(item => new ProjectEquipmentAggregateTarget
        {
            AggregateId = "water-system-" + PlantWaterSystemIds.ObjectToken(item.Id) + "-pump",
            DisplayName = item.Id + " Water Pump",
            RequiredDeviceKind = "Pump"
        }));
        // Valve groups become targets using their own Id and DisplayName unchanged, with Valve as
        // the required kind.
        targets.AddRange(ActiveValveGroups(source.PlantTopology).Select(item => new ProjectEquipmentAggregateTarget
        {
            AggregateId = item.Id,
            DisplayName = item.DisplayName,
            RequiredDeviceKind = "Valve"
        }));
        draft.AggregateTargets = targets;
        // Endpoints without an equipment device get an empty EquipmentDeviceId rather than null.
        draft.HostedEndpointAssignments = (source.Protocol?.Endpoints ?? []).Select(endpoint => new ProjectHostedEndpointAssignment
        {
            EndpointId = endpoint.Id,
            DisplayName = endpoint.DisplayName,
            EquipmentDeviceId = endpoint.EquipmentDeviceId ?? string.Empty
        }).ToList();
        // The object-to-parent map is case-insensitive. When catalog objects share an id, the
        // first object's parent wins, and a missing parent is stored as null.
        Dictionary<string, string> parentByObject = PlantSystemSignalCatalogService.BuildObjects(source.PlantTopology)
            .GroupBy(static item => item.Id.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static group => group.Key, static group => group.First().ParentId?.Value, StringComparer.OrdinalIgnoreCase);
        // Compressors and circuit-assigned enabled towers overwrite any catalog parent with their
        // circuit. This ensures they resolve to a circuit number.
        foreach (ProjectPlantCompressorDefinition compressor in source.PlantTopology.Compressors)
        {
            parentByObject[$"compressor-{compressor.Number}"] = $"circuit-{compressor.CircuitNumber}";
        }
        foreach (ProjectCoolingTowerDefinition tower in (source.PlantTopology.CoolingTowers ?? []).Where(
            static item => item.Enabled && item.UseCircuitAssignment))
        {
            parentByObject[$"cooling-tower-{tower.Number}"] = $"circuit-{tower.CircuitNumber}";
        }
        // Grouping by number keeps duplicate circuit numbers from throwing while the dictionary is
        // built.
        Dictionary<string, int> circuitByAggregate = source.PlantTopology.Circuits
            .GroupBy(static item => item.Number)
            .ToDictionary(static group => $"circuit-{group.Key}", static group => group.Key, StringComparer.OrdinalIgnoreCase);
        // Each target walks up the parent chain until it reaches a circuit id. For example,
        // compressor-2 on circuit 1 is not a circuit key itself, its parent circuit-1 is, so
        // CircuitNumber becomes 1. The visited set ends the walk on cycles, and a target with no
        // circuit ancestor keeps its CircuitNumber unchanged.
        foreach (ProjectEquipmentAggregateTarget target in draft.AggregateTargets)
        {
            string current = target.AggregateId;
            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
            while (visited.Add(current))
            {
                if (circuitByAggregate.TryGetValue(current, out int circuitNumber))
                {
                    target.CircuitNumber = circuitNumber;
                    break;
                }
                if (!parentByObject.TryGetValue(current, out string? parent) || string.IsNullOrEmpty(parent))
                {
                    break;
                }
                current = parent;
            }
        }
        return draft;
    }

    /// <summary>Returns the available equipment-profile points for creating optional point bindings.</summary>
    public IReadOnlyList<SystemPointDefinition> CaptureEquipmentManagementPointDefinitions()
    {
        // Uses the same clone-or-capture fallback as the other capture methods, so it reads
        // pending edits when they exist.
        SystemIntegrationProjectPackage source = PendingPackage == null
            ? CaptureCurrent("System Integration Project", "Draft captured to enumerate equipment-profile points.", null)
            : CloneValue(PendingPackage);
        // The point list comes from a registry built from the package's own equipment, not from
        // runtime state.
        return CreatePackageEquipmentRegistry(source).CreateSnapshot().Points
            .Select(static item => item.Definition)
            .ToArray();
    }

    /// <summary>Validates equipment and connection edits without changing any project or runtime state.</summary>
    public ProjectPackageOperationResult ValidateEquipmentManagementDraft(
        ProjectEquipmentManagementDraft draft)
        => PrepareEquipmentManagementCandidate(draft, stage: false);

    /// <summary>Validates and stages equipment/topology changes without applying them to the active runtime.</summary>
    public ProjectPackageOperationResult StageEquipmentManagementDraft(
        ProjectEquipmentManagementDraft draft)
    {
        // Staging checks authoring permission here, whereas ValidateEquipmentManagementDraft skips
        // this check before reaching the same shared helper.
        if (!CanAuthorPreparation)
        {
            return AuthoringDenied();
        }

        return PrepareEquipmentManagementCandidate(draft, stage: true);
    }
}
