/*
 * Builds candidate copies of the pending System Integration project from equipment-management or
 * protocol drafts, validates them, and then either reports the outcome or installs the copy as
 * PendingPackage. Each draft path starts from a clone of PendingPackage, or from a fresh capture
 * when nothing is pending, and only assigns PendingPackage after validation passes, so a rejected
 * draft leaves the previous pending project untouched. Validation layers up: Validate runs first,
 * then IncludeCommunicationConsistency, and for ValidatePending also IncludeDesignConsistency.
 * RecordValidation stores the outcome on a package as flattened text, and the capture methods hand
 * out clones rather than live pending objects.
 */
using TelteRex.Models;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelteRex.Services;

/// <summary>Safely stages and validates a unified System Integration project.</summary>
public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// When stage is false this is a dry run that only reports; when true a passing candidate
    /// replaces PendingPackage.
    /// </summary>
    private ProjectPackageOperationResult PrepareEquipmentManagementCandidate(ProjectEquipmentManagementDraft draft, bool stage)
    {
        if (draft is null)
            throw new ArgumentNullException(nameof(draft));
        // Every edit below goes to this copy, so PendingPackage stays unchanged until the
        // assignment after all checks pass.
        var candidate = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured to configure equipment instances and connections.")
            : CloneValue(PendingPackage);
        // A null draft list is treated as empty, and each element is cloned so later edits to the
        // draft do not reach the candidate.
        candidate.Connections = (draft.Connections ?? []).Select(CloneValue).ToList();
        candidate.Devices = (draft.Devices ?? []).Select(CloneValue).ToList();
        candidate.PlantTopology = CloneValue(candidate.PlantTopology ?? new ProjectPlantTopologyDefinition());
        // Protocol and its Endpoints are made non-null here because the result messages below
        // count Endpoints.
        candidate.Protocol ??= new ProjectProtocolConfiguration();
        candidate.Protocol.Endpoints ??= [];
        // ToArray enumerates the sequence now, so any work it defers has run before the identity
        // refresh and validation below.
        var relationshipDiagnostics = ApplyEquipmentManagementRelationships(candidate, draft).ToArray();
        var preCommunicationDiagnostics = relationshipDiagnostics.Concat(
            CommunicationSetupValidation.Review(candidate.Connections, [])
                .Select(i => i.ToDiagnostic())).ToArray();
        // Refresh the automatically applicable, projection-relevant PointIds before
        // constructing preparation evidence. Imported/authored PointIds remain
        // verbatim; enum/category/value-type/resource eligibility (not sameness)
        // decides whether a Modbus point can be referenced. Material semantic
        // changes still require the normal re-authoring and re-validation workflow.
        RefreshPackagedEquipmentPointIdentities(candidate);
        // The system model is rebuilt from the topology just assigned, and activation safety is
        // recomputed from the integration graph, so both match the new equipment.
        candidate.SystemModel = CreateSystemModel(candidate.PlantTopology);
        candidate.System.ModifiedUtc = DateTime.UtcNow;
        candidate.ActivationSafety = CreateActivationSafety(candidate.Integration.Graph, DateTime.UtcNow);
        var validation = Validate(candidate);
        var diagnostics = preCommunicationDiagnostics.Concat(validation.Diagnostics).ToArray();
        // Errors from either source reject the draft: a relationship error blocks staging even
        // when Validate itself succeeds, while warnings alone do not.
        if (preCommunicationDiagnostics.Any(item => item.Severity == ProjectDiagnosticSeverity.Error)
            || !validation.Succeeded)
        {
            return new ProjectPackageOperationResult(false,
                stage ? "Equipment management validation failed; the previous pending project was retained." : "Equipment management validation failed; the pending project and active runtime were not changed.",
                diagnostics);
        }
        if (!stage)
        {
            return new ProjectPackageOperationResult(true,
                $"Equipment management draft is valid: {candidate.Connections.Count} connection(s), {candidate.Devices.Count} device(s), " +
                $"and {candidate.Protocol.Endpoints.Count} hosted-endpoint assignment(s) reviewed. " +
                "The pending project and active runtime were not changed.",
                diagnostics);
        }
        PendingPackage = candidate;
        return new ProjectPackageOperationResult(true,
            $"Validated and staged {candidate.Connections.Count} connection(s), {candidate.Devices.Count} device(s), " +
            $"{(draft.AggregateAssignments ?? []).Count(item => !string.IsNullOrWhiteSpace(item.AggregateId))} aggregate membership(s), and " +
            $"{candidate.Protocol.Endpoints.Count(item => !string.IsNullOrWhiteSpace(item.EquipmentDeviceId))} hosted endpoint(s). " +
            "The active runtime was not changed; select Apply / Activate after review.",
            diagnostics);
    }

    /// <summary>
    /// Returns a clone so caller edits cannot mutate the pending project; with nothing pending an
    /// empty configuration is returned.
    /// </summary>
    public ProjectProtocolConfiguration CaptureProtocolConfigurationDraft()
    {
        var protocol = PendingPackage?.Protocol;
        return protocol is null ? new ProjectProtocolConfiguration() : CloneValue(protocol);
    }

    /// <summary>
    /// Without a pending model, a model is built from the current topology instead.
    /// </summary>
    public ProjectSystemModelDefinition CaptureSystemModelDraft()
    {
        var model = PendingPackage?.SystemModel;
        return model is null
            ? CreateSystemModel(_topology.Current)
            : CloneValue(model);
    }

    /// <summary>
    /// Compares the JSON forms produced with JsonOptions, so equality is structural over serialized
    /// members; returns false when nothing is pending.
    /// </summary>
    public bool MatchesPendingProtocolConfiguration(ProjectProtocolConfiguration protocol)
    {
        if (protocol is null)
            throw new ArgumentNullException(nameof(protocol));
        var pending = PendingPackage?.Protocol;
        if (pending is null)
            return false;
        var pendingNode = System.Text.Json.JsonSerializer.SerializeToNode(pending, JsonOptions);
        var candidateNode = System.Text.Json.JsonSerializer.SerializeToNode(protocol, JsonOptions);
        return System.Text.Json.Nodes.JsonNode.DeepEquals(pendingNode, candidateNode);
    }

    public ProtocolEndpointMapCompatibilityAnalysis AnalyzeProtocolEndpointDraft(
        ProjectProtocolEndpointDefinition endpoint,
        ProjectProtocolMapProfileDefinition profile,
        ProjectDeviceDefinition? equipmentDevice)
    {
        if (endpoint is null)
            throw new ArgumentNullException(nameof(endpoint));
        // Analysis works on a clone, so building the registries cannot alter PendingPackage.
        var package = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured to analyze endpoint compatibility.")
            : CloneValue(PendingPackage);
        try
        {
            var points = CreatePackageEquipmentRegistry(package);
            // Already-held system signals take precedence; otherwise a registry is built from the
            // package's own system model.
            var signals = _systemSignals ?? CreateSystemSignalRegistry(package.SystemModel);
            var service = new ProtocolMapProfileCompatibilityService(signals, points);
            return service.Analyze(endpoint, profile, equipmentDevice);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation failures become an Unavailable result carrying
            // the message; other exceptions propagate to the caller.
            return new ProtocolEndpointMapCompatibilityAnalysis(
                ProtocolEndpointMapCompatibilityState.Unavailable,
                "Equipment draft cannot be analyzed: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs the same checks as StageProtocolConfiguration but never assigns PendingPackage or
    /// records validation.
    /// </summary>
    public ProjectPackageOperationResult ValidateProtocolConfigurationDraft(ProjectProtocolConfiguration protocol)
    {
        if (protocol is null)
            throw new ArgumentNullException(nameof(protocol));
        var candidate = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured to validate logical protocol endpoints.")
            : CloneValue(PendingPackage);
        candidate.Protocol = CloneValue(protocol);
        candidate.System.ModifiedUtc = DateTime.UtcNow;
        candidate.ActivationSafety = CreateActivationSafety(candidate.Integration.Graph, DateTime.UtcNow);
        var validation = Validate(candidate);
        // Communication consistency is applied after Validate, on the candidate that carries the
        // new protocol.
        validation = IncludeCommunicationConsistency(candidate, validation);
        return validation.Succeeded
            ? new ProjectPackageOperationResult(true,
                "Protocol configuration is valid. The pending project and active runtime were not changed.",
                validation.Diagnostics)
            : new ProjectPackageOperationResult(false,
                "Protocol configuration validation failed; the pending project and active runtime were not changed.",
                validation.Diagnostics);
    }

    public ProjectPackageOperationResult StageProtocolConfiguration(ProjectProtocolConfiguration protocol)
    {
        // Ordinary Create/Open drafts stage locally. Entering the durable,
        // remote-capable authoring/preparation branch requires a Deployment
        // System. This exception refusal intentionally uses no poll-port bypass.
        if (!CanAuthorPreparation && !IsLocalTransportChange(protocol))
            return AuthoringDenied();

        if (protocol is null)
            throw new ArgumentNullException(nameof(protocol));
        var candidate = PendingPackage is null
            ? CaptureCurrent("System Integration Project", "Draft captured to configure logical protocol endpoints.")
            : CloneValue(PendingPackage);
        candidate.Protocol = CloneValue(protocol);
        candidate.System.ModifiedUtc = DateTime.UtcNow;
        candidate.ActivationSafety = CreateActivationSafety(candidate.Integration.Graph, DateTime.UtcNow);
        var validation = Validate(candidate);
        validation = IncludeCommunicationConsistency(candidate, validation);
        if (!validation.Succeeded)
        {
            return new ProjectPackageOperationResult(false,
                "Protocol configuration validation failed; the previous pending project was retained.",
                validation.Diagnostics);
        }
        // The status is written onto the candidate before it is staged, so the new pending package
        // carries its own validation record.
        RecordValidation(candidate, validation);
        PendingPackage = candidate;
        // A principal deliberately reopening a built baseline for authoring must
        // supersede baseline/validation/runtime evidence once the next protocol
        // edit is staged.
        if (!CanAuthorPreparation)
            _openedPreparationFingerprint = ProjectPreparedSnapshotService.Fingerprint(candidate);
        return new ProjectPackageOperationResult(true,
            $"Validated and staged {candidate.Protocol.Channels.Count} channel(s), {candidate.Protocol.Endpoints.Count} endpoint(s), " +
            $"and {candidate.Protocol.MapProfiles.Sum(item => item.Entries.Count)} projection(s). " +
            "The active runtime was not changed; select Apply / Activate after review.",
            validation.Diagnostics);
    }

    /// <summary>
    /// Validates PendingPackage in place and writes the result onto it through RecordValidation, so
    /// the pending project's stored status changes even when validation fails.
    /// </summary>
    public ProjectPackageOperationResult ValidatePending()
    {
        if (PendingPackage is null)
        {
            return new ProjectPackageOperationResult(
                false,
                "No project is pending. Open or create a project in step 1.",
                []);
        }
        var validation = Validate(PendingPackage);
        validation = IncludeCommunicationConsistency(PendingPackage, validation);
        validation = IncludeDesignConsistency(PendingPackage, validation);
        RecordValidation(PendingPackage, validation);
        return new ProjectPackageOperationResult(
            validation.Succeeded,
            validation.Succeeded ? "Unified project validation passed." : "Unified project validation failed. Review the diagnostics below.",
            validation.Diagnostics);
    }

    /// <summary>
    /// Each diagnostic is flattened to "Severity: Code: Message", so only text is kept on the
    /// package.
    /// </summary>
    private static void RecordValidation(
        SystemIntegrationProjectPackage package,
        ProjectPackageValidationResult validation) =>
        package.Validation = new ProjectValidationStatus
        {
            ValidatedUtc = DateTime.UtcNow,
            Passed = validation.Succeeded,
            Diagnostics = validation.Diagnostics.Select(item => $"{item.Severity}: {item.Code}: {item.Message}").ToList()
        };

    private static ProjectPackageValidationResult IncludeDesignConsistency(
        SystemIntegrationProjectPackage package,
        ProjectPackageValidationResult validation)
    {
        // Design checks run only after earlier validation passed; a failed result is returned
        // unchanged.
        if (!validation.Succeeded) return validation;
        var plantDiagnostics = ProjectSystemDesignService.CheckTopologyConsistency(package);
        // Any topology diagnostic, whatever its severity, turns the result into a failure, because
        // success requires an empty list; earlier diagnostics are kept ahead of the new ones.
        return new ProjectPackageValidationResult(
            plantDiagnostics.Count == 0,
            validation.Diagnostics.Concat(plantDiagnostics).ToArray());
    }
}
