/*
 * Holds one editable integration graph as a draft for one of five project IDs, and sends compile
 * and activate requests to one of three compiler and runtime pairs: raw, reusable, or the
 * water-loop service. Edits that change behavior go through MarkEdited, which raises the draft
 * revision and drops every compiled plan. Activation therefore needs a CompileDraft call whose
 * plan's SourceRevision matches the current revision while State is Compiled. A successful
 * activation stops the other runtimes, sets the active flags, writes the draft to the active
 * snapshot file and calls PreparedSystemRevision.Changed. Pause, step, trace and link queries
 * dispatch on those flags and fall back to the water-loop service when neither is set.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Edits, validates, compiles, diagnoses, and activates editable visual water-loop integrations.</summary>
public sealed class VisualIntegrationGraphService
{
    /// <summary>
    /// Compiler for the water-loop project, used whenever the current project ID is neither
    /// reusable nor raw.
    /// </summary>
    private readonly VisualIntegrationGraphCompiler _compiler;
    /// <summary>
    /// Water-loop runtime; it executes whenever neither active flag is set, and its summary and
    /// debugger snapshot are the fallback for every query below.
    /// </summary>
    private readonly WaterLoopIntegrationService _waterLoop;
    /// <summary>
    /// Used only to look up the live quality of named points when the water-loop trace is built.
    /// </summary>
    private readonly SystemPointRegistry _registry;
    /// <summary>
    /// Compiles the three reusable project IDs; its plans run on _reusableRuntime.
    /// </summary>
    private readonly ReusableIntegrationGraphCompiler _reusableCompiler;
    private readonly ReusableIntegrationRuntimeService _reusableRuntime;
    /// <summary>
    /// Set only by the seven-argument constructor. While it is null, compiling the raw project
    /// yields a RawRuntimeUnavailable diagnostic instead of throwing.
    /// </summary>
    private readonly RawIntegrationGraphCompiler? _rawCompiler;
    /// <summary>
    /// Also null unless the seven-argument constructor ran; the `?.` calls below skip it and report
    /// "none" or 0 for the signature and revision.
    /// </summary>
    private readonly RawIntegrationRuntimeService? _rawRuntime;
    /// <summary>
    /// Guards the draft, diagnostics, compiled plans, active flags and project ID. Every public
    /// method that changes them takes this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    /// <summary>
    /// Shared by loading, saving, snapshot writing and cloning, so enums always appear as names and
    /// property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Working document. Select, reload and package loads replace it whole, while the edit methods
    /// change its nodes and links in place.
    /// </summary>
    private VisualIntegrationGraphDocument _draft;
    /// <summary>
    /// Diagnostics from the last compile; edits and project changes reset them to empty.
    /// </summary>
    private IReadOnlyList<VisualGraphDiagnostic> _diagnostics = Array.Empty<VisualGraphDiagnostic>();
    /// <summary>
    /// Last successful water-loop compile. Edits null it, and a failed compile leaves it in place,
    /// but then State is Invalid, which ActivateCompiled rejects.
    /// </summary>
    private CompiledVisualWaterLoopPlan? _lastCompiledPlan;
    private CompiledReusableGraphPlan? _lastCompiledReusablePlan;
    private CompiledRawIntegrationPlan? _lastCompiledRawPlan;
    /// <summary>
    /// After a successful activation, the paths below leave at most one of these two flags true.
    /// Raw is checked before reusable everywhere.
    /// </summary>
    private bool _activeReusablePlan;
    private bool _activeRawPlan;
    /// <summary>
    /// Decides which reference and user-draft files are used and which compiler runs; it starts as
    /// the water-loop project.
    /// </summary>
    private string _projectId = "water-loop";

    /// <summary>Creates the service around the already-tested Phase 4 compiler and runtime.</summary>
    public VisualIntegrationGraphService(
        VisualIntegrationGraphCompiler compiler,
        WaterLoopIntegrationService waterLoop,
        SystemPointRegistry registry)
        : this(compiler, waterLoop, registry,
            new ReusableIntegrationGraphCompiler(registry, new ReusableBlockLibrary(), new ReusableFormulaCompiler()),
            new ReusableIntegrationRuntimeService(registry))
    {
    }

    /// <summary>Creates the service with a reusable Phase 6 project available for explicit selection.</summary>
    public VisualIntegrationGraphService(
        VisualIntegrationGraphCompiler compiler,
        WaterLoopIntegrationService waterLoop,
        SystemPointRegistry registry,
        ReusableIntegrationGraphCompiler reusableCompiler,
        ReusableIntegrationRuntimeService reusableRuntime)
    {
        // Each dependency is checked for null before the document load below, so a missing
        // argument is reported before any file access.
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
        _waterLoop = waterLoop ?? throw new ArgumentNullException(nameof(waterLoop));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _reusableCompiler = reusableCompiler ?? throw new ArgumentNullException(nameof(reusableCompiler));
        _reusableRuntime = reusableRuntime ?? throw new ArgumentNullException(nameof(reusableRuntime));
        // Reads the water-loop reference file from disk. If it is absent, LoadDocument throws
        // FileNotFoundException and the service cannot be constructed.
        _draft = LoadDocument(DefaultDocumentPath);
        State = VisualGraphLifecycleState.Draft;
        LastAction = "Reference visual definition loaded as a draft; Phase 4 remains active until Apply / Activate.";
    }

    /// <summary>Creates the service with reusable and advanced raw projects available for explicit selection.</summary>
    public VisualIntegrationGraphService(
        VisualIntegrationGraphCompiler compiler,
        WaterLoopIntegrationService waterLoop,
        SystemPointRegistry registry,
        ReusableIntegrationGraphCompiler reusableCompiler,
        ReusableIntegrationRuntimeService reusableRuntime,
        RawIntegrationGraphCompiler rawCompiler,
        RawIntegrationRuntimeService rawRuntime)
        : this(compiler, waterLoop, registry, reusableCompiler, reusableRuntime)
    {
        // The raw services are checked only here. The five-argument constructor leaves them null.
        _rawCompiler = rawCompiler ?? throw new ArgumentNullException(nameof(rawCompiler));
        _rawRuntime = rawRuntime ?? throw new ArgumentNullException(nameof(rawRuntime));
    }

    /// <summary>Stable checked-in reference graph, including layout and explanatory static text.</summary>
    public static string DefaultDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "Phase5VisualWaterLoop.json");

    /// <summary>Last explicitly activated snapshot. Later draft edits never change this file.</summary>
    public static string ActiveDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "ActiveVisualWaterLoop.json");

    /// <summary>Optional unpublished edits. A checked-in reference draft takes precedence when one is selected.</summary>
    public static string UserDraftDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "UserVisualWaterLoopDraft.json");

    /// <summary>Checked-in reusable conditional-logic Phase 6 project.</summary>
    public static string PumpInterlockDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "Phase6PumpInterlock.json");

    /// <summary>Checked-in reusable threshold/voting alarm Phase 6 project.</summary>
    public static string AggregateAlarmDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "Phase6AggregateAlarm.json");

    /// <summary>Checked-in advanced raw code-editor project.</summary>
    public static string AdvancedRawDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "Phase7AdvancedRaw.json");

    /// <summary>Checked-in complete reusable chiller-plant project.</summary>
    public static string CompleteChillerPlantDocumentPath => Path.Combine(ConfigPaths.Dir, "SystemIntegration", "CompleteChillerPlantIntegration.json");

    /// <summary>Current draft/compiled/active/error lifecycle state.</summary>
    public VisualGraphLifecycleState State { get; private set; }
    /// <summary>Latest user-facing status text.</summary>
    public string LastAction { get; private set; }
    /// <summary>
    /// Read without the lock; the value changes only inside SelectProject and LoadPackagedDraft.
    /// </summary>
    public string ProjectId => _projectId;
    public string CurrentReferenceDocumentPath { get { lock (_syncRoot) { return PathForProject(_projectId); } } }
    public string CurrentUserDraftDocumentPath { get { lock (_syncRoot) { return UserDraftPathForProject(_projectId); } } }
    public string CurrentActiveSnapshotPath => ActiveDocumentPath;
    /// <summary>
    /// Only these three IDs take the reusable path. "water-loop" is neither reusable nor raw, so it
    /// selects the water-loop compiler and runtime.
    /// </summary>
    public bool IsReusableProject => _projectId is "pump-interlock" or "aggregate-alarm" or "complete-chiller-plant";
    public bool IsRawProject => _projectId == "advanced-raw";
    public bool HasActiveReusablePlan { get { lock (_syncRoot) { return _activeReusablePlan; } } }
    public ReusableGraphRuntimeSnapshot GetReusableRuntimeSnapshot() => _reusableRuntime.Snapshot;
    /// <summary>
    /// Reads the snapshot file from disk on each call and returns null until some activation has
    /// written it.
    /// </summary>
    public VisualIntegrationGraphDocument? GetActiveDocumentSnapshot() { lock (_syncRoot) { return File.Exists(ActiveDocumentPath) ? Clone(LoadDocument(ActiveDocumentPath)) : null; } }
    /// <summary>
    /// Returns null rather than the runtime's plan while the water-loop or raw runtime is the
    /// active one.
    /// </summary>
    public CompiledReusableGraphPlan? GetActiveReusablePlanSnapshot() { lock (_syncRoot) { return _activeReusablePlan ? _reusableRuntime.CaptureActivePlan() : null; } }
    /// <summary>
    /// Returns a new empty ordinal dictionary when no reusable plan is active, so callers never
    /// receive null.
    /// </summary>
    public IReadOnlyDictionary<string, ReusableNodeStateSnapshot> GetReusableStateSnapshot() { lock (_syncRoot) return _activeReusablePlan ? _reusableRuntime.CaptureState() : new Dictionary<string, ReusableNodeStateSnapshot>(StringComparer.Ordinal); }
    /// <summary>
    /// Overrides are accepted only while a reusable plan is active. Otherwise the method refuses
    /// with a message and never reaches the runtime.
    /// </summary>
    public bool TrySetCommissioningOverride(SystemPointId pointId, double value, out string message) { lock (_syncRoot) { if (!_activeReusablePlan) { message = "Apply / Activate a reusable Signal Logic plan before commissioning an input."; return false; } return _reusableRuntime.TrySetCommissioningOverride(pointId, value, out message); } }
    /// <summary>
    /// Unlike setting an override, release is passed to the runtime whether or not a reusable plan
    /// is active.
    /// </summary>
    public bool ReleaseCommissioningOverride(SystemPointId pointId, out string message) { lock (_syncRoot) return _reusableRuntime.ReleaseCommissioningOverride(pointId, out message); }
    /// <summary>
    /// Passed straight to the runtime without taking the service lock.
    /// </summary>
    public bool TryGetCommissioningOverride(SystemPointId pointId, out SignalLogicCommissioningOverride? commissioningOverride) => _reusableRuntime.TryGetCommissioningOverride(pointId, out commissioningOverride);
    /// <summary>Immutable active plan signature.</summary>
    public string ActiveSignature => _activeRawPlan ? _rawRuntime?.Snapshot.ActiveSignature ?? "none" : _activeReusablePlan ? _reusableRuntime.Snapshot.ActiveSignature : _waterLoop.ActivePlanSignature;
    /// <summary>Monotonic source-document revision that produced the active plan.</summary>
    public int ActiveRevision => _activeRawPlan ? _rawRuntime?.Snapshot.ActiveRevision ?? 0 : _activeReusablePlan ? _reusableRuntime.Snapshot.ActiveRevision : _waterLoop.ActiveSourceRevision;

    /// <summary>Returns a detached copy of the editable draft.</summary>
    public VisualIntegrationGraphDocument GetDraftSnapshot() { lock (_syncRoot) return Clone(_draft); }
    /// <summary>Current structural diagnostics.</summary>
    public IReadOnlyList<VisualGraphDiagnostic> GetDiagnostics() { lock (_syncRoot) return Array.AsReadOnly(_diagnostics.ToArray()); }

    /// <summary>Compiles the draft without affecting the running loop.</summary>
    public VisualGraphCompileResult CompileDraft()
    {
        // The project kind, draft and stored plans are all read under one lock, so an edit cannot
        // land between compiling and recording the plan.
        lock (_syncRoot)
        {
            // Raw is tested first. The project ID sets are disjoint, so at most one of these
            // branches applies.
            if (IsRawProject)
            {
                if (_rawCompiler is null)
                {
                    // A single synthetic error takes the place of compiler output, and State
                    // Invalid keeps ActivateCompiled from proceeding.
                    _diagnostics = new[] { new VisualGraphDiagnostic(VisualGraphDiagnosticSeverity.Error, "RawRuntimeUnavailable", "Advanced raw services are unavailable in this host.") };
                    State = VisualGraphLifecycleState.Invalid; LastAction = "Advanced raw compilation is unavailable.";
                    return new VisualGraphCompileResult(false, null, _diagnostics);
                }
                // The compiler receives a JSON copy, so later in-place edits to _draft cannot
                // change what was compiled.
                RawGraphCompileResult rawResult = _rawCompiler.Compile(Clone(_draft));
                _diagnostics = rawResult.Diagnostics;
                // The plan's SlotCount and Signature feed the status text. The plan is kept only
                // for ActivateCompiled and is not returned.
                if (rawResult.Succeeded) { _lastCompiledRawPlan = rawResult.Plan; State = VisualGraphLifecycleState.Compiled; LastAction = $"Compiled raw revision {_draft.Revision} into {rawResult.Plan!.SlotCount} numeric slots as plan {rawResult.Plan.Signature}; activation is still required."; }
                else { State = VisualGraphLifecycleState.Invalid; LastAction = $"Raw compilation rejected revision {_draft.Revision}; active plan {ActiveSignature} was not changed."; }
                // The result's plan slot has the water-loop plan type, so raw results carry only
                // success and diagnostics.
                return new VisualGraphCompileResult(rawResult.Succeeded, null, rawResult.Diagnostics);
            }

            if (IsReusableProject)
            {
                // Same copy-then-compile order as the raw branch, so the stored plan's
                // SourceRevision refers to the revision compiled here.
                ReusableGraphCompileResult result = _reusableCompiler.Compile(Clone(_draft));
                _diagnostics = result.Diagnostics;
                if (result.Succeeded)
                {
                    // Stored for ActivateCompiled, which checks this plan's SourceRevision against
                    // the draft revision.
                    _lastCompiledReusablePlan = result.Plan;
                    State = VisualGraphLifecycleState.Compiled;
                    LastAction = $"Compiled revision {_draft.Revision} into {_lastCompiledReusablePlan!.SlotCount} indexed signal slots as plan {_lastCompiledReusablePlan.Signature}; activation is still required.";
                }
                else
                {
                    // The runtime is not touched, and the status text names the still-active
                    // signature from the property's precedence order.
                    State = VisualGraphLifecycleState.Invalid;
                    LastAction = $"Compilation rejected revision {_draft.Revision}; active plan {ActiveSignature} was not changed.";
                }
                // Reusable plans stay internal, so the caller gets success and diagnostics only.
                return new VisualGraphCompileResult(result.Succeeded, Plan: null, result.Diagnostics);
            }
            // Fallback path, used for "water-loop" and any ID outside the raw and reusable sets.
            VisualGraphCompileResult compiled = _compiler.Compile(Clone(_draft));
            _diagnostics = compiled.Diagnostics;
            if (compiled.Succeeded)
            {
                _lastCompiledPlan = compiled.Plan;
                State = VisualGraphLifecycleState.Compiled;
                LastAction = $"Compiled revision {_draft.Revision} as immutable plan {compiled.Plan!.Signature}; activation is still required.";
            }
            else
            {
                State = VisualGraphLifecycleState.Invalid;
                LastAction = $"Compilation rejected revision {_draft.Revision}; the active plan {_waterLoop.ActivePlanSignature} was not changed.";
            }
            // Unlike the other branches, the water-loop result is returned as the compiler
            // produced it, plan included.
            return compiled;
        }
    }

    /// <summary>Atomically switches only after the draft has a fresh successful compilation.</summary>
    public bool ActivateCompiled(out string message)
    {
        // Activation runs under the same lock as editing, so the revision check and the runtime
        // switch see one consistent draft.
        lock (_syncRoot)
        {
            if (IsRawProject)
            {
                // Four conditions must hold: the raw runtime exists, a plan is stored, State is
                // Compiled and revisions match. For example, a plan compiled at revision 7 is
                // accepted only while _draft.Revision is still 7.
                if (_rawRuntime is null || _lastCompiledRawPlan is null || State != VisualGraphLifecycleState.Compiled || _lastCompiledRawPlan.SourceRevision != _draft.Revision)
                {
                    message = "Compile the current advanced raw draft successfully before activation."; LastAction = message; return false;
                }
                // A refused raw activation sets State to Invalid, so another CompileDraft is
                // needed before retrying. The runtime's message becomes LastAction.
                if (!_rawRuntime.Activate(_lastCompiledRawPlan, out message)) { State = VisualGraphLifecycleState.Invalid; LastAction = message; return false; }
                // The reusable runtime is stopped only after the raw runtime has accepted the
                // plan, so a refusal leaves it running.
                _reusableRuntime.Deactivate();
                // Flags are switched here so every dispatching method now routes to the raw
                // runtime, and the prepared revision is signalled.
                _activeRawPlan = true; _activeReusablePlan = false; State = VisualGraphLifecycleState.Active; PreparedSystemRevision.Changed();
                Directory.CreateDirectory(Path.GetDirectoryName(ActiveDocumentPath)!);
                // Records the exact draft behind the active plan. GetActiveDocumentSnapshot later
                // reads this file back.
                File.WriteAllText(ActiveDocumentPath, JsonSerializer.Serialize(_draft, JsonOptions));
                LastAction = message; return true;
            }
            if (IsReusableProject)
            {
                // Same gate as the raw branch: a stored plan, State Compiled, and a SourceRevision
                // equal to the current draft revision.
                if (_lastCompiledReusablePlan is null || State != VisualGraphLifecycleState.Compiled || _lastCompiledReusablePlan.SourceRevision != _draft.Revision)
                {
                    message = "Compile the current reusable draft successfully before activation.";
                    LastAction = message;
                    return false;
                }
                // Any exception from the runtime is turned into a false result. Flags, State and
                // the snapshot file stay as they were, and State is still Compiled, so a retry is
                // possible.
                try { _reusableRuntime.Activate(_lastCompiledReusablePlan, preserveCompatibleState: true); }
                catch (Exception ex) { message = "Reusable plan activation failed; the previous runtime remains active: " + ex.Message; LastAction = message; return false; }
                // The raw runtime is stopped only after the reusable plan is running.
                _rawRuntime?.Deactivate();
                Directory.CreateDirectory(Path.GetDirectoryName(ActiveDocumentPath)!);
                File.WriteAllText(ActiveDocumentPath, JsonSerializer.Serialize(_draft, JsonOptions));
                _activeReusablePlan = true;
                _activeRawPlan=false;
                State = VisualGraphLifecycleState.Active;
                PreparedSystemRevision.Changed();
                LastAction = $"Activated reusable revision {_draft.Revision} as plan {_lastCompiledReusablePlan.Signature}.";
                message = LastAction;
                return true;
            }
            // Same revision gate as the other two kinds, applied to the water-loop plan.
            if (_lastCompiledPlan is null || State != VisualGraphLifecycleState.Compiled || _lastCompiledPlan.SourceRevision != _draft.Revision)
            {
                message = "Compile the current draft successfully before activation.";
                LastAction = message;
                return false;
            }
            // The reusable runtime is stopped before the water-loop plan takes over, and the raw
            // runtime right after. The raw call is skipped when that runtime is absent.
            _reusableRuntime.Deactivate();
            _waterLoop.ActivateCompiledPlan(_lastCompiledPlan);
            _rawRuntime?.Deactivate();
            _activeReusablePlan = false;
            _activeRawPlan = false;
            Directory.CreateDirectory(Path.GetDirectoryName(ActiveDocumentPath)!);
            // The snapshot file is overwritten for all three project kinds, so it always holds the
            // most recently activated draft.
            File.WriteAllText(ActiveDocumentPath, JsonSerializer.Serialize(_draft, JsonOptions));
            State = VisualGraphLifecycleState.Active;
            PreparedSystemRevision.Changed();
            LastAction = $"Activated revision {_draft.Revision} as plan {_lastCompiledPlan.Signature}.";
            message = LastAction;
            return true;
        }
    }

    /// <summary>Reloads the editable reference without altering the active runtime plan.</summary>
    public void ReloadReferenceDraft()
    {
        lock (_syncRoot)
        {
            // Loads the checked-in reference for the current project, not the user draft file.
            // Unsaved edits are discarded, and the revision becomes whatever the file holds.
            _draft = LoadDocument(PathForProject(_projectId));
            // Every compiled plan is dropped, so the reloaded draft must be compiled again before
            // ActivateCompiled accepts it.
            _lastCompiledPlan = null;
            _lastCompiledReusablePlan = null;
            _lastCompiledRawPlan = null;
            _diagnostics = Array.Empty<VisualGraphDiagnostic>();
            State = VisualGraphLifecycleState.Draft;
            LastAction = "Reloaded the checked-in " + _draft.Name + " definition. The active runtime plan was not changed.";
        }
    }

    /// <summary>Changes the draft to a checked-in reusable project without changing active execution.</summary>
    public void SelectProject(string projectId)
    {
        lock (_syncRoot)
        {
            // Unknown IDs throw before any field changes, so a rejected call leaves the current
            // project and draft intact.
            if (projectId is not ("water-loop" or "pump-interlock" or "aggregate-alarm" or "advanced-raw" or "complete-chiller-plant")) throw new ArgumentOutOfRangeException(nameof(projectId));
            _projectId = projectId;
            // The reference file is read after _projectId is set. If loading throws, the new ID
            // stays with the old draft and old plans.
            _draft=LoadDocument(PathForProject(projectId)); _lastCompiledPlan=null; _lastCompiledReusablePlan=null;_lastCompiledRawPlan=null; _diagnostics=Array.Empty<VisualGraphDiagnostic>(); State=VisualGraphLifecycleState.Draft;
            LastAction="Loaded "+_draft.Name+" as a draft. Compile and Apply / Activate when ready.";
        }
    }

    /// <summary>Loads a validated package as an editable draft without changing the active runtime.</summary>
    public void LoadPackagedDraft(string projectId, VisualIntegrationGraphDocument document, string packageName)
    {
        // The arguments are checked before the lock is taken; a null document or blank package
        // name throws without side effects.
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(packageName);
        lock (_syncRoot)
        {
            // Same five-ID whitelist as SelectProject.
            if (projectId is not ("water-loop" or "pump-interlock" or "aggregate-alarm" or "advanced-raw" or "complete-chiller-plant")) throw new ArgumentOutOfRangeException(nameof(projectId));
            _projectId = projectId;
            // The document is cloned, so the caller's instance and the draft share no node or link
            // objects.
            _draft = Clone(document); _lastCompiledPlan = null; _lastCompiledReusablePlan = null; _lastCompiledRawPlan = null;
            _diagnostics = Array.Empty<VisualGraphDiagnostic>(); State = VisualGraphLifecycleState.Draft;
            LastAction = "Loaded portable project " + packageName + " as a draft. The active runtime plan was not changed.";
        }
    }

    /// <summary>Saves the workspace as a deterministic draft revision.</summary>
    public void SaveDraft(string? path = null)
    {
        lock (_syncRoot)
        {
            // An explicit path overrides the per-project user-draft file.
            var target = path ?? UserDraftPathForProject(_projectId);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Saving does not change the revision, the State or any compiled plan.
            File.WriteAllText(target, JsonSerializer.Serialize(_draft, JsonOptions));
            LastAction = $"Saved visual definition revision {_draft.Revision}.";
        }
    }

    /// <summary>Validates and sets the editable response tau constant.</summary>
    public bool SetResponseTime(double seconds, out string message)
    {
        // Response time exists only in the water-loop project, so the other kinds get a refusal
        // instead of a lookup failure.
        if (IsReusableProject || IsRawProject)
        {
            message = "Response time belongs to the mixed-capacity water-loop project.";
            return false;
        }
        // The bounds are inclusive: 0 and 3600 are accepted, while NaN, infinities, negatives and
        // 3600.001 are refused.
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 3600)
        {
            message = "Response time must be between 0 and 3600 seconds.";
            return false;
        }
        lock (_syncRoot)
        {
            // Single throws if "constant-response" is missing or appears more than once in the
            // draft.
            var constant = _draft.Nodes.Single(item => item.Id == "constant-response");
            constant.Value = seconds;
            // The label is rebuilt entirely rather than through UpdatedConstantDisplayName. For
            // example, 45.1234 becomes "Response Time · 45.123 s".
            constant.DisplayName = $"Response Time · {seconds:0.###} s";
            // MarkEdited raises the revision and sets LastAction. That status text is returned as
            // the message below.
            MarkEdited($"Changed leaving-water response time to {seconds:0.###} seconds.");
            message = LastAction;
            return true;
        }
    }

    /// <summary>
    /// Replaces the editable finite value of a constant anywhere in the current draft and updates its
    /// preserved unit-suffixed label so editor presentation cannot diverge from executable behavior.
    /// </summary>
    public bool SetConstantValue(string nodeId, double value, out string message)
    {
        // A blank ID throws, while a missing node returns false below, so the two cases reach the
        // caller differently.
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        if (double.IsNaN(value) || double.IsInfinity(value)) { message = "The constant must be a finite numeric value."; return false; }
        lock (_syncRoot)
        {
            // The ID must belong to a Constant node. SingleOrDefault still throws if two constants
            // share the ID.
            var node = _draft.Nodes.SingleOrDefault(item => item.Id == nodeId && item.Kind == VisualGraphNodeKind.Constant);
            if (node is null) { message = "Constant '" + nodeId + "' was not found in the current draft."; return false; }
            // Only constants whose unit is "s" reject negatives; other units accept any finite
            // value.
            if (string.Equals(node.UnitId, "s", StringComparison.OrdinalIgnoreCase) && value < 0)
            { message = "A time constant cannot be negative."; return false; }
            // A change under 1e-9 counts as no change. For example, 12.5 to 12.5000000001 returns
            // true without a revision bump, so a compiled plan stays valid.
            if (node.Value is double current && Math.Abs(current - value) < 0.000000001)
            { message = $"{node.DisplayName} is already set to {value:0.###} {UnitSymbol(node.UnitId)}.".TrimEnd(); LastAction = message; return true; }
            var oldLabel = node.DisplayName;
            node.Value = value;
            // The label is updated together with the value, so what the editor shows matches what
            // compiles.
            node.DisplayName = UpdatedConstantDisplayName(oldLabel, value, node.UnitId);
            // The old label appears in the message, so the status text shows what was replaced.
            MarkEdited($"Changed {oldLabel} to {value:0.###} {UnitSymbol(node.UnitId)}.".TrimEnd());
            message = LastAction;
            return true;
        }
    }

    /// <summary>
    /// Persists one presentation-only logical coordinate in the draft. Compilation and active runtime
    /// behavior deliberately ignore X/Y, so repositioning never invalidates or reactivates a project.
    /// </summary>
    public bool MoveNode(string nodeId, double x, double y, out string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        // The single move goes through the group path, so validation, clamping and the no-change
        // rule stay identical.
        return MoveNodes(new Dictionary<string, (double X, double Y)>(StringComparer.Ordinal) { [nodeId] = (x, y) }, out message);
    }

    /// <summary>
    /// Persists presentation-only coordinates for one or more nodes as a single draft layout update.
    /// The complete group is validated before it is applied, and no runtime revision is created when
    /// every coordinate is already at its requested location.
    /// </summary>
    public bool MoveNodes(IReadOnlyDictionary<string, (double X, double Y)> positions, out string message)
    {
        ArgumentNullException.ThrowIfNull(positions);
        // An empty request is reported as a failure and recorded in LastAction.
        if (positions.Count == 0)
        {
            message = "No nodes were selected to move.";
            LastAction = message;
            return false;
        }

        lock (_syncRoot)
        {
            // Every entry is validated and resolved before any node changes. Any failure returns
            // false with all positions untouched.
            var requestedMoves = new List<(VisualGraphNode Node, double X, double Y)>();
            foreach (var position in positions)
            {
                // These early returns leave LastAction unchanged; only the message reports the
                // failure.
                if (string.IsNullOrWhiteSpace(position.Key))
                {
                    message = "Every moved node must have a stable ID.";
                    return false;
                }
                if (double.IsNaN(position.Value.X) || double.IsInfinity(position.Value.X) ||
                    double.IsNaN(position.Value.Y) || double.IsInfinity(position.Value.Y))
                {
                    message = "Node coordinates must be finite numbers.";
                    return false;
                }

                // SingleOrDefault throws if two nodes share the ID.
                var node = _draft.Nodes.SingleOrDefault(item => item.Id == position.Key);
                if (node is null)
                {
                    message = $"Node '{position.Key}' was not found in the current draft.";
                    return false;
                }
                // Coordinates are clamped to zero or more and rounded to one decimal. For example,
                // (-3, 12.345) becomes (0, 12.3).
                requestedMoves.Add((node, Math.Round(Math.Max(0, position.Value.X), 1), Math.Round(Math.Max(0, position.Value.Y), 1)));
            }

            // A node counts as changed only if it moves by 0.05 or more. A request of 12.34 rounds
            // to 12.3, so a node already at 12.3 is left alone.
            var changedMoves = requestedMoves
                .Where(item => Math.Abs(item.Node.X - item.X) >= 0.05 || Math.Abs(item.Node.Y - item.Y) >= 0.05)
                .ToArray();
            // With nothing to change, the call still succeeds and reports that nothing moved.
            if (changedMoves.Length == 0)
            {
                message = requestedMoves.Count == 1
                    ? requestedMoves[0].Node.DisplayName + " was not moved."
                    : "The selected nodes were not moved.";
                LastAction = message;
                return true;
            }

            // Positions are written directly and MarkEdited is not called, so the revision, State
            // and compiled plan all survive a layout move.
            foreach (var move in changedMoves)
            {
                move.Node.X = move.X;
                move.Node.Y = move.Y;
            }
            LastAction = changedMoves.Length == 1
                ? $"Moved {changedMoves[0].Node.DisplayName} to ({changedMoves[0].X:0.#}, {changedMoves[0].Y:0.#}). Layout changed in the draft; runtime behavior was not changed."
                : $"Moved {changedMoves.Length} selected nodes as a group. Layout changed in the draft; runtime behavior was not changed.";
            message = LastAction;
            return true;
        }
    }

    /// <summary>Demonstrates canonical named-point use in the integration model.</summary>
    public void UseNamedFlowPoint(bool useNamedPoint)
    {
        // Other project kinds return silently with no message and no state change.
        if (IsReusableProject || IsRawProject) return;
        lock (_syncRoot)
        {
            // Single throws if "link-flow" is missing. The chosen source ID is not checked against
            // the draft's nodes.
            _draft.Links.Single(item => item.Id == "link-flow").SourceNodeId = useNamedPoint ? "point-design-flow" : "constant-flow";
            // The revision bump drops any compiled plan, so the rewired flow source must be
            // recompiled before activation.
            MarkEdited(useNamedPoint
                ? "Replaced the flow constant with named point Water Loop · Design Water Flow."
                : "Restored the configured 60 kg/s flow constant.");
        }
    }

    /// <summary>Demonstrates collapse/expand by presentation metadata only.</summary>
    public void ToggleSubsystem(string equipmentNodeId)
    {
        lock (_syncRoot)
        {
            // Single throws unless exactly one Equipment node has the ID. The call works for any
            // project kind.
            var node = _draft.Nodes.Single(item => item.Id == equipmentNodeId && item.Kind == VisualGraphNodeKind.Equipment);
            // Collapsing is presentation only, so MarkEdited is not called and the compiled plan
            // stays usable.
            node.IsCollapsed = !node.IsCollapsed;
            LastAction = (node.IsCollapsed ? "Collapsed" : "Expanded") + " " + node.DisplayName + "; presentation changed without recompiling or changing active behavior.";
        }
    }

    /// <summary>Explicitly rewires a typed input to an existing output or named data-point source.</summary>
    public void ReplaceLinkSource(string linkId, string sourceNodeId)
    {
        lock (_syncRoot)
        {
            // Single throws if the link ID is missing or duplicated. An unknown source ID throws
            // ArgumentException before the link changes.
            var link = _draft.Links.Single(item => item.Id == linkId);
            if (_draft.Nodes.All(item => item.Id != sourceNodeId)) throw new ArgumentException("Unknown visual source node '" + sourceNodeId + "'.", nameof(sourceNodeId));
            // Only existence is checked. Type compatibility is left to the compiler at
            // CompileDraft.
            link.SourceNodeId = sourceNodeId;
            MarkEdited($"Changed source for {linkId} to {sourceNodeId}.");
        }
    }

    /// <summary>Adds a reviewed reusable block, constant, or data-point source node to the draft.</summary>
    public void AddNode(VisualGraphNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        lock (_syncRoot)
        {
            // The caller's instance is stored as is. Duplicate IDs are not rejected here, but the
            // Single lookups in other edit methods throw once an ID appears twice.
            _draft.Nodes.Add(node);
            MarkEdited("Added " + node.DisplayName + ".");
        }
    }

    /// <summary>Adds a typed link; the compiler remains responsible for acceptance.</summary>
    public void AddLink(VisualGraphLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        lock (_syncRoot)
        {
            // Links are appended without checking their endpoints. CompileDraft's diagnostics
            // report any problem.
            _draft.Links.Add(link);
            MarkEdited("Added signal link " + link.Id + ".");
        }
    }

    /// <summary>Pauses the executable plan; field devices keep advancing.</summary>
    public void Pause()
    {
        // Only the runtime selected by the flags is paused; raw takes precedence, then reusable,
        // then the water loop.
        if (_activeRawPlan) _rawRuntime?.Pause();
        else if (_activeReusablePlan) _reusableRuntime.Pause(); else _waterLoop.Pause();
        LastAction = "Paused graph execution; device simulations and register snapshots continue.";
    }

    /// <summary>Resumes continuous graph execution.</summary>
    public void Resume()
    {
        // Resume dispatches in the same order as Pause.
        if (_activeRawPlan) _rawRuntime?.Resume();
        else if (_activeReusablePlan) _reusableRuntime.Resume(); else _waterLoop.Resume();
        LastAction = "Resumed continuous graph execution.";
    }

    /// <summary>Executes one deterministic plan phase while paused.</summary>
    public bool SingleStep()
    {
        // The result is false when the runtime refuses the step, and also when the raw flag is set
        // without a raw runtime.
        var result = _activeRawPlan ? _rawRuntime?.SingleStep() ?? false : _activeReusablePlan ? _reusableRuntime.SingleStep() : _waterLoop.SingleStep();
        // The false message assumes the runtime refuses steps while it is running.
        LastAction = result ? "Queued one deterministic graph cycle." : "Pause the graph before requesting a single step.";
        return result;
    }

    /// <summary>Snapshot of the active executable loop.</summary>
    public VisualGraphDebuggerSnapshot GetDebuggerSnapshot()
    {
        // The raw and reusable snapshots are mapped into the water-loop debugger shape, with 0 in
        // the third position. An absent raw runtime maps to RawGraphRuntimeSnapshot.Empty.
        if (_activeRawPlan) { var rawState = _rawRuntime?.Snapshot ?? RawGraphRuntimeSnapshot.Empty; return new VisualGraphDebuggerSnapshot(rawState.IsPaused, rawState.ExecutedCycles, 0, rawState.SimulationTimestampUtc, rawState.LastAction); }
        // Reached whenever no raw plan is active and no reusable plan is active; the water-loop
        // snapshot is returned unchanged.
        if (!_activeReusablePlan) return _waterLoop.DebuggerSnapshot;
        var snapshot = _reusableRuntime.Snapshot;
        return new VisualGraphDebuggerSnapshot(snapshot.IsPaused, snapshot.ExecutedCycles, 0, snapshot.SimulationTimestampUtc, snapshot.LastAction);
    }

    /// <summary>
    /// Converts ordered, element-level execution results into the simulator's read-only trace surface.
    /// Edges, named data points, and each compressor's contribution are represented as separate stable rows.
    /// </summary>
    public IReadOnlyList<VisualGraphTraceEntry> CreateExplainTrace()
    {
        // For raw traces, a row counts as active exactly when its quality is Good.
        if (_activeRawPlan)
            return Array.AsReadOnly((_rawRuntime?.Snapshot.Trace ?? Array.Empty<RawGraphTraceEntry>()).Select(item => new VisualGraphTraceEntry(item.Order, item.Element, item.Value, item.Quality, item.Quality == SystemPointQuality.Good, item.Explanation, item.NodeId)).ToArray());
        if (_activeReusablePlan)
        {
            var reusableSnapshot = _reusableRuntime.Snapshot;
            // For reusable traces, a row counts as active when its node ID appears in the
            // runtime's ActiveNodeIds. The snapshot is read once, so rows and IDs come from the
            // same moment.
            return Array.AsReadOnly(reusableSnapshot.Trace.Select(item => new VisualGraphTraceEntry(item.Order, item.Element, item.Value, item.Quality, reusableSnapshot.ActiveNodeIds.Contains(item.NodeId), item.Explanation, item.NodeId)).ToArray());
        }
        var summary = _waterLoop.Summary;
        var contributions = summary.Contributions;
        // Live registry quality is preferred, and the summary's quality is used when the point is
        // not registered.
        SystemPointQuality entering = PointQuality("water-loop-io/points/EnteringWaterTemperature", summary.Quality);
        SystemPointQuality[] contributionQualities = contributions.Select(item => PointQuality(item.DeviceId + "/points/Demand", item.Quality)).ToArray();
        // The output row is Stale if any contribution, the entering point or the summary is Stale;
        // otherwise it takes the summary's quality. For example, with two Good contributions, a
        // Stale entering point and a Good summary, the output is Stale.
        SystemPointQuality output = contributionQualities.Append(entering).Append(summary.Quality).Contains(SystemPointQuality.Stale) ? SystemPointQuality.Stale : summary.Quality;
        // Contribution rows come first and are numbered from 1, with node IDs
        // "block-contribution-1" and onward. Each row is active when its compressor is online.
        var trace = contributions.Select((contribution, index) => new VisualGraphTraceEntry(index + 1, contribution.DisplayName, $"{contribution.DemandPercent:0.#}% · {contribution.ContributionKw:0.#} kW", contributionQualities[index], contribution.Online, contribution.Explanation, $"block-contribution-{index + 1}")).ToList();
        // The four fixed rows continue the numbering. With three contributions they are numbered 4
        // to 7.
        int ordinal = trace.Count + 1;
        trace.AddRange(new[]
        {
            new VisualGraphTraceEntry(ordinal, "TI-1 Entering Water", $"{summary.EnteringTemperatureCelsius:0.00} °C", entering, true, "Named entering-water input decoded from the versioned I/O image.", "point-entering-water"),
            new VisualGraphTraceEntry(ordinal + 1, "Total Cooling", $"{summary.TotalCoolingKw:0.#} kW", summary.Quality, summary.TotalCoolingKw > 0, "Sum of each online compressor's independently rated cooling contribution.", null),
            new VisualGraphTraceEntry(ordinal + 2, "Water Loop Target", $"{summary.TargetLeavingTemperatureCelsius:0.00} °C", summary.Quality, true, summary.Explanation, "block-water-loop"),
            new VisualGraphTraceEntry(ordinal + 3, "TI-2 Leaving Water", $"{summary.SimulatedLeavingTemperatureCelsius:0.00} °C · raw {summary.OutputRawValue}", output, summary.Status != WaterLoopIntegrationStatus.Paused, $"Dynamic response and limit result written by plan {_waterLoop.ActivePlanSignature}.", "output-leaving-water")
        });
        // Total Cooling is active only when it exceeds zero, and the leaving-water row is active
        // unless the loop status is Paused.
        return Array.AsReadOnly(trace.ToArray());
    }

    /// <summary>Link identifiers that participated in the latest completed executable cycle.</summary>
    public IReadOnlySet<string> GetActiveLinkIds()
    {
        // Once the raw runtime has run at least one cycle, every draft link counts as active.
        // Before that, control falls through to the water-loop set below.
        if (_activeRawPlan && (_rawRuntime?.Snapshot.ExecutedCycles ?? 0) > 0)
            lock (_syncRoot) return _draft.Links.Select(link => link.Id).ToHashSet(StringComparer.Ordinal);
        // For reusable plans, a link is active when its source node was active. With zero cycles
        // executed, this also falls through to the water-loop set.
        if (_activeReusablePlan && _reusableRuntime.Snapshot.ExecutedCycles > 0)
        {
            var active = _reusableRuntime.Snapshot.ActiveNodeIds;
            lock (_syncRoot) return _draft.Links.Where(link => active.Contains(link.SourceNodeId)).Select(link => link.Id).ToHashSet(StringComparer.Ordinal);
        }
        var summary = _waterLoop.Summary;
        // These five links always count as active in the water-loop set; compressor links are
        // added only for online contributions.
        var ids = new HashSet<string>(StringComparer.Ordinal) { "link-entering", "link-flow", "link-response", "link-minimum", "link-output" };
        for (int i = 0; i < summary.Contributions.Count; i++)
        {
            // For example, if only the first and third contributions are online, link-c1-* and
            // link-c3-* are added and link-c2-* is not.
            if (!summary.Contributions[i].Online) continue;
            int item = i + 1;
            ids.Add($"link-c{item}-demand");
            ids.Add($"link-c{item}-state");
            ids.Add($"link-c{item}-cooling");
        }
        return ids;
    }

    /// <summary>
    /// Falls back to the supplied quality when the registry has no state for the point.
    /// </summary>
    private SystemPointQuality PointQuality(string id, SystemPointQuality fallback)
        => _registry.TryGetState(new SystemPointId(id), out var state) ? state.Quality : fallback;

    /// <summary>
    /// Callers hold _syncRoot. Raising the revision and nulling all three plans makes every edit
    /// require a fresh CompileDraft before ActivateCompiled passes its revision gate.
    /// </summary>
    private void MarkEdited(string action)
    {
        _draft.Revision++;
        _lastCompiledPlan = null;
        _lastCompiledReusablePlan = null;
        _lastCompiledRawPlan = null;
        _diagnostics = Array.Empty<VisualGraphDiagnostic>();
        State = VisualGraphLifecycleState.Draft;
        // The suffix is appended to every edit message, so each returned message says the change
        // is draft-only.
        LastAction = action + " Changes are draft-only until Compile and Apply / Activate.";
    }

    private static string UpdatedConstantDisplayName(string displayName, double value, string unitId)
    {
        // Only text after the last " · " is replaced, so earlier separators in the label are kept.
        var separator = displayName.LastIndexOf(" · ", StringComparison.Ordinal);
        // A label without the separator is returned unchanged, and only the value moves.
        if (separator < 0) return displayName;
        var unit = UnitSymbol(unitId);
        // Percent gets no space before its symbol; other known units get one. For example, "Flow ·
        // 60 kg/s" set to 55 with "kg_s" gives "Flow · 55 kg/s", and "Demand · 40%" set to 35
        // gives "Demand · 35%".
        var suffix = string.IsNullOrEmpty(unit) ? string.Empty : (string.Equals(unitId, "percent", StringComparison.OrdinalIgnoreCase) ? string.Empty : " ") + unit;
        return $"{displayName[..separator]} · {value:0.###}{suffix}";
    }

    /// <summary>
    /// Unknown unit IDs map to an empty string, so labels lose their unit suffix and messages drop
    /// a trailing space.
    /// </summary>
    private static string UnitSymbol(string unitId) => unitId switch { "kg_s" => "kg/s", "degC" => "°C", "s" => "s", "kW" => "kW", "percent" => "%", _ => string.Empty };

    private static VisualIntegrationGraphDocument LoadDocument(string path)
    {
        // A missing file throws FileNotFoundException carrying the path.
        if (!File.Exists(path)) throw new FileNotFoundException("Visual integration definition was not found.", path);
        // A document that deserializes to null, such as the JSON literal null, throws
        // InvalidOperationException instead of returning null.
        return JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(File.ReadAllText(path), JsonOptions)
               ?? throw new InvalidOperationException("Visual integration definition was empty or invalid.");
    }

    /// <summary>
    /// Deep copy through a serialize-and-deserialize round trip with the shared options, so only
    /// data those options serialize is copied.
    /// </summary>
    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument document)
        => JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(JsonSerializer.Serialize(document, JsonOptions), JsonOptions)!;

    /// <summary>
    /// "water-loop" and any unlisted ID both map to the water-loop reference file.
    /// </summary>
    private static string PathForProject(string projectId) => projectId == "pump-interlock" ? PumpInterlockDocumentPath : projectId == "aggregate-alarm" ? AggregateAlarmDocumentPath : projectId == "advanced-raw" ? AdvancedRawDocumentPath : projectId == "complete-chiller-plant" ? CompleteChillerPlantDocumentPath : DefaultDocumentPath;
    /// <summary>
    /// Each project has its own user-draft file in the same folder; the water-loop name also covers
    /// unlisted IDs.
    /// </summary>
    private static string UserDraftPathForProject(string projectId) => Path.Combine(ConfigPaths.Dir, "SystemIntegration", projectId == "pump-interlock" ? "UserPumpInterlockDraft.json" : projectId == "aggregate-alarm" ? "UserAggregateAlarmDraft.json" : projectId == "advanced-raw" ? "UserAdvancedRawDraft.json" : projectId == "complete-chiller-plant" ? "UserCompleteChillerPlantDraft.json" : "UserVisualWaterLoopDraft.json");
}
