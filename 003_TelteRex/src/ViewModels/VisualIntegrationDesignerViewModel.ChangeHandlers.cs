/*
 * Keeps the designer view model consistent after its generated properties change: selection,
 * localized labels, plant configuration, display units and project switching. Setting the selected
 * node or link to a non-null value clears the other. Several handlers check suppression flags such
 * as _updatingNodeSelection, _suppressProjectChange and _suppressCircuitCountChange, so
 * assignments made while a flag is set skip the side effects. Many handlers only raise
 * PropertyChanged for a companion Localized or derived property. The heavier ones push the change
 * into _service and then call Refresh or RebuildGraph.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    [ObservableProperty]
    private PlantCondenserType _selectedCondenserType;

    [ObservableProperty]
    private SystemPointDisplayUnitSystem _selectedUnitSystem;

    partial void OnSelectedNodeChanged(VisualGraphNodeItem value)
    {
        // While _updatingNodeSelection is set, the handler neither clears the link nor touches the
        // IsSelected flags or the node context.
        if (_updatingNodeSelection)
        {
            return;
        }

        if (value is not null)
        {
            // Clearing the link re-enters OnSelectedLinkChanged with null, which leaves
            // SelectedNode alone, so the two handlers do not loop.
            SelectedLink = null;
        }

        // Only the node reference-equal to value is marked selected; a null value deselects every
        // node.
        foreach (var node in SignalNodes)
        {
            node.IsSelected = ReferenceEquals(node, value);
        }

        UpdateSelectedNodeContext();
    }

    partial void OnSelectedLinkChanged(VisualGraphLinkItem? value)
    {
        if (value is not null)
        {
            // Setting SelectedNode to null runs OnSelectedNodeChanged(null), which deselects all
            // nodes and updates the node context before UpdateInspector runs here.
            SelectedNode = null;
        }

        UpdateInspector();
    }

    partial void OnLifecycleStateChanged(string value) => OnPropertyChanged(nameof(LocalizedLifecycleState));

    partial void OnLastActionChanged(string value) => OnPropertyChanged(nameof(LocalizedLastAction));

    partial void OnActivePlanChanged(string value) => OnPropertyChanged(nameof(LocalizedActivePlan));

    partial void OnUseNamedFlowPointChanged(bool value)
    {
        // While _suppressFlowChange is set, the value is not forwarded to _service and no refresh
        // happens.
        if (_suppressFlowChange)
            return;
        _service.UseNamedFlowPoint(value);
        Refresh(true);
    }

    partial void OnDebuggerStatusChanged(string value) => OnPropertyChanged("LocalizedDebuggerStatus");

    partial void OnSelectedProjectIndexChanged(int value)
    {
        // An index outside ProjectOptions, such as -1 when the list drops its selection, is
        // ignored.
        if (_suppressProjectChange || value < 0 || value >= ProjectOptions.Count)
            return;
        // Pending portable packages are cleared before the switch, and the plant program is then
        // reloaded from the new project's draft snapshot.
        _projectPackages?.ClearPending();
        _service.SelectProject(ProjectOptions[value].Id);
        _plantProgram?.Load(_plantProgram.CreateManifest(_service.GetDraftSnapshot(), null, false));
        EnterEditModeCore();
        PortableProjectStatus = "Reference definition loaded; no portable project is pending.";
        PortableProjectStatusBrush = "#607D8B";
        MigrationNotice = string.Empty;
        OnPropertyChanged("HasMigrationNotice");
        RebuildLogicViews();
        Refresh(true);
    }

    partial void OnProjectDescriptionChanged(string value) => OnPropertyChanged(nameof(LocalizedProjectDescription));

    partial void OnPortableProjectPathChanged(string value) => OnPropertyChanged(nameof(LocalizedPortableProjectPath));

    partial void OnPortableProjectStatusChanged(string value) => OnPropertyChanged(nameof(LocalizedPortableProjectStatus));

    partial void OnWorkspaceModeTitleChanged(string value) => OnPropertyChanged(nameof(LocalizedWorkspaceModeTitle));

    partial void OnPathHighlightStatusChanged(string value) => OnPropertyChanged(nameof(LocalizedPathHighlightStatus));

    partial void OnCanvasScaleChanged(double value)
    {
        // For example, 3.0 becomes 2.0. Writing CanvasScale re-enters this handler with 2.0, which
        // passes the 0.0001 check and raises CanvasScaleLabel, so the outer call returns without
        // raising it a second time.
        double clamped = Math.Clamp(value, 0.25, 2d);
        if (Math.Abs(clamped - value) > 0.0001)
        {
            CanvasScale = clamped;
            return;
        }
        OnPropertyChanged(nameof(CanvasScaleLabel));
    }

    partial void OnSelectedLogicViewChanged(PlantLogicViewItem? value)
    {
        OnPropertyChanged("SelectedLogicViewTitle");
        OnPropertyChanged("CanDetachSelectedModule");
        OnPropertyChanged(nameof(CanRestoreWizardModule));
        // The title and module notifications above fire even when the change is suppressed or
        // null; only closing the configuration and rebuilding the graph are skipped.
        if (_suppressLogicViewChange || value is null)
            return;
        IsPlantConfigurationOpen = false;
        RebuildGraph(_service.GetDraftSnapshot());
    }

    partial void OnIsPlantConfigurationOpenChanged(bool value) => OnPropertyChanged(nameof(IsSignalCanvasVisible));

    partial void OnSelectedCondenserTypeChanged(PlantCondenserType value)
    {
        foreach (PlantCircuitConfigurationItem circuit in PlantCircuits)
        {
            // Switching to air-cooled disables every condenser level whose MonitoringLocation is
            // "Condenser"; switching back does not re-enable them.
            if (value == PlantCondenserType.AirCooled)
                foreach (PlantCondenserLevelConfigurationItem level in circuit.CondenserLevels.Where(item => item.MonitoringLocation == "Condenser"))
                    level.Enabled = false;
        }
        OnPropertyChanged(nameof(IsAirCooledCondenser));
        OnPropertyChanged(nameof(IsWaterCooledCondenser));
        OnPropertyChanged(nameof(ShowCircuitEconomizers));
        OnPropertyChanged(nameof(ShowFanBankConfiguration));
        OnPropertyChanged(nameof(ShowCoolingTowerConfiguration));
        OnPropertyChanged(nameof(ShowAggregateConfirmationConfiguration));
        OnPropertyChanged(nameof(ShowHeatExchangerEconomizers));
        PlantConfigurationStatus = value == PlantCondenserType.WaterCooled
            ? "Water-cooled topology selected. Circuit refrigerant level may be configured at the evaporator, condenser A/B, or neither; no vessel is forced on. Flash tanks, condenser-water, and up to two cooling-tower banks are available."
            : "Air-cooled topology selected. Condenser fan banks and heat-exchanger economizers are available. Cooling-tower drafts are excluded from the air-cooled candidate.";
    }

    partial void OnConfiguredCircuitCountChanged(int value)
    {
        if (_suppressCircuitCountChange)
            return;
        // The count is kept within 1..8, for example 10 becomes 8. The write-back happens under
        // the suppression flag, so the re-entrant call returns at once.
        int normalized = Math.Clamp(value, 1, 8);
        if (normalized != value)
        {
            _suppressCircuitCountChange = true;
            ConfiguredCircuitCount = normalized;
            _suppressCircuitCountChange = false;
        }
        EnsurePlantCircuitEditors(normalized);
        // Compressors on circuits that no longer exist move to the highest remaining circuit and
        // lose their economizer assignment. Fan banks below are only moved.
        foreach (PlantCompressorConfigurationItem compressor in PlantCompressors.Where(item => item.CircuitNumber > normalized))
        {
            compressor.CircuitNumber = normalized;
            compressor.EconomizerAssignment = "None";
        }
        foreach (PlantFanBankConfigurationItem bank in PlantFanBanks.Where(item => item.CircuitNumber > normalized))
            bank.CircuitNumber = normalized;
    }

    /// <summary>
    /// Any status change resets the brush to the neutral color, so a different brush must be set
    /// after the status.
    /// </summary>
    partial void OnPlantConfigurationStatusChanged(string value) => PlantConfigurationStatusBrush = "#607D8B";

    partial void OnSelectedUnitSystemChanged(SystemPointDisplayUnitSystem value)
    {
        // The new unit system goes to the design editor, every signal node, and each equipment
        // group's equipment and points. The constant and override editors are then reconfigured
        // and the inspector is rebuilt.
        SystemDesignEditor.SetUnits(value);
        foreach (VisualGraphNodeItem node in SignalNodes)
            node.SetDisplayUnitSystem(value);
        foreach (VisualEquipmentGroup group in EquipmentGroups)
        {
            group.Equipment.SetDisplayUnitSystem(value);
            foreach (VisualGraphNodeItem point in group.Points)
                point.SetDisplayUnitSystem(value);
        }
        ConfigureSelectedConstantEditor();
        ConfigureSelectedCommissioningOverride();
        UpdateInspector();
        Refresh(false);
    }

    partial void OnModuleEnableSourceIndexChanged(int value)
    {
        // Index 1 selects the protocol source: its option is added once, and only if it is absent.
        PlantSystemPointOption? protocolEnable = WaterBooleanSourcePointOptions.FirstOrDefault(option => option.Id == ModuleEnableTcpEndpoint.Signal.Value);
        if (value == 1 && protocolEnable is null)
        {
            WaterBooleanSourcePointOptions.Add(new PlantSystemPointOption(ModuleEnableTcpEndpoint.Signal.Value, "Module Protocol Enable", "External controller · Modbus TCP", ""));
            return;
        }
        if (value != 1 && protocolEnable is not null)
        {
            // On leaving index 1, any confirmation that points at the protocol option is
            // redirected to ModuleDigitalContact, or to an empty string, before the option is
            // removed.
            foreach (PlantWaterConfirmationConfigurationItem confirmation in new[] { WaterConfirmation, CondenserWaterConfirmation })
            {
                if (confirmation.EnableRequestPointId == protocolEnable.Id)
                    confirmation.EnableRequestPointId = ModuleDigitalContact ?? "";
            }
            WaterBooleanSourcePointOptions.Remove(protocolEnable);
        }
    }
}
