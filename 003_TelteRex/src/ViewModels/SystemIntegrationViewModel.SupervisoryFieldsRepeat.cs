/*
 * Declares the view model's observable state. Each private field marked [ObservableProperty] is
 * turned by the CommunityToolkit.Mvvm source generator into a public property that raises
 * property-change notifications, so bound views update when other parts of the class assign these
 * values. The class must stay partial for the generated members to join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// The generated property name drops the leading underscore and capitalizes the next letter, so
    /// this field is used as EquipmentMembershipDraftCount. Writing to the field directly skips the
    /// notification.
    /// </summary>
    [ObservableProperty]
    private int _equipmentMembershipDraftCount;

    [ObservableProperty]
    private int _equipmentHostedEndpointDraftCount;

    [ObservableProperty]
    private int _equipmentManagementIssueCount;

    [ObservableProperty]
    private int _compatibilityAliasReadyCount;

    [ObservableProperty]
    private int _compatibilityAliasCoveredCount;

    [ObservableProperty]
    private int _legacyRouteCurrentCount;

    [ObservableProperty]
    private int _legacyRouteConvertedCount;

    [ObservableProperty]
    private int _legacyRouteRetainedCount;

    [ObservableProperty]
    private int _legacyRouteUnresolvedCount;

    /// <summary>
    /// The generated setter raises change events only when the new value differs from the current
    /// one, so assigning the same flag again does not refresh bindings.
    /// </summary>
    [ObservableProperty]
    private bool _legacyRouteMigrationComplete;

    [ObservableProperty]
    private string _lastRefreshText;

    [ObservableProperty]
    private double _lastRefreshDurationMilliseconds;

    [ObservableProperty]
    private double _maximumRefreshDurationMilliseconds;

    [ObservableProperty]
    private string _activeTreeFilter;

    [ObservableProperty]
    private string _waterLoopStatus;

    [ObservableProperty]
    private string _waterLoopThermalResult;

    [ObservableProperty]
    private string _waterLoopExplanation;

    /// <summary>
    /// The generator also emits partial OnWorkspaceIndexChanging and OnWorkspaceIndexChanged hooks,
    /// which the class can implement to react when this value changes.
    /// </summary>
    [ObservableProperty]
    private int _workspaceIndex;

    [ObservableProperty]
    private bool _isWorkspaceNavigationExpanded;

    [ObservableProperty]
    private bool _hasSystemIntegrationAccess;

    [ObservableProperty]
    private string _supervisorySearchText;

    [ObservableProperty]
    private string _overallSystemStatus;

    [ObservableProperty]
    private string _overallSystemHealth;

    [ObservableProperty]
    private string _overallSystemHealthBrush;

    [ObservableProperty]
    private string _runtimePerformance;

    [ObservableProperty]
    private string _activeRuntimePlan;

    [ObservableProperty]
    private int _activeAlarmCount;

    [ObservableProperty]
    private int _stalePointCount;

    [ObservableProperty]
    private int _manualOverrideCount;

    [ObservableProperty]
    private int _conflictCount;

    [ObservableProperty]
    private string _overrideTemperatureText;

    [ObservableProperty]
    private string _overrideAction;

    [ObservableProperty]
    private string _guidedActivationStatus;

    [ObservableProperty]
    private string _guidedActivationStatusBrush;
}
