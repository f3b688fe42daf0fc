/*
 * Rebuilds the designer canvas collections (SignalNodes, SignalLinks, EquipmentGroups) from a
 * draft graph document, overlays runtime trace results on the shown nodes, and fills the
 * inspector, constant editor and commissioning override fields for the current selection.
 * RebuildGraph recreates every node item, so selection is captured by id beforehand and restored
 * through SetNodeSelection afterwards. The constant editor and override fields read the service's
 * draft snapshot and the point registry, and convert values between canonical units and the
 * selected unit system. The file also handles saving machine editor checkpoints, restoring the
 * project location, and resolving the module's digital enable contact.
 */
using System.Globalization;
using System.IO;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Services;
using TelteRex.Models;
using TelteRex.Views;
using Microsoft.Win32;

namespace TelteRex.ViewModels;

/// <summary>Keeps the integration canvas aligned with the draft graph owned by the service.</summary>
public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// The document is the only source: all items are recreated, and links are kept only when both
    /// ends are shown. Selection survives only for nodes that are still shown after the rebuild.
    /// </summary>
    private void RebuildGraph(VisualIntegrationGraphDocument document)
    {
        // Selection is read before the collections are cleared, because clearing discards the old
        // items. It is matched back by id against the new items.
        string? selectedId = SelectedNode?.Id;
        var selectedIds = SignalNodes.Where(static node => node.IsSelected).Select(static node => node.Id)
            .ToHashSet(System.StringComparer.Ordinal);
        if (selectedId is not null)
        {
            // The primary selection is added even if its item no longer reports IsSelected, so it
            // is restored together with any multi-selection.
            selectedIds.Add(selectedId);
        }
        SignalNodes.Clear();
        SignalLinks.Clear();
        EquipmentGroups.Clear();

        var visibleNodeIds = ResolveVisibleNodeIds(document);
        var visibleNodes = document.Nodes
            .Where(node => node.Kind != VisualGraphNodeKind.Equipment && visibleNodeIds.Contains(node.Id))
            .ToArray();
        // Offsets apply only when a logic view with a non-null id other than "plant-overview" is
        // selected. The plant overview keeps raw document coordinates.
        bool normaliseLogicView = SelectedLogicView?.Id is not null and not "plant-overview";
        // The offset is the smallest visible X minus 40. For example, a minimum X of 300 gives an
        // offset of 260. With no visible nodes, DefaultIfEmpty(40) gives 0.
        double offsetX = normaliseLogicView ? visibleNodes.Select(node => node.X).DefaultIfEmpty(40).Min() - 40 : 0;
        double offsetY = normaliseLogicView ? visibleNodes.Select(node => node.Y).DefaultIfEmpty(30).Min() - 30 : 0;
        // Every node gets an item, including equipment and hidden nodes, so parent and link-end
        // lookups work. ToDictionary throws if two nodes share an id.
        Dictionary<string, VisualGraphNodeItem> byId = document.Nodes.ToDictionary(node => node.Id,
            node => new VisualGraphNodeItem { Node = node, DisplayOffsetX = offsetX, DisplayOffsetY = offsetY },
            System.StringComparer.Ordinal);
        foreach (VisualGraphNodeItem bus in byId.Values)
        {
            bus.SetDisplayUnitSystem(SelectedUnitSystem);
        }

        foreach (VisualGraphNode node in document.Nodes.Where(node =>
                     node.Kind != VisualGraphNodeKind.Equipment && visibleNodeIds.Contains(node.Id)))
        {
            // A node is shown when it has no parent, when its parent id has no item, or when its
            // parent item is not collapsed.
            if (node.ParentNodeId is null || !byId.TryGetValue(node.ParentNodeId, out VisualGraphNodeItem? equipment) || !equipment.IsCollapsed)
            {
                SignalNodes.Add(byId[node.Id]);
            }
        }
        // Each equipment node gets a group whatever the view filter. Its points are listed only
        // when it is expanded, and only for owned SystemPoint or Output nodes, which are not
        // filtered by visibility.
        foreach (VisualGraphNode equipmentNode in document.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Equipment))
        {
            var group = new VisualEquipmentGroup { Equipment = byId[equipmentNode.Id] };
            if (!equipmentNode.IsCollapsed)
            {
                foreach (VisualGraphNode ownedNode in document.Nodes.Where(node =>
                             node.ParentNodeId == equipmentNode.Id &&
                             (node.Kind == VisualGraphNodeKind.SystemPoint || node.Kind == VisualGraphNodeKind.Output)))
                {
                    group.Points.Add(byId[ownedNode.Id]);
                }
            }
            EquipmentGroups.Add(group);
        }

        // Links touching a hidden or collapsed-away node are dropped, because both endpoint items
        // must be in SignalNodes.
        foreach (VisualGraphLink link in document.Links)
        {
            if (byId.TryGetValue(link.SourceNodeId, out VisualGraphNodeItem? source) &&
                byId.TryGetValue(link.TargetNodeId, out VisualGraphNodeItem? target) &&
                SignalNodes.Contains(source) && SignalNodes.Contains(target))
            {
                // The line runs from 180 px right of the source's left edge to the target's left
                // edge. Both ends sit 31 px below each node's top.
                SignalLinks.Add(new VisualGraphLinkItem
                {
                    Link = link,
                    DisplayName = $"{source.DisplayName} · {link.SourcePort} → {target.DisplayName} · {link.TargetPort}",
                    X1 = source.CanvasLeft + 180,
                    Y1 = source.CanvasTop + 31,
                    X2 = target.CanvasLeft,
                    Y2 = target.CanvasTop + 31
                });
            }
        }

        // The canvas is at least 1180 by 700. Otherwise it is the furthest node origin plus 230
        // and 130. For example, a largest CanvasLeft of 1100 gives a width of 1330.
        CanvasWidth = Math.Max(1180, SignalNodes.Select(node => node.CanvasLeft).DefaultIfEmpty(0).Max() + 230);
        CanvasHeight = Math.Max(700, SignalNodes.Select(node => node.CanvasTop).DefaultIfEmpty(0).Max() + 130);
        HasVisibleLogicNodes = SignalNodes.Count > 0;
        LogicViewEmptyMessage = SelectedLogicViewTitle + " has no assigned signal nodes. Configure the plant or assign this module's I/O points.";
        // Response time text changes only when a "constant-response" node exists. A null value
        // shows "20".
        var responseNode = document.Nodes.SingleOrDefault(item => item.Id == "constant-response");
        if (responseNode is not null)
        {
            ResponseTimeText = responseNode.Value?.ToString("0.###", CultureInfo.CurrentCulture) ?? "20";
        }
        VisualGraphLink? flowLink = document.Links.SingleOrDefault(item => item.Id == "link-flow");
        // The flag is true only while UseNamedFlowPoint is synced from the document, marking this
        // change as coming from the rebuild.
        _suppressFlowChange = true;
        // True only when the "link-flow" link is sourced from "point-design-flow". A missing link
        // gives false.
        UseNamedFlowPoint = flowLink?.SourceNodeId == "point-design-flow";
        _suppressFlowChange = false;

        VisualGraphNodeItem[] selectedItems = SignalNodes.Where(node => selectedIds.Contains(node.Id)).ToArray();
        // With a remembered primary id, that item is chosen, or null if it is no longer shown.
        // Without one, the last restored item is chosen.
        VisualGraphNodeItem? primarySelection = selectedId is null
            ? selectedItems.LastOrDefault()
            : selectedItems.FirstOrDefault(node => node.Id == selectedId);
        SetNodeSelection(selectedItems, primarySelection);
    }

    /// <summary>
    /// Each shown node is first reset to a disabled, waiting state, then overwritten from the first
    /// matching trace entry. Matching tries the node id, then the compressor's contribution block
    /// id, then the element name equal to the display name.
    /// </summary>
    private void ApplyNodeRuntimeState(IReadOnlyList<VisualGraphTraceEntry> trace)
    {
        foreach (VisualGraphNodeItem node in SignalNodes)
        {
            node.IsActive = false;
            node.Quality = "Disabled";
            node.QualityBrush = SystemPointDisplayFormatter.GetQualityBrush(SystemPointQuality.Disabled);
            // Constants show their canonical detail instead of the waiting text, since their value
            // comes from the plan.
            node.RuntimeValue = node.Node.Kind == VisualGraphNodeKind.Constant ? node.CanonicalDetail : "Waiting for runtime";
            node.RuntimeExplanation = node.Node.Comment ?? string.Empty;
            // A raw node with no trace element named after it is marked as a protection bypass. An
            // entry matched later by id still replaces this quality.
            if (node.IsRaw && trace.All(item => !string.Equals(item.Element, node.DisplayName, StringComparison.Ordinal)))
            {
                node.Quality = "RAW · protection bypass";
                node.QualityBrush = "#E08A24";
            }
            VisualGraphTraceEntry? entry = trace.FirstOrDefault(item => string.Equals(item.NodeId, node.Id, StringComparison.Ordinal));
            // Compressor nodes without their own entry borrow the entry of "block-contribution-N"
            // for the same compressor number.
            if (entry is null && TryGetCompressorNodeNumber(node.Id, out int compressorNumber))
            {
                entry = trace.FirstOrDefault(item =>
                    string.Equals(item.NodeId, "block-contribution-" + compressorNumber, StringComparison.Ordinal));
            }
            entry ??= trace.FirstOrDefault(item => string.Equals(item.Element, node.DisplayName, StringComparison.Ordinal));
            if (entry is not null)
            {
                node.Quality = entry.Quality.ToString();
                node.QualityBrush = SystemPointDisplayFormatter.GetQualityBrush(entry.Quality);
                node.IsActive = entry.IsActive;
                node.RuntimeValue = entry.Value;
                node.RuntimeExplanation = entry.Explanation;
            }
        }
    }

    /// <summary>
    /// Two id forms yield a number. "block-contribution-12" gives 12, taking the text after the
    /// 19-character prefix. "point-c3-discharge" gives 3, taking the digits between index 7 and the
    /// next dash.
    /// </summary>
    private static bool TryGetCompressorNodeNumber(string nodeId, out int number)
    {
        if (nodeId.StartsWith("block-contribution-", StringComparison.Ordinal))
        {
            return int.TryParse(nodeId[19..], out number);
        }
        // The out value must be set on every path; the first branch relies on int.TryParse, which
        // sets 0 when it fails.
        number = 0;
        if (!nodeId.StartsWith("point-c", StringComparison.Ordinal))
        {
            return false;
        }
        int separator = nodeId.IndexOf('-', 7);
        // The dash must come after index 7, so "point-c-x" (dash at 7) and ids with no dash (-1)
        // return false.
        return separator > 7 && int.TryParse(nodeId.Substring(7, separator - 7), out number);
    }

    /// <summary>
    /// Populates the constant editor when the selected element is a constant or a block fed by a
    /// constant measured in seconds.
    /// </summary>
    private void ConfigureSelectedConstantEditor()
    {
        // All editor fields are cleared first, so a selection that is not editable leaves no stale
        // values behind.
        _selectedConstantNodeId = null;
        HasEditableSelectedConstant = false;
        SelectedConstantValueText = string.Empty;
        SelectedConstantUnitLabel = string.Empty;
        SelectedConstantEditorHint = string.Empty;
        if (SelectedNode is null)
        {
            OnPropertyChanged(nameof(CanEditSelectedConstant));
            return;
        }
        // The node is looked up in the service's draft snapshot by id, so the editor works on
        // draft values, not on the displayed item's copy.
        VisualIntegrationGraphDocument draft = _service.GetDraftSnapshot();
        VisualGraphNode? selected = draft.Nodes.FirstOrDefault(item => item.Id == SelectedNode.Id);
        if (selected is null)
        {
            return;
        }
        VisualGraphNode? editableNode = selected.Kind == VisualGraphNodeKind.Constant ? selected : null;
        VisualGraphLink? inputLink = null;
        // For a block, the editor targets the first incoming link whose source is a constant in
        // seconds ("s", case-insensitive).
        if (editableNode is null && selected.Kind == VisualGraphNodeKind.Block)
        {
            var nodesForLookup = draft.Nodes.ToDictionary(item => item.Id, StringComparer.Ordinal);
            inputLink = draft.Links.FirstOrDefault(link =>
                link.TargetNodeId == selected.Id &&
                nodesForLookup.TryGetValue(link.SourceNodeId, out VisualGraphNode? source) &&
                source.Kind == VisualGraphNodeKind.Constant &&
                string.Equals(source.UnitId, "s", StringComparison.OrdinalIgnoreCase));
            if (inputLink is not null)
            {
                editableNode = nodesForLookup[inputLink.SourceNodeId];
            }
        }
        // The editor is enabled only when the chosen constant holds a double. A null value leaves
        // it disabled.
        if (editableNode?.Value is not double canonical)
        {
            return;
        }
        _selectedConstantNodeId = editableNode.Id;
        HasEditableSelectedConstant = true;
        SelectedConstantEditorTitle = inputLink is null
            ? editableNode.DisplayName
            : $"{selected.DisplayName} · {SystemPointDisplayFormatter.Humanize(inputLink.TargetPort)}";
        // Stored values are canonical. Seconds are not converted, so 20 s shows as "20". The
        // "0.###" format rounds, so 1.23456 shows as "1.235".
        double displayValue = DisplayValueFromCanonical(canonical, editableNode.UnitId);
        SelectedConstantValueText = displayValue.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        SelectedConstantUnitLabel = ConstantUnitSymbol(editableNode.UnitId, SelectedUnitSystem);
        SelectedConstantEditorHint = inputLink is null
            ? "Edit this constant in the draft."
            : $"Edits the connected constant: {editableNode.DisplayName}.";
        OnPropertyChanged(nameof(CanEditSelectedConstant));
    }

    /// <summary>Prepares the commissioning override fields for the selected system point.</summary>
    private void ConfigureSelectedCommissioningOverride()
    {
        // Override fields are reset before each check, so a non-eligible selection leaves the
        // panel empty.
        _selectedOverridePointId = null;
        HasCommissioningOverrideTarget = false;
        SelectedOverrideIsBoolean = false;
        SelectedSignalOverrideActive = false;
        SelectedOverrideValueText = string.Empty;
        SelectedOverrideUnitLabel = string.Empty;
        SelectedOverrideStatus = string.Empty;
        // An override needs an active reusable plan, a point registry, and a SystemPoint node with
        // a non-blank point id.
        if (!_service.HasActiveReusablePlan || _pointRegistry is null ||
            SelectedNode?.Node.Kind is not VisualGraphNodeKind.SystemPoint ||
            string.IsNullOrWhiteSpace(SelectedNode.Node.SystemPointId))
        {
            NotifyCommissioningOverrideAvailability();
            return;
        }
        SystemPointId pointId = new(SelectedNode.Node.SystemPointId);
        if (!_pointRegistry.TryGetDefinition(pointId, out SystemPointDefinition? definition) || definition is null)
        {
            NotifyCommissioningOverrideAvailability();
            return;
        }
        _selectedOverridePointId = pointId;
        HasCommissioningOverrideTarget = true;
        SelectedOverrideIsBoolean = definition.DataType == SystemPointDataType.Boolean;
        SelectedOverrideUnitLabel = ConstantUnitSymbol(definition.EngineeringUnit?.Id, SelectedUnitSystem);
        // An active override takes precedence. Its stored value is shown, not the live reading.
        if (_service.TryGetCommissioningOverride(pointId, out SignalLogicCommissioningOverride? existing))
        {
            SelectedSignalOverrideActive = true;
            SelectedOverrideValueText = FormatOverrideValue(definition, existing!.Value);
            SelectedOverrideStatus = "Commissioning override is active.";
        }
        else
        {
            if (_pointRegistry.TryGetState(pointId, out SystemPointState? current) && current?.Value is not null)
            {
                try
                {
                    double value = definition.DataType == SystemPointDataType.Boolean
                        ? ((bool)current.Value ? 1.0 : 0.0)
                        : Convert.ToDouble(current.Value, System.Globalization.CultureInfo.InvariantCulture);
                    SelectedOverrideValueText = FormatOverrideValue(
                        definition, value);
                }
                catch
                {
                    // A failed cast or conversion leaves the field empty instead of throwing out
                    // of selection handling.
                    SelectedOverrideValueText = string.Empty;
                }
            }
            SelectedOverrideStatus = "Live I/O is controlling this Signal Logic input.";
        }
        NotifyCommissioningOverrideAvailability();
    }

    /// <summary>Keeps the override fields aligned with the service's current override state.</summary>
    private void RefreshSelectedCommissioningOverrideState()
    {
        // Returns early when no override target was set up by
        // ConfigureSelectedCommissioningOverride.
        if (_selectedOverridePointId is not SystemPointId pointId)
        {
            return;
        }
        // While an override is active, the value text follows the service's stored value.
        if (_service.TryGetCommissioningOverride(pointId, out SignalLogicCommissioningOverride? state) && state is not null)
        {
            SelectedSignalOverrideActive = true;
            if (_pointRegistry?.TryGetDefinition(pointId, out SystemPointDefinition? definition) ?? false)
            {
                SelectedOverrideValueText = FormatOverrideValue(definition!, state.Value);
            }
            return;
        }
        // Status text is reset only on the change from active to inactive. Otherwise the detail
        // from the last apply attempt is kept.
        if (SelectedSignalOverrideActive)
        {
            SelectedSignalOverrideActive = false;
            SelectedOverrideStatus = "Live I/O is controlling this Signal Logic input.";
        }
    }

    /// <summary>Applies a commissioning override to the selected point.</summary>
    private void ApplySelectedSignalOverrideValue(double value)
    {
        // The value is in canonical units: it goes to the service unchanged and is formatted back
        // through the canonical-to-display conversion.
        if (!CanCommissionSelectedSignal || _selectedOverridePointId is not SystemPointId pointId)
        {
            return;
        }
        bool applied = _service.TrySetCommissioningOverride(pointId, value, out string detail);
        // The active flag follows the service's result, and its detail message is shown whether or
        // not it succeeded.
        SelectedSignalOverrideActive = applied;
        SelectedOverrideStatus = detail;
        if (applied && (_pointRegistry?.TryGetDefinition(pointId, out SystemPointDefinition? definition) ?? false))
        {
            SelectedOverrideValueText = FormatOverrideValue(definition!, value);
        }
        Refresh(false);
    }

    private string FormatOverrideValue(SystemPointDefinition definition, double value)
    {
        if (definition.DataType == SystemPointDataType.Boolean)
        {
            // Booleans use a 0.5 threshold, so 0.7 shows "ON" and 0.4 shows "OFF".
            return value >= 0.5 ? "ON" : "OFF";
        }
        return DisplayValueFromCanonical(value, definition.EngineeringUnit?.Id)
            .ToString("0.###", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Raises change notices for the two computed availability properties that depend on the
    /// override fields set above.
    /// </summary>
    private void NotifyCommissioningOverrideAvailability()
    {
        OnPropertyChanged(nameof(CanCommissionSelectedSignal));
        OnPropertyChanged(nameof(CanApplySelectedNumericOverride));
    }

    /// <summary>
    /// Known unit ids map to the symbol for the chosen unit system. "s" and "percent" have fixed
    /// labels, other ids are shown as given, and null gives an empty label.
    /// </summary>
    private static string ConstantUnitSymbol(string? unitId, SystemPointDisplayUnitSystem unitSystem)
    {
        return unitId switch
        {
            "kg_s" => SystemPointDisplayFormatter.MassFlowSymbol(unitSystem),
            "degC" => SystemPointDisplayFormatter.TemperatureSymbol(unitSystem),
            "deltaK" => SystemPointDisplayFormatter.TemperatureDifferenceSymbol(unitSystem),
            "psig" => SystemPointDisplayFormatter.PressureSymbol(unitSystem),
            "s" => "seconds",
            "kW" => SystemPointDisplayFormatter.PowerSymbol(unitSystem),
            "percent" => "%",
            _ => unitId ?? string.Empty
        };
    }

    /// <summary>
    /// Converts from canonical kg/s, °C, kelvin difference, kW or psig into the selected unit
    /// system. Other unit ids, including "s" and "percent", pass through unchanged.
    /// </summary>
    private double DisplayValueFromCanonical(double value, string? unitId)
    {
        return unitId switch
        {
            "kg_s" => SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(value, SelectedUnitSystem),
            "degC" => SystemPointDisplayFormatter.TemperatureFromCelsius(value, SelectedUnitSystem),
            "deltaK" => SystemPointDisplayFormatter.TemperatureDifferenceFromKelvin(value, SelectedUnitSystem),
            "kW" => SystemPointDisplayFormatter.PowerFromKilowatts(value, SelectedUnitSystem),
            "psig" => SystemPointDisplayFormatter.PressureFromPsig(value, SelectedUnitSystem),
            _ => value
        };
    }

    /// <summary>
    /// Reverses DisplayValueFromCanonical for the same five units, so editor input can be stored in
    /// canonical units.
    /// </summary>
    private double CanonicalValueFromDisplay(double value, string? unitId)
    {
        return unitId switch
        {
            "kg_s" => SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(value, SelectedUnitSystem),
            "degC" => SystemPointDisplayFormatter.TemperatureToCelsius(value, SelectedUnitSystem),
            "deltaK" => SystemPointDisplayFormatter.TemperatureDifferenceToKelvin(value, SelectedUnitSystem),
            "kW" => SystemPointDisplayFormatter.PowerToKilowatts(value, SelectedUnitSystem),
            "psig" => SystemPointDisplayFormatter.PressureToPsig(value, SelectedUnitSystem),
            _ => value
        };
    }

    /// <summary>
    /// A selected node takes priority over a selected link. With neither selected, placeholder text
    /// is shown.
    /// </summary>
    private void UpdateInspector()
    {
        if (SelectedNode is not null)
        {
            SelectedInspectorTitle = SelectedNode.LocalizedDisplayName;
            SelectedInspectorKind = SelectedNode.LocalizedKind;
            SelectedInspectorDetails = SelectedNode.Detail;
            // For a block found in the library, its explanation, example and state policy replace
            // the node's detail text.
            if (SelectedNode.Node.Kind == VisualGraphNodeKind.Block &&
                _blockLibrary.TryGet(SelectedNode.Node.BlockType ?? string.Empty, out ReusableBlockDefinition definition))
            {
                SelectedInspectorDetails = $"{definition.ExplanationTemplate}\n\nHVAC example: {definition.HvacExample}\nState: {definition.StatePolicy}";
            }
            // Raw nodes replace the details again, so a raw block shows binding information
            // instead of the library text.
            if (SelectedNode.IsRaw)
            {
                RawRegisterBinding? binding = SelectedNode.Node.RawBinding;
                string protocol = binding is null
                    ? "Advanced raw operation: " + SelectedNode.Node.BlockType + ". Unit and named-codec protection is bypassed; compile-time validation still applies."
                    : $"Device: {binding.StableDeviceId}\nTable: {binding.Table}\nAddress: {binding.Address}\nValue type: {binding.ValueType}\nByte order: {binding.ByteOrder}\nWord order: {binding.WordOrder}\nWrite access: {(binding.AllowWrite ? "explicitly enabled" : "read only")}\n\nAdvanced raw access bypasses named engineering unit protection.";
                SelectedInspectorDetails = protocol;
            }
            // Live value, plan comment and runtime explanation are appended in this order, and
            // only when not blank.
            if (!string.IsNullOrWhiteSpace(SelectedNode.RuntimeValue))
            {
                SelectedInspectorDetails += "\n\nLive value: " + SelectedNode.LocalizedRuntimeValue;
            }
            if (!string.IsNullOrWhiteSpace(SelectedNode.Node.Comment))
            {
                SelectedInspectorDetails += "\n\nPlan comment: " + SelectedNode.Node.Comment;
            }
            if (!string.IsNullOrWhiteSpace(SelectedNode.RuntimeExplanation))
            {
                SelectedInspectorDetails += "\n\nRuntime: " + SelectedNode.RuntimeExplanation;
            }
            // The full text is localized once, after all sections have been assembled.
            SelectedInspectorDetails = IntegrationDisplayText.Localize(SelectedInspectorDetails);
            SelectedInspectorQuality = SelectedNode.LocalizedQuality + (SelectedNode.IsActive ? " · " + IntegrationDisplayText.Localize("Active path") : string.Empty);
            SelectedInspectorQualityBrush = SelectedNode.QualityBrush;
        }
        else if (SelectedLink is not null)
        {
            SelectedInspectorTitle = SelectedLink.Id;
            SelectedInspectorKind = IntegrationDisplayText.Localize("Named signal link");
            SelectedInspectorDetails = SelectedLink.DisplayName;
            SelectedInspectorQuality = IntegrationDisplayText.Localize(SelectedLink.IsActive ? "Active path" : "Inactive path");
            SelectedInspectorQualityBrush = SelectedLink.IsActive ? "#7E3FD3" : "#9E9E9E";
        }
        else
        {
            SelectedInspectorTitle = IntegrationDisplayText.Localize("Select an element");
            SelectedInspectorKind = IntegrationDisplayText.Localize("Device, point, block, or link");
            SelectedInspectorDetails = IntegrationDisplayText.Localize("Select a visual element to inspect its named engineering role.");
            SelectedInspectorQuality = "—";
            SelectedInspectorQualityBrush = "#9E9E9E";
        }
    }

    public Func<SystemIntegrationProjectPackage, string?, bool>? ModularProjectOpener { get; set; }
    public Func<string, bool>? PlantCompositionOpener { get; set; }
    public bool IsEmbeddedMachineEdit { get; set; }

    /// <summary>
    /// Returns false without saving when there is no package service or the project cannot be
    /// edited. Otherwise the result is applied to this view model before its success is returned.
    /// </summary>
    public bool SaveMachineEditorCheckpoint(string path)
    {
        if (_projectPackages is null || !CanEditProject)
        {
            return false;
        }
        var result = _projectPackages.SaveMachineEditorCheckpoint(path, PortableProjectName, PortableProjectDescription);
        ApplyPackageResult(result);
        return result.Succeeded;
    }

    /// <summary>
    /// The path is stored even when blank. A blank path clears the workspace project instead of
    /// selecting one.
    /// </summary>
    public void RestoreMachineEditorLocation(string? path)
    {
        PortableProjectPath = path;
        if (string.IsNullOrWhiteSpace(path))
        {
            _workspacePaths.ClearProject();
        }
        else
        {
            _workspacePaths.UseProject(path);
        }
    }

    /// <summary>
    /// An enable source index of 1 selects the protocol enable.
    /// </summary>
    public bool IsProtocolEnable => ModuleEnableSourceIndex == 1;

    private string? ModuleDigitalContact
    {
        get
        {
            // With an I/O point configuration, the order is: the module's DI "Enable" role, then
            // the saved contact, then the scenario's "enableRequest" mapping. Invalid data yields
            // null.
            string? role;
            var equipment = _projectPackages?.PendingPackage;
            if (equipment?.EquipmentEnvironment?.IoPointConfiguration is not null)
            {
                try
                {
                    role = AssemblyModuleIoRoles.Find(equipment, "DI", "Enable") ??
                        _savedEnableContact ??
                        equipment.PlantTest?.Scenario["pointMappings"]?["enableRequest"]?.GetValue<string>();
                }
                catch (InvalidDataException)
                {
                    return null;
                }
            }
            else
            {
                // Without a configuration, the saved contact is used. Failing that, the first
                // option whose id contains "/points/DigitalInput" and whose trimmed function is
                // "Enable" (case-insensitive) is used.
                role = _savedEnableContact;
                if (role is null)
                {
                    PlantSystemPointOption? point = WaterDigitalOutputPointOptions.FirstOrDefault(p =>
                        p.Id.Contains("/points/DigitalInput") &&
                        string.Equals(p.Function?.Trim(), "Enable", StringComparison.OrdinalIgnoreCase));
                    if (point is null)
                    {
                        return null;
                    }
                    role = point.Id;
                }
            }

            return role;
        }
    }

    /// <summary>
    /// Shows "—" when no enable contact can be resolved.
    /// </summary>
    public string DigitalEnableContactLabel => ModuleDigitalContact ?? "—";
}
