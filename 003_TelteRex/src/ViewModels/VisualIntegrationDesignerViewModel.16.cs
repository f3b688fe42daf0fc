using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Hardware;
using TelteRex.Models;
using TelteRex.Protocol;
using TelteRex.Simulation;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Set by code that updates SelectedNode without the usual side effects.
    /// </summary>
    private bool _updatingNodeSelection;

    [ObservableProperty]
    private string _workspaceModeBrush;

    [ObservableProperty]
    private string _pathHighlightStatus;

    [ObservableProperty]
    private double _canvasWidth;

    [ObservableProperty]
    private double _canvasHeight;

    [ObservableProperty]
    private double _canvasScale;

    [ObservableProperty]
    private bool _hasEditableSelectedConstant;

    [ObservableProperty]
    private string _selectedConstantEditorTitle;

    [ObservableProperty]
    private string _selectedConstantValueText;

    [ObservableProperty]
    private string _selectedConstantUnitLabel;

    [ObservableProperty]
    private string _selectedConstantEditorHint;

    [ObservableProperty]
    private bool _hasCommissioningOverrideTarget;

    [ObservableProperty]
    private bool _selectedOverrideIsBoolean;

    [ObservableProperty]
    private bool _selectedSignalOverrideActive;

    [ObservableProperty]
    private string _selectedOverrideValueText;

    [ObservableProperty]
    private string _selectedOverrideUnitLabel;

    [ObservableProperty]
    private string _selectedOverrideStatus;

    [ObservableProperty]
    private PlantLogicViewItem _selectedLogicView;

    [ObservableProperty]
    private bool _isPlantConfigurationOpen;

    [ObservableProperty]
    private bool _isFlashTankEconomizerPanelExpanded;

    [ObservableProperty]
    private PlantCondenserType _selectedCondenserType;

    [ObservableProperty]
    private int _configuredCircuitCount;

    [ObservableProperty]
    private string _plantConfigurationStatus;

    [ObservableProperty]
    private string _plantConfigurationStatusBrush;

    [ObservableProperty]
    private bool _hasVisibleLogicNodes;

    [ObservableProperty]
    private string _logicViewEmptyMessage;

    [ObservableProperty]
    private SystemPointDisplayUnitSystem _selectedUnitSystem;

    [ObservableProperty]
    private bool _hasUnsavedPlantTestChanges;

    /// <summary>
    /// Changing the source index also raises IsProtocolEnable so bindings that depend on it
    /// refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsProtocolEnable))]
    private int _moduleEnableSourceIndex;

    /// <summary>
    /// Defaults for the controller target used to enable the module; all are kept as text, so the
    /// fields may hold unparsed or invalid input.
    /// </summary>
    [ObservableProperty]
    private string _enableControllerAddress = "0x20";

    [ObservableProperty]
    private string _enableControllerPort = "0";

    [ObservableProperty]
    private string _enableControllerUnit = "1";

    [ObservableProperty]
    private string _enableHoldingRegister = "5";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NodeInspectorEnable))]
    private VisualGraphNodeItem _selectedNode;

    partial void OnSelectedNodeChanged(VisualGraphNodeItem value)
    {
        // Re-entrancy guard: while the flag is set, selection changes are assigned without
        // clearing the link, re-marking nodes or rebuilding context.
        if (_updatingNodeSelection)
        {
            return;
        }

        if (value is not null)
        {
            // Node and link selection are mutually exclusive. Clearing the link re-enters
            // OnSelectedLinkChanged with null, which skips clearing the node and only refreshes
            // the inspector.
            SelectedLink = null;
        }

        // Marks exactly the selected instance by reference; a null value deselects every node.
        foreach (var node in SignalNodes)
        {
            node.IsSelected = ReferenceEquals(node, value);
        }

        UpdateSelectedNodeContext();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NodeInspectorEnable))]
    private VisualGraphLinkItem? _selectedLink;

    partial void OnSelectedLinkChanged(VisualGraphLinkItem? value)
    {
        if (value is not null)
        {
            // Setting the node to null re-enters OnSelectedNodeChanged, which clears every node's
            // IsSelected and refreshes the node context before the inspector update below.
            SelectedNode = null;
        }

        UpdateInspector();
    }
}
