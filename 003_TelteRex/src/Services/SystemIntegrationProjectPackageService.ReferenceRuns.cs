/*
 * Handles prepared-project reference test runs: deciding whether a test may run, copying the saved
 * project file, capturing a preparation snapshot for a run, and recording the results.
 * RememberReferenceActivation stores a baseline clone of the pending package together with an
 * execution signature. PreparedTestRunBlockReason and CaptureReferencePreparation accept that
 * baseline only while the signature still matches the live runtime. Recorded runs feed
 * LatestReferenceTest and ComparisonReference, which SaveTestedProject then embeds in a saved
 * package. The private static helpers at the end add error and warning diagnostics to scope
 * structs passed by ref.
 */
using TelteRex.Licensing;
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace TelteRex.Services;

/// <summary>
/// Validates and owns a portable prepared System project.
/// UI owns prompts and file dialogs; this service owns the schema, defensive validation and atomic package writes.
/// </summary>
public sealed partial class SystemIntegrationProjectPackageService
{
    /// <summary>
    /// Shared serializer settings: indented output, case-insensitive property names, JSON comments
    /// and trailing commas tolerated, and enums read and written as strings.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Returns null when the test may run, otherwise a message. Without authoring rights, the plan
    /// is captured into a clone of the activated baseline, and the run is allowed only if the
    /// preparation hash does not change, meaning only the saved scenario can run as is.
    /// </summary>
    public string? PreparedTestRunBlockReason(PlantTestPlan plan)
    {
        if (CanAuthorPreparation) return null;
        if (_activatedReferenceProject is null || _activatedReferenceSignature != ReferenceExecutionSignature()) return "Test requires an activated prepared .quavodor project.";
        if (_activatedReferenceProject.PlantTest is null) return "This prepared project does not contain a saved test scenario.";
        var editable = CloneValue(_activatedReferenceProject);
        ProjectSystemDesignService.CaptureTest(editable, plan, false);
        return ProjectReferenceTestService.PreparationHash(editable) == ProjectReferenceTestService.PreparationHash(_activatedReferenceProject) ? null : LicenseEditionPolicy.AuthoringRequiredMessage;
    }

