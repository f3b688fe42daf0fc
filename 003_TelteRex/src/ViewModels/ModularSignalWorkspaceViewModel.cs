/*
 * Holds the bindable selection and editing state of a modular signal workspace. Each field marked
 * ObservableProperty gets a public property from the CommunityToolkit.Mvvm toolkit that raises
 * PropertyChanged on ObservableObject, so views can bind to it. Unmarked private fields hold
 * internal state that stays off the binding surface: nullable Guid markers, bool refresh flags, a
 * confirmation delegate, trend and topology references and a DispatcherTimer. The class is sealed
 * and partial, so the toolkit's property members join this declaration.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit turns _selectedScenarioPoint into a SelectedScenarioPoint property. Its setter
    /// compares the new value with EqualityComparer default equality and raises no notification
    /// when they match, so assigning the same reference twice notifies once. It also declares
    /// partial OnSelectedScenarioPointChanging and OnSelectedScenarioPointChanged hooks that other
    /// parts of the partial class may implement.
    /// </summary>
    [ObservableProperty] private ScopedIoPointSource? _selectedScenarioPoint;
    [ObservableProperty] private ModularLocalStimulusRow? _selectedScenarioRow;
    [ObservableProperty] private ModularBehaviorRunChoice? _selectedBehaviorCompressor;
    /// <summary>
    /// Value-type properties start at their defaults until assigned: BehaviorDemand is 0.0 and the
    /// bool flags are false.
    /// </summary>
    [ObservableProperty] private double _behaviorDemand;
    [ObservableProperty] private bool _behaviorInterlock;
    [ObservableProperty] private bool _behaviorFault;
    /// <summary>
    /// Null until assigned, so code reading it must handle the no-value case; the same holds for
    /// the other Guid? fields below.
    /// </summary>
    private Guid? _behaviorGeneration;

    private Guid? _testGeneration;
    private ScopedIoAdapterSnapshot? _selectedTestChannel;
    [ObservableProperty] private ModularCompressorPoint? _selectedCompressorCommand;
    [ObservableProperty] private ModularCompressorPoint? _selectedCompressorFeedback;
    [ObservableProperty] private ScopedIoPointSource? _selectedCompressorCommandSource;
    [ObservableProperty] private ScopedIoPointSource? _selectedCompressorFeedbackTarget;
    [ObservableProperty] private ModularCompressorConnection? _selectedCompressorConnection;
    [ObservableProperty] private ModularCoolingTowerDefinition? _selectedCoolingTower;
    [ObservableProperty] private ModularWaterChoice? _selectedTowerReturn;
    [ObservableProperty] private ScopedIoPointSource? _selectedTowerSource;

    /// <summary>
    /// Private flags with no ObservableProperty, so changing them raises no PropertyChanged; all
    /// start false.
    /// </summary>
    private bool _refreshing;
    private bool _hasUserEdits;
    /// <summary>
    /// Being readonly, it can be assigned only in a field initializer or a constructor and stays
    /// fixed for the object's lifetime.
    /// </summary>
    private readonly Func<bool> _confirmDiscard;

    [ObservableProperty] private ProjectPlantModuleDefinition? _selectedModule;
    [ObservableProperty] private ProjectIoInstanceDefinition? _selectedIo;
    [ObservableProperty] private ModularPortChoice? _selectedInput;
    [ObservableProperty] private ModularPortChoice? _selectedOutput;
    [ObservableProperty] private ScopedIoPointSource? _selectedSource;
    [ObservableProperty] private ScopedIoPointSource? _selectedFeedback;
    [ObservableProperty] private ModularPointRow? _selectedPoint;
    [ObservableProperty] private ScopedIoPointSource? _selectedTestInput;
    /// <summary>
    /// Enum-typed properties start at the enum member whose underlying value is zero.
    /// </summary>
    [ObservableProperty] private ProjectIoPointRole _pointRole;
    [ObservableProperty] private ProjectIoInterfaceKind _newIoKind;
    [ObservableProperty] private SystemPointQuality _testQuality;
    [ObservableProperty] private bool _showAllChannelAssignments;
    [ObservableProperty] private ModularEquipmentChoice? _selectedModuleEquipment;
    [ObservableProperty] private ModularEndpointTarget? _selectedEndpointTarget;
    [ObservableProperty] private ModularChannelChoice? _selectedModuleChannel;
    [ObservableProperty] private ModularEndpointChoice? _selectedModuleEndpoint;
    [ObservableProperty] private ProtocolChannelMode _moduleChannelMode;
    private bool _refreshingRoutes;
    [ObservableProperty] private ScopedIoPointSource? _selectedRouteSource;
    [ObservableProperty] private ScopedIoPointSource? _selectedRouteTarget;
    [ObservableProperty] private ScopedIoSignalRoute? _selectedIoRoute;
    [ObservableProperty] private bool _invertIoRoute;
    /// <summary>
    /// A const value is copied into every assembly that references it at build time, so changing it
    /// needs those assemblies rebuilt to see the new number.
    /// </summary>
    public const int ReadinessTabIndex = 18;
    private ModularOperationReadiness? _readiness;
    private Guid? _applicationGeneration;
    private Guid? _manualGeneration;
    private bool _refreshingManual;
    [ObservableProperty] private ScopedIoPointSource? _selectedManualOutput;
    [ObservableProperty] private bool _manualDigitalValue;
    /// <summary>
    /// Nullable, so no timer exists until one is created; a WPF DispatcherTimer raises Tick on its
    /// dispatcher's thread.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _nativeTimer;
    [ObservableProperty] private ModularChannelChoice? _selectedNativeChannel;
    /// <summary>
    /// Starts as Parity.None, the zero value of the System.IO.Ports enum.
    /// </summary>
    [ObservableProperty] private System.IO.Ports.Parity _nativeParity;
    [ObservableProperty] private bool _isApplicationPlant;
    [ObservableProperty] private bool _compactOperatorView;
    [ObservableProperty] private bool _localScenario;
    [ObservableProperty] private ModularOperatingModule? _selectedLocalModule;
    private Guid? _operatorGeneration;
    /// <summary>
    /// NotifyCanExecuteChangedFor makes each change of SelectedParallelSupply also raise
    /// CanExecuteChanged on ConvertToParallelWaterCommand, so bound controls re-query whether that
    /// command can run.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConvertToParallelWaterCommand))]
    private ModularWaterChoice? _selectedParallelSupply;
    [ObservableProperty] private ModularParallelWaterDefinition? _selectedParallelManifold;
    [ObservableProperty] private ModularParallelBranchChoice? _selectedParallelBranch;
    [ObservableProperty] private int _selectedWorkspaceTab;
    [ObservableProperty] private ModularPumpDefinition? _selectedPump;
    [ObservableProperty] private ModularFlowProofDefinition? _selectedFlowProof;
    [ObservableProperty] private ScopedIoPointSource? _selectedPumpSource;
    [ObservableProperty] private ScopedIoPointSource? _selectedPumpFaultSource;

    private ModularRunCapture? _trendCapture;
    private ProjectPlantProgramDefinition? _capacityTopologyProgram;
    private bool _refreshingTrends;
    [ObservableProperty] private int _operatingTabIndex;
    [ObservableProperty] private string? _selectedTrendUnit;
    [ObservableProperty] private ModularRunSignal? _primaryTrend;
    [ObservableProperty] private ModularRunSignal? _comparisonTrend;
    /// <summary>
    /// The four trend time values start at 0.0 seconds until assigned.
    /// </summary>
    [ObservableProperty] private double _trendFirstSeconds;
    [ObservableProperty] private double _trendLastSeconds;
    [ObservableProperty] private double _trendEndSeconds;
    [ObservableProperty] private double _trendCursorSeconds;
    [ObservableProperty] private ModularTrendView _trendView;
    [ObservableProperty] private bool _canExportRunEvidence;
    [ObservableProperty] private ModularWaterChoice? _selectedWaterSource;
    [ObservableProperty] private ModularWaterChoice? _selectedWaterTarget;
    [ObservableProperty] private ModularWaterRoute? _selectedWaterRoute;
    [ObservableProperty] private ModularWaterFixture? _selectedWaterFixture;
    [ObservableProperty] private bool _reverseCondenserOrder;
    [ObservableProperty] private ModularWaterInventoryDefinition? _selectedWaterInventory;
    [ObservableProperty] private ModularWaterLoopDefinition? _selectedWaterLoop;
    [ObservableProperty] private ModularWaterValveDefinition? _selectedWaterValve;
    [ObservableProperty] private ScopedIoPointSource? _selectedValveOpenSource;
    [ObservableProperty] private ScopedIoPointSource? _selectedValveStuckSource;
    [ObservableProperty] private bool _valveTestStuck;
    /// <summary>
    /// Starts false, like every other bool property here, until a binding or code sets it.
    /// </summary>
    [ObservableProperty] private bool _showAllConfigurationTools;
}
