/*
 * Holds the bindable state of the designer view model: the selected link, lifecycle and debugger
 * status, cycle counters, inspector fields, project paths and texts, and workspace mode flags. The
 * CommunityToolkit.Mvvm source generator turns each field marked [ObservableProperty] into a
 * public property whose setter raises PropertyChanged when the value changes. Because the class is
 * partial, those generated properties join the view model's other members.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RuntimeHost;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Nullable, so the generated SelectedLink property can hold null when no link is selected.
    /// </summary>
    [ObservableProperty]
    private VisualGraphLinkItem? _selectedLink;

    [ObservableProperty]
    private string _lifecycleState;

    [ObservableProperty]
    private string _lifecycleBrush;

    [ObservableProperty]
    private string _lastAction;

    [ObservableProperty]
    private string _activePlan;

    [ObservableProperty]
    private string _responseTimeText;

    [ObservableProperty]
    private bool _useNamedFlowPoint;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string _debuggerStatus;

    [ObservableProperty]
    private long _executedCycles;

    [ObservableProperty]
    private long _skippedCycles;

    [ObservableProperty]
    private string _selectedInspectorTitle;

    [ObservableProperty]
    private string _selectedInspectorKind;

    [ObservableProperty]
    private string _selectedInspectorDetails;

    [ObservableProperty]
    private string _selectedInspectorQuality;

    /// <summary>
    /// Brush values are kept as strings rather than brush objects, like LifecycleBrush and
    /// PortableProjectStatusBrush.
    /// </summary>
    [ObservableProperty]
    private string _selectedInspectorQualityBrush;

    [ObservableProperty]
    private int _selectedProjectIndex;

    [ObservableProperty]
    private string _projectDescription;

    [ObservableProperty]
    private string _referenceDefinitionPath;

    [ObservableProperty]
    private string _userDraftPath;

    [ObservableProperty]
    private string _activeSnapshotPath;

    [ObservableProperty]
    private string _compileTargetDescription;

    [ObservableProperty]
    private string _portableProjectName;

    [ObservableProperty]
    private string _portableProjectDescription;

    /// <summary>
    /// Each time PortableProjectPath changes, the generated setter also raises PropertyChanged for
    /// ModuleProjectFileName, so bindings to that name reread it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModuleProjectFileName))]
    private string _portableProjectPath;

    [ObservableProperty]
    private string _portableProjectStatus;

    [ObservableProperty]
    private string _portableProjectStatusBrush;

    [ObservableProperty]
    private string _migrationNotice;

    [ObservableProperty]
    private bool _isWaterLoopProject;

    [ObservableProperty]
    private bool _isRawProject;

    /// <summary>
    /// These two mode flags are separate fields, and nothing in these declarations links one to the
    /// other.
    /// </summary>
    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private bool _isRunMode;

    [ObservableProperty]
    private bool _canEngineerIntegration;

    [ObservableProperty]
    private string _workspaceModeTitle;
}
