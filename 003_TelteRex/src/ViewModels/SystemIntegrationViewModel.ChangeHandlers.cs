/*
 * Reacts to changes in the view model's generated observable properties by raising notifications
 * for derived properties and refreshing dependent state. Search and filter edits rerun filtering.
 * A unit-system change is pushed down to the composition, designer and plant-test children before
 * a full refresh. A workspace-index change rebuilds setup navigation, re-raises a fixed set of
 * visibility and title properties, then refreshes the visible workspace. Assigning a modular
 * workspace wires it with callbacks that switch navigation and halt other runners before
 * application activation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using TelteRex.Models;
using IOException = System.IO.IOException;
using MessageBox = System.Windows.MessageBox;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    partial void OnIsWorkspaceHeaderExpandedChanged(bool value)
        => OnPropertyChanged(nameof(WorkspaceHeaderChevron));

    partial void OnModularWorkspaceChanged(
        ModularSignalWorkspaceViewModel? value)
    {
        // Clearing the workspace needs no wiring.
        if (value is null)
        {
            return;
        }

        // Only IsApplicationPlant changes are relayed: they re-raise CanUseLegacyWorkspace and
        // WorkspaceIndex and rebuild setup navigation.
        value.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName ==
                nameof(ModularSignalWorkspaceViewModel.IsApplicationPlant))
            {
                OnPropertyChanged(nameof(CanUseLegacyWorkspace));
                OnPropertyChanged(nameof(WorkspaceIndex));
                RefreshSetupNavigation();
            }
        };
        value.OpenOperatingView = () =>
        {
            ModularNavigation = "Home";
            WorkspaceIndex = 10;
        };

        // Unlike the operating view, this callback raises WorkspaceIndex explicitly. The toolkit's
        // generated setter raises nothing when the value is already 9, so bindings are still told
        // to re-read it.
        value.OpenReadinessView = () =>
        {
            ModularNavigation = "System";
            WorkspaceIndex = 9;
            OnPropertyChanged(nameof(WorkspaceIndex));
        };

        // Before activation, an active plant test run is stopped, then legacy device servers, then
        // project packages are suspended. The null-conditional calls skip any that are absent.
        value.PrepareApplicationActivation = () =>
        {
            if (PlantTest?.IsActive == true)
            {
                PlantTest.StopRunCommand.Execute(null);
            }

            StopLegacyDeviceServers?.Invoke();
            _projectPackages?.SuspendForModularPlant();
        };
    }

    [ObservableProperty]
    private string _workflowStatus = string.Empty;

    partial void OnSelectedProtocolEndpointChanged(
        ProtocolEndpointDraftItem? value)
        => RefreshProtocolSelection();

    partial void OnSelectedEquipmentDeviceChanged(
        EquipmentDeviceDraftItem? value)
        => RefreshEquipmentSelection();

    partial void OnEditingPlantMachineChanged(string? value)
    {
        OnPropertyChanged(nameof(IsEditingPlantMachine));
        OnPropertyChanged(nameof(MachineEditNotice));
        RefreshSetupNavigation();
    }

    partial void OnSearchTextChanged(string value)
        => ApplyFilters();

    partial void OnSelectedCategoryChanged(string value)
        => ApplyFilters();

    partial void OnSelectedQualityChanged(string value)
        => ApplyFilters();

    partial void OnSelectedSourceChanged(string value)
        => ApplyFilters();

    partial void OnSelectedUnitSystemChanged(
        SystemPointDisplayUnitSystem value)
    {
        // Monitoring units are assigned unconditionally, while the designer and plant test below
        // are only set when their value differs, so an unchanged child gets no redundant
        // assignment.
        if (PlantComposition is not null)
        {
            PlantComposition.MonitoringUnits = value;
        }

        if (VisualDesigner is not null &&
            VisualDesigner.SelectedUnitSystem != value)
        {
            VisualDesigner.SelectedUnitSystem = value;
        }

        if (PlantTest is not null &&
            PlantTest.SelectedUnitSystem != value)
        {
            PlantTest.SelectedUnitSystem = value;
        }

        // Refresh runs last, after every present child holds the new unit system.
        Refresh();
    }

    partial void OnSelectedPointChanged(SystemPointExplorerItem? value)
        => OnPropertyChanged(nameof(HasSelectedPoint));

    /// <summary>
    /// Engineering access gates these six capability flags, so each is re-raised for the UI to
    /// re-evaluate.
    /// </summary>
    partial void OnHasEngineeringTuningAccessChanged(bool value)
    {
        OnPropertyChanged(nameof(CanSelectPlantAssembly));
        OnPropertyChanged(nameof(CanEditProtocolDraft));
        OnPropertyChanged(nameof(CanEditEquipmentBindingDraft));
        OnPropertyChanged(nameof(CanEditEquipmentManagementDraft));
        OnPropertyChanged(nameof(CanAddCompatibilityAliasBindings));
        OnPropertyChanged(nameof(CanStageLegacyRouteMigration));
    }

    /// <summary>
    /// Both the status text and its brush route to DiscloseProtocolProblem, so it runs whichever of
    /// the pair changes.
    /// </summary>
    partial void OnProtocolDraftStatusChanged(string value)
        => DiscloseProtocolProblem();

    partial void OnProtocolDraftStatusBrushChanged(string value)
        => DiscloseProtocolProblem();

    partial void OnWorkspaceIndexChanged(int value)
    {
        // Setup navigation is rebuilt before the dependent properties are raised.
        RefreshSetupNavigation();

        // These derived properties depend on WorkspaceIndex. A new property computed from the
        // index must be listed here, or its bindings will not update on navigation.
        string[] dependentProperties =
        {
            nameof(ShowSignalLogicTools),
            nameof(ShowWaterLoopSummary),
            nameof(ShowPointExplorer),
            nameof(ShowVisualDesigner),
            nameof(ShowPlantTest),
            nameof(ShowCommunicationWorkspace),
            nameof(ShowProtocolConfigurationWorkspace),
            nameof(ShowEquipmentBindingConfigurationWorkspace),
            nameof(ShowReviewActivateWorkspace),
            nameof(IsPhysicalSystemWorkspace),
            nameof(IsSignalLogicWorkspace),
            nameof(IsPlantTestWorkspace),
            nameof(IsCommunicationWorkspace),
            nameof(IsProtocolConfigurationWorkspace),
            nameof(IsEquipmentBindingConfigurationWorkspace),
            nameof(IsSystemWorkspace),
            nameof(IsSystemStageOne),
            nameof(IsSystemStageTwo),
            nameof(IsSystemStageThree),
            nameof(IsDesignWorkspace),
            nameof(IsProtocolStage),
            nameof(IsSystemMonitorStage),
            nameof(WorkspaceTitle),
            nameof(WorkspaceSubtitle),
            nameof(WorkspaceLeafTitle),
            nameof(WorkspaceBreadcrumbTail),
            nameof(GuidedStageTitle),
        };

        foreach (var propertyName in dependentProperties)
        {
            OnPropertyChanged(propertyName);
        }

        // Guided-workflow properties and the visible workspace are refreshed only after all the
        // names above have been raised.
        RaiseGuidedWorkflowProperties();
        RefreshVisibleWorkspace();
    }

    partial void OnIsWorkspaceNavigationExpandedChanged(bool value)
        => OnPropertyChanged(nameof(WorkspaceNavigationChevron));

    partial void OnSupervisorySearchTextChanged(string value)
        => ApplySupervisorySearch();
}
