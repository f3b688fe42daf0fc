/*
 * Builds the connection/device/category topology tree, routes between the modular,
 * plant-composition and module-setup workspaces, and drives the guided module setup from design
 * through equipment and protocol to review. Navigation runs through the shared WorkspaceIndex, and
 * a handler registered in InitializeModularProjectRouting re-raises the derived modular flags
 * whenever that index changes. Each Continue command validates its stage, stages a draft through
 * _projectPackages, and opens the next workspace only on success. RequireStagedDesign and the
 * equipment dirty flags stop later stages from running ahead of earlier ones. Saving goes through
 * PrepareWorkflowSave, which stages only the drafts that are still dirty.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// Clears Topology and rebuilds it as connection → device → category nodes. Devices are
    /// attached only under the connection whose Id matches their ConnectionId, and points only
    /// under the device whose Id matches their DeviceId. Entries with no matching parent do not
    /// appear in the tree.
    /// </summary>
    private void RebuildTopology(SystemPointSnapshot snapshot)
    {
        Topology.Clear();
        foreach (var connection in snapshot.Connections)
        {
            var connectionNode = new SystemPointTreeItem
            {
                DisplayName = connection.DisplayName,
                Kind = SystemPointTreeItemKind.Connection,
                ConnectionId = connection.Id,
            };
            foreach (var device in snapshot.Devices.Where(device => device.ConnectionId == connection.Id))
            {
                // Filtered once per device and reused below for both the category list and the
                // per-category counts.
                var points = snapshot.Points.Select(point => point.Definition).Where(point => point.DeviceId == device.Id).ToArray();
                // A device with a UnitId of 5 is labelled "Name · Unit 5"; with a null UnitId it
                // shows only its display name.
                var deviceNode = new SystemPointTreeItem
                {
                    DisplayName = device.UnitId is null ? device.DisplayName : $"{device.DisplayName} · Unit {device.UnitId}",
                    Kind = SystemPointTreeItemKind.Device,
                    ConnectionId = connection.Id,
                    DeviceId = device.Id,
                };
                // Categories are sorted by their string form, not by any underlying numeric value,
                // so the order is alphabetical.
                foreach (var category in points.Select(point => point.Category).Distinct().OrderBy(value => value.ToString()))
                {
                    // For point categories [A, B, A] this yields nodes labelled "A (2)" and "B
                    // (1)", after Humanize formats the names.
                    var count = points.Count(point => point.Category == category);
                    deviceNode.Children.Add(new SystemPointTreeItem
                    {
                        DisplayName = $"{SystemPointDisplayFormatter.Humanize(category.ToString())} ({count})",
                        Kind = SystemPointTreeItemKind.Category,
                        ConnectionId = connection.Id,
                        DeviceId = device.Id,
                        Category = category,
                    });
                }
                connectionNode.Children.Add(deviceNode);
            }
            Topology.Add(connectionNode);
        }
    }
    /// <summary>
    /// True on indices 9 (authoring) and 10 (operation) and on the plant composition index.
    /// </summary>
    public bool IsModularWorkspace => IsModularAuthoring || IsModularOperation
        || WorkspaceIndex == PlantCompositionWorkspaceIndex;
    public bool IsModularAuthoring => WorkspaceIndex == 9;
    public bool IsModularOperation => WorkspaceIndex == 10;
    public string? ModularNavigation { get; private set; }
    /// <summary>
    /// The `!= true` comparisons treat a null ModularWorkspace or PlantComposition as not blocking.
    /// Only an open application plant or an active assembly disables the legacy workspace.
    /// </summary>
    public bool CanUseLegacyWorkspace =>
        ModularWorkspace?.IsApplicationPlant != true
        && PlantComposition?.IsAssemblyActive != true;
    public Action? StopLegacyDeviceServers { get; set; }

    /// <summary>
    /// Returns whether the destination was handled. An active plant assembly takes priority and
    /// accepts only "Plant" (index 3) and "System" (plant composition index); any other destination
    /// returns false. Otherwise an application plant must be open.
    /// </summary>
    public bool NavigateActiveModular(string destination)
    {
        if (PlantComposition?.IsAssemblyActive == true)
        {
            if (destination == "Plant")
            {
                ModularNavigation = destination;
                WorkspaceIndex = 3;
                // The explicit notification lets the PropertyChanged handler from
                // InitializeModularProjectRouting re-raise the modular flags.
                OnPropertyChanged(nameof(WorkspaceIndex));
                return true;
            }
            if (destination != "System")
                return false;
            ModularNavigation = destination;
            WorkspaceIndex = PlantCompositionWorkspaceIndex;
            PlantComposition.NavigateOperating(destination);
            OnPropertyChanged(nameof(WorkspaceIndex));
            return true;
        }
        if (ModularWorkspace?.IsApplicationPlant != true)
            return false;
        ModularNavigation = destination;
        // Every destination except "System" uses the compact operator view.
        ModularWorkspace.CompactOperatorView = destination != "System";
        if (destination is "Io" or "Compressors" or "Control" or "System")
        {
            // Maps Io to tab 4, Compressors to 8, Control to 3 and System to 0. These four
            // destinations open the authoring index 9; any other destination falls to the
            // operation index 10.
            ModularWorkspace.SelectedWorkspaceTab = destination == "Io"
                ? 4
                : destination == "Compressors" ? 8 : destination == "Control" ? 3 : 0;
            WorkspaceIndex = 9;
            ModularWorkspace.RefreshRuntime();
        }
        else
        {
            WorkspaceIndex = 10;
            ModularWorkspace.RefreshOperation();
        }
        OnPropertyChanged(nameof(WorkspaceIndex));
        return true;
    }
    private void InitializeModularProjectRouting()
    {
        if (VisualDesigner is not null)
        {
            VisualDesigner.ModularProjectOpener = OpenModularProject;
            VisualDesigner.PlantCompositionOpener = OpenPlantCompositionFile;
        }
        // Fans a WorkspaceIndex change out to the flags derived from it, so bindings on those
        // flags refresh with it.
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(WorkspaceIndex))
            {
                OnPropertyChanged(nameof(IsModularWorkspace));
                OnPropertyChanged(nameof(IsModularAuthoring));
                OnPropertyChanged(nameof(IsModularOperation));
                OnPropertyChanged(nameof(IsPlantComposition));
            }
        };
    }
    /// <summary>
    /// Reuses the existing workspace or creates one. ModularWorkspace is assigned only after
    /// OpenProjectPackage succeeds, so a failed open leaves the previous workspace in place. The
    /// method returns false without engineering tuning access.
    /// </summary>
    public bool OpenModularProject(SystemIntegrationProjectPackage package, string path)
    {
        if (!HasEngineeringTuningAccess) return false;
        var workspace = ModularWorkspace ?? new ModularSignalWorkspaceViewModel();
        if (!workspace.OpenProjectPackage(package, path))
            return false;
        ModularWorkspace = workspace;
        WorkspaceIndex = 9;
        return true;
    }
    [RelayCommand]
    private void OpenModularWorkspace()
    {
        if (!HasEngineeringTuningAccess) return;
        // The water example is seeded only when no workspace exists yet; later calls keep the
        // current workspace and its contents.
        if (ModularWorkspace is null)
        {
            var workspaceService = new ModularSignalWorkspaceService();
            workspaceService.CreateWaterExample(1);
            ModularWorkspace = new ModularSignalWorkspaceViewModel(workspaceService);
        }
        ModularWorkspace.CompactOperatorView = false;
        ModularNavigation = "System";
        WorkspaceIndex = 9;
    }

    /// <summary>
    /// A machine edit in progress always blocks closing. A null composition or workspace counts as
    /// confirmed. The &amp;&amp; short-circuits, so the workspace discard prompt appears only after
    /// the plant composition has agreed.
    /// </summary>
    public bool ConfirmModularProjectClose()
    {
        if (IsEditingPlantMachine)
        {
            WorkflowStatus = "Apply to plant or cancel the machine edit before closing.";
            System.Windows.MessageBox.Show(WorkflowStatus, "Machine edit",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }
        return (PlantComposition?.ConfirmDiscard() ?? true)
            && (ModularWorkspace?.ConfirmDiscard() ?? true);
    }

    public void CloseModularProjectTest()
    {
        PlantComposition?.StopAssemblyOperation();
        ModularWorkspace?.CloseTest();
    }

    public event Action? NativeConnectionEditorRequested;

    /// <summary>
    /// The module setup workspace is any index that is neither modular nor plant test.
    /// </summary>
    public bool IsModuleSetupWorkspace => !IsModularWorkspace && !IsPlantTestWorkspace;
    public bool CanSelectPlantAssembly => HasEngineeringTuningAccess && !IsEditingPlantMachine;
    public bool CanOpenSetupProject => !IsEditingPlantMachine && CanUseLegacyWorkspace;

    /// <summary>
    /// Checked in priority order: plant composition, then modular, then embedded machine edit, then
    /// plain module setup.
    /// </summary>
    public string SetupScopeDescription => IsPlantComposition
        ? Text("Setup_PlantDescription", "Assemble prepared .quavodor modules into one .modbusplant project.")
        : IsModularWorkspace
            ? Text("Setup_AdvancedDescription", "Advanced signal projects · compatibility workspace")
            : IsEditingPlantMachine
                ? $"{Text("Setup_EmbeddedDescription", "Plant copy → Module setup")} · {EditingPlantMachine}"
                : Text("Setup_ModuleDescription", "Prepare one module: design, equipment and communication channels · .quavodor");

    /// <summary>
    /// Rebuilt on every get. Plant steps pass the page number "1" to "4" as the command parameter,
    /// module steps pass null, and other workspaces get an empty list. Both lists mark their active
    /// step with a flag: the plant steps compare ComposerPage, and the module steps use the stage
    /// properties.
    /// </summary>
    public IReadOnlyList<SetupWorkflowStep> SetupSteps => IsPlantComposition && PlantComposition is { } plant
        ? [
            new(Text("Setup_PlantStep1", "1. Modules"), plant.GoComposerPageCommand, "1", plant.ComposerPage == 1),
            new(Text("Setup_PlantStep2", "2. Water connections"), plant.GoComposerPageCommand, "2", plant.ComposerPage == 2),
            new(Text("Setup_PlantStep3", "3. Shared equipment / signals"), plant.GoComposerPageCommand, "3", plant.ComposerPage == 3),
            new(Text("Setup_PlantStep4", "4. Review & activate"), plant.GoComposerPageCommand, "4", plant.ComposerPage == 4)]
        : IsModuleSetupWorkspace
            ? [
                new(Text("Workspace_Step1", "1. Design & configuration"), OpenDesignWorkspaceCommand, null, IsSystemStageOne),
                new(Text("Workspace_Step2", "2. Equipment"), OpenEquipmentBindingConfigurationWorkspaceCommand, null, IsSystemStageTwo),
                new(Text("Workspace_Step3", "3. Protocol"), OpenProtocolConfigurationWorkspaceCommand, null, IsProtocolStage),
                new(Text("Workspace_Step4", "4. Review & activate"), OpenReviewActivateWorkspaceCommand, null, IsSystemStageThree)]
            : [];

    /// <summary>
    /// The last module setup page visited, restored by OpenModuleSetup; starts on the logic page,
    /// index 2.
    /// </summary>
    private int _lastModuleSetupWorkspace = 2;

    private void RefreshSetupNavigation()
    {
        // Indices 0 and 3 are never recorded, so returning to setup lands on the last real setup
        // page rather than on monitor or test plan.
        if (IsModuleSetupWorkspace && WorkspaceIndex is 1 or 2 or 4 or 5 or 6 or 7 or 8)
            _lastModuleSetupWorkspace = WorkspaceIndex;
        OnPropertyChanged(nameof(IsModuleSetupWorkspace));
        OnPropertyChanged(nameof(CanSelectPlantAssembly));
        OnPropertyChanged(nameof(CanOpenSetupProject));
        OnPropertyChanged(nameof(SetupScopeDescription));
        OnPropertyChanged(nameof(MachineEditNotice));
        OnPropertyChanged(nameof(SetupSteps));
    }

    [RelayCommand]
    private void OpenModuleSetup()
    {
        if (!CanUseLegacyWorkspace) return;
        WorkspaceIndex = _lastModuleSetupWorkspace;
        EnsureDesignWorkspace();
    }

    public bool ShowSignalLogicTools => WorkspaceIndex == 2;
    public bool IsDesignWorkspace => WorkspaceIndex == 8;
    public bool IsProtocolStage => WorkspaceIndex is 4 or 5;

    /// <summary>
    /// Indices not listed here, such as the modular 9 and 10, fall back to "projects".
    /// </summary>
    public string HelpTopic => WorkspaceIndex switch
    {
        8 => "design",
        2 => "logic",
        6 => "equipment",
        4 or 5 => "protocol",
        7 => "activation",
        3 => "test_plan",
        1 => "physical",
        0 => "monitor",
        _ => "projects"
    };

    [RelayCommand]
    private void OpenDesignWorkspace()
    {
        WorkflowStatus = string.Empty;
        WorkspaceIndex = 8;
        IsWorkspaceNavigationExpanded = false;
        EnsureDesignWorkspace();
    }

    public void EnsureDesignWorkspace()
    {
        // Opens plant configuration only while the design page is shown, VisualDesigner is
        // non-null, and the configuration is still closed, so repeated calls do not reopen it.
        if (IsDesignWorkspace && VisualDesigner is { IsPlantConfigurationOpen: false })
        {
            VisualDesigner.OpenPlantConfiguration();
        }
    }

    [RelayCommand]
    private void CancelDesign()
    {
        VisualDesigner?.CancelPlantConfiguration();
        // Returns to the signal logic page, index 2.
        WorkspaceIndex = 2;
    }

    [RelayCommand]
    private void OpenWorkflowProject()
    {
        if (!CanOpenSetupProject)
            return;
        // A new project is detected by reference comparison of PendingPackage before and after the
        // open. A cancelled or failed open leaves the same reference, so no navigation happens.
        var previous = _projectPackages?.PendingPackage;
        VisualDesigner?.OpenPortableProject();
        var current = _projectPackages?.PendingPackage;
        if (current is not null && !ReferenceEquals(previous, current))
        {
            // A read-only preparation cannot be edited, so it goes straight to review and
            // validation instead of design.
            if (IsPreparationReadOnly)
            {
                OpenReviewActivateWorkspace();
                ValidateGuidedSystem();
            }
            else
            {
                OpenDesignWorkspace();
            }
        }
        // Set whether or not a new project was opened, so open errors still reach the user.
        WorkflowStatus = VisualDesigner?.PortableProjectStatus ?? string.Empty;
    }

    [RelayCommand]
    private void ContinueDesign()
    {
        if (VisualDesigner is not { CanEngineerIntegration: true })
            return;

        if (VisualDesigner.IsPlantConfigurationOpen)
        {
            // If the configuration is still open after applying, the apply did not go through; its
            // status is shown and the workflow stops.
            VisualDesigner.ApplyPlantConfiguration();
            if (VisualDesigner.IsPlantConfigurationOpen)
            {
                WorkflowStatus = VisualDesigner.PlantConfigurationStatus;
                return;
            }
        }

        VisualDesigner.Compile();
        // Any lifecycle state other than Compiled or Active sends the user back to signal logic,
        // index 2.
        if (VisualDesigner.LifecycleState is not ("Compiled" or "Active"))
        {
            WorkspaceIndex = 2;
            WorkflowStatus = "Correct the Signal Logic validation errors before continuing to Equipment.";
            return;
        }

        var package = _projectPackages?.PendingPackage;
        if (package is null)
            return;
        // Only Error diagnostics block; warnings from the topology check let the workflow
        // continue.
        var blockingTopology = ProjectSystemDesignService.CheckTopologyConsistency(package)
            .Where(d => d.Severity == ProjectDiagnosticSeverity.Error).ToArray();
        if (blockingTopology.Length > 0)
        {
            OpenDesignWorkspace();
            // The errors are shown in the design page's DesignBasisSection, and their messages are
            // also joined line by line into WorkflowStatus.
            VisualDesigner.PresentDesignErrors(blockingTopology.Select(d => new PlantTopologyDiagnostic(
                PlantTopologyDiagnosticSeverity.Error, d.Code, d.Message, "DesignBasisSection")));
            WorkflowStatus = string.Join("\n", blockingTopology.Select(d => d.Message));
            return;
        }

        WorkflowStatus = "Design and configuration validated. Review equipment, then continue to Protocol.";
        OpenEquipmentBindingConfigurationWorkspace();
    }

    [RelayCommand]
    private void ContinueEquipment()
    {
        if (!RequireStagedDesign()) return;
        if (!StageWorkflowEquipment())
        {
            // The draft status panel is expanded only when the failure is not a communication
            // setup issue; those are routed to ReviewCommunicationIssue instead.
            IsEquipmentDraftStatusExpanded = !HasCommunicationSetupIssues;
            return;
        }
        WorkflowStatus = "Equipment validated and staged. Configure the external controller protocol.";
        OpenProtocolConfigurationWorkspace();
    }

    private bool StageWorkflowEquipment()
    {
        if (!CanEditEquipmentManagementDraft || _projectPackages is null) return false;
        // checkLocal is false here, so local transport availability is not checked at
        // the equipment stage. ContinueProtocol passes checkLocal true when it stages the
        // protocol.
        if (!ReviewCommunicationSetup(checkLocal: false, equipmentOnly: true))
        {
            ReviewCommunicationIssue();
            return false;
        }
        // Staging happens in two steps, management then bindings. A management failure returns
        // before bindings are staged, and each dirty flag is cleared only after its own step
        // succeeds.
        var management = _projectPackages.StageEquipmentManagementDraft(BuildEquipmentManagementDraft());
        EquipmentManagementDraftStatus = ResultMessage(management);
        EquipmentManagementDraftStatusBrush = management.Succeeded ? "#2E7D32" : "#C62828";
        // Counts only Error diagnostics, not warnings.
        EquipmentManagementIssueCount = management.Diagnostics.Count(d => d.Severity == ProjectDiagnosticSeverity.Error);
        if (!management.Succeeded)
        {
            WorkflowStatus = EquipmentManagementDraftStatus;
            return false;
        }
        EquipmentManagementDraftIsDirty = false;

        var result = _projectPackages.StageEquipmentBindings(BuildEquipmentBindingDraftDefinitions());
        EquipmentBindingDraftStatus = ResultMessage(result);
        EquipmentBindingDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        if (!result.Succeeded)
        {
            WorkflowStatus = EquipmentBindingDraftStatus;
            RaiseGuidedWorkflowProperties();
            return false;
        }
        EquipmentBindingDraftIsDirty = false;
        RaiseGuidedWorkflowProperties();
        return true;
    }

    [RelayCommand]
    private void ContinueProtocol()
    {
        if (!CanEditProtocolDraft || _projectPackages is null) return;
        if (!RequireStagedDesign()) return;
        // Protocol staging refuses to run over unstaged equipment edits and sends the user back to
        // Equipment.
        if (EquipmentManagementDraftIsDirty || EquipmentBindingDraftIsDirty)
        {
            WorkflowStatus = "Equipment has pending edits. Continue from Equipment to validate and stage them first.";
            OpenEquipmentBindingConfigurationWorkspace();
            return;
        }
        if (!StageWorkflowProtocol(checkLocal: true))
        {
            IsProtocolDraftStatusExpanded = !HasCommunicationSetupIssues;
            if (HasCommunicationSetupIssues)
            {
                // On communication issues the protocol status mirrors the current WorkflowStatus
                // in the error colour.
                ProtocolDraftStatus = WorkflowStatus;
                ProtocolDraftStatusBrush = "#C62828";
                IsProtocolDraftStatusExpanded = false;
                ReviewCommunicationIssue();
            }
            return;
        }
        OpenReviewActivateWorkspace();
        ValidateGuidedSystem();
        WorkflowStatus = GuidedActivationStatus;
    }

    private bool RequireStagedDesign()
    {
        // Passes when a package is staged and either the preparation is read-only or the
        // configuration panel is not open; a null VisualDesigner counts as not open.
        if (_projectPackages?.PendingPackage is not null
            && (IsPreparationReadOnly || VisualDesigner?.IsPlantConfigurationOpen != true))
        {
            return true;
        }

        OpenDesignWorkspace();
        WorkflowStatus = "Continue from Design & configuration first to validate and stage the current System design.";
        return false;
    }

    /// <summary>
    /// checkLocal defaults to false, which is how PrepareWorkflowSave calls it; ContinueProtocol
    /// passes true.
    /// </summary>
    private bool StageWorkflowProtocol(bool checkLocal = false)
    {
        if (!CanConfigureLocalTransport || _projectPackages is null) return false;
        if (!ReviewCommunicationSetup(checkLocal)) return false;
        var configuration = BuildProtocolDraftConfiguration();
        // Server channels with a non-blank Id have their transport settings parsed before staging.
        // The first failure stops the loop, and its message falls back to the channel Id when the
        // parser gives no error text.
        foreach (var channel in configuration.Channels.Where(c => c.Mode == ProtocolChannelMode.Server
            && !string.IsNullOrWhiteSpace(c.Id)))
        {
            if (!ProtocolTransportSettingsParser.TryParse(new ProtocolChannelDefinition(
                new ProtocolChannelId(channel.Id), channel.DisplayName, channel.Protocol, channel.Mode,
                channel.TransportSettings), out _, out var error))
            {
                var message = error ?? channel.Id;
                WorkflowStatus = message;
                ProtocolDraftStatus = message;
                ProtocolDraftStatusBrush = "#C62828";
                return false;
            }
        }
        var result = _projectPackages!.StageProtocolConfiguration(configuration);
        ProtocolDraftStatus = ResultMessage(result);
        ProtocolDraftStatusBrush = result.Succeeded ? "#2E7D32" : "#C62828";
        if (!result.Succeeded)
        {
            // Expands the profile details when any diagnostic code contains "Profile", ignoring
            // case, so the failing fields are visible.
            if (result.Diagnostics.Any(d => d.Code.Contains("Profile", StringComparison.OrdinalIgnoreCase)))
                IsProtocolProfileDetailsExpanded = true;
            WorkflowStatus = ProtocolDraftStatus;
            return false;
        }

        ProtocolDraftIsDirty = false;
        // The device inventory is refreshed only after a successful stage, so it reflects the
        // staged protocol configuration.
        RefreshEquipmentDeviceInventory();
        RaiseGuidedWorkflowProperties();
        return true;
    }

    /// <summary>
    /// Applies an open plant configuration, then stages only the drafts that are dirty; clean
    /// drafts are skipped. Returns false at the first step that fails.
    /// </summary>
    public bool PrepareWorkflowSave()
    {
        if (VisualDesigner is not { CanEngineerIntegration: true })
            return false;
        if (VisualDesigner.IsPlantConfigurationOpen)
        {
            VisualDesigner.ApplyPlantConfiguration();
            if (VisualDesigner.IsPlantConfigurationOpen)
            {
                WorkflowStatus = VisualDesigner.PlantConfigurationStatus;
                return false;
            }
        }
        if ((EquipmentManagementDraftIsDirty || EquipmentBindingDraftIsDirty)
            && !StageWorkflowEquipment())
            return false;
        return !ProtocolDraftIsDirty || StageWorkflowProtocol();
    }

    [RelayCommand]
    private void SaveWorkflowProject()
        => SaveWorkflowModule(saveAs: false);

    [RelayCommand]
    private void SaveWorkflowProjectAs()
        => SaveWorkflowModule(saveAs: true);

    /// <summary>
    /// PrepareWorkflowSave returns false when VisualDesigner is null or cannot engineer
    /// integration, so the designer is non-null after it succeeds.
    /// </summary>
    private void SaveWorkflowModule(bool saveAs)
    {
        if (!PrepareWorkflowSave()) return;
        VisualDesigner!.SaveModuleSetupProject(saveAs);
        WorkflowStatus = VisualDesigner.PortableProjectStatus;
    }
}
