/*
 * Holds the bindable state of the modular signal workspace view model, in three kinds. Get-only
 * observable collections back the lists the view shows. CommunityToolkit [ObservableProperty]
 * fields produce generated properties that raise change notifications. Fixed arrays supply picker
 * choices. A few plain fields hold data without notifying anyone. Most numeric entries are stored
 * as text, so the view binds raw input. The constructor picks or creates the service session, asks
 * it for an example when the draft has no modules, and then refreshes draft state before runtime
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Get-only and created once per instance, so a view bound to it keeps the same instance for
    /// the life of the view model. Update it by adding, removing or clearing items, never by
    /// replacing it. This holds for every ObservableCollection property in this class.
    /// </summary>
    public ObservableCollection<ModularAssemblyRow> AssemblyInstances { get; } = [];
    public ObservableCollection<ScopedIoPointSource> LocalScenarioChoices { get; } = [];
    public ObservableCollection<ModularLocalStimulusRow> LocalScenarioRows { get; } = [];
    /// <summary>
    /// The toolkit generates a public ScenarioValue property from this field, and that property
    /// raises PropertyChanged when it changes. Assign the generated property, not the field,
    /// because writing _scenarioValue directly notifies no binding. The same applies to every
    /// [ObservableProperty] field here.
    /// </summary>
    [ObservableProperty] private string _scenarioValue = "0";
    [ObservableProperty] private string _assemblyName = "Water-cooled chiller";
    [ObservableProperty] private string _assemblyInstanceName = "Chiller A";
    [ObservableProperty] private string _assemblySummary = "";
    public ObservableCollection<ModularBehaviorRunChoice> BehaviorCompressors { get; } = [];
    public ObservableCollection<ModularBehaviorValueRow> BehaviorValues { get; } = [];
    [ObservableProperty] private string _behaviorAssetStatus = "No compressor selected.";
    [ObservableProperty] private string _behaviorState = "No behavior test active.";
    [ObservableProperty] private string _behaviorOutputSummary = "No sampled RPM or electrical power.";
    /// <summary>
    /// Unlike most entries here, this is a bool rather than text, and it starts as true.
    /// </summary>
    [ObservableProperty] private bool _behaviorPowerAvailable = true;
    /// <summary>
    /// Kept as text like the other numeric entries. Any number must be parsed from it before use,
    /// and input that fails to parse stays a string here.
    /// </summary>
    [ObservableProperty] private string _behaviorSupplyVoltage = "480";
    [ObservableProperty] private string _capacityFluidId = "water";
    [ObservableProperty] private string _capacityFluidDescription = "";
    [ObservableProperty] private string _capacityHeatCapacity = "";
    [ObservableProperty] private string _capacityDensity = "";
    [ObservableProperty] private string _capacityMaximumAge = "2";
    [ObservableProperty] private string _capacityTopologyReadout = "No recorded water-capacity sample.";
    /// <summary>
    /// A plain field, not observable, so replacing this list raises no change notification.
    /// Anything shown from it must be updated explicitly. It starts empty, so it isn't null after
    /// construction.
    /// </summary>
    private IReadOnlyList<ScopedIoAdapterSnapshot> _testChannels = [];
    [ObservableProperty] private string _testChannelStatus = "No test input channel selected.";

    public ObservableCollection<ModularCompressorPoint> CompressorCommands { get; } = [];
    public ObservableCollection<ModularCompressorPoint> CompressorFeedback { get; } = [];
    public ObservableCollection<ScopedIoPointSource> CompressorCommandSources { get; } = [];
    public ObservableCollection<ScopedIoPointSource> CompressorFeedbackTargets { get; } = [];
    public ObservableCollection<ModularCompressorConnection> CompressorConnections { get; } = [];
    public ObservableCollection<ModularCoolingTowerDefinition> CoolingTowers { get; } = [];
    public ObservableCollection<ModularWaterChoice> TowerReturns { get; } = [];
    public ObservableCollection<ScopedIoPointSource> TowerSources { get; } = [];
    public ObservableCollection<ModularCoolingTowerRow> CoolingTowerRows { get; } = [];
    [ObservableProperty] private string _selectedTowerInput = "Enabled";
    [ObservableProperty] private string _towerConductance = "";
    [ObservableProperty] private string _towerMaximumRejection = "";
    [ObservableProperty] private string _towerApproach = "";
    [ObservableProperty] private string _towerNewWetBulb = "";
    [ObservableProperty] private string _towerTestInputValue = "";
    [ObservableProperty] private string _towerConnectionStatus = "Add or select a cooling tower.";
    public ObservableCollection<ProjectPlantModuleDefinition> Modules { get; } = [];
    public ObservableCollection<ProjectIoInstanceDefinition> IoInstances { get; } = [];
    public ObservableCollection<ModularPortChoice> InputPorts { get; } = [];
    public ObservableCollection<ModularPortChoice> OutputPorts { get; } = [];
    public ObservableCollection<ScopedIoPointSource> InputSources { get; } = [];
    public ObservableCollection<ScopedIoPointSource> FeedbackTargets { get; } = [];
    public ObservableCollection<ModularPointRow> Points { get; } = [];
    public ObservableCollection<ScopedIoPointSource> TestInputs { get; } = [];
    public ObservableCollection<ModularObservationRow> Observations { get; } = [];
    /// <summary>
    /// Exactly two role choices, each pairing a ProjectIoPointRole value with the label the view
    /// displays. A role not listed here can't be picked from this array.
    /// </summary>
    public ModularRoleChoice[] PointRoles { get; } =
    [
        new(ProjectIoPointRole.ExternalObservation, "Observed input"),
        new(ProjectIoPointRole.ModelFeedback, "Model feedback")
    ];
    /// <summary>
    /// Exactly two interface kinds, each paired with its display label, in the order a picker will
    /// show them.
    /// </summary>
    public ModularInterfaceChoice[] InterfaceKinds { get; } =
    [
        new(ProjectIoInterfaceKind.PhysicalProfile, "Physical profile"),
        new(ProjectIoInterfaceKind.Virtual, "Virtual")
    ];
    /// <summary>
    /// Unit names offered as fixed strings rather than an enum. A unit that isn't in this array
    /// can't be chosen from it.
    /// </summary>
    public string[] Units { get; } = ["", "boolean", "unitless", "percent", "ratio", "psig", "degC", "deltaK", "kW", "s", "kg_s",
        "kg", "count", "rpm"];
    /// <summary>
    /// The four qualities a test input can be given, in display order.
    /// </summary>
    public SystemPointQuality[] TestQualities { get; } =
        [SystemPointQuality.Good, SystemPointQuality.Disabled, SystemPointQuality.Invalid, SystemPointQuality.Stale];
    /// <summary>
    /// Typed as nullable though it starts as an empty string, so a binding may write null back.
    /// Code reading PointUnit or PointWriter must handle both null and empty.
    /// </summary>
    [ObservableProperty] private string? _pointUnit = string.Empty;
    [ObservableProperty] private string? _pointWriter = string.Empty;
    [ObservableProperty] private string _pointMaxAge = string.Empty;
    [ObservableProperty] private string _projectName = string.Empty;
    [ObservableProperty] private string _testValue = "true";
    [ObservableProperty] private string _status = "Choose a module, review its I/O and connections, then activate a standalone signal test.";
    [ObservableProperty] private string _bindings = string.Empty;
    [ObservableProperty] private string _runtimeStatus = "No signal test is active.";
    [ObservableProperty] private string _projectStatus = string.Empty;
    [ObservableProperty] private string _ratedCoolingCapacity = "";
    [ObservableProperty] private string _energyDraftStatus = "Attach compressor behavior tables, then enter a cooling rating for each compressor.";
    public ObservableCollection<ModularEnergyRow> EnergyRows { get; } = [];
    public ObservableCollection<ModularEquipmentChoice> ModuleEquipment { get; } = [];
    public ObservableCollection<ModularEndpointTarget> EndpointTargets { get; } = [];
    public ObservableCollection<ModularChannelChoice> ModuleChannels { get; } = [];
    public ObservableCollection<ModularEndpointChoice> ModuleEndpoints { get; } = [];
    public ObservableCollection<ModularChannelChoice> VisibleModuleChannels { get; } = [];
    public ObservableCollection<ModularEndpointTarget> VisibleEndpointTargets { get; } = [];
    public ObservableCollection<ModularEndpointChoice> VisibleModuleEndpoints { get; } = [];
    [ObservableProperty] private string _selectedModuleChannelSummary = "";
    [ObservableProperty] private string _channelScopeSummary = "";
    /// <summary>
    /// Enum.GetValues returns every defined ProtocolKind member, sorted by underlying value, so a
    /// new enum member appears here without editing this line.
    /// </summary>
    public ProtocolKind[] ModuleChannelProtocols { get; } = Enum.GetValues<ProtocolKind>();
    public ProtocolChannelMode[] ModuleChannelModes { get; } = Enum.GetValues<ProtocolChannelMode>();
    [ObservableProperty] private string _moduleChannelName = "New channel";
    [ObservableProperty] private ProtocolKind _moduleChannelProtocol = ProtocolKind.ModbusTcp;
    [ObservableProperty] private string _moduleEndpointUnit = "1";
    [ObservableProperty] private string _equipmentPreparationStatus = string.Empty;
    public ObservableCollection<ScopedIoPointSource> RouteSources { get; } = [];
    public ObservableCollection<ScopedIoPointSource> RouteTargets { get; } = [];
    public ObservableCollection<ScopedIoSignalRoute> IoRoutes { get; } = [];
    /// <summary>
    /// A plain text field with no change notification. Setting it updates no view by itself.
    /// </summary>
    private string _startedMode = "";
    [ObservableProperty] private string _validationStage = "Not validated";
    [ObservableProperty] private string _activationStage = "Not activated";
    [ObservableProperty] private string _runStage = "Stopped";
    [ObservableProperty] private string _lifecycleMessage = "Validate the configured project, activate it, then select a run mode.";
    [ObservableProperty] private string _readinessProject = "";
    public ObservableCollection<ModularReadinessRow> ReadinessRows { get; } = [];
    /// <summary>
    /// Built once per view model from a fresh GUID in the "N" format (32 hex digits, no hyphens),
    /// so each instance gets its own owner string. Because the field is readonly, that string stays
    /// fixed for the life of the instance.
    /// </summary>
    private readonly string _manualOwner = $"workspace-operator:{Guid.NewGuid():N}";
    /// <summary>
    /// Starts empty and isn't observable. Replacing the list notifies nothing, so any display based
    /// on it must be refreshed separately.
    /// </summary>
    private IReadOnlyList<ScopedIoPointControlState> _manualStates = [];
    public ObservableCollection<ScopedIoPointSource> ManualOutputs { get; } = [];
    [ObservableProperty] private string _manualAnalogValue = "0";
    [ObservableProperty] private string _manualDetails = "Activate a signal test to inspect its outputs.";
    [ObservableProperty] private string _manualSummary = "No active output selected.";
    public ObservableCollection<ModularNativeChannelSnapshot> NativeChannelStates { get; } = [];
    /// <summary>
    /// Only the two Modbus protocols are offered here, unlike ModuleChannelProtocols, which lists
    /// every ProtocolKind member.
    /// </summary>
    public ProtocolKind[] NativeProtocols { get; } = [ProtocolKind.ModbusTcp, ProtocolKind.ModbusRtu];
    /// <summary>
    /// Every Parity member from System.IO.Ports is offered, including None.
    /// </summary>
    public Parity[] NativeParities { get; } = Enum.GetValues<Parity>();
    /// <summary>
    /// Limited to One and Two. The StopBits members None and OnePointFive are deliberately left out
    /// of this choice list.
    /// </summary>
    public StopBits[] NativeStopBitsChoices { get; } = [StopBits.One, StopBits.Two];
    public ModularNativeTemperatureCurve[] NativeTemperatureCurves { get; } = Enum.GetValues<ModularNativeTemperatureCurve>();
    /// <summary>
    /// Its default, ModbusTcp, is one of the two entries in NativeProtocols, so a picker bound to
    /// both starts on a listed choice.
    /// </summary>
    [ObservableProperty] private ProtocolKind _nativeProtocol = ProtocolKind.ModbusTcp;
    [ObservableProperty] private string _nativeAddress = "192.168.2.1";
    [ObservableProperty] private string _nativePort = "1510";
    [ObservableProperty] private string _nativeComPort = "COM13";
    [ObservableProperty] private string _nativeBaud = "19200";
    [ObservableProperty] private StopBits _nativeStopBits = StopBits.One;
    [ObservableProperty] private ModularNativeTemperatureCurve _nativeTemperatureCurve = ModularNativeTemperatureCurve.KiltechCurve0;
    [ObservableProperty] private string _nativeRoutes = "No channel selected.";
    [ObservableProperty] private string _operationStatus = "Choose a local scenario or connect your controller.";
    [ObservableProperty] private string _operationSummary = "";
    [ObservableProperty] private string _operationTitle = "Modular plant";
    [ObservableProperty] private string _operationTotals = "";
    /// <summary>
    /// Stored as a double rather than text, unlike most numeric entries in this class, so a binding
    /// to it needs no parsing.
    /// </summary>
    [ObservableProperty] private double _localModuleDemand = 60;
    public ObservableCollection<ModularOperatingModule> OperatingModules { get; } = [];
    public ObservableCollection<ModularOperatingRow> OperatingRows { get; } = [];
    public ObservableCollection<ModularWaterChoice> ParallelSupplies { get; } = [];
    public ObservableCollection<ModularParallelWaterDefinition> ParallelManifolds { get; } = [];
    public ObservableCollection<ModularParallelBranchChoice> ParallelBranches { get; } = [];
    public ObservableCollection<ModularParallelWaterRow> ParallelRows { get; } = [];
    [ObservableProperty] private string _parallelBranchWeight = "";
    [ObservableProperty] private string _parallelConnectionStatus = "Select a manifold to inspect its branch coordinates.";
    [ObservableProperty] private string _parallelShutoffPressure = "";
    [ObservableProperty] private string _parallelPumpResistance = "";
    [ObservableProperty] private string _parallelCommonResistance = "";
    [ObservableProperty] private string _parallelBranchResistances = "";
    [ObservableProperty] private string _parallelFlowModel = "";
    [ObservableProperty] private string _projectInventory = string.Empty;
    [ObservableProperty] private string _projectDescription = string.Empty;
    public ObservableCollection<ModularProjectMember> ProjectModules { get; } = [];
    public ObservableCollection<ModularPumpDefinition> Pumps { get; } = [];
    public ObservableCollection<ModularFlowProofDefinition> FlowProofs { get; } = [];
    public ObservableCollection<ScopedIoPointSource> PumpSources { get; } = [];
    public ObservableCollection<ModularPumpRow> PumpRows { get; } = [];
    [ObservableProperty] private string _pumpDesignFlow = "";
    [ObservableProperty] private string _pumpStartSeconds = "";
    [ObservableProperty] private string _pumpStopSeconds = "";
    [ObservableProperty] private string _proofMinimumFlow = "";
    [ObservableProperty] private string _proofDelaySeconds = "";
    [ObservableProperty] private string _pumpConnectionStatus = "Select a pump.";
    /// <summary>
    /// A settable delegate whose default is the method group
    /// CommunicationResourceNotification.Show. Assigning another action changes what happens to
    /// reported resource issues for any code that invokes this property. Setting it to null would
    /// break any such call, since nothing here guards against that.
    /// </summary>
    public Action<IReadOnlyList<CommunicationResourceIssue>> NotifyChannelResources { get; set; } = CommunicationResourceNotification.Show;
    [ObservableProperty] private string _channelResourceStatus = "Check local resources before connecting the controller. Run checks them again.";
    public ObservableCollection<string> TrendUnits { get; } = [];
    public ObservableCollection<ModularRunSignal> TrendSignals { get; } = [];
    public ObservableCollection<ModularRunEvent> RunEvents { get; } = [];
    /// <summary>
    /// Window lengths that TrendWindowSeconds draws from. Its default of 300 is the second entry,
    /// so a selector bound to both starts on a listed value.
    /// </summary>
    public int[] TrendWindows { get; } = [60, 300, 900, 3600];
    [ObservableProperty] private int _trendWindowSeconds = 300;
    /// <summary>
    /// Starts as true, so the state that depends on it is on before any user change.
    /// </summary>
    [ObservableProperty] private bool _followRun = true;
    [ObservableProperty] private string _runEvidenceStatus = "Activate and run a plant to record synchronized trends.";
    [ObservableProperty] private string _trendReadout = "No recorded sample.";
    public ObservableCollection<ModularWaterChoice> WaterSources { get; } = [];
    public ObservableCollection<ModularWaterChoice> WaterTargets { get; } = [];
    public ObservableCollection<ModularWaterRoute> WaterRoutes { get; } = [];
    public ObservableCollection<ModularWaterFixture> WaterFixtures { get; } = [];
    public ObservableCollection<ModularWaterRow> WaterRows { get; } = [];
    [ObservableProperty] private string _waterFixtureValue = string.Empty;
    public ObservableCollection<ModularWaterInventoryDefinition> WaterInventories { get; } = [];
    public ObservableCollection<ModularWaterStorageRow> WaterStorageRows { get; } = [];
    [ObservableProperty] private string _waterMassKg = "";
    [ObservableProperty] private string _waterInitialTemperature = "";
    [ObservableProperty] private string _waterStorageStatus = "Choose a water segment.";
    public ObservableCollection<ModularWaterLoopDefinition> WaterLoops { get; } = [];
    public ObservableCollection<ModularWaterLoopRow> WaterLoopRows { get; } = [];
    [ObservableProperty] private string _basinWaterMass = "";
    [ObservableProperty] private string _basinInitialTemperature = "";
    [ObservableProperty] private string _openLoopSupplyTemperature = "";
    public ObservableCollection<ModularWaterValveDefinition> WaterValves { get; } = [];
    public ObservableCollection<ModularValveRow> ValveRows { get; } = [];
    [ObservableProperty] private string _valveTravelSeconds = "";
    [ObservableProperty] private string _valveOpenThreshold = "";
    [ObservableProperty] private string _valveInitialPosition = "";
    [ObservableProperty] private bool _valveTestOpen = true;
    [ObservableProperty] private string _valveConnectionStatus = "Add or select an isolation valve.";
    [ObservableProperty] private string _valvePathSummary = "No valve-controlled paths.";
    /// <summary>
    /// An integer counter that starts at 1, not 0.
    /// </summary>
    [ObservableProperty] private int _workflowStep = 1;

    /// <summary>
    /// Both parameters are optional. With no session, the view model creates and uses its own
    /// ModularSignalWorkspaceService. A supplied session is used as given, so its existing draft
    /// decides whether an example is created.
    /// </summary>
    public ModularSignalWorkspaceViewModel(ModularSignalWorkspaceService? session = null, Func<bool>? confirmDiscard = null)
    {
        // Stored exactly as passed, possibly null. The constructor only keeps it and never invokes
        // it.
        _confirmDiscard = confirmDiscard;
        Session = session ?? new ModularSignalWorkspaceService();
        // CaptureDraft is called here only to read the draft program's module count. When that
        // count is zero, the session is asked to CreateExample(1). A draft with one or more
        // modules is left untouched.
        if (Session.CaptureDraft().Program.Modules.Count == 0) Session.CreateExample(1);
        // Runs after the example step, so the draft state is read as CreateExample left it. Draft
        // state is also refreshed before runtime state, in that fixed order.
        RefreshDraft();
        RefreshRuntime();
    }
}