    /// <summary>Copies only the loaded, already-saved project file, preserving its schema bytes exactly.
    /// Unsaved in-memory edits are never serialized into the copy.</summary>
    public ProjectPackageOperationResult CopyPreparedProject(string destination)
    {
        // Plant packages use a separate format, so those extensions are refused here.
        if (PlantCompositionService.HasPlantExtension(destination))
            return new(false, "Copy a prepared module as .quavodor. Use Plant Assembly to save a .modbusplant package.", []);
        if (string.IsNullOrWhiteSpace(PendingProjectPath) || !File.Exists(PendingProjectPath))
            return new(false, "Open a saved .quavodor project before copying it.", []);
        try
        {
            // Full paths are compared case-insensitively, so a relative or differently cased path
            // to the source file is still treated as the same file.
            if (string.Equals(Path.GetFullPath(destination), Path.GetFullPath(PendingProjectPath), StringComparison.OrdinalIgnoreCase))
                return new(false, "Choose a different filename for the project copy.", []);
            // The bytes that are read are the exact bytes written later, so any formatting the
            // JSON serializer would change is kept in the copy.
            var bytes = File.ReadAllBytes(PendingProjectPath);
            // Validate the source file without committing any prepared-system state.
            using var reader = new StreamReader(new MemoryStream(bytes));
            var package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(reader.ReadToEnd(), JsonOptions);
            if (package is null) return new(false, "The source project could not be read.", []);
            // Validation only checks the package; nothing here changes the activated or pending
            // state.
            var validation = Validate(package);
            if (!validation.Succeeded) return new(false, "The source project is invalid; no copy was written.", validation.Diagnostics);
            AtomicWrite(destination, bytes);
            return new(true, "Copied the prepared project unchanged. Unsaved edits were not included.", validation.Diagnostics);
        }
        catch (Exception exception) { return new(false, "Project copy failed: " + exception.Message, []); }
    }
    /// <summary>
    /// An in-memory run recorded this session takes precedence over the reference test stored in
    /// the pending package.
    /// </summary>
    public ProjectReferenceTest? LatestReferenceTest => _latestReferenceTest ?? PendingPackage?.ReferenceTest;
    public ProjectReferenceTest? ComparisonReference
    {
        get
        {
            // Fallback order: an in-memory choice, then the package's stored comparison, then the
            // package's own reference test.
            var comparison = _comparisonReference ?? PendingPackage?.ComparisonReference ?? PendingPackage?.ReferenceTest;
            var latest = LatestReferenceTest;
            // The comparison is hidden when a latest test exists for a different System id. A
            // hidden comparison lets RecordReferenceTest promote a new run for the new system.
            return latest is not null && comparison?.TestedProject?.System.Id != latest.TestedProject?.System.Id ? null : comparison;
        }
    }
    public event Action? ReferenceTestChanged;
    /// <summary>
    /// Returns a non-empty reason when the running equipment does not match the captured
    /// environment. Capture cannot proceed while this is unset.
    /// </summary>
    public Func<ProjectEquipmentEnvironment, string?>? RuntimePreparationCheck { get; set; }
    public Func<JsonNode?>? RuntimeInitialStateProvider { get; set; }
    /// <summary>
    /// Hashes the active graph, binding, projection and topology signatures. Any later change to
    /// one of them invalidates the activation baseline.
    /// </summary>
    public string ReferenceExecutionSignature() => ProjectSystemDesignService.Hash(new { graph = _graph.ActiveSignature, binding = _equipmentBindingRuntime?.Snapshot.ActiveSignature, projection = _protocolProjectionRuntime?.CaptureActivePlan()?.Signature, topology = _topology.Active });
    private void RememberReferenceActivation()
    {
        // The baseline keeps no run results, so later hashes and clones start from the preparation
        // alone. Requires PendingPackage to be non-null.
        _activatedReferenceProject = CloneValue(PendingPackage!); _activatedReferenceProject.ReferenceTest = null; _activatedReferenceProject.ComparisonReference = null; _activatedReferenceSignature = ReferenceExecutionSignature();
        PreparedSystemRevision.Changed();
    }
    public ProjectReferenceRunContext CaptureReferencePreparation(PlantTestPlan plan)
    {
        try
        {
            // Signature mismatch means the runtime changed after activation, so the baseline no
            // longer describes what is running.
            if (_activatedReferenceProject is null || _activatedReferenceSignature != ReferenceExecutionSignature()) return new() { Limitation = "Activate the portable System project before recording a linked reference test." };
            if (PreparationSaveBlockReasonProvider?.Invoke() is { Length: > 0 } preparationBlock) return new() { Limitation = preparationBlock };
            // Fields of the baseline clone are overwritten with live state: graph, topology,
            // protocol inputs and the equipment environment.
            var package = CloneValue(_activatedReferenceProject);
            package.SchemaVersion = CurrentSchemaVersion;
            package.Integration.Graph = _graph.GetActiveDocumentSnapshot() ?? throw new InvalidOperationException("Active graph snapshot unavailable.");
            package.PlantTopology = CloneValue(_topology.Active);
            package.ProtocolInitialInputs = CaptureProtocolInitialInputs(false);
            package.EquipmentEnvironment = new() { Compressors = Enumerable.Range(1, _settings.LiveCompressorCount).Select(n => CloneValue(_settings.GetCompressorSelection(n))).ToList(), SimulationMode = SimulationModeProvider?.Invoke() ?? LoadLegacyMode(), IoInitialInputs = IoInitialInputsProvider?.Invoke(), IoPointConfiguration = _pointConfigFunctions.CaptureProjectConfiguration(), RuntimeLimits = RuntimeLimitsProvider?.Invoke() ?? [] };
            ProjectPortableEnvironment.Capture(package.EquipmentEnvironment, _simulationSettings);
            if (RuntimePreparationCheck is null) return new() { Limitation = "The running equipment could not be verified against the portable preparation." };
            if (RuntimePreparationCheck(package.EquipmentEnvironment) is { Length: > 0 } reason) return new() { Limitation = reason };
            // The test plan is captured only after the environment check passes, so a run never
            // records an unverified preparation.
            ProjectSystemDesignService.CaptureTest(package, plan, false);
            package.ActivationSafety = CreateActivationSafety(package.Integration.Graph, DateTime.UtcNow);
            var validation = Validate(package);
            // Only error-severity messages block capture, joined with spaces. Warnings are dropped
            // from the limitation text.
            if (!validation.Succeeded) return new() { Limitation = string.Join(" ", validation.Diagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error).Select(d => d.Message)) };
            package.PreparedSnapshot = ProjectPreparedSnapshotService.Create(package);
            var snapshot = _registry.CreateSnapshot();
            var initialState = new JsonObject
            {
                ["capturedUtc"] = DateTime.UtcNow,
                ["compressors"] = RuntimeInitialStateProvider?.Invoke(),
                ["points"] = JsonSerializer.SerializeToNode(snapshot.Points.OrderBy(p => p.Definition.Id.Value).Select(p => new { id = p.Definition.Id.Value, value = Convert.ToString(p.State.Value, CultureInfo.InvariantCulture), quality = p.State.Quality, source = p.State.Source, lastWriter = p.State.LastWriter }))
            };
            // The revision lets callers notice a preparation change between capture and
            // completion.
            return new() { Project = package, InitialState = initialState, PreparationRevision = PreparedSystemRevision.Current };
        }
        catch (Exception ex) { return new() { Limitation = "Reference preparation could not be captured: " + ex.Message }; }
    }
    public void RecordReferenceTest(ProjectReferenceTest reference)
    {
        // A run with no tested project is ignored without raising the change event.
        if (reference.TestedProject is null) return;
        _latestReferenceTest = CloneValue(reference);
        // The first completed run with unchanged preparation becomes the comparison automatically.
        // Later runs need UseLatestComparisonReference.
        if (ComparisonReference is null && reference.Completed && reference.PreparationUnchanged) _comparisonReference = CloneValue(reference);
        ReferenceTestChanged?.Invoke();
    }

    public ProjectPackageOperationResult UseLatestComparisonReference()
    {
        var latest = LatestReferenceTest;
        // ProjectReferenceTestService.Validate returns null for a valid test, so any non-null text
        // rejects the run.
        if (latest is null || !latest.Completed || !latest.PreparationUnchanged || ProjectReferenceTestService.Validate(latest) != null)
            return new(false, "Complete a test with unchanged preparation before choosing it as the comparison reference.", []);
        _comparisonReference = CloneValue(latest);
        // The pending package is updated only for the same System id, so a run from another system
        // is never stored in it.
        if (PendingPackage is { } package && package.System.Id == latest.TestedProject?.System.Id)
            package.ComparisonReference = CloneValue(latest);
        ReferenceTestChanged?.Invoke();
        return new(true, "The latest test is now the comparison reference. Save the project to retain this choice.", []);
    }

    private void AttachComparisonReference(SystemIntegrationProjectPackage package)
    {
        var comparison = ComparisonReference;
        package.ComparisonReference = comparison?.TestedProject?.System.Id == package.System.Id && comparison.RunId != package.ReferenceTest?.RunId
            ? CloneValue(comparison) : null;
    }

    public ProjectPackageOperationResult SaveTestedProject(string path)
    {
        var latest = LatestReferenceTest;
        if (latest?.TestedProject is null || !latest.Completed || !latest.PreparationUnchanged)
            return new(false, "Complete a test with unchanged preparation before saving its tested project.", []);
        var validation = ProjectReferenceTestService.Validate(latest);
        if (validation != null) return new(false, validation, [new ProjectPackageDiagnostic(ProjectDiagnosticSeverity.Error, "InvalidReferenceTest", validation)]);
        var tested = CloneValue(latest.TestedProject);
        // The saved package carries the run that produced it, plus a distinct comparison where one
        // applies.
        tested.ReferenceTest = CloneValue(latest);
        AttachComparisonReference(tested);
        return SaveCore(path, tested, false);
    }

    private static void VerifyProjection(ProtocolEndpointDefinition endpoint, RawModbusTable table, int registerCount, ref DeviceCheckScope scope)
    {
        // Tables with no registers produce no runtime image, so there is nothing that could
        // collide.
        if (registerCount <= 0) return;
        var id = ProtocolProjectionAddressing.RuntimeDeviceId(endpoint.Id, table);
        // A collision is reported as an error diagnostic through scope, which is passed by ref so
        // the added entry reaches the caller's scope.
        if (scope.deviceIds.Contains(id.Value)) Verify("ProtocolEquipmentIdentityConflict", $"Protocol endpoint '{endpoint.Id}' {table} image identity '{id}' collides with packaged equipment.", ref scope);
    }
    /// <summary>
    /// Verify records errors and Warn records warnings. Both append to the same diagnostics list in
    /// the scope.
    /// </summary>
    private static void Verify(string code, string message, ref DeviceCheckScope scope) => scope.diagnostics.Add(new(ProjectDiagnosticSeverity.Error, code, message));    private static void Warn(string code, string message, ref DeviceCheckScope scope) => scope.diagnostics.Add(new(ProjectDiagnosticSeverity.Warning, code, message));
    private static void Validate(IEnumerable<VisualGraphDiagnostic> graphDiagnostics, ref DiagnosticScope scope)
    {
        // Each graph diagnostic is converted and appended in its original order.
        foreach (var d in graphDiagnostics) scope.diagnostics.Add(ToPackageDiagnostic(d));
    }
}
