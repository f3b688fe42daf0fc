/*
 * Moves a staged portable project into the live runtime. It also handles the file work around
 * that: recovering a project from its backup, exporting the draft graph as JSON or text logic,
 * importing text logic as a compiled draft, and exporting the logic of a saved project file.
 * ActivatePending first runs every check that has no side effects: package validation, the graph
 * revision and fingerprint, the draft compile, the equipment binding and protocol projection plans
 * with their ownership, and whether the host has the needed runtimes. Only then does it change the
 * registry catalog, the graph and the runtimes, in a fixed order. PendingPackage is shared state:
 * activation reads it, and logic import replaces it only after an updated copy validates. Most
 * failures come back as a ProjectPackageOperationResult with diagnostics rather than as
 * exceptions, but each method catches a different set of exception types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// Every early return up to the graph's ActivateCompiled call reports that the previous runtime
    /// remains active. After that call the logic graph stays active, and later failures restore
    /// only what each catch block restores.
    /// </summary>
    public ProjectPackageOperationResult ActivatePending()
    {
        // Authoring permission is needed only when the pending preparation has changed; either
        // CanAuthorPreparation or PendingPreparationIsUnchanged lets activation continue.
        if (!CanAuthorPreparation && !PendingPreparationIsUnchanged) return AuthoringDenied();
        if (PendingPackage == null)
            return new ProjectPackageOperationResult(false, "No validated portable project is pending activation.");
        // A package with a project kind, or with at least one plant-program IO instance, gets the
        // modular-workspace result instead. This path activates only plain portable projects.
        if (PendingPackage.ProjectKind != null || PendingPackage.PlantProgram?.IoInstances?.Count > 0)
        { return ModularWorkspaceRequired(); }
        var environment = PendingPackage.EquipmentEnvironment;
        // An environment that uses state-based behavior but has no embedded behavior assets is
        // refused until a save embeds the selected tables.
        if (environment != null && environment.BehaviorAssets == null
            && ProjectPortableEnvironment.UsesStateBased(environment))
        {
            return new ProjectPackageOperationResult(false,
                "Save a complete behavior snapshot before activating this older project.",
                new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LegacyBehaviorDependency", "Review the selected local tables and Save project to embed them before activation.") });
        }
        // Each consistency step takes the result of the step before it, so one failed result
        // covers package, communication and design checks together.
        var validation = Validate(PendingPackage);
        validation = IncludeCommunicationConsistency(PendingPackage, validation);
        // Registers are a primary state boundary, so the durably chosen design
        // authority must agree before this same staged package reaches the
        // single activation sequence.
        validation = IncludeDesignConsistency(PendingPackage, validation);
        if (!validation.Succeeded)
            return new ProjectPackageOperationResult(false, "Activation review failed; the previous runtime remains active.", validation.Diagnostics);

        // Revision and fingerprint are both checked before returning, so a stale package reports
        // both mismatches at once. A package with no ActivationSafety is compared against a
        // default definition. The fingerprint comparison ignores case, so upper- and lower-case
        // hex digests match.
        var currentGraph = _graph.GetDraftSnapshot();
        var safety = PendingPackage.ActivationSafety ?? new ProjectActivationSafetyDefinition();
        var currentFingerprint = ComputeGraphFingerprint(currentGraph);
        var safetyDiagnostics = new List<ProjectPackageDiagnostic>();
        if (safety.ExpectedGraphRevision != currentGraph.Revision)
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "CompiledRevisionChanged", $"The reviewed package expects graph revision {safety.ExpectedGraphRevision}, but the current draft is revision {currentGraph.Revision}."));
        if (!string.Equals(safety.GraphFingerprintSha256, currentFingerprint, StringComparison.OrdinalIgnoreCase))
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "CompiledDraftFingerprintChanged", "The current compiled draft no longer matches the reviewed portable project. Reopen or save and compile the current project."));
        if (safetyDiagnostics.Count > 0)
            return new ProjectPackageOperationResult(false, "Activation review failed; the previous runtime remains active.", safetyDiagnostics);

        // The draft is compiled here only when the graph is not already compiled. The active
        // signature is recorded first, and an ordinal compare afterwards catches a compile that
        // altered the running plan. compiledCurrentDraft later adds a note to the success result.
        var compiledCurrentDraft = false;
        if (_graph.State != VisualGraphLifecycleState.Compiled)
        {
            var formerSignature = _graph.ActiveSignature;
            var draftCompile = _graph.CompileDraft();
            if (!draftCompile.Succeeded)
            {
                safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "CurrentDraftCompilationFailed", "The reviewed current draft could not be compiled immediately before activation."));
                // The compiler's own diagnostics follow the summary diagnostic in the returned
                // list.
                safetyDiagnostics.AddRange(draftCompile.Diagnostics.Select(ToPackageDiagnostic));
                return new ProjectPackageOperationResult(false, "Activation review could not compile the current draft; the previous runtime remains active.", safetyDiagnostics);
            }
            if (!string.Equals(formerSignature, _graph.ActiveSignature, StringComparison.Ordinal))
            {
                safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "ActivePlanChangedDuringDraftCompile", "Safety invariant violation: compiling the reviewed draft changed the active runtime signature."));
                return new ProjectPackageOperationResult(false, "Activation review failed; the previous runtime remains active.", safetyDiagnostics);
            }
            compiledCurrentDraft = true;
        }

        // Binding diagnostics keep Error severity; any other severity becomes a Warning. A null
        // plan fails even when Succeeded is true.
        var bindingCompile = CompileEquipmentBindings(PendingPackage);
        if (!bindingCompile.Succeeded || bindingCompile.Plan == null)
        {
            safetyDiagnostics.AddRange(bindingCompile.Diagnostics.Select(item => new ProjectPackageDiagnostic(
                item.Severity == EquipmentBindingDiagnosticSeverity.Error ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                item.Code,
                item.Message)));
            return new ProjectPackageOperationResult(false, "Equipment binding review failed; the previous runtime remains active.", safetyDiagnostics);
        }
        // A binding runtime is required only when the plan moves data in either direction. For
        // example, 2 ToSystem and 0 FromSystem entries on a host without a runtime fails here,
        // while an empty plan continues with no runtime at all.
        if ((bindingCompile.Plan.ToSystem.Count + bindingCompile.Plan.FromSystem.Count) > 0
            && _equipmentBindingRuntime == null)
        {
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "EquipmentBindingRuntimeUnavailable", "This host cannot activate the package's equipment bindings."));
            return new ProjectPackageOperationResult(false,
                "Equipment binding review failed; the previous runtime remains active.", safetyDiagnostics);
        }
        if (_equipmentBindingRuntime != null &&
            !_equipmentBindingRuntime.CanActivate(bindingCompile.Plan, out var bindingOwnershipDiagnostics))
        {
            // Ownership diagnostics are always raised to Error, whatever they describe.
            safetyDiagnostics.AddRange(bindingOwnershipDiagnostics.Select(item =>
                new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, item.Code, item.Message)));
            return new ProjectPackageOperationResult(false,
                "Equipment binding ownership review failed; the previous runtime remains active.",
                safetyDiagnostics);
        }

        // Protocol projections follow the same three gates as bindings: compile and plan presence,
        // runtime presence when the plan has any ingress or egress, then an ownership check
        // through CanActivate.
        var protocolCompile = CompileProtocolProjections(PendingPackage);
        if (!protocolCompile.Succeeded || protocolCompile.Plan == null)
        {
            safetyDiagnostics.AddRange(protocolCompile.Diagnostics.Select(item =>
                new ProjectPackageDiagnostic(item.Severity == ProtocolProjectionDiagnosticSeverity.Error
                        ? ProjectDiagnosticSeverity.Error : ProjectDiagnosticSeverity.Warning,
                    item.Code, item.Message)));
            return new ProjectPackageOperationResult(false,
                "Protocol projection review failed; the previous runtime remains active.",
                safetyDiagnostics);
        }
        if ((protocolCompile.Plan.Ingress.Count + protocolCompile.Plan.Egress.Count) > 0 &&
            _protocolProjectionRuntime == null)
        {
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "ProtocolProjectionRuntimeUnavailable",
                "This host cannot activate the package's protocol endpoint projections."));
            return new ProjectPackageOperationResult(false,
                "Protocol projection review failed; the previous runtime remains active.",
                safetyDiagnostics);
        }
        if (_protocolProjectionRuntime != null &&
            !_protocolProjectionRuntime.CanActivate(protocolCompile.Plan, out var protocolOwnershipDiagnostics))
        {
            safetyDiagnostics.AddRange(protocolOwnershipDiagnostics.Select(item =>
                new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, item.Code, item.Message)));
            return new ProjectPackageOperationResult(false,
                "Protocol projection ownership review failed; the previous runtime remains active.",
                safetyDiagnostics);
        }
        // Transport availability is decided separately by RequiresTransport. A plan can need
        // projections without needing a Modbus channel, and the reverse.
        if (ProtocolEndpointTransportService.RequiresTransport(protocolCompile.Plan) && _protocolEndpointTransport == null)
        {
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "ProtocolTransportRuntimeUnavailable",
                "This host cannot activate the package's Modbus TCP or RTU protocol channels."));
            return new ProjectPackageOperationResult(false,
                "Protocol transport review failed; the previous runtime remains active.",
                safetyDiagnostics);
        }

        // The commit phase starts here. The catalog snapshot is taken before any registration, so
        // every later failure path can put the registry back. Only InvalidOperationException and
        // ArgumentException from registration become a diagnostic; other types propagate to the
        // caller.
        var formerActiveSignature = _graph.ActiveSignature;
        var registrySnapshot = _registry.CaptureCatalog();
        try { EnsurePackageEquipmentCatalogRegistered(PendingPackage); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            _registry.RestoreCatalog(registrySnapshot);
            safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "EquipmentCatalogActivationFailed",
                "The reviewed equipment catalog could not be prepared: " + ex.Message));
            return new ProjectPackageOperationResult(false,
                "Equipment catalog activation failed; the previous runtime remains active.",
                safetyDiagnostics);
        }
        // On a failed graph activation the catalog is restored, and the signature is checked
        // again. A change is reported as an invariant violation, together with the graph's current
        // diagnostics.
        if (!_graph.ActivateCompiled(out var activationMessage))
        {
            _registry.RestoreCatalog(registrySnapshot);
            if (!string.Equals(formerActiveSignature, _graph.ActiveSignature, StringComparison.Ordinal))
                safetyDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "ActivePlanChangedAfterFailedActivation", "Safety invariant violation: the active signature changed after a failed activation."));
            safetyDiagnostics.AddRange(_graph.GetDiagnostics().Select(ToPackageDiagnostic));
            return new ProjectPackageOperationResult(false, "Activation failed; the previous runtime remains active. " + activationMessage, safetyDiagnostics);
        }
        // safetyDiagnostics is always empty on reaching this point, because every path that adds
        // to it returns. Results from here on use this separate list.
        var postActivationDiagnostics = new List<ProjectPackageDiagnostic>();
        // Any exception from binding activation restores the registry catalog and fails the
        // result, but the graph activation above is not undone.
        try { _equipmentBindingRuntime?.Activate(bindingCompile.Plan); }
        catch (Exception ex)
        {
            _registry.RestoreCatalog(registrySnapshot);
            postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "EquipmentBindingActivationFailed",
                "The logic graph activated, but its equipment bindings were rejected and the previous binding plan was restored: " + ex.Message));
            return new ProjectPackageOperationResult(false,
                "The logic graph activated, but equipment binding activation failed. Review the binding ownership conflict before continuing.",
                postActivationDiagnostics);
        }

        // The current protocol plan is captured before replacement, so a later transport failure
        // can put the projection runtime back. A null capture means nothing was active, so the
        // rollback deactivates instead.
        var protocolRollbackPlan = _protocolProjectionRuntime?.CaptureActivePlan();
        try { _protocolProjectionRuntime?.Activate(protocolCompile.Plan); }
        catch (Exception ex)
        {
            _registry.RestoreCatalog(registrySnapshot);
            postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "ProtocolProjectionActivationFailed",
                "The logic graph activated, but its protocol projections were rejected and the previous protocol plan was restored: " + ex.Message));
            return new ProjectPackageOperationResult(false,
                "The logic graph activated, but protocol projection activation failed. Review the endpoint image or ownership conflict before continuing.",
                postActivationDiagnostics);
        }
        // When transport start fails, the catalog is restored and then the projections are rolled
        // back. If that rollback itself throws, its diagnostic is listed before the transport
        // diagnostic. The result carries the failure that FindFailure extracts from the exception.
        try { _protocolEndpointTransport?.Activate(protocolCompile.Plan); }
        catch (Exception ex)
        {
            _registry.RestoreCatalog(registrySnapshot);
            try
            {
                if (_protocolProjectionRuntime != null)
                {
                    if (protocolRollbackPlan == null) _protocolProjectionRuntime.Deactivate();
                    else _protocolProjectionRuntime.Activate(protocolRollbackPlan);
                }
            }
            catch (Exception rollbackEx)
            {
                postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                    "ProtocolProjectionRestoreFailed",
                    "Protocol transport activation failed and the previous protocol projection plan could not be restored: " + rollbackEx.Message));
            }
            postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error,
                "ProtocolTransportActivationFailed", ex.Message));
            return new ProjectPackageOperationResult(false,
                "Activation incomplete. Signal Logic is active, but the requested protocol servers could not start.",
                postActivationDiagnostics)
            {
                TransportFailure = ProtocolTransportStartException.FindFailure(ex)
            };
        }
        // Settings persistence failing is only a Warning; activation still ends in success.
        try { ImportSettings(PendingPackage); }
        catch (Exception ex)
        {
            postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Warning, "SettingsImportFailed", "The graph is active, but imported connection/device settings could not be persisted: " + ex.Message));
        }
        // The [..12] slice needs a fingerprint of at least 12 characters, or a string range throws
        // ArgumentOutOfRangeException. At this point the fingerprint has already matched the
        // reviewed one.
        postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Information,
            "ActivationSafetyReviewPassed",
            $"Revalidated package, compiled revision {currentGraph.Revision}, fingerprint {currentFingerprint[..12]}, and output ownership before the single activation boundary."));
        // This note appears only when the draft was compiled above rather than found already
        // compiled.
        if (compiledCurrentDraft)
            postActivationDiagnostics.Add(new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Information, "CurrentDraftCompiledForActivation", "The unchanged reviewed graph was compiled automatically before activating the staged protocol, equipment, and binding configuration."));
        // Topology is marked active only after graph, bindings, projections and transport have all
        // succeeded.
        _topology.MarkActive(PendingPackage.PlantTopology,
            PendingPackage.Devices);
        // A loopback consumer rejects enabled state without compiled logic, so
        // do not restore a valid consumer until after the logic has safely
        // activated. Reset input only affects subsequent protocol events.
        RestoreProtocolInitialInputs(protocolCompile.Plan, postActivationDiagnostics);
        // Keep the durable design decision writable but make the exact imported
        // project reloadable after activation and restart without changing its
        // mathematical fingerprint.
        var reviewedDesign = PendingPackage.SystemDesign;
        // A package without a system design skips the review mark.
        if (reviewedDesign != null) ProjectSystemDesignService.MarkReviewed(reviewedDesign, "activation");
        RememberReferenceActivation();
        var compiledSuffix = compiledCurrentDraft ? " Compiled the unchanged reviewed draft immediately before activation." : string.Empty;
        return new ProjectPackageOperationResult(true, $"Safety review passed.{compiledSuffix} Activated portable project {PendingPackage.System.Name}. {activationMessage}", postActivationDiagnostics);
    }

    /// <summary>
    /// Only a backup that reads and validates is used; otherwise the backup's diagnostics are
    /// returned and no file is touched.
    /// </summary>
    public ProjectPackageOperationResult RecoverBackup(string path)
    {
        var backup = BackupPath(path);
        var result = ReadAndValidate(backup);
        if (!result.Succeeded || result.Package == null)
            return new ProjectPackageOperationResult(false, "No valid backup project is available for recovery.", result.Diagnostics);
        // The rejected name is the target path plus a UTC timestamp to the second, so each
        // recovery keeps the replaced file under its own name unless two run within the same
        // second.
        var rejected = $"{path}.rejected-{DateTime.UtcNow:yyyyMMddHHmmss}";
        try
        {
            var tempPath = TemporaryPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Copying to a temporary file first leaves the backup itself unchanged. File.Replace
            // then swaps the temporary file in and moves the old file to the rejected name in one
            // step, with metadata errors ignored. When no target exists, a plain move is used and
            // nothing is rejected.
            File.Copy(backup, tempPath, overwrite: true);
            if (File.Exists(path)) File.Replace(tempPath, path, rejected, true);
            else File.Move(tempPath, path);
            return new ProjectPackageOperationResult(true, $"Recovered {Path.GetFileName(path)} from its validated backup. The replaced file was retained as {Path.GetFileName(rejected)}.", result.Diagnostics);
        }
        catch (Exception ex)
        {
            // Every exception type is caught here and reported as a single RecoveryFailed error.
            return new ProjectPackageOperationResult(false, "Backup recovery failed; existing files were retained.", new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "RecoveryFailed", ex.Message) });
        }
    }

    /// <summary>
    /// Exports the draft snapshot, not the active plan, in the service's JSON options. Any
    /// exception during serialization or writing becomes an ExportFailed result; a blank path still
    /// throws ArgumentException.
    /// </summary>
    public ProjectPackageOperationResult ExportCurrentGraphJson(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            AtomicWrite(path, JsonSerializer.Serialize(_graph.GetDraftSnapshot(), JsonOptions));
            return new ProjectPackageOperationResult(true, "Exported internal graph JSON to " + Path.GetFileName(path) + ".");
        }
        catch (Exception ex)
        {
            return new ProjectPackageOperationResult(false, "Internal JSON export failed.", new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "ExportFailed", ex.Message) });
        }
    }

    /// <summary>
    /// Only IOException, UnauthorizedAccessException and NotSupportedException are caught, so
    /// errors raised by the text exporter itself propagate to the caller.
    /// </summary>
    public ProjectPackageOperationResult ExportCurrentLogic(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            var text = _logicText.Export(_graph.ProjectId, _graph.GetDraftSnapshot());
            AtomicWrite(path, text);
            return new ProjectPackageOperationResult(true, "Exported editable text logic to " + Path.GetFileName(path) + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return new ProjectPackageOperationResult(false, "Text logic export failed.", new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LogicExportFailed", ex.Message) });
        }
    }

    /// <summary>
    /// Parses a text logic file, loads it as the draft, compiles it, and, when a package is
    /// pending, updates that package's graph too.
    /// </summary>
    public ProjectPackageOperationResult ImportLogicAsCompiledDraft(string path)
    {
        if (!CanAuthorPreparation) return AuthoringDenied();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        TelteRex.Models.IntegrationLogicTextParseResult parsed;
        TelteRex.Models.IntegrationLogicTextDocument document;
        TelteRex.Models.VisualGraphCompileResult compile;
        try
        {
            // A missing file returns LogicNotFound before any read. Read failures of the two
            // caught types become LogicReadFailed, while exceptions thrown by Parse propagate.
            if (!File.Exists(path))
            {
                return new ProjectPackageOperationResult(false, "Text logic import failed.",
                    new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LogicNotFound", "Logic file '"+path+"' was not found.") });
            }
            parsed = _logicText.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ProjectPackageOperationResult(false, "Text logic import failed.",
                new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LogicReadFailed", ex.Message) });
        }
        // A parse failure returns before the draft is touched, which is why the message says the
        // current draft was retained.
        if (!parsed.Succeeded || parsed.Document == null)
        {
            return new ProjectPackageOperationResult(false, "Text logic contains errors; the current draft was retained.",
                parsed.Diagnostics.Select(ToPackageDiagnostic).ToArray());
        }
        document = parsed.Document;
        // The draft is replaced before CompileDraft runs, so a compile rejection returns with the
        // parsed graph already loaded as the draft.
        _graph.LoadPackagedDraft(document.ProjectId, document.Graph, Path.GetFileName(path));
        compile = _graph.CompileDraft();
        if (!compile.Succeeded)
        {
            return new ProjectPackageOperationResult(false, "Text logic was parsed, but graph compilation rejected it; the active runtime was retained.",
                compile.Diagnostics.Select(ToPackageDiagnostic).ToArray());
        }
        // The pending package is changed on a clone, validated, and only then swapped in, so an
        // invalid result leaves PendingPackage as it was. The draft graph has already been
        // replaced at that point either way.
        if (PendingPackage != null)
        {
            var candidate = CloneValue(PendingPackage);
            // Deliberately keep the package's approved equipment environment. A
            // clean logic text file is an auto placeholder binder; retaining its
            // bindings would turn a previously reviewed equipment package into an
            // unrelated unbound graph and make its possible activation ambiguous.
            ApplyGraphToPackage(candidate, document.ProjectId, document.Graph);
            var packageValidation = Validate(candidate);
            if (!packageValidation.Succeeded)
            {
                return new ProjectPackageOperationResult(false, "Text logic compiled, but the pending portable package is not valid.",
                    packageValidation.Diagnostics);
            }
            PendingPackage = candidate;
        }
        // Success means only that the draft compiled. Nothing is activated or saved until
        // ActivatePending or a save runs.
        return new ProjectPackageOperationResult(true, "Imported and compiled " + Path.GetFileName(path)
            + " as a draft. Select Apply / Activate to replace the active runtime, or Save project to create a .quavodor file.");
    }

    /// <summary>
    /// Reads the project file directly, with no validation, and exports its embedded graph. It is
    /// independent of the current draft and of PendingPackage.
    /// </summary>
    public ProjectPackageOperationResult ExportProjectLogic(string projectPath, string logicPath)
    {
        try
        {
            if (!File.Exists(projectPath))
            {
                return new ProjectPackageOperationResult(false, "Portable project could not be exported to text logic.",
                    new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "ProjectNotFound", "Project file '"+projectPath+"' was not found.") });
            }
            // A file that holds the JSON literal null deserializes to null and is reported as
            // EmptyProject, while malformed JSON throws JsonException and is caught below.
            var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(File.ReadAllText(projectPath), JsonOptions);
            if (package == null)
            {
                return new ProjectPackageOperationResult(false, "Portable project could not be exported to text logic.",
                    new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "EmptyProject", "The project file did not contain a package.") });
            }
            var text = _logicText.Export(package.Integration.ProjectId, package.Integration.Graph);
            // The text goes through AtomicWrite, the same helper the other exports use.
            AtomicWrite(logicPath, text);
            return new ProjectPackageOperationResult(true, $"Exported {Path.GetFileName(projectPath)} to {Path.GetFileName(logicPath)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            return new ProjectPackageOperationResult(false, "Portable project could not be exported to text logic.",
                new[] { new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "LogicExportFailed", ex.Message) });
        }
    }
}
