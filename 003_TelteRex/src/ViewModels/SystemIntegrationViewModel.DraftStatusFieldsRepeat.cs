/*
 * Holds the state the system-integration view binds to: the current selections, search and filter
 * choices, point and signal counts, and the status text for each draft. The CommunityToolkit
 * source generator turns each field marked [ObservableProperty] into a public property that raises
 * change notifications. Each draft area (protocol, equipment binding, equipment management) keeps
 * three parts: a status string, a colour string for that status, and a dirty flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    [ObservableProperty] private CommunicationSetupIssue? _selectedCommunicationIssue;

    [ObservableProperty]
    private EquipmentDeviceDraftItem? _selectedEquipmentDevice;

    [ObservableProperty] private bool _isEquipmentBulkEditing;

    /// <summary>
    /// The draft-status section starts expanded.
    /// </summary>
    [ObservableProperty] private bool _isEquipmentDraftStatusExpanded = true;

    /// <summary>
    /// The null! initialiser only silences the nullability warning, so this must be assigned before
    /// the generated property is read.
    /// </summary>
    [ObservableProperty] private PlantCompositionViewModel _plantComposition = null!;

    [ObservableProperty] private string _editingPlantMachine = DefaultPlantMachine;

    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// The category, quality and source filters all start at AllFilter, so nothing is filtered out
    /// at first.
    /// </summary>
    [ObservableProperty] private string _selectedCategory = AllFilter;

    [ObservableProperty] private string _selectedQuality = AllFilter;

    [ObservableProperty] private string _selectedSource = AllFilter;

    [ObservableProperty]
    private SystemPointDisplayUnitSystem _selectedUnitSystem = SystemPointDisplayUnitSystem.Engineering;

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

    /// <summary>
    /// The protocol draft status starts as a not-yet-checked message, paired with the neutral hex
    /// colour in the next field.
    /// </summary>
    [ObservableProperty] private string _protocolDraftStatus = "协议点位：未检测";

    [ObservableProperty] private string _protocolDraftStatusBrush = "#64748B";

    /// <summary>
    /// Starts false, so the protocol draft is not marked as changed until something sets it.
    /// </summary>
    [ObservableProperty] private bool _protocolDraftIsDirty;

    [ObservableProperty] private string _moduleEnableReadback = "只读";

    [ObservableProperty] private string _equipmentBindingDraftStatus = "模拟设备绑定：未检测";

    [ObservableProperty] private string _equipmentBindingDraftStatusBrush = "#64748B";

    [ObservableProperty] private bool _equipmentBindingDraftIsDirty;

    [ObservableProperty] private string _equipmentManagementDraftStatus = "连接/共享设备编辑：未检测";

    [ObservableProperty] private string _equipmentManagementDraftStatusBrush = "#64748B";

    [ObservableProperty] private bool _equipmentManagementDraftIsDirty;

    /// <summary>
    /// The connection and device draft counts both start at zero.
    /// </summary>
    [ObservableProperty] private int _equipmentConnectionDraftCount;

    [ObservableProperty] private int _equipmentDeviceDraftCount;
}
