/*
 * Keeps the designer's bindable state in step with the integration service. Refresh pulls the
 * draft snapshot and rebuilds the graph only when needed, then restyles links, reloads trace and
 * diagnostics, and re-syncs the project selection and paths. Focus and module navigation choose a
 * logic view and a selection, with FocusElement refreshing before it looks up items. Mode switches
 * and engineering access set mode flags and re-raise the same six Can* properties so bindings
 * re-read them. Small helpers sanitize file names, remember directories and replace collection
 * contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// For a node, switches to the logic view of the node's module, falling back to
    /// "plant-overview", and does so before the forced refresh. A link is only selected and raises
    /// no focus event. Any kind other than "Link", compared case-insensitively, is handled as a
    /// node.
    /// </summary>
    public void FocusElement(string kind, string id)
    {
        if (!kind.Equals("Link", StringComparison.OrdinalIgnoreCase))
        {
            var node = _service.GetDraftSnapshot().Nodes.FirstOrDefault(item => item.Id == id);
            if (node is not null)
            {
                var logicView = FindLogicView(node.ModuleId) ?? FindLogicView("plant-overview");
                if (logicView is not null && !ReferenceEquals(logicView, SelectedLogicView))
                {
                    SelectedLogicView = logicView;
                }
            }
        }

        // Forced so the graph is rebuilt regardless of revision, and the ids below are looked up
        // in the rebuilt collections.
        Refresh(forceGraph: true);
        if (kind.Equals("Link", StringComparison.OrdinalIgnoreCase))
        {
            SelectedLink = SignalLinks.FirstOrDefault(item => item.Id == id);
            return;
        }
        // Signal nodes are searched first and grouped equipment second. A miss clears SelectedNode
        // and raises no focus event.
        var focusedNode = SignalNodes.FirstOrDefault(item => item.Id == id)
            ?? EquipmentGroups.Select(item => item.Equipment).FirstOrDefault(item => item.Id == id);
        SelectedNode = focusedNode;
        if (focusedNode is not null)
        {
            NodeFocusRequested?.Invoke(focusedNode);
        }
    }

    /// <summary>
    /// When the node has no module id, one is inferred from the raw flag, the block type or the id.
    /// The branches are tested in order and the earliest match wins, so an id containing both
    /// "pump" and "fault" goes to "water-confirmation", not "alarm-outputs".
    /// </summary>
    public void OpenNodeModule(VisualGraphNodeItem node)
    {
        ArgumentNullException.ThrowIfNull(node);
        var moduleId = node.Node.ModuleId;
        if (string.IsNullOrWhiteSpace(moduleId))
        {
            var id = node.Id;
            moduleId = node.IsRaw ? "protocol-adapters"
                : node.Node.BlockType == "WaterLoop" || ContainsAny(id, "water", "ti2", "measured-flow", "effective-flow") ? "water-loop"
                : ContainsAny(id, "valve", "pump", "flow-proof", "flow-delay", "chiller-ready", "chiller-enable") ? "water-confirmation"
                : ContainsAny(id, "alarm", "fault") ? "alarm-outputs"
                : ContainsAny(id, "refrigerant", "level", "exv") ? "circuit-1"
                : null;
        }
        var logicView = FindLogicView(moduleId);
        // If no view is found, the current view stays selected.
        if (logicView is not null)
        {
            SelectedLogicView = logicView;
        }
    }

    /// <summary>
    /// Revoking access forces run mode even when the plan is not Active, because force skips that
    /// check.
    /// </summary>
    public void SetEngineeringAccess(bool enabled)
    {
        CanEngineerIntegration = enabled;
        RefreshReferenceTest();
        if (!enabled)
        {
            EnterRunModeCore(force: true);
        }
        OnPropertyChanged(nameof(CanEditProject));
        OnPropertyChanged(nameof(CanEditSelectedConstant));
        OnPropertyChanged(nameof(CanCommissionSelectedSignal));
        OnPropertyChanged(nameof(CanApplySelectedNumericOverride));
        OnPropertyChanged(nameof(CanDetachSelectedModule));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
    }

    /// <summary>
    /// Updates the bound collections from the service. Without force, item objects are reused and
    /// only their runtime styling, trace and status change.
    /// </summary>
    public void Refresh(bool forceGraph = false)
    {
        var snapshot = _service.GetDraftSnapshot();
        // The graph is rebuilt on force, on a new draft revision, or when there are no nodes yet,
        // so the first call always builds it.
        if (forceGraph || snapshot.Revision != _knownRevision || SignalNodes.Count == 0)
        {
            _knownRevision = snapshot.Revision;
            RebuildGraph(snapshot);
        }

        // Outside the Active state no link id matches, so every link is drawn as idle.
        var activeLinks = _service.State == VisualGraphLifecycleState.Active ? _service.GetActiveLinkIds() : new HashSet<string>();
        foreach (var link in SignalLinks)
        {
            link.IsActive = activeLinks.Contains(link.Id);
            link.IsHighlightedPath = _highlightedLinkIds.Contains(link.Id);
            // Highlight outranks activity. A highlighted link gets the highlight color and width 4
            // even if it is active. An active link gets width 3, and any other link gets 1.5.
            link.Stroke = link.IsHighlightedPath
                ? "#D04DFF"
                : link.IsActive ? "#7B3FC6" : "#7A7A7A";
            link.StrokeThickness = link.IsHighlightedPath ? 4 : link.IsActive ? 3 : 1.5;
        }

        // When not Active, the trace is emptied and ApplyNodeRuntimeState receives an empty list.
        var entries = _service.State == VisualGraphLifecycleState.Active
            ? _service.CreateExplainTrace()
            : Array.Empty<VisualGraphTraceEntry>();
        Trace.Clear();
        foreach (var entry in entries)
        {
            Trace.Add(new LocalizedVisualGraphTraceEntry(entry, SelectedUnitSystem));
        }
        ApplyNodeRuntimeState(entries);

        Diagnostics.Clear();
        foreach (var diagnostic in _service.GetDiagnostics())
        {
            Diagnostics.Add(diagnostic);
        }
        OnPropertyChanged(nameof(HasDiagnostics));
        OnPropertyChanged(nameof(HasPackageDiagnostics));
        RefreshRuntimeStatus();

        // Wraps only the index assignment, so code that checks _suppressProjectChange sees this as
        // a sync from the service.
        _suppressProjectChange = true;
        // An unknown project id makes FindIndex return -1, which is clamped to 0 and selects the
        // first option. ProjectOptions must not be empty, or the indexer on the next line throws.
        SelectedProjectIndex = Math.Max(0, ProjectOptions.ToList().FindIndex(item => item.Id == _service.ProjectId));
        _suppressProjectChange = false;
        ProjectDescription = ProjectOptions[SelectedProjectIndex].Description;
        ReferenceDefinitionPath = _service.CurrentReferenceDocumentPath;
        UserDraftPath = _service.CurrentUserDraftDocumentPath;
        ActiveSnapshotPath = _service.CurrentActiveSnapshotPath;
        // A water-loop project is one that is neither reusable nor raw.
        IsWaterLoopProject = !_service.IsReusableProject && !_service.IsRawProject;
        IsRawProject = _service.IsRawProject;
        RefreshSelectedCommissioningOverrideState();
        UpdateInspector();
    }

    public void RefreshRuntimeStatus()
    {
        LifecycleState = SystemPointDisplayFormatter.Humanize(_service.State.ToString());
        // Active maps to green, Compiled to blue and Invalid to red. Every other state maps to
        // orange.
        LifecycleBrush = _service.State switch
        {
            VisualGraphLifecycleState.Active => "#2E7D32",
            VisualGraphLifecycleState.Compiled => "#1565C0",
            VisualGraphLifecycleState.Invalid => "#C62828",
            _ => "#ED6C02"
        };
        LastAction = _service.LastAction;
        ActivePlan = $"Active plan {_service.ActiveSignature} · revision {_service.ActiveRevision}";
        var debugger = _service.GetDebuggerSnapshot();
        IsPaused = debugger.IsPaused;
        DebuggerStatus = debugger.LastAction;
        ExecutedCycles = debugger.ExecutedCycles;
        SkippedCycles = debugger.SkippedCycles;
    }

    /// <summary>
    /// Replaces the package diagnostics wholesale and colors the status green on success, red on
    /// failure.
    /// </summary>
    private void ApplyPackageResult(ProjectPackageOperationResult result)
    {
        PackageDiagnostics.Clear();
        foreach (var diagnostic in result.Diagnostics)
        {
            PackageDiagnostics.Add(diagnostic);
        }
        PortableProjectStatus = result.Message;
        PortableProjectStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        OnPropertyChanged(nameof(HasPackageDiagnostics));
    }

    /// <summary>
    /// Sets edit mode without checking the service state.
    /// </summary>
    private void EnterEditModeCore()
    {
        IsEditMode = true;
        IsRunMode = false;
        WorkspaceModeTitle = "EDIT MODE · draft changes do not affect the running system";
        WorkspaceModeBrush = "#ED6C02";
        OnPropertyChanged(nameof(CanEditProject));
        OnPropertyChanged(nameof(CanEditSelectedConstant));
        OnPropertyChanged(nameof(CanCommissionSelectedSignal));
        OnPropertyChanged(nameof(CanApplySelectedNumericOverride));
        OnPropertyChanged(nameof(CanDetachSelectedModule));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
    }

    /// <summary>
    /// Without force, this does nothing unless the service is Active, so the workspace stays in its
    /// current mode.
    /// </summary>
    private void EnterRunModeCore(bool force = false)
    {
        if (!force && _service.State != VisualGraphLifecycleState.Active)
        {
            return;
        }
        IsEditMode = false;
        IsRunMode = true;
        WorkspaceModeTitle = "RUN MODE · external control and the active compiled plan are live";
        WorkspaceModeBrush = "#2E7D32";
        OnPropertyChanged(nameof(CanEditProject));
        OnPropertyChanged(nameof(CanEditSelectedConstant));
        OnPropertyChanged(nameof(CanCommissionSelectedSignal));
        OnPropertyChanged(nameof(CanApplySelectedNumericOverride));
        OnPropertyChanged(nameof(CanDetachSelectedModule));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
    }

    /// <summary>
    /// Refreshes localized text on every node, link and block family and rebuilds the logic views.
    /// It ends with a non-forced Refresh, which recreates the trace entries with the current
    /// SelectedUnitSystem.
    /// </summary>
    private void RefreshLocalizedText()
    {
        foreach (var node in SignalNodes)
        {
            node.RefreshLocalization();
        }
        foreach (var link in SignalLinks)
        {
            link.RefreshLocalization();
        }
        foreach (var family in BlockFamilies)
        {
            family.RefreshLocalization();
        }
        RebuildLogicViews();
        OnPropertyChanged(nameof(LocalizedLifecycleState));
        OnPropertyChanged(nameof(LocalizedLastAction));
        OnPropertyChanged(nameof(LocalizedActivePlan));
        OnPropertyChanged(nameof(LocalizedDebuggerStatus));
        OnPropertyChanged(nameof(LocalizedProjectDescription));
        OnPropertyChanged(nameof(LocalizedPortableProjectPath));
        OnPropertyChanged(nameof(LocalizedPortableProjectStatus));
        OnPropertyChanged(nameof(PreparedSnapshotSummary));
        RefreshReferenceTest();
        OnPropertyChanged(nameof(LocalizedWorkspaceModeTitle));
        OnPropertyChanged(nameof(LocalizedPathHighlightStatus));
        OnPropertyChanged(nameof(PointConfigReadinessText));
        OnPropertyChanged(nameof(CompressorReadinessText));
        UpdateInspector();
        Refresh();
    }

    /// <summary>
    /// Removes characters the platform forbids in file names and trims the rest. Empty, whitespace
    /// or all-invalid input yields "MyChillerPlant". For example, "  a/b  " on a platform that
    /// forbids '/' becomes "ab".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var safe = new string((string.IsNullOrWhiteSpace(value) ? "MyChillerPlant" : value).Where(character => !invalid.Contains(character)).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "MyChillerPlant" : safe;
    }

    internal string IntegrationInitialDirectory
        => _workspacePaths.ProjectDirectory;

    /// <summary>
    /// Stores nothing when no settings service exists or the path is blank. An existing directory
    /// is stored as it is. Any other path is resolved to its full form, and its parent directory is
    /// stored.
    /// </summary>
    private void RememberIntegrationDirectory(string? path)
    {
        if (_settingsService is null || string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        var directory = Directory.Exists(path)
            ? path
            : Path.GetDirectoryName(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }
        _workspacePaths.RememberDirectory(directory);
    }

    /// <summary>
    /// Clears the collection before adding the items one by one, so observers see a reset followed
    /// by individual adds.
    /// </summary>
    private static void Replace<T>(System.Collections.ObjectModel.ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
