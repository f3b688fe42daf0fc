/*
 * Holds the Visual Plant Designer's workflow, display and plant-configuration state, and the relay
 * commands that act on it. Commands go through SystemDesignCompiler, SystemDesignEditor and the
 * shared VisualIntegrationService. Compile re-evaluates the design and rebuilds DesignErrors,
 * DesignWarnings and the KPI requirement list. SaveTestedProject and PublishConstantChange both
 * rely on those fresh diagnostics, and both reinstall the package intent when the compiled hash
 * differs from the stored one. Other commands import a plant topology from the loaded equipment
 * definition, edit adapters, fan banks, cooling towers and aggregate confirmations, detach or
 * restore modules, and set constants or commissioning overrides on the selected signal node.
 */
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
    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property with change
    /// notification, such as LifecycleState or LastAction. The Localized* getters further down pass
    /// these raw English texts through the host's Localize when a host exists.
    /// </summary>
    [ObservableProperty] private string _lifecycleState = "No model is active.";
    [ObservableProperty] private string _lastAction = "Visual Plant Designer is ready.";
    [ObservableProperty] private string _activePlan = "A portable project must be activated before simulation starts.";
    [ObservableProperty] private bool _useNamedFlowPoint = true;
    [ObservableProperty] private string _debuggerStatus = "Ready.";
    /// <summary>
    /// Index into ProjectOptions. SelectedProject clamps it, so an out-of-range value resolves to
    /// the first or last option instead of throwing.
    /// </summary>
    [ObservableProperty] private int _selectedProjectIndex;
    [ObservableProperty] private string _projectDescription = "";

    // Portable-project workflow state. The V3 document remains independent of I/O
    // binding; these values describe whether the current visual state has been
    // saved externally and which explicit layers are currently enabled.
    [ObservableProperty] private string _portableProjectPath = "";
    [ObservableProperty] private string _portableProjectStatus = "No portable project is pending.";
    /// <summary>
    /// Status colours are kept as hex strings. In this code "#990000" marks a blocking problem,
    /// "#2E7D32" a success and "#607D8B" a neutral state.
    /// </summary>
    [ObservableProperty] private string _portableProjectStatusBrush = "#607D8B";
    [ObservableProperty] private string _workspaceModeTitle = "Reference Visual Plant";
    [ObservableProperty] private string _pathHighlightStatus = "All physical paths are emphasized. Select a quantity to isolate its module-wide influence paths.";
    /// <summary>
    /// CanvasScaleLabel shows this as a whole percentage, so 1.25 displays as "125%".
    /// </summary>
    [ObservableProperty] private double _canvasScale = 1.0;
    [ObservableProperty] private PlantLogicViewItem? _selectedLogicView;
    [ObservableProperty] private bool _isPlantConfigurationOpen;
    [ObservableProperty] private PlantCondenserType _selectedCondenserType = PlantCondenserType.AirCooled;
    /// <summary>
    /// Starts at 1 and is the upper bound when AddFanBank assigns a circuit to a new bank.
    /// </summary>
    [ObservableProperty] private int _configuredCircuitCount = 1;
    [ObservableProperty] private string _plantConfigurationStatus = "Air-cooled chiller candidate selected; cooling-tower elements are not included.";
    [ObservableProperty] private string _plantConfigurationStatusBrush = "#607D8B";
    /// <summary>
    /// The constructor's SignalNodes handler applies this unit system to every node added to that
    /// collection later.
    /// </summary>
    [ObservableProperty] private SystemPointDisplayUnitSystem _selectedUnitSystem = SystemPointDisplayUnitSystem.SI;
    [ObservableProperty] private int _moduleEnableSourceIndex;

    /// <summary>
    /// Shared integration service. It owns the document, project selection, signal overrides and
    /// the draft snapshot used by these commands.
    /// </summary>
    private readonly VisualIntegrationService _service;
    /// <summary>
    /// Optional. Every use is null-conditional, so without it SyncPlantConfigurationFromLiveSystem
    /// stops with a status message and Compile skips its diagnostics refresh.
    /// </summary>
    private readonly PidIntegrationService? _pidIntegration;
    /// <summary>
    /// Optional host. When it is null, the advanced-control and read-only mode flags are false and
    /// each Localized* getter returns its raw text.
    /// </summary>
    private readonly MainWindowViewModel? _host;
    private bool _suppressProjectChange;
    private bool _suppressFlowChange;
    private bool _suppressExternalSignalChange;
    /// <summary>
    /// Within this code only SelectLogicView sets this flag. It is true just while
    /// SelectedLogicView is assigned and is reset right after.
    /// </summary>
    private bool _suppressLogicViewChange;
    private bool _suppressCircuitCountChange;
    private string _lastOperationalFocusPointId = "";
    /// <summary>
    /// Passed by ref to SavePortableProjectCore, so that call can create or replace the package
    /// service held here.
    /// </summary>
    private PidIntegratedProjectPackageService? _projectPackages;
    private PlantProgramRuntimeService? _plantProgram;
    private PlantSimulationRuntime? _simulation;
    private IEquipmentRuntime? _pid;
    private int _migrationCreatedCount;
    private int _migrationDestinationCollisionCount;

    /// <summary>
    /// Wires collection-change notifications, creates the per-instance topology compiler and
    /// editor, and builds the project command once at the end.
    /// </summary>
    public VisualIntegrationDesignerViewModel(
        VisualIntegrationService service,
        PidIntegrationService? pidIntegration = null,
        MainWindowViewModel? host = null)
    {
        _service = service;
        _pidIntegration = pidIntegration;
        _host = host;
        // Only nodes added after subscription get the unit system. Nodes already present are
        // untouched, and items in NewItems of a Replace action are also updated.
        SignalNodes.CollectionChanged += (_, args) =>
        {
            if (args.NewItems is not null)
                foreach (VisualGraphNodeItem newItem in args.NewItems)
                    newItem.SetDisplayUnitSystem(SelectedUnitSystem);
        };
        // The compiler wraps the same service instance, so its hash comparisons in
        // SaveTestedProject and PublishConstantChange read the same document.
        SystemDesignCompiler = new PlantTopologyCompiler(service);
        SystemDesignEditor = new PlantTopologyEditor();
        // HasDesignErrors, HasDesignWarnings and HasLogicViews are computed properties, so they
        // are re-raised whenever their source collection reports a change.
        DesignErrors.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDesignErrors));
        DesignWarnings.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasDesignWarnings));
        LogicViews.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLogicViews));

        // Initial project descriptions are assigned after construction. Rebuild
        // once then because the getter is host/project specific.
        RebuildProjectCommand();
    }


    [RelayCommand]
    private void NextDesignError()
    {
        // Returning on an empty list also avoids a modulo by zero.
        if (DesignErrors.Count == 0) return;
        // Wraps around: with 3 errors, index 2 moves to 0. Writing the backing field directly
        // raises only SelectedDesignErrorPosition here.
        _selectedDesignErrorIndex = (_selectedDesignErrorIndex + 1) % DesignErrors.Count;
        OnPropertyChanged(nameof(SelectedDesignErrorPosition));
    }

    [RelayCommand]
    private void FocusDesignError(string? surface)
    {
        // Blank or null surfaces leave the current view unchanged.
        if (string.IsNullOrWhiteSpace(surface)) return;
        // Only "condenser" or "circuit", compared case-insensitively, open plant configuration.
        // Any other surface closes it.
        IsPlantConfigurationOpen = surface.Equals("condenser", StringComparison.OrdinalIgnoreCase) ||
                                   surface.Equals("circuit", StringComparison.OrdinalIgnoreCase);
        if (!IsPlantConfigurationOpen && surface.Equals("state", StringComparison.OrdinalIgnoreCase))
        {
            // Expands the Control group first, so the chosen state node is visible in the
            // equipment tree.
            if (EquipmentGroups.FirstOrDefault(group => group.Name.Equals("Control", StringComparison.OrdinalIgnoreCase)) is { } control)
                control.IsExpanded = true;

            // Takes the first node that is a state machine, has the id "chiller-state", or has
            // SupportKind "State", in SignalNodes order.
            VisualGraphNodeItem? state = SignalNodes.FirstOrDefault(node =>
                node.StateMachineExposure?.IsStateMachine == true ||
                node.Id.Equals("chiller-state", StringComparison.OrdinalIgnoreCase) ||
                node.SupportKind == "State");
            if (state is not null)
            {
                SelectedSignalNode = state;
                FocusOperationalSignal(state);
                LastAction = "Navigated to the selected chiller operation state.";
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSaveTestedProject))]
    private void SaveTestedProject()
    {
        // Compiling first makes DesignErrors reflect the current design before any check below.
        Compile();
        // A missing state-machine disposition gets its own message and navigation to the state
        // node. It is checked before the general error count so the user lands on the exact cause.
        if (DesignErrors.Any(error => error.WorkspaceId.Equals("state-machine", StringComparison.OrdinalIgnoreCase)))
        {
            PortableProjectStatus = "State-machine disposition is missing. Choose Selected State Machine or mark the project as not exposing a chiller state machine.";
            PortableProjectStatusBrush = "#990000";
            IsPlantConfigurationOpen = false;
            if (EquipmentGroups.FirstOrDefault(group => group.Name.Equals("Control", StringComparison.OrdinalIgnoreCase)) is { } control)
                control.IsExpanded = true;
            if (SignalNodes.FirstOrDefault(node => node.SupportKind == "State" || node.StateMachineExposure?.IsStateMachine == true) is { } node)
            {
                SelectedSignalNode = node;
                FocusOperationalSignal(node);
            }
            return;
        }
        // Any other structured error blocks saving. Nothing is stored and test mode is not
        // entered.
        if (DesignErrors.Count > 0)
        {
            PortableProjectStatus = $"Resolve {DesignErrors.Count} structured design error(s) before testing this project.";
            PortableProjectStatusBrush = "#990000";
            return;
        }
        // Reinstalls the package intent only when the compiled definition differs from the hash
        // stored in the document, so an unchanged design is not reinstalled.
        if (SystemDesignCompiler.DefinitionHash != _service.Document.PackageProjectDefinitionHash)
            InstallPackageProjectIntent(StashMigratedPlantControls(SystemDesignCompiler.Definition), SystemDesignCompiler.DefinitionHash);
        // Makes sure the package project profile is active before the package is saved.
        if (SelectedProject.Id != VisualIntegrationService.PackageProjectProfileId)
            _service.SelectProject(VisualIntegrationService.PackageProjectProfileId);
        // Saves the materialized project as a package, then enters test mode. The returned value
        // is discarded.
        _ = SavePortableProjectCore(ref _projectPackages, PortableArtifactKind.ProjectPackage, true, SystemDesignCompiler.Materialize());
        EnterTestModeCore();
    }
    [ObservableProperty] private PlantWaterLoopConfigurationItem? _evaporatorWater;
    [ObservableProperty] private PlantWaterLoopConfigurationItem? _condenserWater;
    [ObservableProperty] private PlantPressureDropConfigurationItem? _evaporatorPressureDrops;
    [ObservableProperty] private PlantPressureDropConfigurationItem? _condenserPressureDrops;
    [ObservableProperty] private string _waterModelStatusText = "Plant attached.";
    [ObservableProperty] private string _waterModelStatusBrush = "#2E7D32";
    [ObservableProperty] private PlantTestDemandConfigurationItem? _plantTestDemand;
    [ObservableProperty] private PlantWaterConfirmationConfigurationItem? _waterConfirmation;
    [ObservableProperty] private PlantWaterConfirmationConfigurationItem? _condenserWaterConfirmation;
    [ObservableProperty] private bool _migrationNoticeShown;
    [ObservableProperty] private string _migrationNotice = "";
    [ObservableProperty] private string _lastLogicDiagnostic = "Logic diagnostics appear here after a refresh.";
    [ObservableProperty] private int _selectedDedicatedFlashTankIndex;
    [ObservableProperty] private BindableBackgroundFrame? _selectedBackgroundFrame;
    [ObservableProperty] private double _plantStrokeMultiplier = 1.0;
    [ObservableProperty] private double _plantTextMultiplier = 1.0;
    /// <summary>
    /// Raw editor texts parsed by ApplySelectedConstant. The minimum and maximum may fail to parse
    /// and are then passed on as null.
    /// </summary>
    [ObservableProperty] private string _selectedConstantText = "55.0";
    [ObservableProperty] private string _minimumConstantText = "0";
    [ObservableProperty] private string _maximumConstantText = "100";
    [ObservableProperty] private bool _useEnumerationEditor;
    [ObservableProperty] private List<PlantSystemEnumerationChoice> _enumerationChoices = [];
    [ObservableProperty] private PlantSystemEnumerationChoice? _selectedEnumerationChoice;
    [ObservableProperty] private string _overrideSourceId = "";
    /// <summary>
    /// Parsed by ApplySelectedSignalOverride as the value to lock an analog output at.
    /// </summary>
    [ObservableProperty] private string _overrideThresholdText = "0.5";

    /// <summary>
    /// The mode flags are derived from the _drawerMode string. Project and logic editing also need
    /// a host with advanced control enabled.
    /// </summary>
    public bool IsEditProjectMode => _drawerMode == "project" && (_host?.IsAdvancedControl ?? false);
    public bool IsEditLogicMode => _drawerMode == "logic" && (_host?.IsAdvancedControl ?? false);
    public bool IsTestMode => _drawerMode == "test";
    public bool IsCommissionMode => _drawerMode == "commission";
    /// <summary>
    /// Needs a host that is neither suspended nor in advanced control, so a null host gives false.
    /// </summary>
    public bool IsReadOnlyDesignView => _drawerMode == "edit" && _host is { IsSystemDefinitionSuspended: false, IsAdvancedControl: false };
    public string LocalizedLastAction => _host?.Localize(LastAction) ?? LastAction;
    public string LocalizedLifecycleState => _host?.Localize(LifecycleState) ?? LifecycleState;
    public string LocalizedActivePlan => _host?.Localize(ActivePlan) ?? ActivePlan;
    public string LocalizedProjectDescription => _host?.Localize(ProjectDescription) ?? ProjectDescription;
    public string LocalizedPortableProjectPath => _host?.Localize(PortableProjectPath) ?? PortableProjectPath;
    public string LocalizedPortableProjectStatus => _host?.Localize(PortableProjectStatus) ?? PortableProjectStatus;
    public string LocalizedWorkspaceModeTitle => _host?.Localize(WorkspaceModeTitle) ?? WorkspaceModeTitle;
    public string LocalizedPathHighlightStatus => _host?.Localize(PathHighlightStatus) ?? PathHighlightStatus;
    /// <summary>
    /// Formats the scale with no decimals, so 0.5 becomes "50%".
    /// </summary>
    public string CanvasScaleLabel => $"{CanvasScale * 100:0}%";
    [ObservableProperty] private VisualGraphNodeItem? _selectedSignalNode;

    /// <summary>
    /// In project mode the graph is always shown. Otherwise it is hidden while the equipment editor
    /// is open.
    /// </summary>
    public bool ShowSignalGraph => _drawerMode == "project" || !IsEquipmentEditorOpen;
    public bool ShowPlantLogicCanvas => IsEditLogicMode;



    public bool IsSignalCanvasVisible => IsEditLogicMode || IsGraphicalTestMode;
    // Surfaces are cumulative. Expanding a wizard step keeps the prior decisions
    // visible for review, while the section following the last finalized boundary
    // remains collapsed until its predecessor is confirmed.
    public bool ShowCondenserStageConfiguration => IsTopologyWizardOpen && (WizardIndex >= 0 || Has("CondenserType", "IsAirCooledCondenser", "IsWaterCooledCondenser"));
    public bool ShowCircuitStageConfiguration => IsTopologyWizardOpen && WizardIndex >= 1 && Has("ConfiguredCircuitCount", "PlantCircuits", "PlantCompressors", "PlantCircuitTubingPlacements");
    public bool ShowCircuitEconomizers => IsTopologyWizardOpen && Has("PlantHeatExchangerEconomizers");
    public bool ShowFanBankConfiguration => IsTopologyWizardOpen && WizardIndex >= 3 && IsAirCooledCondenser && Has("PlantFanBanks");
    public bool ShowHeatExchangerEconomizers => IsTopologyWizardOpen && WizardIndex >= 3 && IsAirCooledCondenser;
    public bool ShowCoolingTowerConfiguration => IsTopologyWizardOpen && WizardIndex >= 3 && IsWaterCooledCondenser && Has("PlantCoolingTowers");
    public bool ShowAggregateConfirmationConfiguration => IsTopologyWizardOpen && WizardIndex >= 3;
    public bool ShowPlantConfigurationPanel => ShowSelectedWorkspaceModule;
    /// <summary>
    /// Exactly one of these two flags is true unless the condenser type is some other value, in
    /// which case both are false.
    /// </summary>
    public bool IsAirCooledCondenser => SelectedCondenserType == PlantCondenserType.AirCooled;
    public bool IsWaterCooledCondenser => SelectedCondenserType == PlantCondenserType.WaterCooled;
    /// <summary>
    /// Returns null for an empty list. With 3 options, index 5 clamps to 2 and index -1 to 0.
    /// </summary>
    public PlantEquipmentTemplate? SelectedProject => ProjectOptions.Count == 0 ? null : ProjectOptions[Math.Clamp(SelectedProjectIndex, 0, ProjectOptions.Count - 1)];

    // ------------------------------------------------------------------
    // Visual design-time compilation and workspace navigation.
    // ------------------------------------------------------------------

    [RelayCommand]
    private void Compile()
    {
        // Re-runs the compiler so the Diagnostics, PlantKpis and Definition read below are
        // current.
        SystemDesignCompiler.Evaluate();
        // Diagnostics with a severity other than Error or Warning land in neither list.
        DesignErrors = [.. SystemDesignCompiler.Diagnostics.Where(d => d.Severity == PlantDiagnosticSeverity.Error)];
        DesignWarnings = [.. SystemDesignCompiler.Diagnostics.Where(d => d.Severity == PlantDiagnosticSeverity.Warning)];
        // Keeps the cursor valid after the error list shrinks. A previous index of 4 with 2 errors
        // becomes 1, and with no errors it becomes 0.
        SelectedDesignErrorIndex = Math.Clamp(SelectedDesignErrorIndex, 0, Math.Max(0, DesignErrors.Count - 1));
        SelectedDesignDoctorWorkspace = DesignErrors.Count == 0 ? "No issue selected" : DesignErrors[SelectedDesignErrorIndex].WorkspaceTitle;
        // A KPI is "Ready" only when no Error diagnostic carries its id. Its test mode comes from
        // the definition's test demand, or Load when there is none.
        KpiTestRequirements = [.. SystemDesignCompiler.PlantKpis.Select(k => new PlantKpiTestRequirement(k, SystemDesignCompiler.Definition.TestDemand?.Mode ?? PlantTestDemandMode.Load, SystemDesignCompiler.Diagnostics.Count(d => d.KpiId == k.Id && d.Severity == PlantDiagnosticSeverity.Error) is 0 ? "Ready" : "Blocked"))];
        // When the host's Snapshot flag is true, a design that can be materialized is saved as a
        // package and test mode is entered at once. Otherwise only the PID diagnostics are
        // refreshed.
        if (_host?.Snapshot is true)
        {
            if (SystemDesignCompiler.CanMaterialize)
            {
                _ = SavePortableProjectCore(ref _projectPackages, PortableArtifactKind.ProjectPackage, true, SystemDesignCompiler.Materialize());
                EnterTestModeCore();
            }
            else
            _pidIntegration?.RefreshDiagnostics();
        }
        // Callers such as PublishConstantChange overwrite this message afterwards with their own
        // action text.
        LastAction = DesignErrors.Count == 0 ? "Plant design compiled successfully." : $"Plant design has {DesignErrors.Count} error(s), {DesignWarnings.Count} warning(s).";
    }

    /// <summary>
    /// Enum value arrays are computed once and serve as item sources for selectors.
    /// </summary>
    public Array DesignSystemClasses { get; } = Enum.GetValues(typeof(PlantSystemClass));
    public Array DesignTestModes { get; } = Enum.GetValues(typeof(PlantTestDemandMode));
    public Array DesignSignalTypes { get; } = Enum.GetValues(typeof(PlantSignalType));
    public Array DesignUnitSystems { get; } = Enum.GetValues(typeof(SystemPointDisplayUnitSystem));

    [RelayCommand]
    private void OpenPlantConfiguration()
    {
        EnterEditCircuitConfiguration();
    }

    /// <summary>
    /// Captures an unidentified project's signal, PID, plant-topology,
    /// water/pressure, control, and visual layout. Applying the result creates
    /// the next immutable project version and preserves the prior release.
    /// </summary>
    [RelayCommand]
    private void SyncPlantConfigurationFromLiveSystem()
    {
        // Import is allowed only while the imported project is locked. Otherwise only a status
        // message is set.
        if (!IsImportedProjectLocked)
        {
            PlantConfigurationStatus = "Live project importing is available only for a finalized imported project without a project identifier.";
            return;
        }
        // The loaded equipment profile must be an EquipmentDefinition, and a missing PID service
        // also ends here.
        if (_pidIntegration?.SelectedEquipment.Profile is not EquipmentDefinition profile)
        {
            PlantConfigurationStatus = "Load a serial chiller definition before importing the project model.";
            return;
        }

        // Builds a complete plant project from the catalog profile. Everything below copies its
        // topology into the editors.
        PlantProject project = _service.CreateFirstPrinciplesPlantProjectFromCatalogProfile(profile);

        // Clears per-circuit stage and level lists and the shared module and tubing lists first,
        // so a repeated import does not duplicate entries.
        foreach (PlantCircuitConfigurationItem circuit in PlantCircuits)
        {
            circuit.CompressorStages.Clear();
            circuit.CondenserLevels.Clear();
        }
        PlantModuleInstances.Clear();
        PlantCircuitTubingPlacements.Clear();
        ConfiguredCircuitCount = project.Topology.CircuitCount;

        PlantCondenserType condenserType = project.Topology.CondenserType;
        // An "Other" condenser type is shown as air-cooled, because the editor offers only
        // air-cooled and water-cooled choices.
        SelectedCondenserType = condenserType == PlantCondenserType.Other ? PlantCondenserType.AirCooled : condenserType;
        IncludesPhysicalEconomizer = project.Topology.IncludesPhysicalEconomizer;
        AbsorptionRegenerator = project.Topology.AbsorptionRegenerator;
        AbsorptionGenerator = project.Topology.AbsorptionGenerator;
        CascadeHeatExchanger = project.Topology.CascadeHeatExchanger;
        FlashTank = project.Topology.FlashTank;
        TwoStageAbsorption = project.Topology.TwoStageAbsorption;
        HasSubcooler = project.Topology.HasSubcooler;
        DesignEvaporatorFlowGpm = project.Topology.DesignEvaporatorFlowGpm;
        DesignCondenserFlowGpm = project.Topology.DesignCondenserFlowGpm;
        DesignEvaporatorPressureDropPsi = project.Topology.DesignEvaporatorPressureDropPsi;
        DesignCondenserPressureDropPsi = project.Topology.DesignCondenserPressureDropPsi;
        foreach (PlantCircuitConfigurationItem circuit in PlantCircuits)
        {
            // Circuit numbers start at 1 and index Circuits by number minus one. Editors numbered
            // beyond the imported circuit count get no liquid-level placement.
            circuit.LiquidLevelPlacement = circuit.CircuitNumber <= project.Topology.CircuitCount
                ? project.Topology.Circuits[circuit.CircuitNumber - 1].DedicatedFlashTankPlacement
                : PlantLiquidLevelPlacement.None;
        }

        foreach (PlantModuleInstance module in project.Topology.ModuleInstances)
            PlantModuleInstances.Add(new PlantModuleInstanceConfigurationItem(module));

        foreach (PlantCircuitDefinition circuit in project.Topology.Circuits)
        {
            // Matches an editor by CircuitNumber against the definition's Index. A circuit without
            // an editor is skipped.
            PlantCircuitConfigurationItem? editor = PlantCircuits.FirstOrDefault(item => item.CircuitNumber == circuit.Index);
            if (editor is null)
                continue;
            for (int stage = 0; stage < circuit.CompressorStages.Count; stage++)
                editor.CompressorStages.Add(new PlantCompressorStageConfigurationItem(project, stage + 1, stage < circuit.CompressorStages.Count - 1));
            for (int level = 0; level < circuit.VisibleLevels.Count; level++)
                editor.CondenserLevels.Add(new PlantCondenserLevelConfigurationItem(project, level + 1));
            // Identical tubing placements within a circuit are added only once.
            foreach (PlantTubingPlacementDefinition placement in circuit.Tubing.Select(item => item.Placement).Distinct())
                PlantCircuitTubingPlacements.Add(new PlantCircuitTubingPlacementConfigurationItem(placement.CircuitIndex, placement.SourceSystemId, placement.DestinationSystemId, placement.Count, placement.TubeNominalDiameterInches, placement.OverallLengthFeet, placement.HeightGainFeet));
        }

        // Records the new architecture, selects the package project and loads a manifest built
        // from the imported project before edit mode starts.
        CaptureEditableArchitectureState();
        _service.SelectProject(VisualIntegrationService.PackageProjectProfileId);
        _plantProgram?.Load(_plantProgram.CreateManifest(project, null, true));
        IsPlantConfigurationOpen = false;
        IsContextPanelExpanded = true;
        TouchProjectMetadata("Live System Update");
        PortableProjectStatus = $"Plant captured from {profile.Name}. Validate the topology diagnostics, complete and save the model, then test the updated plant.";
        PortableProjectStatusBrush = "#2E7D32";
        LastAction = "Captured the complete plant architecture and topology from the loaded equipment definition.";
        EnterEditModeCore();
        UpdatePlantArchitectureSummary();
    }

    [RelayCommand]
    private void ApplyPlantConfiguration()
    {
        // Hashes only intent entries with non-null values, so keys whose value is null do not
        // change the hash.
        string intentHash = VisualIntegrationService.ComputePackageProjectHash([.. PackageProjectIntent.Where(item => item.Value is not null).Select(item => new KeyValuePair<string, string?>(item.Key, item.Value))]);
        // Installs the editor's current topology under that hash, then refreshes the summary and
        // status.
        InstallPackageProjectIntent(SystemDesignEditor.CreateTopologyDefinition(), intentHash);
        UpdatePlantArchitectureSummary();
        PlantConfigurationStatus = $"Saved '{SelectedProject?.Name}' with {ConfiguredCircuitCount} circuit(s). {PlantModuleInstances.Count} live catalog module instance(s) are wired from the saved equipment bindings.";
        PlantConfigurationStatusBrush = "#607D8B";
        IsPlantConfigurationOpen = false;
    }

    [RelayCommand]
    private void CancelPlantConfiguration() => IsPlantConfigurationOpen = false;

    [RelayCommand]
    private void AddProtocolAdapter()
    {
        // The internal side points at the simulator bridge on the host's Modbus server port, or
        // 5020 without a host. The external side is a Modbus TCP server on port 502 with client
        // address "*" and unit id 1.
        PlantProtocolAdapterConfigurationItem adapter = new()
        {
            Name = "Protocol Adapter",
            InternalModbusIp = VisualIntegrationService.SimulatorBridgeHost,
            InternalModbusPort = _host?.ModbusTcpServerManager.Port ?? 5020,
            ExternalProtocol = ProtocolAdapterProtocol.ModbusTcpServer,
            ExternalHost = ProtocolAdapterServiceModel.DefaultExternalBindHost,
            ExternalPort = 502,
            ExternalClientAddress = "*",
            ExternalProtocolUnitId = 1
        };
        // A new adapter starts with one point mapping.
        adapter.AddPointMapping();
        ProtocolAdapters.Add(adapter);
    }

    [RelayCommand]
    private void RemoveProtocolAdapter(PlantProtocolAdapterConfigurationItem? adapter)
    {
        if (adapter is not null) ProtocolAdapters.Remove(adapter);
    }

    [RelayCommand]
    private void AddFanBank()
    {
        // Names are numbered from the current count, so they can repeat after a removal.
        int nextNumber = PlantFanBanks.Count + 1;
        // The circuit is clamped into 1 to ConfiguredCircuitCount: with 2 circuits, a third bank
        // goes to circuit 2. Math.Clamp throws if ConfiguredCircuitCount is below 1.
        var bank = new PlantFanBankConfigurationItem { Name = $"Fan Bank {nextNumber}", CircuitNumber = Math.Clamp(nextNumber, 1, ConfiguredCircuitCount) };
        bank.AddBank();
        PlantFanBanks.Add(bank);
    }

    [RelayCommand]
    private void RemoveFanBank(PlantFanBankConfigurationItem? bank)
    {
        // The last fan bank cannot be removed, and a null argument is ignored.
        if (bank is not null && PlantFanBanks.Count > 1) PlantFanBanks.Remove(bank);
    }

    [RelayCommand]
    private void AddCoolingTower()
    {
        int nextNumber = PlantCoolingTowers.Count + 1;
        var tower = new PlantCoolingTowerConfigurationItem { Name = $"Cooling Tower {nextNumber}" };
        // A new cooling tower starts with two banks.
        tower.AddBank();
        tower.AddBank();
        PlantCoolingTowers.Add(tower);
    }

    [RelayCommand]
    private void RemoveCoolingTower(PlantCoolingTowerConfigurationItem? tower)
    {
        // The last cooling tower cannot be removed.
        if (tower is not null && PlantCoolingTowers.Count > 1) PlantCoolingTowers.Remove(tower);
    }

    [RelayCommand]
    private void AddAggregateConfirmation()
    {
        // Only the first compressor from the editor is used. With no compressors the command does
        // nothing.
        PlantCompressorConfigurationItem? compressor = SystemDesignEditor.Compressors.FirstOrDefault();
        if (compressor is null)
        {
            return;
        }

        string subject = $"Circuit {compressor.CircuitNumber}";
        // Declares two required circuit aggregates: a Boolean feasibility and a unity-scaled
        // request. Each has that single compressor as its equipment contributor.
        TopologyAggregateRoleDefinition[] required =
        [
            new("Feasibility", $"{subject} feasibility aggregate", "CircuitFeasibility", "Boolean", "AggregatedFromContributors", "Circuit", subject, "", [new SignalContributorDefinition("Compressor", SignalContributorKind.Equipment, compressor.Id, "Feasibility")]),
            new("Request", $"{subject} normalized request", "CircuitRequestFraction", "Unity", "AggregatedFromContributors", "Circuit", subject, "", [new SignalContributorDefinition("Compressor", SignalContributorKind.Equipment, compressor.Id, "Request")])
        ];
        List<PlantProvidedSignalAssignmentItem> assignments = [.. required.Select(role => new PlantProvidedSignalAssignmentItem(role))];
        PlantAggregateConfirmationConfigurationItem item = new()
        {
            ConfirmationPath = $"{subject} Feasibility and Request",
            DeclarationDescription = "Prepared from the current compressor set. Adjust provided measurements here when omissions create synthetic feasibility or request, then save the plant definition.",
            Compressors = SystemDesignEditor.Compressors,
            ProvidedMeasurementAssignments = assignments
        };
        PlantAggregateConfirmations.Add(item);
        // Synchronizes the provided measurements after the item is added, so its assignments are
        // included.
        SyncProvidedMeasurements();
    }

    [RelayCommand]
    private void RemoveAggregateConfirmation(PlantAggregateConfirmationConfigurationItem? item)
    {
        if (item is not null)
            PlantAggregateConfirmations.Remove(item);
    }

    [RelayCommand]
    private void SelectLogicView(PlantLogicViewItem? view)
    {
        // A null view leaves the current selection unchanged.
        if (view is null)
            return;

        _suppressLogicViewChange = true;
        SelectedLogicView = view;
        _suppressLogicViewChange = false;
        IsPlantConfigurationOpen = false;
        // Rebuilds the signal graph from the service's draft snapshot for the newly selected view.
        RebuildGraph(_service.GetDraftSnapshot());
    }

    /// <summary>
    /// Removes a physical logic module or a hand-created chiller from the
    /// integrated workbench and leaves its reviewed externally owned facts behind
    /// as visible OPC-only sockets. These facts are never inferred back into
    /// their original first-principles formulas.
    /// </summary>
    private void RemoveModuleToExternalOpc(string targetId)
    {
        // Matches case-insensitively, either exactly or after swapping "fan" with "fan-bank" or
        // "flow-equalizer" with "subcooler" in the target. For example, target "fan-1" also
        // matches "fan-bank-1".
        bool TargetMatches(string candidate) =>
            candidate.Equals(targetId, StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("fan", "fan-bank", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("fan-bank", "fan", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("flow-equalizer", "subcooler", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase) ||
            candidate.Equals(targetId.Replace("subcooler", "flow-equalizer", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase);
        // Only catalog-backed module instances are candidates.
        List<PlantModuleInstanceConfigurationItem> modules = [.. PlantModuleInstances.Where(item => item.CatalogDefinitionId is not null)];
        // A circuit whose economizer position equals the target adds a heat-exchanger economizer
        // entry to this candidate list only, not to PlantModuleInstances.
        if (PlantCircuits.FirstOrDefault(circuit => circuit.EconomizerPosition == targetId) is { } economizer)
            modules.Add(new PlantModuleInstanceConfigurationItem(targetId, targetId, PlantModuleTemplate.HeatExchangerEconomizer, "HeatExchanger", economizer.CircuitNumber, null, null, null, null, null, null, false, true));
        EquipmentModuleDefinition[] definitions = EquipmentModuleCatalog.CreateDefaults(SystemDesignEditor.Project);
        string? implementationPath = AppContext.BaseDirectory;
        // Both the catalog id and the instance id must match the target for a module to be
        // exported and removed.
        foreach (PlantModuleInstanceConfigurationItem module in modules.Where(module => module.CatalogDefinitionId is not null && TargetMatches(module.CatalogDefinitionId) && TargetMatches(module.InstanceId)))
        {
            EquipmentModuleDefinition? definition = definitions.FirstOrDefault(item => item.Id == module.CatalogDefinitionId);
            // Modules whose catalog id has no default definition are left in place.
            if (definition is null)
                continue;
            // Exports a package-safe reference copy of the catalog definition, renamed to the
            // instance id so stored artifacts are keyed per instance.
            EquipmentModuleDefinition exported = ProjectPackages.BuildPackageSafeModuleForBoundaryExport(definition, exportAsReference: true) with
            {
                Id = module.InstanceId
            };
            ImplementationArtifactStore.ExportModule(exported.Id, exported);
            // Writes the implementation only when the service can produce a compilation artifact
            // for the exported module.
            if (_service.ExportEquipmentModuleArtifactForCompilation(exported.Id) is not null)
                ImplementationArtifactStore.ExportImplementationForModule(implementationPath, exported.Id);
            // Clears the economizer position on matching circuits so no circuit keeps pointing at
            // the removed module.
            foreach (PlantCircuitConfigurationItem circuit in PlantCircuits.Where(item => item.CircuitNumber == module.CircuitNumber && item.EconomizerPosition == targetId))
                circuit.EconomizerPosition = TargetSafety.EconomizerPositionNone;
            PlantModuleInstances.Remove(module);
            // Keeps the OPC assets that reference the removed instance in the adapters and control
            // rolls.
            PlantControlPackageSummaryModel.PreserveReferencedOpcAsset(ProtocolAdapters, OpcControlRolls, module.InstanceId);
        }
        // When no module instances remain, every OPC control roll is cleared. Otherwise only
        // assets for absent modules are pruned.
        if (PlantModuleInstances is { Count: 0 })
            OpcControlRolls.Clear();
        else
            PlantControlPackageSummaryModel.RemoveAbsentAssets(ProtocolAdapters, OpcControlRolls, PlantModuleInstances);
        UpdatePlantArchitectureSummary();
        OnPropertyChanged(nameof(PlantModuleAssignmentCapacityText));
        OnPropertyChanged(nameof(CanRestoreWizardModule));
        RebuildLogicViews();
    }

    /// <summary>Detaches the module selected in the Logic Details view from the workbench without deleting its definition or I/O.</summary>
    [RelayCommand]
    private void DetachSelectedModule()
    {
        string? id = SelectedLogicView?.DetailModuleInstanceId;
        if (string.IsNullOrWhiteSpace(id))
            return;
        // Modules the editor can remove are removed outright. Others go through
        // RemoveModuleToExternalOpc, which leaves their facts as OPC-only sockets.
        if (SystemDesignEditor.CanRemoveModule(id))
        {
            SystemDesignEditor.RemoveModuleInstance(id);
            UpdatePlantArchitectureSummary();
        }
        else
        {
            RemoveModuleToExternalOpc(id);
        }
        // Logic views are rebuilt on both paths.
        RebuildLogicViews();
    }

    /// <summary>
    /// Re-binds a complete dormant artifact to its plant from the project store.
    /// </summary>
    [RelayCommand]
    private void RestoreSelectedModuleToWizard()
    {
        string? id = SelectedLogicView?.DetailModuleInstanceId;
        if (string.IsNullOrWhiteSpace(id))
            return;
        try
        {
            // Returns silently when no stored artifact exists for the id.
            EquipmentModuleDefinition? artifact = _service.LoadEquipmentModuleArtifact(id);
            if (artifact is null)
                return;
            SystemDesignEditor.RestoreModule(artifact);
            // First throws when the rebuilt topology has no instance with this id. The catch below
            // turns that into a LastAction message.
            PlantModuleInstance restored = SystemDesignEditor.BuildProject().Topology.ModuleInstances.First(module => module.InstanceId == id);
            var assigned = new PlantModuleInstanceConfigurationItem(restored);
            PlantModuleInstances.Add(assigned);
            // For artifacts with an EvaporatorFlushFlow port, three OPC assets are upserted, keyed
            // by prefix plus the sanitized id: command, quality and quality mode.
            if (assigned.CatalogDefinitionId is { } catalogId && artifact.Interface.Ports.Any(port => port.Id.Equals("EvaporatorFlushFlow", StringComparison.OrdinalIgnoreCase)))
            {
                string instance = TargetSafety.SafeIdentifier(id, "module");
                UpsertAsset(ProtocolAdapters, "assetcmd-" + instance, $"/Equipment/enteringwaterflow/evaporator/{instance}/command",
                    id, "evaporator1", "flushflowcommand",
                    "Commissioning command: evaporator1 flush flow is provided by another subsystem.",
                    "EvaporatorFlushFlow factual assertion OPC endpoint");
                UpsertAsset(ProtocolAdapters, "assetqual-" + instance, $"/Equipment/enteringwaterflow/evaporator/{instance}/tag/quality",
                    id, "evaporator1", "flushflowquality",
                    "Commissioning data quality: evaporator1 flush flow is provided by another subsystem.",
                    "EvaporatorFlushFlow factual assertion OPC endpoint");
                string unsafeAssetPattern = "asset-asset" + "cmd-<id>";
                UpsertAsset(ProtocolAdapters, "assetqualmode-" + instance, $"/Equipment/enteringwaterflow/evaporator/{instance}/tag/qualitymode",
                    id, "evaporator1", "flushflowqualitymode",
                    "Commissioning unit select: evaporator1 flush flow; " + unsafeAssetPattern +
                    " is a hard output clamp and no velocity limit is implied by the evaporator direction map.",
                    "EvaporatorFlushFlow factual assertion OPC endpoint");
            }
            UpdatePlantArchitectureSummary();
            OnPropertyChanged(nameof(PlantModuleAssignmentCapacityText));
            OnPropertyChanged(nameof(CanRestoreWizardModule));
            SelectModuleDetail(id);
        }
        catch (Exception exception)
        {
            LastAction = $"Could not restore '{id}' from its project store record: {exception.Message}";
        }
    }

    /// <summary>Applies a row-selected, first-match constant.</summary>
    [RelayCommand]
    private void ApplySelectedConstant()
    {
        // Applies only to nodes with a constant kind. Other selections are ignored without a
        // message.
        if (SelectedSignalNode is not { ConstantKind: not null } node)
            return;
        double? min = ParseDouble(MinimumConstantText);
        double? max = ParseDouble(MaximumConstantText);
        // In enumeration mode the chosen category is stored with the parsed bounds, and the
        // numeric path below is skipped.
        if (UseEnumerationEditor)
        {
            if (SelectedEnumerationChoice?.Value is not { } enumeration)
            {
                LastAction = $"Choose an operational category for '{node.DisplayName}' before keeping it.";
                return;
            }
            node.MakeActualConstant(enumeration, min, max);
            PublishConstantChange($"Kept {node.DisplayName} at the current operating category.");
            return;
        }
        // A normal value that does not parse stops here without changing the node.
        if (ParseDouble(SelectedConstantText) is not { } normal)
        {
            LastAction = $"Enter a numeric normal value for '{node.DisplayName}'.";
            return;
        }

        double safe;
        // Reuses the node's existing safe value when FindSameSizeConstantValue returns one.
        if (FindSameSizeConstantValue(node, "Safe") is { } existingSafe)
        {
            safe = existingSafe;
        }
        else
        {
            UnitQuantityTypes units = ModuleSignalCatalog.QuantityTypes;
            // Otherwise reads the normal value in the node's display unit, finds the default unit
            // of that measurement system and converts to it. Any failed step aborts with a
            // message.
            if (!units.TryReadExternalAmount(normal.ToString("R", System.Globalization.CultureInfo.InvariantCulture), node.UnitOfMeasure.Symbol, out FluidUnitValue normalValue)
                || !units.TryGetDefaultUnit(normalValue.MeasurementSystem.Enumeration.Value, out UnitDefinition safeUnit)
                || !units.TryConvertToUnit(normalValue, safeUnit, out FluidUnitValue safeSI))
            {
                LastAction = $"Cannot recompute the SystemAutomationToolkit safe alternative for '{node.DisplayName}'.";
                return;
            }
            safe = safeSI.Value;
        }
        // Stores both values, then publishes the change, which recompiles and saves the draft.
        node.MakeConstant(normal, safe);
        PublishConstantChange($"Kept {node.DisplayName} at {normal:F1} normal / {safe:F4} SI safe.");
    }

    /// <summary>Copies a same-size safe value; unrelated units are never coupled.</summary>
    private static double? FindSameSizeConstantValue(VisualGraphNodeItem node, string representation)
    {
        // Tolerance for matching the current normal constant against a capacity threshold.
        const double tolerance = 0.000001;
        double? normal = node.CurrentConstantNumber;
        // A node with no current normal constant has no same-size value.
        if (normal is not { } currentNormal)
            return null;
        // For the "Safe" representation the node's current safe number is returned as is, which
        // may be null.
        if (representation.Equals("Safe", StringComparison.OrdinalIgnoreCase))
            return node.CurrentConstantSafeNumber;
        double? safe = node.CurrentConstantSafeNumber;
        if (safe is null)
            return null;
        // Checks the four thresholds in order (minimum, low, high, maximum) and returns the safe
        // value paired with the first normal threshold within 1e-6. For example, a normal of 40
        // equal to CapacityNormalLow returns CapacitySafeLow.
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

    [RelayCommand]
    private void OverrideSelectedSignalOn() => OverrideSelectedSignal(true);

    [RelayCommand]
    private void OverrideSelectedSignalOff() => OverrideSelectedSignal(false);

    private void OverrideSelectedSignal(bool active)
    {
        // Only Controller or Enabling Contact nodes that expose a Boolean override can be forced.
        if (SelectedSignalNode is not { } node ||
            node.SupportKind is not ("Controller" or "Enabling Contact") ||
            node.AbstractBooleanOverride is not { } emitted)
        {
            LastAction = $"Select a module or enabling signal before overriding it.";
            return;
        }
        // Writes 1 for On and 0 for Off to the override signal, then refreshes and updates the
        // inspector so the forced value shows.
        _service.SetSignalOverride(emitted.Id, active ? 1d : 0d);
        Refresh(false);
        UpdateInspector();
        LastAction = $"Commissioning override locked {node.DisplayName} {(active ? "On" : "Off")} at its producer output; the normal decision is no longer evaluated.";
    }

    [RelayCommand]
    private void ApplySelectedSignalOverride()
    {
        if (SelectedSignalNode is not { } node ||
            node.AnalogCapacityOverride is not { } analog)
        {
            LastAction = $"Select an analog equipment output before applying a commissioning value.";
            return;
        }
        if (ParseDouble(OverrideThresholdText) is not { } value)
        {
            LastAction = $"Enter a numeric override value.";
            return;
        }
        // With capacity thresholds, the value maps linearly between the safe minimum and maximum
        // and is clamped to 0..1. With min 0 and max 200, 50 gives 0.25 and 250 gives 1. The 1e-12
        // floor prevents division by zero when min equals max. Otherwise UnitsNet converts the
        // value from the display unit to the signal unit.
        double normalized = node.UsesCapacityThresholds
            ? Math.Clamp((value - node.CapacitySafeMinimum) / Math.Max(1e-12, node.CapacitySafeMaximum - node.CapacitySafeMinimum), 0, 1)
            : UnitsNet.UnitConverter.Convert(value, node.UnitOfMeasure, node.Signal.Unit);
        _service.SetSignalOverride(analog.Id, normalized);
        Refresh(false);
        UpdateInspector();
        LastAction = $"Locked {node.DisplayName} at {value:R}.";
    }

    [RelayCommand]
    private void ReleaseSelectedSignalOverride()
    {
        if (SelectedSignalNode is not { } node)
            return;
        // Collects the node id and both override ids. Nulls are dropped and the set removes
        // duplicates, so each id is cleared once.
        var ids = new[] { node.Id, node.AbstractBooleanOverride?.Id, node.AnalogCapacityOverride?.Id }.Where(id => id is not null).ToHashSet();
        foreach (string? id in ids)
            _service.ClearSignalOverride(id!);
        Refresh(false);
        UpdateInspector();
        LastAction = $"Released commissioning override for '{node.DisplayName}'.";
    }

    private void PublishConstantChange(string action)
    {
        // The order matters. Interconnects and metadata are updated before the hash check, so a
        // changed definition is reinstalled before the draft is saved and compiled.
        EnforceContractInterconnects();
        TouchProjectMetadata("Model Constant Change");
        if (SystemDesignCompiler.DefinitionHash != _service.Document.PackageProjectDefinitionHash)
            InstallPackageProjectIntent(StashMigratedPlantControls(SystemDesignCompiler.Definition), SystemDesignCompiler.DefinitionHash);
        if (SelectedSignalNode is { } node)
            FocusOperationalSignal(node);
        // Any active overrides are cleared once the constants are republished.
        ActiveSignalOverrides.Clear();
        // Works on a snapshot of the constant nodes and records their normal and safe values as
        // pending values by node id.
        foreach (VisualGraphNodeItem constant in SignalNodes.Where(item => item.IsConstantValue).ToArray())
        { _pendingConstantNormalValues[constant.Id] = constant.NormalConstantNumber; _pendingConstantSafeValues[constant.Id] = constant.SafeConstantNumber; }
        RefreshCommissioningModelAssets();
        _service.SynchronizeVisualDocument();
        _service.SelectProject(VisualIntegrationService.PackageProjectProfileId);
        SaveDraftQuietly();
        // Compile sets its own LastAction, so the action text is assigned afterwards to be the
        // message the user sees.
        Compile();
        LastAction = action;
    }

    // Pressure drop, containers, and legends are independently enabled.
    [ObservableProperty] private bool _showPressureDrops = true;
    [ObservableProperty] private bool _showContainers = true;
    [ObservableProperty] private bool _showLegend;

    /// <summary>
    /// True only while plant configuration is closed and a logic view is selected.
    /// ShowPlantConfigurationPanel returns this same value.
    /// </summary>
    public bool ShowSelectedWorkspaceModule => !IsPlantConfigurationOpen && SelectedLogicView is not null;
}
