/*
 * Holds the bindable state of a modular signal workspace. The CommunityToolkit MVVM source
 * generator turns each private field below into a public property named without the underscore and
 * with a capital first letter. A generated setter compares the old and new values with the default
 * equality comparer. It raises PropertyChanging and PropertyChanged only when they differ, so
 * bound views refresh only on real changes. The class must stay partial so the generated members
 * can join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Generates CapacityDensity; its type is string, so whatever text is bound here is stored
    /// exactly as given.
    /// </summary>
    [ObservableProperty]
    private string _capacityDensity;

    [ObservableProperty]
    private string _capacityMaximumAge;

    [ObservableProperty]
    private string _capacityTopologyReadout;

    [ObservableProperty]
    private string _testChannelStatus;

    /// <summary>
    /// These selection fields are nullable, so their generated properties accept null; change
    /// detection uses the referenced type's own Equals.
    /// </summary>
    [ObservableProperty]
    private ModularCompressorPoint? _selectedCompressorCommand;

    [ObservableProperty]
    private ModularCompressorPoint? _selectedCompressorFeedback;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedCompressorCommandSource;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedCompressorFeedbackTarget;

    [ObservableProperty]
    private ModularCompressorConnection? _selectedCompressorConnection;

    [ObservableProperty]
    private ModularCoolingTowerDefinition? _selectedCoolingTower;

    [ObservableProperty]
    private ModularWaterChoice? _selectedTowerReturn;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedTowerSource;

    [ObservableProperty]
    private string _selectedTowerInput;

    [ObservableProperty]
    private string _towerConductance;

    [ObservableProperty]
    private string _towerMaximumRejection;

    [ObservableProperty]
    private string _towerApproach;

    [ObservableProperty]
    private string _towerNewWetBulb;

    [ObservableProperty]
    private string _towerTestInputValue;

    [ObservableProperty]
    private string _towerConnectionStatus;

    [ObservableProperty]
    private ProjectPlantModuleDefinition? _selectedModule;

    [ObservableProperty]
    private ProjectIoInstanceDefinition? _selectedIo;

    [ObservableProperty]
    private ModularPortChoice? _selectedInput;

    [ObservableProperty]
    private ModularPortChoice? _selectedOutput;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedSource;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedFeedback;

    [ObservableProperty]
    private ModularPointRow? _selectedPoint;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedTestInput;

    [ObservableProperty]
    private string _pointUnit;

    [ObservableProperty]
    private string _pointWriter;

    [ObservableProperty]
    private string _pointMaxAge;

    /// <summary>
    /// Enum-typed fields hold the enum's zero value until they are assigned.
    /// </summary>
    [ObservableProperty]
    private ProjectIoPointRole _pointRole;

    [ObservableProperty]
    private ProjectIoInterfaceKind _newIoKind;

    /// <summary>
    /// Assigning an equal ProjectName string again raises no change notifications.
    /// </summary>
    [ObservableProperty]
    private string _projectName;
}
