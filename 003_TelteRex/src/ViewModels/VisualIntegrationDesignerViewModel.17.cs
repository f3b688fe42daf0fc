using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    private readonly PidIntegrationService? _pidIntegration;
    private readonly MainWindowViewModel? _host;
    private bool _suppressExternalSignalChange;
    private string _lastOperationalFocusPointId = "";
    private PlantSimulationRuntime? _simulation;
    private IEquipmentRuntime? _pid;
    private int _migrationCreatedCount;
    private int _migrationDestinationCollisionCount;

    public VisualIntegrationDesignerViewModel(
        VisualIntegrationService service,
        PidIntegrationService? pidIntegration = null,
        MainWindowViewModel? host = null)
    {
        _service = service;
        _pidIntegration = pidIntegration;
        _host = host;
        // Nodes added later take the current unit system at insertion time. Without this, only
        // nodes present when the unit system changes would be converted.
        SignalNodes.CollectionChanged += (_, args) =>
        {
            if (args.NewItems is not null)
                foreach (VisualGraphNodeItem newItem in args.NewItems)
                    newItem.SetDisplayUnitSystem(SelectedUnitSystem);
        };
        SystemDesignCompiler = new PlantTopologyCompiler(service);
        SystemDesignEditor = new PlantTopologyEditor();
        // These collection-changed hooks keep the Has* flags in sync when items are added or
        // removed in place. Code that swaps in a new collection has to raise the flags itself.
        DesignErrors.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDesignErrors));
        DesignWarnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDesignWarnings));
        LogicViews.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLogicViews));

        // Initial project descriptions are assigned after construction. Rebuild
        // once then because the getter is host/project specific.
        RebuildProjectCommand();
    }

    [ObservableProperty] private PlantWaterLoopConfigurationItem? _evaporatorWater;
    [ObservableProperty] private PlantWaterLoopConfigurationItem? _condenserWater;
    [ObservableProperty] private PlantPressureDropConfigurationItem? _evaporatorPressureDrops;
    [ObservableProperty] private PlantPressureDropConfigurationItem? _condenserPressureDrops;
    [ObservableProperty] private string _waterModelStatusText = "Plant attached.";
    [ObservableProperty] private string _waterModelStatusBrush = "#2E7D32";
    [ObservableProperty] private PlantTestDemandConfigurationItem? _plantTestDemand;
    [ObservableProperty] private bool _migrationNoticeShown;
    [ObservableProperty] private string _lastLogicDiagnostic = "Logic diagnostics appear here after a refresh.";
    [ObservableProperty] private int _selectedDedicatedFlashTankIndex;
    [ObservableProperty] private BindableBackgroundFrame? _selectedBackgroundFrame;
    [ObservableProperty] private double _plantStrokeMultiplier = 1.0;
    [ObservableProperty] private double _plantTextMultiplier = 1.0;
    [ObservableProperty] private string _selectedConstantText = "55.0";
    [ObservableProperty] private string _minimumConstantText = "0";
    [ObservableProperty] private string _maximumConstantText = "100";
    [ObservableProperty] private bool _useEnumerationEditor;
    [ObservableProperty] private List<PlantSystemEnumerationChoice> _enumerationChoices = [];
    [ObservableProperty] private PlantSystemEnumerationChoice? _selectedEnumerationChoice;
    [ObservableProperty] private string _overrideSourceId = "";
    [ObservableProperty] private string _overrideThresholdText = "0.5";

    public bool IsEditProjectMode => _drawerMode == "project" && (_host?.IsAdvancedControl ?? false);
    public bool IsEditLogicMode => _drawerMode == "logic" && (_host?.IsAdvancedControl ?? false);
    public bool IsTestMode => _drawerMode == "test";
    public bool IsCommissionMode => _drawerMode == "commission";
    /// <summary>
    /// The read-only view applies only in edit mode, with a host that is neither suspended nor in
    /// advanced control. It is false when there is no host.
    /// </summary>
    public bool IsReadOnlyDesignView => _drawerMode == "edit" && _host is { IsSystemDefinitionSuspended: false, IsAdvancedControl: false };
    [ObservableProperty] private VisualGraphNodeItem? _selectedSignalNode;

    public bool ShowSignalGraph => _drawerMode == "project" || !IsEquipmentEditorOpen;
    public bool ShowPlantLogicCanvas => IsEditLogicMode;
    // Surfaces are cumulative. Expanding a wizard step keeps the prior decisions
    // visible for review, while the section following the last finalized boundary
    // remains collapsed until its predecessor is confirmed.
    public bool ShowCondenserStageConfiguration => IsTopologyWizardOpen && (WizardIndex >= 0 || Has("CondenserType", "IsAirCooledCondenser", "IsWaterCooledCondenser"));
    public bool ShowCircuitStageConfiguration => IsTopologyWizardOpen && WizardIndex >= 1 && Has("ConfiguredCircuitCount", "PlantCircuits", "PlantCompressors", "PlantCircuitTubingPlacements");
    public bool ShowPlantConfigurationPanel => ShowSelectedWorkspaceModule;
    /// <summary>
    /// The index is clamped so the getter never throws while the options list is rebuilt. It
    /// returns null only when the list is empty.
    /// </summary>
    public VisualIntegrationProjectOption? SelectedProject => ProjectOptions.Count == 0 ? null : ProjectOptions[Math.Clamp(SelectedProjectIndex, 0, ProjectOptions.Count - 1)];

    public Array DesignSystemClasses { get; } = Enum.GetValues(typeof(PlantSystemClass));
    public Array DesignTestModes { get; } = Enum.GetValues(typeof(PlantTestDemandMode));
    public Array DesignSignalTypes { get; } = Enum.GetValues(typeof(PlantSignalType));
    public Array DesignUnitSystems { get; } = Enum.GetValues(typeof(SystemPointDisplayUnitSystem));

    /// <summary>
    /// Removes a physical logic module or a hand-created chiller from the
    /// integrated workbench and leaves its reviewed externally owned facts behind
    /// as visible OPC-only sockets. These facts are never inferred back into
    /// their original first-principles formulas.
    /// </summary>
    private void RemoveModuleToExternalOpc(string targetId)
    {
        // Ids match without regard to case, and "fan"/"fan-bank" and "flow-equalizer"/"subcooler"
        // count as aliases in both directions. Both the catalog id and the instance id must match.
        bool TargetMatches(string candidate) =>
            candidate.Equals(targetId, StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("fan", "fan-bank", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("fan-bank", "fan", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("flow-equalizer", "subcooler", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("subcooler", "flow-equalizer", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase);
        List<PlantModuleInstanceConfigurationItem> modules = [.. PlantModuleInstances.Where(item => item.CatalogDefinitionId is not null)];
        // A circuit whose economizer position equals the target is treated as a heat-exchanger
        // economizer module, so it can be exported and detached like a catalog module.
        if (PlantCircuits.FirstOrDefault(circuit => circuit.EconomizerPosition == targetId) is { } economizer)
            modules.Add(new PlantModuleInstanceConfigurationItem(targetId, targetId, PlantModuleTemplate.HeatExchangerEconomizer, "HeatExchanger", economizer.CircuitNumber, null, null, null, null, null, null, false, true));
        EquipmentModuleDefinition[] definitions = EquipmentModuleCatalog.CreateDefaults(SystemDesignEditor.Project);
        string? implementationPath = AppContext.BaseDirectory;
        foreach (PlantModuleInstanceConfigurationItem module in modules.Where(module => module.CatalogDefinitionId is not null && TargetMatches(module.CatalogDefinitionId) && TargetMatches(module.InstanceId)))
        {
            EquipmentModuleDefinition? definition = definitions.FirstOrDefault(item => item.Id == module.CatalogDefinitionId);
            if (definition is null)
                continue;
            // The reference export takes the instance id, so several instances of one catalog
            // definition are stored separately.
            EquipmentModuleDefinition exported = ProjectPackages.BuildPackageSafeModuleForBoundaryExport(definition, exportAsReference: true) with
            {
                Id = module.InstanceId
            };
            ImplementationArtifactStore.ExportModule(exported.Id, exported);
            // The implementation is exported only when the service produces a compilation artifact
            // for the module.
            if (_service.ExportEquipmentModuleArtifactForCompilation(exported.Id) is not null)
                ImplementationArtifactStore.ExportImplementationForModule(implementationPath, exported.Id);
            // The economizer position is reset on the affected circuit, so the circuit no longer
            // points at a removed module.
            foreach (PlantCircuitConfigurationItem circuit in PlantCircuits.Where(item => item.CircuitNumber == module.CircuitNumber && item.EconomizerPosition == targetId))
                circuit.EconomizerPosition = TargetSafety.EconomizerPositionNone;
            PlantModuleInstances.Remove(module);
            PlantControlPackageSummaryModel.PreserveReferencedOpcAsset(ProtocolAdapters, OpcControlRolls, module.InstanceId);
        }
        // With no modules left every OPC roll is cleared. Otherwise only assets tied to removed
        // modules are dropped.
        if (PlantModuleInstances is { Count: 0 })
            OpcControlRolls.Clear();
        else
            PlantControlPackageSummaryModel.RemoveAbsentAssets(ProtocolAdapters, OpcControlRolls, PlantModuleInstances);
        UpdatePlantArchitectureSummary();
        OnPropertyChanged(nameof(PlantModuleAssignmentCapacityText));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
        RebuildLogicViews();
    }

    /// <summary>Copies a same-size safe value; unrelated units are never coupled.</summary>
    private static double? FindSameSizeConstantValue(VisualGraphNodeItem node, string representation)
    {
        // A normal value matches a capacity threshold when it is within 1e-6. The first matching
        // pair wins, in order minimum, low, high, maximum.
        const double tolerance = 0.000001;
        double? normal = node.CurrentConstantNumber;
        if (normal is not { } currentNormal)
            return null;
        // For "Safe" the stored safe value is returned directly, and the threshold table is
        // consulted only for other representations. A node with no normal constant yields null in
        // either case.
        if (representation.Equals("Safe", StringComparison.OrdinalIgnoreCase))
            return node.CurrentConstantSafeNumber;
        double? safe = node.CurrentConstantSafeNumber;
        if (safe is null)
            return null;
        foreach ((double normalCandidate, double safeCandidate) in new[]
        {
            (node.CapacityNormalMinimum, node.CapacitySafeMinimum),
            (node.CapacityNormalLow, node.CapacitySafeLow),
            (node.CapacityNormalHigh, node.CapacitySafeHigh),
            (node.CapacityNormalMaximum, node.CapacitySafeMaximum)
        })
            if (Math.Abs(currentNormal - normalCandidate) < tolerance)
                return safeCandidate;
        return null;
    }

    private void OverrideSelectedSignal(bool active)
    {
        // Boolean overrides apply only to Controller or Enabling Contact nodes that expose a
        // boolean override output. On is written as 1 and Off as 0.
        if (SelectedSignalNode is not { } node ||
            node.SupportKind is not ("Controller" or "Enabling Contact") ||
            node.AbstractBooleanOverride is not { } emitted)
        {
            LastAction = $"Select a module or enabling signal before overriding it.";
            return;
        }
        _service.SetSignalOverride(emitted.Id, active ? 1d : 0d);
        Refresh(false);
        UpdateInspector();
        LastAction = $"Commissioning override locked {node.DisplayName} {(active ? "On" : "Off")} at its producer output; the normal decision is no longer evaluated.";
    }

    private void PublishConstantChange(string action)
    {
        // Interconnects are enforced and metadata touched before the hash check, so the definition
        // being compared includes them.
        EnforceContractInterconnects();
        TouchProjectMetadata("Model Constant Change");
        if (SystemDesignCompiler.DefinitionHash != _service.Document.PackageProjectDefinitionHash)
            InstallPackageProjectIntent(StashMigratedPlantControls(SystemDesignCompiler.Definition), SystemDesignCompiler.DefinitionHash);
        if (SelectedSignalNode is { } node)
            FocusOperationalSignal(node);
        // Active overrides are cleared, and each constant's pending normal and safe values are
        // recorded before assets are refreshed, so the refresh reads the new values.
        ActiveSignalOverrides.Clear();
        foreach (VisualGraphNodeItem constant in SignalNodes.Where(item => item.IsConstantValue).ToArray())
        { _pendingConstantNormalValues[constant.Id] = constant.NormalConstantNumber; _pendingConstantSafeValues[constant.Id] = constant.SafeConstantNumber; }
        RefreshCommissioningModelAssets();
        _service.SynchronizeVisualDocument();
        // The draft is saved under the package profile and then recompiled, so diagnostics reflect
        // the saved constant.
        _service.SelectProject(VisualIntegrationService.PackageProjectProfileId);
        SaveDraftQuietly();
        Compile();
        LastAction = action;
    }

    // Pressure drop, containers, and legends are independently enabled.
    [ObservableProperty] private bool _showPressureDrops = true;
    [ObservableProperty] private bool _showContainers = true;
    [ObservableProperty] private bool _showLegend;

    public bool ShowSelectedWorkspaceModule => !IsPlantConfigurationOpen && SelectedLogicView is not null;
}
