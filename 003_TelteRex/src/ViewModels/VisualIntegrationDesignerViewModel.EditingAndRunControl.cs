/*
 * Manages the designer's project and canvas workflows: opening and saving portable project
 * packages, importing a tuning proposal as a separate draft, applying draft constants and runtime
 * signal overrides, and laying out, dragging, selecting and tracing signal nodes. Draft-changing
 * actions call the graph service and then Refresh(true), while runtime-only actions such as
 * overrides, pausing and path highlighting use Refresh(false). Outcomes are reported through
 * PortableProjectStatus, its brush, LastAction or a dedicated status property rather than by
 * exceptions. Node positions move in two phases: a visual preview while dragging, then a commit of
 * final positions to the service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Licensing;
using TelteRex.Models;
using TelteRex.Services;
using FluentModbus;
using System.Globalization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Returns false without changing the editor when it is refused, when a delegated opener
    /// declines, or when the package open fails; otherwise the pending package is loaded for review
    /// only and communications are not started.
    /// </summary>
    public bool OpenPortableProjectFromPath(string path)
    {
        // With no package service there is nothing to open, and no status message is set.
        if (_projectPackages is null) return false;
        if (IsEmbeddedMachineEdit)
        {
            PortableProjectStatus =
                "Apply the machine changes to the plant, or cancel the machine edit, before opening another project.";
            return false;
        }
        // A plant document or composition is routed to the plant composition
        // opener instead of the ordinary project package opener.
        try
        {
            // Plant documents and compositions are handed to the host's opener, and a null opener
            // counts as a refusal.
            if (PlantCompositionService.HasPlantExtension(path) ||
                PlantCompositionService.IsCompositionFile(path))
                return PlantCompositionOpener?.Invoke(path) ?? false;
        }
        catch (Exception ex)
        {
            _ = ex; // inspection failure -> ordinary project package path
        }
        // The comparison with false means a null callback allows the replacement; only an explicit
        // false blocks it.
        if (ProjectReplacementAllowed?.Invoke() == false)
        {
            PortableProjectStatus =
                "Stop the active Plant Test before opening another System project.";
            PortableProjectStatusBrush = "#C62828";
            return false;
        }

        var result = _projectPackages.OpenAsCompiledDraft(path);
        // A modular draft is handed off before ApplyPackageResult, so on this path the package
        // result never touches the current project's state.
        if (result.ModularDraft is { } modularDraft)
        {
            var modularOpened = ModularProjectOpener?.Invoke(modularDraft, path) ?? false;
            PortableProjectStatus = modularOpened
                ? "Opened the modular project in Modular signals. Main HVAC preparation and runtime are unchanged."
                : "Modular project opening was cancelled or its workspace is unavailable. The current project is unchanged.";
            PortableProjectStatusBrush = modularOpened ? "#2E7D32" : "#ED6C02";
            return modularOpened;
        }

        // The package result is applied for success and failure alike; the editor is loaded only
        // afterwards, on success.
        ApplyPackageResult(result);
        if (result.Succeeded)
        {
            // If the open succeeds but no pending package is exposed, the method still returns
            // true without loading anything into the editor.
            if (_projectPackages.PendingPackage is { } opened)
            {
                // A project package is not a runtime load. Keep connections
                // stopped, but expose the saved topology and signal graph
                // immediately for review while the prepared snapshot waits
                // for explicit Apply / Activate.
                EnterEditModeCore();
                LoadPlantConfiguration(opened.PlantTopology);
                LoadSystemDesignEditor(opened.PlantTopology);
                RebuildLogicViews();
                PortableProjectName = opened.System.Name;
                PortableProjectDescription = opened.System.Description;
                // The full path is stored, so a relative input is remembered as an absolute
                // location.
                PortableProjectPath = Path.GetFullPath(path);
                // The prepared snapshot summary depends on the new pending package, so bindings
                // are told to reread it.
                OnPropertyChanged(nameof(PreparedSnapshotSummary));
                _workspacePaths.UseProject(path);
                RememberIntegrationDirectory(path);
                MigrationNotice = opened.LegacySimulation.MigrationMessage;
                OnPropertyChanged(nameof(HasMigrationNotice));
                // The counts come from the saved topology, e.g. "2 compressor(s), 1 circuit(s), 3
                // fan bank(s), and 0 aggregate(s)"; the closing sentence depends on whether an
                // equipment environment was saved.
                PortableProjectStatus =
                    $"Opened {Path.GetFileName(path)} as a pending project: " +
                    $"{opened.PlantTopology.Compressors.Count} compressor(s), " +
                    $"{opened.PlantTopology.CircuitCount} circuit(s), " +
                    $"{opened.PlantTopology.FanBanks.Count} fan bank(s), and " +
                    $"{opened.PlantTopology.AggregateConfirmations.Count} aggregate(s). " +
                    (opened.EquipmentEnvironment is null
                        ? "The active runtime was not changed; review and Apply / Activate when ready."
                        : "Saved compressor properties, behavior mode, I/O settings and XML functions restored. Communications are stopped; review and Apply / Activate when ready.");
                PortableProjectStatusBrush = "#2E7D32";
                PlantConfigurationStatus =
                    $"Project topology loaded: {opened.PlantTopology.CircuitCount} circuit(s), {opened.PlantTopology.Compressors.Count} compressor(s), {opened.PlantTopology.FanBanks.Count} fan bank(s), and {opened.PlantTopology.AggregateConfirmations.Count} aggregate(s).";
                PlantConfigurationStatusBrush = "#2E7D32";
                Refresh(true);
            }
        }
        return result.Succeeded;
    }

    // Opens a Plant Test tuning proposal as a brand-new System draft instead
    // of mutating the active machine. The previous graph is captured to a
    // pre-import checkpoint file first.
    public bool OpenTuningProposalAsSeparateDraft(PlantTestTuningDraftImportPreview preview,
        out string message)
    {
        // Checks run in order (null preview, engineering access, preview validity, matching source
        // signature), so the first failing one supplies the message.
        ArgumentNullException.ThrowIfNull(preview);
        if (!CanEngineerIntegration)
        {
            message = "Engineering Tuning access is required to open a proposal as a System draft.";
            return false;
        }
        if (!preview.Succeeded || preview.DraftGraph is null || preview.Changes.Count == 0)
        {
            message = "The proposal must pass source, identity, value, bounds, and compile preview checks first.";
            return false;
        }
        // The active plan's signature must equal the proposal's source signature, ignoring case;
        // any other active plan refuses the import.
        if (!string.Equals(_service.ActiveSignature, preview.SourceSignature,
                StringComparison.OrdinalIgnoreCase))
        {
            message = $"Draft import refused: active plan '{_service.ActiveSignature}' does not match proposal source '{preview.SourceSignature}'. Re-activate the exact reviewed source or create new evidence.";
            return false;
        }

        // The current graph and project id are captured before anything changes, so a rollback can
        // reload exactly this state.
        var previousGraph = _service.GetDraftSnapshot();
        var projectId = _service.ProjectId;
        var imported = false;
        try
        {
            // The checkpoint folder is resolved against the process's current working directory
            // and created if it does not exist.
            var checkpointDirectory = Path.GetFullPath(Path.Combine(
                Directory.GetCurrentDirectory(), "Reports",
                "PlantTestAnalysis", "DraftImports"));
            Directory.CreateDirectory(checkpointDirectory);
            // The file name joins a local timestamp with second resolution, the proposal id and a
            // fixed suffix.
            var checkpoint = Path.Combine(checkpointDirectory,
                $"{DateTime.Now:yyyyMMdd_HHmmss}_{preview.ProposalId}_preimport-graph.json");
            // The checkpoint is written before the proposal is loaded, so if saving throws,
            // imported stays false and the catch block does not roll back.
            _service.SaveDraft(checkpoint);
            _service.LoadPackagedDraft(projectId, preview.DraftGraph,
                $"Plant Test tuning proposal {preview.ProposalId}");
            // From this point any failure reloads the previous graph in the catch block.
            imported = true;
            _plantProgram?.UpdateFromGraph(_service.GetDraftSnapshot());
            EnterEditModeCore();
            RebuildLogicViews();
            Refresh(true);
            // Changes is known to be non-empty from the guard above; focusing is skipped when the
            // first change has an empty node id.
            if (preview.Changes[0].NodeId.Length > 0)
                FocusElement("Node", preview.Changes[0].NodeId);
            message = $"Opened proposal {preview.ProposalId} as a separate editable System draft with {preview.Changes.Count} verified change(s). " +
                $"Previous editor draft checkpoint: {checkpoint}. The draft is not compiled, applied, or activated.";
            PortableProjectStatus = message;
            PortableProjectStatusBrush = "#0078D4";
            return true;
        }
        catch (Exception ex)
        {
            // Restore the captured graph if the proposal was already loaded.
            if (imported)
            {
                try
                {
                    // The rollback reloads the captured graph under the same project id and then
                    // rebuilds the views that were already switched to the proposal.
                    _service.LoadPackagedDraft(projectId, previousGraph, "proposal-import rollback");
                    _plantProgram?.UpdateFromGraph(_service.GetDraftSnapshot());
                    RebuildLogicViews();
                    Refresh(true);
                }
                catch
                {
                    // Preserve the original failure and avoid a second hidden
                    // exception inside the rollback path.
                }
            }
            // The reported error is the original exception, even when the rollback itself also
            // failed.
            message = "Could not open the proposal draft: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Host callback consulted before a System project is replaced; when it is unset, replacement
    /// is allowed.
    /// </summary>
    public Func<bool>? ProjectReplacementAllowed { get; set; }

    /// <summary>
    /// Setting the flag to false only clears it and leaves the current status text unchanged.
    /// </summary>
    public void SetPlantTestDraftDirty(bool dirty)
    {
        HasUnsavedPlantTestChanges = dirty;
        // While this flag is set, saves capture the module editor draft instead of the configured
        // draft.
        if (dirty)
        {
            PortableProjectStatus =
                "Plant Test has unsaved changes. Save the System project to retain the transferred schedule and Preview preparation.";
            PortableProjectStatusBrush = "#ED6C02";
        }
    }

    /// <summary>
    /// Wraps the core save so any exception becomes a failure status and a false return instead of
    /// propagating to the caller.
    /// </summary>
    public bool SavePortableProjectToPath(string path,
        bool useModuleEditorDraft = false)
    {
        try
        {
            return SavePortableProjectCore(path, useModuleEditorDraft);
        }
        catch (Exception ex)
        {
            PortableProjectStatus =
                "Project save failed: " + ex.Message + ". The previous file was retained.";
            PortableProjectStatusBrush = "#C62828";
            return false;
        }
    }

    /// <summary>
    /// Refuses the save when there is no package service or project editing is not allowed,
    /// reporting the edition's authoring message.
    /// </summary>
    private bool SavePortableProjectCore(string path,
        bool useModuleEditorDraft)
    {
        if (_projectPackages is null || !CanEditProject)
        {
            PortableProjectStatus = LicenseEditionPolicy.AuthoringRequiredMessage;
            return false;
        }
        // Commit the open plant configuration before capturing; if it stays
        // open, the save is refused.
        if (IsPlantConfigurationOpen)
        {
            // Applying may leave the configuration open, and in that case the save stops here
            // without capturing anything.
            ApplyPlantConfiguration();
            if (IsPlantConfigurationOpen)
                return false;
        }
        // User saves and Plant Test activation/diagnostic saves are durable
        // versions of the editor draft. Passive remembered projects use the
        // configured draft below; they cannot overwrite live integration
        // authoring work.
        // If a passive package has an attached Preview preparation, the
        // module editor draft is saved so that preparation is retained.
        var usePassiveModuleDraft = !HasUnsavedPlantTestChanges &&
            _projectPackages.PendingPackage?.PlantTest?.Scenario.ContainsKey(
                "previewPreparation") == true;
        // Any of the three conditions selects the module editor draft; otherwise the current
        // configuration is captured with a null third argument.
        var package = useModuleEditorDraft || HasUnsavedPlantTestChanges ||
            usePassiveModuleDraft
                ? _projectPackages.CaptureModuleEditorDraft(PortableProjectName,
                    PortableProjectDescription)
                : _projectPackages.CaptureCurrent(PortableProjectName,
                    PortableProjectDescription, null);
        var result = _projectPackages.SavePending(path, package);
        ApplyPackageResult(result);
        if (result.Succeeded)
        {
            PortableProjectPath = Path.GetFullPath(path);
            // Clearing the flag means the next save, unless forced or a preview preparation is
            // attached, captures the configured draft again.
            HasUnsavedPlantTestChanges = false; // the drafts are now persisted
            OnPropertyChanged(nameof(PreparedSnapshotSummary));
            _workspacePaths.UseProject(path);
            RememberIntegrationDirectory(path);
        }
        // The sentence is appended after ApplyPackageResult has set the status, so it extends that
        // message instead of replacing it.
        if (result.Succeeded && IsRunMode)
            PortableProjectStatus +=
                " The active runtime continued without interruption; this file captures the current draft and settings.";
        // The migration notice follows the captured package even when the save failed.
        MigrationNotice = package.LegacySimulation.MigrationMessage;
        OnPropertyChanged(nameof(HasMigrationNotice));
        return result.Succeeded;
    }

    [RelayCommand]
    public void ApplyResponseTime()
    {
        if (!CanEditProject) return;
        // Parsing tries the current culture first and then the invariant one; in a comma-decimal
        // culture "0,5" parses at once, while "0.5" fails there (Float does not allow group
        // separators) and is read as 0.5 by the invariant fallback.
        if (!double.TryParse(ResponseTimeText, NumberStyles.Float, CultureInfo.CurrentCulture, out var seconds) &&
            !double.TryParse(ResponseTimeText, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
        {
            LastAction = "Enter a numeric response time in seconds.";
            return;
        }

        // The service's result and message are discarded; the refresh shows whatever response time
        // the draft now holds.
        _ = _service.SetResponseTime(seconds, out _);
        Refresh(true);
    }

    [RelayCommand]
    public void ApplySelectedConstant() => _ = TryApplySelectedConstant(out _);

    public bool TryApplySelectedConstant(out string message)
    {
        // The default message is what a caller sees when no editable constant is selected.
        message = "Select an editable draft constant.";
        if (!CanEditSelectedConstant || string.IsNullOrWhiteSpace(_selectedConstantNodeId)) return false;
        if (!double.TryParse(SelectedConstantValueText, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(SelectedConstantValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            LastAction = message = "Enter a numeric constant value.";
            return false;
        }

        var current = _service.GetDraftSnapshot();
        var selectedNode = current.Nodes.FirstOrDefault(item => item.Id == _selectedConstantNodeId);
        // The typed value is in display units and is converted to the node's canonical unit; if
        // the node is not found, a null unit id is passed.
        value = CanonicalValueFromDisplay(value, selectedNode?.UnitId);
        if (!_service.SetConstantValue(_selectedConstantNodeId, value, out message))
        {
            LastAction = message;
            return false;
        }

        // Edit mode is entered only after the service accepted the change, so a rejected value
        // leaves the mode alone.
        EnterEditModeCore();
        Refresh(true);
        return true;
    }

    /// <summary>
    /// On and off pass 1 and 0 directly, skipping text parsing and unit conversion.
    /// </summary>
    [RelayCommand]
    public void OverrideSelectedSignalOn() => ApplySelectedSignalOverrideValue(1d);

    [RelayCommand]
    public void OverrideSelectedSignalOff() => ApplySelectedSignalOverrideValue(0d);

    [RelayCommand]
    public void ApplySelectedSignalOverride()
    {
        if (!CanApplySelectedNumericOverride) return;
        if (!double.TryParse(SelectedOverrideValueText, NumberStyles.Float,
                CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(SelectedOverrideValueText, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value))
        {
            SelectedOverrideStatus = "Enter a valid numeric override value.";
            return;
        }

        // Unit conversion happens only when a point is selected and the registry has its
        // definition; otherwise the parsed value is used as typed.
        if (_selectedOverridePointId is { } pointId &&
            (_pointRegistry?.TryGetDefinition(pointId, out var definition) ?? false))
        {
            value = CanonicalValueFromDisplay(value, definition.EngineeringUnit?.Id);
        }

        ApplySelectedSignalOverrideValue(value);
    }

    [RelayCommand]
    public void ReleaseSelectedSignalOverride()
    {
        // Without a selected point there is nothing to release, and the status stays unchanged.
        if (_selectedOverridePointId is not { } pointId) return;
        _service.ReleaseCommissioningOverride(pointId, out var release);
        SelectedSignalOverrideActive = false;
        SelectedOverrideStatus = release;
        // An override affects the runtime rather than the draft, so the draft views are not
        // rebuilt.
        Refresh(false);
    }

    /// <summary>
    /// Stacks nodes downward to remove overlaps, visiting them by Y, then X, then Id so the same
    /// graph always arranges the same way.
    /// </summary>
    internal void ArrangeSignalNodes(
        IReadOnlyDictionary<VisualGraphNodeItem, (double Width, double Height)> sizes)
    {
        var placed = new List<Rect>();
        foreach (var node in SignalNodes.OrderBy(node => node.Node.Y)
                     .ThenBy(node => node.Node.X).ThenBy(node => node.Id, StringComparer.Ordinal))
        {
            // A node without a measured size stops the whole pass; nodes already visited keep
            // their new offsets, while links and canvas size are left as they were.
            if (!sizes.TryGetValue(node, out var size)) return;
            var baseTop = node.Node.Y - node.DisplayOffsetY;
            var rect = new Rect(node.CanvasLeft, baseTop, size.Width, size.Height);
            // Each placed box is widened by a 12 px horizontal and 16 px vertical gap; an overlap
            // pushes the box just below it, e.g. a box ending at 180 moves the new one to 196, and
            // the top-sorted order lets later boxes catch the moved one.
            foreach (var occupied in placed.OrderBy(rect => rect.Top))
            {
                if (rect.Left < occupied.Right + 12d && rect.Right + 12d > occupied.Left &&
                    rect.Top < occupied.Bottom + 16d && rect.Bottom + 16d > occupied.Top)
                    rect.Y = occupied.Bottom + 16d;
            }

            // Only the layout offset changes; the model's Y position is not written here.
            node.SetLayoutOffsetY(rect.Top - baseTop);
            placed.Add(rect);
        }

        // ToDictionary throws if two nodes share an Id.
        var byId = SignalNodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        foreach (var link in SignalLinks)
        {
            if (byId.TryGetValue(link.Link.SourceNodeId, out var source))
            {
                // Every node has a size here, since the loop above would have returned on a
                // missing one; 31 px is the fixed vertical anchor for link ends.
                link.X1 = source.CanvasLeft + sizes[source].Width;
                link.Y1 = source.CanvasTop + 31d;
            }
            if (byId.TryGetValue(link.Link.TargetNodeId, out var target))
            {
                link.X2 = target.CanvasLeft;
                link.Y2 = target.CanvasTop + 31d;
            }
        }

        // The canvas keeps a minimum of 1180 by 700 and grows to the furthest box plus margin;
        // with no nodes, DefaultIfEmpty yields 0 and the minimum applies.
        CanvasWidth = Math.Max(1180d, placed.Select(rect => rect.Right + 50d).DefaultIfEmpty().Max());
        CanvasHeight = Math.Max(700d, placed.Select(rect => rect.Bottom + 40d).DefaultIfEmpty().Max());
    }

    public void PreviewNodePosition(VisualGraphNodeItem node, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(node);
        PreviewNodePositions(new Dictionary<VisualGraphNodeItem, (double X, double Y)>
        {
            [node] = (x, y)
        });
    }

    /// <summary>
    /// Moves node visuals during a drag without touching the service; CommitNodePositions persists
    /// the result.
    /// </summary>
    public void PreviewNodePositions(
        IReadOnlyDictionary<VisualGraphNodeItem, (double X, double Y)> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        if (!CanEditProject || positions.Count == 0) return;
        // Nodes not on the canvas are ignored, and duplicates are moved once.
        var movedNodes = positions.Keys.Where(SignalNodes.Contains).Distinct().ToArray();
        if (movedNodes.Length == 0) return;
        foreach (var node in movedNodes)
        {
            var position = positions[node];
            // A NaN or infinite coordinate leaves the node where it is, but its links and the
            // canvas size are still recomputed.
            if (!double.IsNaN(position.X) && !double.IsInfinity(position.X) &&
                !double.IsNaN(position.Y) && !double.IsInfinity(position.Y))
            {
                // Positions are clamped at zero and rounded to 0.1, e.g. -3.27 becomes 0 and
                // 145.26 becomes 145.3.
                node.CanvasLeft = Math.Round(Math.Max(0d, position.X), 1);
                node.CanvasTop = Math.Round(Math.Max(0d, position.Y), 1);
            }
        }

        // Only links touching a moved node are updated, and the source end uses a fixed 180 px
        // width instead of a measured size.
        var byId = movedNodes.ToDictionary(node => node.Id, StringComparer.Ordinal);
        foreach (var link in SignalLinks)
        {
            if (byId.TryGetValue(link.Link.SourceNodeId, out var source))
            {
                link.X1 = source.CanvasLeft + 180d;
                link.Y1 = source.CanvasTop + 31d;
            }
            if (byId.TryGetValue(link.Link.TargetNodeId, out var target))
            {
                link.X2 = target.CanvasLeft;
                link.Y2 = target.CanvasTop + 31d;
            }
        }

        // During a drag the canvas only grows, never shrinks.
        CanvasWidth = Math.Max(CanvasWidth, movedNodes.Max(node => node.CanvasLeft) + 230d);
        CanvasHeight = Math.Max(CanvasHeight, movedNodes.Max(node => node.CanvasTop) + 130d);
    }

    public bool CommitNodePosition(VisualGraphNodeItem node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return CommitNodePositions(new[] { node });
    }

    public bool CommitNodePositions(IReadOnlyCollection<VisualGraphNodeItem> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        if (!CanEditProject) return false;
        // Duplicate ids keep their first node, and nodes not on the canvas are dropped.
        var uniqueNodes = nodes.Where(SignalNodes.Contains)
            .GroupBy(node => node.Id, StringComparer.Ordinal).Select(group => group.First()).ToArray();
        if (uniqueNodes.Length == 0) return false;
        // The X sent is the model's current X, while the Y is the dragged CanvasTop plus the
        // node's display offset.
        var positions = uniqueNodes.ToDictionary(node => node.Id,
            node => (node.Node.X, node.CanvasTop + node.DisplayOffsetY),
            StringComparer.Ordinal);
        // On rejection the refresh redraws nodes from the service's graph, undoing the previewed
        // positions.
        if (!_service.MoveNodes(positions, out var moveMessage))
        {
            LastAction = moveMessage;
            Refresh(true);
            return false;
        }

        Refresh(true);
        return true;
    }

    [RelayCommand]
    public void Pause()
    {
        _service.Pause();
        Refresh(false);
    }

    [RelayCommand]
    public void Resume()
    {
        _service.Resume();
        Refresh(false);
    }

    [RelayCommand]
    public void SingleStep()
    {
        _service.SingleStep();
        Refresh(false);
    }

    [RelayCommand]
    public void ToggleSelectedSubsystem()
    {
        // Only equipment nodes can be toggled; any other selection does nothing.
        if (SelectedNode is not { IsEquipment: true }) return;
        _service.ToggleSubsystem(SelectedNode.Id);
        Refresh(true);
    }

    [RelayCommand]
    public void SelectNode(VisualGraphNodeItem? node)
    {
        // Clicking a node that is already part of a multi-selection keeps the group and makes that
        // node primary; any other click selects it alone, and null clears the selection.
        if (node is { IsSelected: true } &&
            SignalNodes.Count(item => item.IsSelected) > 1)
        {
            SetNodeSelection(
                SignalNodes.Where(item => item.IsSelected), node);
            return;
        }

        SetNodeSelection(
            node is null ? Array.Empty<VisualGraphNodeItem>() : new[] { node },
            node);
    }

    /// <summary>
    /// A new array is built on each access, so callers get a snapshot.
    /// </summary>
    public IReadOnlyList<VisualGraphNodeItem> SelectedSignalNodes =>
        SignalNodes.Where(node => node.IsSelected).ToArray();

    public void SelectNodes(IEnumerable<VisualGraphNodeItem> nodes)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        var selection = nodes.Where(SignalNodes.Contains).Distinct().ToArray();
        // The last node given becomes the primary selection.
        SetNodeSelection(selection, selection.LastOrDefault());
    }

    public void ClearNodeSelection() =>
        SetNodeSelection(Array.Empty<VisualGraphNodeItem>(), null);

    private void SetNodeSelection(
        IEnumerable<VisualGraphNodeItem> nodes, VisualGraphNodeItem? primaryNode)
    {
        // A primary node outside the filtered set is replaced by one of the selected nodes, or
        // null when the set is empty.
        var selection = nodes.Where(SignalNodes.Contains).ToHashSet();
        if (primaryNode is not null && !selection.Contains(primaryNode))
            primaryNode = selection.LastOrDefault();

        // The flag is raised while IsSelected and SelectedNode change and is cleared in finally
        // even if a setter throws; the context update then runs once for the final selection.
        _updatingNodeSelection = true;
        try
        {
            // Selecting nodes clears the selected link, but an empty selection leaves it in place.
            if (selection.Count > 0) SelectedLink = null;
            foreach (var node in SignalNodes)
                node.IsSelected = selection.Contains(node);
            SelectedNode = primaryNode;
        }
        finally
        {
            _updatingNodeSelection = false;
        }
        UpdateSelectedNodeContext();
    }

    [RelayCommand]
    public void SelectLink(VisualGraphLinkItem? link) => SelectedLink = link;

    [RelayCommand]
    public void EnterEditMode()
    {
        if (!CanEngineerIntegration)
        {
            PortableProjectStatus = LicenseEditionPolicy.AuthoringRequiredMessage;
            PortableProjectStatusBrush = "#ED6C02";
            return;
        }
        EnterEditModeCore();
    }

    [RelayCommand]
    public void EnterRunMode()
    {
        // Run mode needs an Active lifecycle state, reached only through compile and Apply /
        // Activate.
        if (_service.State != VisualGraphLifecycleState.Active)
        {
            PortableProjectStatus = "Compile and Apply / Activate a valid draft before entering Run mode.";
            PortableProjectStatusBrush = "#ED6C02";
            return;
        }

        EnterRunModeCore(false);
    }

    [RelayCommand]
    public void HighlightSelectedOutputPath()
    {
        var projection = _service.GetDraftSnapshot();
        // Without a selected node, the first Output or RawRegisterOutput node in the draft is
        // traced.
        var target = SelectedNode?.Id ?? projection.Nodes.FirstOrDefault(item =>
            item.Kind is VisualGraphNodeKind.Output or VisualGraphNodeKind.RawRegisterOutput)?.Id;
        if (string.IsNullOrWhiteSpace(target))
        {
            PathHighlightStatus = "Select an output or graph element to trace its inputs.";
            return;
        }

        _highlightedLinkIds.Clear();
        var stack = new Stack<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        stack.Push(target);
        // Walks links backward from the target; the visited set stops loops, e.g. B→A and A→O from
        // target O highlight 2 links.
        while (stack.Count > 0)
        {
            var nodeId = stack.Pop();
            if (!visited.Add(nodeId)) continue;
            foreach (var link in projection.Links.Where(item => item.TargetNodeId == nodeId))
            {
                _highlightedLinkIds.Add(link.Id);
                stack.Push(link.SourceNodeId);
            }
        }
        // The count is of links, not nodes.
        PathHighlightStatus =
            $"Highlighted {_highlightedLinkIds.Count} dependency links feeding {projection.Nodes.FirstOrDefault(item => item.Id == target)?.DisplayName ?? target}.";
        Refresh(false);
    }

    [RelayCommand]
    public void ClearPathHighlight()
    {
        _highlightedLinkIds.Clear();
        PathHighlightStatus = "Active runtime paths are shown in purple.";
        Refresh(false);
    }

    /// <summary>
    /// Each step adds 0.1 and rounds to one decimal so repeated clicks do not drift, capped at 2.
    /// </summary>
    [RelayCommand]
    public void ZoomInCanvas() => CanvasScale = Math.Min(2d, Math.Round((CanvasScale + .1d) * 10d) / 10d);

    /// <summary>
    /// Zooming out stops at 0.25, e.g. 0.3 minus 0.1 gives 0.2, which is raised to 0.25.
    /// </summary>
    [RelayCommand]
    public void ZoomOutCanvas() => CanvasScale = Math.Max(.25d, Math.Round((CanvasScale - .1d) * 10d) / 10d);

    [RelayCommand]
    public void ResetCanvasScale() => CanvasScale = 1d;
}
