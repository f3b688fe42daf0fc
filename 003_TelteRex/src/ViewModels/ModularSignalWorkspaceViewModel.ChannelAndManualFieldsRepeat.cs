/*
 * Holds the observable state of the modular signal workspace: status texts, the selected module
 * channel, endpoint and equipment, route sources and targets, and manual output values.
 * CommunityToolkit generates a property for each field and calls the partial On…Changed hooks when
 * the value changes. Selecting a channel copies its name, protocol and mode into editable fields.
 * Selecting an endpoint fills the unit text, syncs the equipment target and updates or prepares
 * the TCP endpoint draft. Selecting a route source or manual output starts the measurement guide
 * without awaiting it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    [ObservableProperty]
    private string _testValue = string.Empty;

    [ObservableProperty]
    private SystemPointQuality _testQuality = SystemPointQuality.Good;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _bindings = string.Empty;

    [ObservableProperty]
    private string _runtimeStatus = string.Empty;

    [ObservableProperty]
    private string _projectStatus = string.Empty;

    [ObservableProperty]
    private string _ratedCoolingCapacity = string.Empty;

    [ObservableProperty]
    private string _energyDraftStatus = string.Empty;

    [ObservableProperty]
    private bool _showAllChannelAssignments;

    partial void OnShowAllChannelAssignmentsChanged(bool value)
    {
        // Only true sets the flag, and false never clears it, so
        // HasOpenedFullChannelAssignmentTable stays true once the full table has been shown.
        if (value)
        {
            HasOpenedFullChannelAssignmentTable = true;
        }
    }

    [ObservableProperty]
    private string _selectedModuleChannelSummary = string.Empty;

    [ObservableProperty]
    private string _channelScopeSummary = string.Empty;

    [ObservableProperty]
    private ModularEquipmentChoice? _selectedModuleEquipment;

    [ObservableProperty]
    private ModularEndpointTarget? _selectedEndpointTarget;

    [ObservableProperty]
    private ModularChannelChoice? _selectedModuleChannel;

    partial void OnSelectedModuleChannelChanged(ModularChannelChoice? value)
    {
        // A null choice, or a choice whose Value is null, leaves the previous channel fields as
        // they were.
        if (value?.Value is null)
        {
            return;
        }

        try
        {
            // Any exception thrown by these assignments is caught and discarded, so the selection
            // itself still takes effect.
            ModuleChannelName = value.Value.Name;
            ModuleChannelProtocol = value.Value.Protocol;
            ModuleChannelMode = value.Value.Mode;
        }
        catch
        {
        }
    }

    [ObservableProperty]
    private ModularEndpointChoice? _selectedModuleEndpoint;

    partial void OnSelectedModuleEndpointChanged(ModularEndpointChoice? value)
    {
        if (value?.Value is null)
        {
            return;
        }

        try
        {
            ModuleEndpointUnit = value.Value.UnitId.ToString();
            SyncSelectedModuleEquipmentTarget(value.Value);
            // With an existing draft, its unit and port are updated in place.
            if (PreferredTcpEndpointDraft is not null)
            {
                PreferredTcpEndpointDraft.UnitId = value.Value.UnitId;
                if (value.Value.PortName.StartsWith("TCP 0.0.0.0:", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value.Value.PortName["TCP 0.0.0.0:".Length..], out var port))
                {
                    PreferredTcpEndpointDraft.Port = port;
                }
            }
            else
            {
                // Without a draft, the editor is prepared instead, and the unit and port are not
                // copied in this branch.
                PrepareRenderableTcpEndpointEditor();
            }
        }
        catch
        {
        }
    }

    [ObservableProperty]
    private string _moduleChannelName = string.Empty;

    [ObservableProperty]
    private ProtocolKind _moduleChannelProtocol = ProtocolKind.ModbusRtu;

    [ObservableProperty]
    private ProtocolChannelMode _moduleChannelMode = ProtocolChannelMode.ClientMaster;

    [ObservableProperty]
    private string _moduleEndpointUnit = string.Empty;

    [ObservableProperty]
    private string _equipmentPreparationStatus = string.Empty;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedRouteSource;

    partial void OnSelectedRouteSourceChanged(ScopedIoPointSource? value)
    {
        // Only a point with a quality override changes TestQuality; a point without one keeps the
        // current test quality.
        if (value?.Point.QualityOverride is SystemPointQuality quality)
        {
            TestQuality = quality;
        }

        // The task is discarded, so this handler returns before the guide finishes.
        _ = RouteMeasurementGuideAsync();
    }

    [ObservableProperty]
    private ScopedIoPointSource? _selectedRouteTarget;

    [ObservableProperty]
    private ScopedIoSignalRoute? _selectedIoRoute;

    [ObservableProperty]
    private bool _invertIoRoute;

    [ObservableProperty]
    private string _validationStage = string.Empty;

    [ObservableProperty]
    private string _activationStage = string.Empty;

    [ObservableProperty]
    private string _runStage = string.Empty;

    [ObservableProperty]
    private string _lifecycleMessage = string.Empty;

    [ObservableProperty]
    private string _readinessProject = string.Empty;

    [ObservableProperty]
    private ScopedIoPointSource? _selectedManualOutput;
    partial void OnSelectedManualOutputChanged(ScopedIoPointSource? value)
    {
        // A cleared selection uses the parameterless overload to fill the manual defaults.
        if (value is null)
        {
            FillManualDefaultsFromSelection();
        }
        else
        {
            FillManualDefaultsFromSelection(value);
        }

        // The profile is refreshed only after the defaults are filled, with route prefilling
        // turned off.
        RefreshScopedWorkspaceProfile(prefillRoute: false);
        _ = RouteMeasurementGuideAsync();
    }

    [ObservableProperty]
    private bool _manualDigitalValue;

    [ObservableProperty]
    private string _manualAnalogValue = string.Empty;

    [ObservableProperty]
    private string _manualDetails = string.Empty;

    [ObservableProperty]
    private string _manualSummary = string.Empty;
}
