/*
 * Holds the state of the system-integration view model as fields of a partial class. Fields marked
 * ObservableProperty become public properties through the CommunityToolkit source generator, and
 * those properties raise change notifications that the view binds to. Other fields are private:
 * injected services, lookup dictionaries, cached signatures and loading flags that the rest of the
 * class reads and writes. The readonly service and dictionary fields have no initializer, so each
 * of them has to be assigned in a constructor of this class.
 */
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;

namespace TelteRex.ViewModels;

/// <summary>
/// Supervisory workspace for the simulator system registry.
/// </summary>
public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// Workspace index for the persistent plant-composition manager.
    /// </summary>
    public const int PlantCompositionWorkspaceIndex = 11;

    /// <summary>
    /// The generator turns each underscored field into a capitalised property, so this field is
    /// exposed as SelectedProtocolEndpoint, and setting that property raises PropertyChanged only
    /// when the value actually changes.
    /// </summary>
    [ObservableProperty] private ProtocolEndpointDraftItem? _selectedProtocolEndpoint;
    [ObservableProperty] private bool _isProtocolBulkEditing;
    [ObservableProperty] private bool _isProtocolDraftStatusExpanded;
    private ListCollectionView? _protocolBrowserEndpoints;
    /// <summary>
    /// Created once with its default constructor, and since the field is readonly this same
    /// instance stays in place for the lifetime of the view model.
    /// </summary>
    private readonly ProtocolChannelDraftItem _unassignedProtocolGroup = new();
    /// <summary>
    /// Status texts here and below start as a single space rather than an empty string.
    /// </summary>
    [ObservableProperty] private string _communicationReviewStatus = " ";
    [ObservableProperty] private CommunicationSetupIssue? _selectedCommunicationIssue;
    private IReadOnlyList<CommunicationSetupIssue> _communicationSetupIssues = [];
    private bool _hasCommunicationReview;
    [ObservableProperty] private EquipmentDeviceDraftItem? _selectedEquipmentDevice;
    [ObservableProperty] private bool _isEquipmentBulkEditing;
    [ObservableProperty] private bool _isEquipmentDraftStatusExpanded;
    private ListCollectionView? _equipmentBrowserDevices;
    /// <summary>
    /// The OrdinalIgnoreCase comparer makes keys that differ only in letter case, such as "a1" and
    /// "A1", share one entry.
    /// </summary>
    private readonly Dictionary<string, int> _equipmentCircuitGroups = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Plant-wide redundancy and stage manager.
    /// </summary>
    [ObservableProperty] private PlantCompositionViewModel? _plantComposition;

    /// <summary>
    /// Declared nullable but starting as an empty string, so null and empty remain two distinct
    /// states for the property.
    /// </summary>
    [ObservableProperty] private string? _editingPlantMachine = string.Empty;
    private string? _machineEditId;
    private string? _machineEditFolder;
    private string? _previousProjectLocation;
    private string? _previousPendingLocation;
    private int _previousModuleSetupWorkspace;

    /// <summary>
    /// These three strings are the starting selections of the category, quality and source filters
    /// below.
    /// </summary>
    private const string AllCategories = "All categories";
    private const string AllQualities = "All qualities";
    private const string AllSources = "All sources";

    /// <summary>
    /// The readonly fields from here to the explorer dictionaries have no initializer, so they must
    /// be set in a constructor and cannot be replaced afterwards.
    /// </summary>
    private readonly SystemPointRegistry _registry;
    private readonly ILicenseService _licenseService;
    private readonly INavigationService _navigationService;
    private readonly ILocalizationService _localizationService;
    private readonly WaterLoopIntegrationService _waterLoopIntegration;
    private readonly SystemIntegrationSupervisoryService _supervisoryService;
    private readonly SystemSignalRegistry _systemSignalRegistry;
    private readonly EquipmentBindingRuntimeService _equipmentBindingRuntime;
    private readonly ProtocolProjectionRuntimeService _protocolProjectionRuntime;
    private readonly ProtocolEndpointTransportService _protocolEndpointTransport;
    private readonly SystemIntegrationProjectPackageService _projectPackages;
    private readonly ProtocolMapProfileFileService _protocolMapProfileFiles;
    private readonly Dictionary<SystemPointId, SystemPointExplorerItem> _itemsById;
    private readonly Dictionary<SystemSignalId, SystemSignalExplorerItem> _systemItemsById;
    /// <summary>
    /// Keyed by the draft item objects and using the default equality comparer, so which entries
    /// count as the same key depends on how those types define equality.
    /// </summary>
    private readonly Dictionary<EquipmentConnectionDraftItem, string> _equipmentConnectionIdentityCache =
        new();
    private readonly Dictionary<EquipmentDeviceDraftItem, string> _equipmentDeviceIdentityCache = new();
    private IReadOnlyList<ProjectSystemObjectDefinition> _protocolSystemObjects = [];
    private IReadOnlyList<ProjectSystemSignalDefinition> _protocolSystemSignals = [];
    /// <summary>
    /// Both signatures are null until a value is first stored.
    /// </summary>
    private string? _topologySignature;
    private string? _communicationRuntimeSignature;
    /// <summary>
    /// The three tree filter fields are nullable and start as null.
    /// </summary>
    private SystemConnectionId? _treeConnectionId;
    private SystemDeviceId? _treeDeviceId;
    private SystemPointCategory? _treeCategory;
    /// <summary>
    /// The three loading flags start as false.
    /// </summary>
    private bool _loadingProtocolDraft;
    private bool _loadingEquipmentBindingDraft;
    private bool _loadingEquipmentManagementDraft;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _selectedCategory = AllCategories;
    [ObservableProperty] private string _selectedQuality = AllQualities;
    [ObservableProperty] private string _selectedSource = AllSources;
    /// <summary>
    /// The unit system starts as Engineering.
    /// </summary>
    [ObservableProperty] private SystemPointDisplayUnitSystem _selectedUnitSystem =
        SystemPointDisplayUnitSystem.Engineering;
    [ObservableProperty] private SystemPointExplorerItem? _selectedPoint;
    [ObservableProperty] private bool _showAdvancedDetails;
    [ObservableProperty] private bool _hasEngineeringTuningAccess;
    [ObservableProperty] private int _totalPointCount;
    [ObservableProperty] private int _visiblePointCount;
    [ObservableProperty] private int _totalSystemSignalCount;
    [ObservableProperty] private int _visibleSystemSignalCount;
    [ObservableProperty] private int _totalProtocolChannelCount;
    [ObservableProperty] private int _totalProtocolEndpointImageCount;
    [ObservableProperty] private ProtocolMapProfileDraftItem? _selectedProtocolMapProfile;
    [ObservableProperty] private string _protocolDraftStatus = " ";
    [ObservableProperty] private string _protocolDraftStatusBrush = "#DCE7EC";
    [ObservableProperty] private bool _protocolDraftIsDirty;
    [ObservableProperty] private string _moduleEnableReadback = " ";
    [ObservableProperty] private string _equipmentBindingDraftStatus = " ";
    [ObservableProperty] private string _equipmentBindingDraftStatusBrush = "#DCE7EC";
    [ObservableProperty] private bool _equipmentBindingDraftIsDirty;
    [ObservableProperty] private string _equipmentManagementDraftStatus = " ";
    [ObservableProperty] private string _equipmentManagementDraftStatusBrush = "#DCE7EC";
    [ObservableProperty] private bool _equipmentManagementDraftIsDirty;
    [ObservableProperty] private int _equipmentConnectionDraftCount;
    [ObservableProperty] private int _equipmentDeviceDraftCount;
    [ObservableProperty] private int _equipmentMembershipDraftCount;
    [ObservableProperty] private int _equipmentHostedEndpointDraftCount;
    [ObservableProperty] private int _equipmentManagementIssueCount;
    [ObservableProperty] private int _compatibilityAliasReadyCount;
    [ObservableProperty] private int _compatibilityAliasCoveredCount;
    [ObservableProperty] private int _legacyRouteCurrentCount;
    [ObservableProperty] private int _legacyRouteConvertedCount;
    [ObservableProperty] private int _legacyRouteRetainedCount;
    [ObservableProperty] private int _legacyRouteUnresolvedCount;
    [ObservableProperty] private bool _legacyRouteMigrationComplete;
    [ObservableProperty] private string _lastRefreshText = "Not refreshed";
    /// <summary>
    /// Both refresh durations are doubles that start at 0 until a value is stored.
    /// </summary>
    [ObservableProperty] private double _lastRefreshDurationMilliseconds;
    [ObservableProperty] private double _maximumRefreshDurationMilliseconds;
    /// <summary>
    /// The tree filter text starts as "All tree items".
    /// </summary>
    [ObservableProperty] private string _activeTreeFilter = "All tree items";
    [ObservableProperty] private string _waterLoopStatus = "Preview only. No chiller, compressor, or control logic is driven.";
    [ObservableProperty] private string _waterLoopThermalResult = "Awaiting preview.";
    [ObservableProperty] private string _waterLoopExplanation = "Preview a water-loop scenario to show its intended results. Nothing is changed until it is accepted.";
    /// <summary>
    /// The index starts at 0, which is different from ModularWorkspaceIndex (9) and from
    /// PlantCompositionWorkspaceIndex (11).
    /// </summary>
    [ObservableProperty] private int _workspaceIndex;
    [ObservableProperty] private bool _isWorkspaceNavigationExpanded = true;
    [ObservableProperty] private bool _hasSystemIntegrationAccess;
    [ObservableProperty] private string _supervisorySearchText = string.Empty;
    [ObservableProperty] private string _overallSystemStatus = "Awaiting runtime";
    /// <summary>
    /// Health starts as "Critical" and runtime status as "Awaiting runtime". Both are plain
    /// strings, as are the brush values, which are hex colour text.
    /// </summary>
    [ObservableProperty] private string _overallSystemHealth = "Critical";
    [ObservableProperty] private string _overallSystemHealthBrush = "#DC2626";
    [ObservableProperty] private string _runtimePerformance = "Uninitialized";
    [ObservableProperty] private string _activeRuntimePlan = "Fallback";
    [ObservableProperty] private int _activeAlarmCount;
    [ObservableProperty] private int _stalePointCount;
    [ObservableProperty] private int _manualOverrideCount;
    [ObservableProperty] private int _conflictCount;
    /// <summary>
    /// The override temperature is held as text, "12.00", rather than as a number.
    /// </summary>
    [ObservableProperty] private string _overrideTemperatureText = "12.00";
    [ObservableProperty] private string _overrideAction = "Not active";
    [ObservableProperty] private string _guidedActivationStatus = "Setup not reviewed.";
    [ObservableProperty] private string _guidedActivationStatusBrush = "#B45309";
    [ObservableProperty] private string _guidedActivationRecovery = "No action required.";
    /// <summary>
    /// Setting GuidedActivationDetails also raises PropertyChanged for HasGuidedActivationDetails,
    /// so any binding to that property reads its value again.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGuidedActivationDetails))]
    private string _guidedActivationDetails = string.Empty;
    /// <summary>
    /// Likewise, each change to this flag also raises a notification for
    /// GuidedCommunicationReviewBrush.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GuidedCommunicationReviewBrush))]
    private bool _guidedTransportActivationFailed;
    [ObservableProperty] private bool _guidedActivationFailed;
    /// <summary>
    /// Starts as an empty collection instead of null.
    /// </summary>
    private IReadOnlyList<SupervisorySearchEntry> _supervisorySearchEntries = [];
    [ObservableProperty] private bool _isWorkspaceHeaderExpanded;

    /// <summary>
    /// Workspace index for the modular signal editor.
    /// </summary>
    public const int ModularWorkspaceIndex = 9;

    /// <summary>
    /// The modular workspace stays null until an instance is assigned.
    /// </summary>
    [ObservableProperty] private ModularSignalWorkspaceViewModel? _modularWorkspace;
    [ObservableProperty] private bool _isEquipmentAdvancedExpanded;
    [ObservableProperty] private bool _isProtocolProfileDetailsExpanded;
}
