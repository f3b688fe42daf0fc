/*
 * Holds the state of the visual integration designer's view model: dropdown option collections,
 * observable UI settings, preset water-confirmation point ids and the readiness and visibility
 * values the view binds to. The constructor checks that the three required services are present
 * and keeps the optional ones. It subscribes to package, language and I/O-function change events,
 * then fills the fixed option lists. Only after that does it load the current plant topology,
 * rebuild the logic views and run a first refresh. The computed properties read the compressor,
 * circuit and confirmation collections and the selected condenser type each time they are read.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Collections.Generic;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Starts as a shared empty array rather than null, so code that enumerates design errors
    /// before any check has run needs no null test.
    /// </summary>
    private IReadOnlyList<PlantTopologyDiagnostic> _designErrors = Array.Empty<PlantTopologyDiagnostic>();
    /// <summary>
    /// Case-sensitive ordinal keys, so two keys that differ only in letter case get separate option
    /// lists.
    /// </summary>
    private readonly Dictionary<string, List<PlantSystemPointOption>> _compressorStepperCommandOptions =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<PlantSystemPointOption>> _compressorSparePressureOptions =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<PlantSystemPointOption>> _compressorSpareTemperatureOptions =
        new(StringComparer.Ordinal);
    private int _knownRevision = -1;
    /// <summary>
    /// Uses ordinal comparison, so an id is counted as highlighted only when it matches exactly,
    /// including letter case.
    /// </summary>
    private readonly HashSet<string> _highlightedLinkIds = new(StringComparer.Ordinal);

    /// <summary>
    /// These collections are created once, and only their contents change; bindings keep the same
    /// instance for the life of the view model.
    /// </summary>
    public ObservableCollection<VisualGraphNodeItem> SignalNodes { get; } = new();
    public ObservableCollection<VisualGraphLinkItem> SignalLinks { get; } = new();
    public ObservableCollection<VisualEquipmentGroup> EquipmentGroups { get; } = new();
    public ObservableCollection<VisualGraphDiagnostic> Diagnostics { get; } = new();
    public ObservableCollection<ProjectPackageDiagnostic> PackageDiagnostics { get; } = new();
    public ObservableCollection<LocalizedVisualGraphTraceEntry> Trace { get; } = new();
    public ObservableCollection<VisualIntegrationProjectOption> ProjectOptions { get; } = new();
    public ObservableCollection<VisualBlockFamilyItem> BlockFamilies { get; } = new();
    public ObservableCollection<PlantLogicViewItem> LogicViewRoots { get; } = new();
    public ObservableCollection<PlantCompressorConfigurationItem> PlantCompressors { get; } = new();
    public ObservableCollection<PlantCircuitConfigurationItem> PlantCircuits { get; } = new();
    public ObservableCollection<PlantFanBankConfigurationItem> PlantFanBanks { get; } = new();
    public ObservableCollection<PlantCoolingTowerConfigurationItem> PlantCoolingTowers { get; } = new();
    /// <summary>
    /// Filled in the constructor with the numbers 1 through 8.
    /// </summary>
    public ObservableCollection<int> CircuitNumberOptions { get; } = new();
    public ObservableCollection<PlantEconomizerAssignmentOption> EconomizerAssignmentOptions { get; } = new();
    public ObservableCollection<PlantMainLiquidPathOption> MainLiquidPathOptions { get; } = new();
    public ObservableCollection<PlantInterstageSourceOption> InterstageSourceOptions { get; } = new();
    public ObservableCollection<PlantRefrigerantLevelLocationOption> RefrigerantLevelLocationOptions { get; } = new();
    public ObservableCollection<PlantRefrigerantVesselModelModeOption> RefrigerantVesselModelModeOptions { get; } = new();
    public ObservableCollection<string> EconomizerTypeOptions { get; } = new();
    public ObservableCollection<PlantPressureReliefTypeOption> PressureReliefTypeOptions { get; } = new();
    public ObservableCollection<PlantPressureReliefCommandModeOption> PressureReliefCommandModeOptions { get; } = new();
    public ObservableCollection<PlantWaterConfirmationModeOption> WaterConfirmationModeOptions { get; } = new();
    public ObservableCollection<PlantAggregateConfirmationConfigurationItem> AggregateConfirmations { get; } = new();
    public ObservableCollection<PlantSystemPointOption> WaterBooleanSourcePointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> WaterPumpEnablePointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> WaterDigitalOutputPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> WaterAnalogOutputPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> EconomizerAnalogCommandPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> PressureReliefCommandPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> EconomizerDigitalCommandPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> EconomizerTemperatureOutputPointOptions { get; } = new();
    public ObservableCollection<PlantSystemPointOption> CoolingTowerAmbientPointOptions { get; } = new();
    public ObservableCollection<PlantProtocolRoleOption> ProtocolAdapterRoleOptions { get; } = new();
    public ObservableCollection<PlantProtocolDeviceOption> ProtocolAdapterDeviceOptions { get; } = new();
    public ObservableCollection<PlantProtocolAdapterConfigurationItem> ProtocolAdapters { get; } = new();
    /// <summary>
    /// Each enum option list is read once when the object is built. It holds every defined member
    /// of its enum, in ascending value order, and never changes after that.
    /// </summary>
    public IReadOnlyList<RawRegisterValueType> ProtocolValueTypeOptions { get; } =
        Enum.GetValues<RawRegisterValueType>();
    public IReadOnlyList<RawByteOrder> ProtocolByteOrderOptions { get; } =
        Enum.GetValues<RawByteOrder>();
    public IReadOnlyList<RawWordOrder> ProtocolWordOrderOptions { get; } =
        Enum.GetValues<RawWordOrder>();
    public IReadOnlyList<RawCodecKind> ProtocolCodecOptions { get; } =
        Enum.GetValues<RawCodecKind>();
    /// <summary>
    /// Built with the item's own defaults, whereas the condenser instance below is given preset
    /// point ids.
    /// </summary>
    public PlantWaterConfirmationConfigurationItem WaterConfirmation { get; } = new();
    /// <summary>
    /// The object initializer runs once per view model. It points every condenser-water
    /// confirmation signal at a fixed point under the water-loop-io device, so a new project starts
    /// already wired to those points.
    /// </summary>
    public PlantWaterConfirmationConfigurationItem CondenserWaterConfirmation { get; } = new()
    {
        EnteringTemperaturePointId = "water-loop-io/points/EnteringCondenserWaterTemperature",
        LeavingTemperaturePointId = "water-loop-io/points/LeavingCondenserWaterTemperature",
        EnableRequestPointId = "water-loop-io/points/DigitalInput4",
        PumpEnablePointId = "water-loop-io/points/DigitalOutput2",
        DigitalProofOutputPointId = "water-loop-io/points/DigitalInput5",
        AnalogFlowOutputPointId = "water-loop-io/points/AnalogInput2",
        ReadyOutputPointId = "water-loop-io/points/DigitalInput6"
    };

    /// <summary>
    /// The toolkit turns each of these fields into a public property of the same name in
    /// PascalCase, which raises PropertyChanged when set. The initial strings are the texts and
    /// colours shown before any project is loaded.
    /// </summary>
    [ObservableProperty] private string _standaloneCondenserSupplyTemperature = "";
    [ObservableProperty] private string _lifecycleState = "Draft";
    [ObservableProperty] private string _lifecycleBrush = "#ED6C02";
    [ObservableProperty] private string _lastAction = string.Empty;
    [ObservableProperty] private string _activePlan = "phase4-fixed";
    [ObservableProperty] private string _responseTimeText = "20";
    [ObservableProperty] private string _debuggerStatus = "Running";
    [ObservableProperty] private string _selectedInspectorTitle = "Select an element";
    [ObservableProperty] private string _selectedInspectorKind = "Device, point, block, or link";
    [ObservableProperty] private string _selectedInspectorDetails = "Select a visual element to inspect its named engineering role.";
    [ObservableProperty] private string _selectedInspectorQuality = "—";
    [ObservableProperty] private string _selectedInspectorQualityBrush = "#9E9E9E";
    [ObservableProperty] private string _projectDescription = string.Empty;
    [ObservableProperty] private string _referenceDefinitionPath = string.Empty;
    [ObservableProperty] private string _userDraftPath = string.Empty;
    [ObservableProperty] private string _activeSnapshotPath = string.Empty;
    [ObservableProperty] private string _compileTargetDescription = "Memory only — immutable plan; Apply / Activate installs it into the deterministic runtime.";
    [ObservableProperty] private string _portableProjectName = "My Chiller Plant";
    [ObservableProperty] private string _portableProjectDescription = "Portable system integration project";
    /// <summary>
    /// Setting the portable project path also raises PropertyChanged for ModuleProjectFileName, so
    /// anything bound to that name refreshes whenever the path changes.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ModuleProjectFileName))] private string _portableProjectPath = "Not saved";
    [ObservableProperty] private string _portableProjectStatus = "Create or open a .quavodor project.";
    [ObservableProperty] private string _portableProjectStatusBrush = "#607D8B";
    [ObservableProperty] private string _migrationNotice = string.Empty;
    [ObservableProperty] private bool _isWaterLoopProject = true;
    [ObservableProperty] private bool _isEditMode = true;
    [ObservableProperty] private bool _canEngineerIntegration = true;
    [ObservableProperty] private string _workspaceModeTitle = "EDIT MODE · draft changes do not affect the running system";
    [ObservableProperty] private string _workspaceModeBrush = "#ED6C02";
    [ObservableProperty] private string _pathHighlightStatus = "Active runtime paths are shown in purple.";
    [ObservableProperty] private double _canvasWidth = 1180d;
    [ObservableProperty] private double _canvasHeight = 700d;
    [ObservableProperty] private double _canvasScale = 1d;
    [ObservableProperty] private string _selectedConstantEditorTitle = "Constant value";
    [ObservableProperty] private string _selectedConstantValueText = string.Empty;
    [ObservableProperty] private string _selectedConstantUnitLabel = string.Empty;
    [ObservableProperty] private string _selectedConstantEditorHint = string.Empty;
    [ObservableProperty] private string _selectedOverrideValueText = string.Empty;
    [ObservableProperty] private string _selectedOverrideUnitLabel = string.Empty;
    [ObservableProperty] private string _selectedOverrideStatus = string.Empty;
    [ObservableProperty] private bool _isFlashTankEconomizerPanelExpanded = true;
    /// <summary>
    /// Starts at one circuit, matching the smallest entry in CircuitNumberOptions.
    /// </summary>
    [ObservableProperty] private int _configuredCircuitCount = 1;
    [ObservableProperty] private string _plantConfigurationStatus = "Topology follows the Live System compressor configuration.";
    [ObservableProperty] private string _plantConfigurationStatusBrush = "#607D8B";
    [ObservableProperty] private bool _hasVisibleLogicNodes = true;
    [ObservableProperty] private string _logicViewEmptyMessage = "This module has no generated graph nodes yet.";
    [ObservableProperty] private string _enableControllerAddress = "";
    [ObservableProperty] private string _enableControllerPort = "502";
    [ObservableProperty] private string _enableControllerUnit = "1";
    [ObservableProperty] private string _enableHoldingRegister = "40001";

    public SystemDesignEditorViewModel SystemDesignEditor { get; } = new();
    /// <summary>
    /// Holds INotifyPropertyChanged sources the design depends on, kept together in one list.
    /// </summary>
    private readonly List<INotifyPropertyChanged> _designDependencySources = new();
    private string _replayReportPath = "";
    private string _runComparisonReportPath = "";

    /// <summary>
    /// The service, block library and topology service are required, and passing null for any of
    /// them throws ArgumentNullException before the object is usable. Every other dependency may be
    /// null, and each of those either gets a default or is only used behind a null check.
    /// </summary>
    public VisualIntegrationDesignerViewModel(VisualIntegrationGraphService service,
        ReusableBlockLibrary blockLibrary,
        SystemIntegrationProjectPackageService? projectPackages,
        PlantIntegrationTopologyService topologyService,
        PlantIntegrationGraphComposer? graphComposer = null,
        SystemPointRegistry? pointRegistry = null,
        PlantProgramService? plantProgram = null,
        PlantControlQualityMonitorService? controlQualityMonitor = null,
        PointConfigFunctionService? pointConfigFunctions = null,
        ISettingsService? settingsService = null,
        ILocalizationService? localizationService = null,
        ProjectWorkspacePaths? workspacePaths = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _blockLibrary = blockLibrary ?? throw new ArgumentNullException(nameof(blockLibrary));
        // The package service is optional, so the reference-test change handler is attached only
        // when a service was supplied.
        _projectPackages = projectPackages;
        if (_projectPackages != null)
        {
            _projectPackages.ReferenceTestChanged += RefreshReferenceTest;
        }
        _topologyService = topologyService ?? throw new ArgumentNullException(nameof(topologyService));
        // Falls back to a fresh composer, so graph composition always has an instance even when
        // none is injected.
        _graphComposer = graphComposer ?? new PlantIntegrationGraphComposer();
        _pointRegistry = pointRegistry;
        _plantProgram = plantProgram;
        _controlQualityMonitor = controlQualityMonitor;
        _pointConfigFunctions = pointConfigFunctions;
        _settingsService = settingsService;
        // The default workspace paths are built from the settings service, which may itself be
        // null at this point.
        _workspacePaths = workspacePaths ?? new ProjectWorkspacePaths(settingsService);
        _localizationService = localizationService;
        // The handler is an inline lambda, so language changes always re-run RefreshLocalizedText
        // for as long as the localization service raises the event.
        if (_localizationService != null)
            _localizationService.LanguageChanged += (_, _) => RefreshLocalizedText();
        if (_pointConfigFunctions != null)
            _pointConfigFunctions.FunctionsChanged += OnPointConfigFunctionsChanged;
        // The four project choices are fixed and added in this order, which is the order a bound
        // list shows them.
        ProjectOptions.Add(new("water-loop", "Mixed-capacity water loop", "One to eight independently rated compressor contributions and the common TI-2 response."));
        ProjectOptions.Add(new("pump-interlock", "Pump enable + proof", "Simulation-time On Delay and named flow-proof output."));
        ProjectOptions.Add(new("complete-chiller-plant", "Complete chiller plant", "Chiller enable, isolation valve, evaporator pump proof, cooling, measured flow, TI-2 response, and refrigerant level."));
        ProjectOptions.Add(new("advanced-raw", "Advanced raw Modbus", "Explicit register images, bit operations, codecs, byte/word order, and protected raw output."));
        // Groups block definitions by family and sorts the groups by family key, giving one entry
        // per family. For example, a family with definitions A and B yields the humanized family
        // name, the text "A, B" and the HVAC example of the first definition.
        foreach (var family in _blockLibrary.Definitions.GroupBy(item => item.Family).OrderBy(group => group.Key))
        {
            BlockFamilies.Add(new VisualBlockFamilyItem(SystemPointDisplayFormatter.Humanize(family.Key.ToString()),
                string.Join(", ", family.Select(item => item.DisplayName)),
                family.First().HvacExample));
        }
        // Range(1, 8) yields 1 through 8, the allowed circuit numbers.
        foreach (int circuit in Enumerable.Range(1, 8))
            CircuitNumberOptions.Add(circuit);
        EconomizerAssignmentOptions.Add(new("None", "Not used"));
        EconomizerAssignmentOptions.Add(new("HeatExchanger", "Heat exchanger"));
        // "None" and "HeatExchanger" always come first. Then each installed slot adds one
        // flash-tank entry whose label is "Flash tank " followed by the slot name.
        foreach (string assignment in PlantEconomizerSlots.Installed)
            EconomizerAssignmentOptions.Add(new(assignment, "Flash tank " + assignment));
        foreach (string type in PlantMainLiquidPathTypes.All)
            MainLiquidPathOptions.Add(new(type, PlantMainLiquidPathTypes.DisplayName(type)));
        foreach (string type in PlantInterstageSourceTypes.All)
            InterstageSourceOptions.Add(new(type, PlantInterstageSourceTypes.DisplayName(type)));
        foreach (string location in PlantRefrigerantLevelLocations.All)
            RefrigerantLevelLocationOptions.Add(new(location, PlantRefrigerantLevelLocations.DisplayName(location)));
        foreach (string mode in PlantRefrigerantVesselModelModes.All)
            RefrigerantVesselModelModeOptions.Add(new(mode, PlantRefrigerantVesselModelModes.DisplayName(mode)));
        // Economizer types are plain strings, so the same text serves as both value and label.
        foreach (string type in PlantEconomizerTypes.CircuitTypes) EconomizerTypeOptions.Add(type);
        foreach (string type in PlantPressureReliefTypes.All)
            PressureReliefTypeOptions.Add(new(type, PlantPressureReliefTypes.DisplayName(type)));
        PressureReliefCommandModeOptions.Add(new("External", "External"));
        PressureReliefCommandModeOptions.Add(new("AutomaticPressureRatio", "Automatic pressure ratio"));
        PressureReliefCommandModeOptions.Add(new("Combined", "Combined"));
        // Each mode carries a value, a label and a description of the water-confirmation signals
        // it publishes.
        WaterConfirmationModeOptions.Add(new("Disabled", "Not installed", "Do not generate water-confirmation I/O or proof logic."));
        WaterConfirmationModeOptions.Add(new("DigitalSwitch", "Digital switch", "Publish a delayed DI water-flow switch."));
        WaterConfirmationModeOptions.Add(new("AnalogFlow", "Analog flow", "Publish AI flow and prove it against the configured minimum."));
        WaterConfirmationModeOptions.Add(new("Combined", "DI + AI combined", "Publish both signals and require valid analog flow for Water Ready."));
        // These three calls come last, once every dependency field and option list above has been
        // set.
        LoadPlantConfiguration(_topologyService.Current);
        RebuildLogicViews();
        Refresh(false);
    }

    /// <summary>
    /// The result has three cases. When no function service is present or nothing is loaded, the
    /// "none" text is shown, because a null service makes the IsLoaded comparison false. A project
    /// source shows the count and the project file name, and any other loaded source shows the
    /// count and the XML file name. Only the file name is shown, never the full path.
    /// </summary>
    public string PointConfigReadinessText => _pointConfigFunctions?.IsLoaded == true
        ? _pointConfigFunctions.SourceKind == PointConfigSourceKind.Project
            ? LocalizationResourceHelper.Format(
                "Io_Functions_ProjectSource",
                "{0} I/O functions loaded from project: {1}",
                _pointConfigFunctions.FunctionCount,
                Path.GetFileName(_pointConfigFunctions.LoadedProjectPath))
            : LocalizationResourceHelper.Format(
                "Io_Functions_FileSource",
                "{0} I/O functions loaded from XML: {1}",
                _pointConfigFunctions.FunctionCount,
                Path.GetFileName(_pointConfigFunctions.LoadedFilePath))
        : LocalizationResourceHelper.GetString("Io_Functions_None", "No I/O functions loaded");

    /// <summary>
    /// Green when I/O functions are loaded, orange otherwise, using the same loaded test as the
    /// readiness text.
    /// </summary>
    public string PointConfigReadinessBrush => _pointConfigFunctions?.IsLoaded == true
        ? "#2E7D32" : "#ED6C02";

    /// <summary>
    /// Lists each model/refrigerant/behaviour combination once, ignoring letter case. For example,
    /// two compressors with the same model, refrigerant and mode give "2 compressor(s) · " followed
    /// by a single combination. These are plain getters, so bound views see new values only when a
    /// change is raised for their names.
    /// </summary>
    public string CompressorReadinessText => PlantCompressors.Count == 0
        ? "No compressors selected"
        : $"{PlantCompressors.Count} compressor(s) · " +
          string.Join(", ", PlantCompressors.Select(item => $"{item.Model}/{item.Refrigerant}/{item.BehaviorMode}").Distinct(StringComparer.OrdinalIgnoreCase));
    public string CompressorReadinessBrush => PlantCompressors.Count == 0 ? "#ED6C02" : "#2E7D32";
    /// <summary>
    /// Each condenser flag is true only for its exact condenser type, so any other selected type
    /// makes both flags false.
    /// </summary>
    public bool IsAirCooledCondenser => SelectedCondenserType == PlantCondenserType.AirCooled;
    public bool IsWaterCooledCondenser => SelectedCondenserType == PlantCondenserType.WaterCooled;
    /// <summary>
    /// Shows circuit economizers for water-cooled condensers, when any compressor has a flash-tank
    /// assignment, or when any circuit economizer has the exact type "FlashTank". The type check is
    /// case-sensitive.
    /// </summary>
    public bool ShowCircuitEconomizers
        => IsWaterCooledCondenser ||
           PlantCompressors.Any(item => IsFlashTankAssignment(item.EconomizerAssignment)) ||
           PlantCircuits.SelectMany(item => item.Economizers).Any(item => item.Type == "FlashTank");
    public bool ShowFanBankConfiguration => IsAirCooledCondenser;
    public bool ShowCoolingTowerConfiguration => IsWaterCooledCondenser;
    /// <summary>
    /// Air-cooled plants always show the section. Other plants show it only while confirmation
    /// entries exist, so entries that are already configured stay visible.
    /// </summary>
    public bool ShowAggregateConfirmationConfiguration => IsAirCooledCondenser || AggregateConfirmations.Count > 0;
}
