/*
 * Holds the designer's commands for configuring the plant topology, editing equipment and adapter
 * lists, switching module management modes, activating, and moving projects to and from files.
 * Apply takes the editor state through entry checks, an optional design calculation, static
 * validation and the topology service's Apply. The applied topology and the previous draft
 * snapshot are then composed into a new Signal Logic graph, which is loaded, staged and shown. The
 * editing commands change editor collections and report through PlantConfigurationStatus. The file
 * commands show a Win32 dialog, call _projectPackages, and pass the outcome to ApplyPackageResult,
 * which sets the shared status and brush properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Helpers;
using TelteRex.Licensing;
using TelteRex.Services;
namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Without authoring rights, both status pairs get the licence message and nothing else
    /// changes. Edit mode is entered before any work, so the draft load below happens in edit mode
    /// even when the designer was not editing. When ValidateDesignInputEntries fails, the method
    /// returns after clearing the old errors and sets no status here.
    /// </summary>
    [RelayCommand]
    public void ApplyPlantConfiguration()
    {
        if (!CanEngineerIntegration)
        {
            PlantConfigurationStatus = LicenseEditionPolicy.AuthoringRequiredMessage;
            PlantConfigurationStatusBrush = "#C62828";
            PortableProjectStatus = PlantConfigurationStatus;
            PortableProjectStatusBrush = "#C62828";
            return;
        }
        if (!IsEditMode) EnterEditModeCore();
        try
        {
            ClearDesignErrors();
            if (!ValidateDesignInputEntries())
            {
                return;
            }
            var definition = CreatePlantTopologyFromEditor();
            // The design calculation runs only when the design editor holds inputs; otherwise the
            // topology built from the editor is validated unchanged.
            if (SystemDesignEditor.HasDesignInputs) definition = CalculateConfiguratorDesign(definition);
            // Static validation runs first, and Apply is reached only if it succeeds. Both steps
            // assign the same variable, so a failure in either one falls into the single failure
            // branch below.
            var validation = PlantIntegrationTopologyService.Validate(definition);
            if (validation.Succeeded)
            {
                validation = _topologyService!.Apply(definition);
            }
            if (!validation.Succeeded)
            {
                PresentDesignErrors(validation.Diagnostics);
                // Only Error-severity messages go into the status, joined by spaces. Warnings
                // still reach PresentDesignErrors. For example, errors "A." and "B." give "A. B.
                // Correct the red sections, then validate again."
                PlantConfigurationStatus = string.Join(" ", validation.Diagnostics.Where(item => item.Severity == PlantTopologyDiagnosticSeverity.Error).Select(item => item.Message)) + " Correct the red sections, then validate again.";
                PlantConfigurationStatusBrush = "#C62828";
                PortableProjectStatus = "Topology was not applied: " + PlantConfigurationStatus;
                PortableProjectStatusBrush = "#C62828";
                return;
            }
            // The applied topology is read back from the service instead of using the local
            // definition. The draft snapshot is taken before the new graph is loaded, so Compose
            // and PreserveDetachedModules can carry modules over from the previous draft.
            var applied = _topologyService!.Current;
            var preservedDraft = _service.GetDraftSnapshot();
            var generated = _graphComposer!.Compose(applied, preservedDraft);
            if (_plantProgram != null) generated = _plantProgram.PreserveDetachedModules(generated, preservedDraft);
            _service.LoadPackagedDraft("complete-chiller-plant", generated, "configured plant topology");
            _plantProgram?.UpdateFromGraph(generated);
            _controlQualityMonitor?.ResetToRecommended();
            // This is null when _projectPackages is null or staging returns null. The
            // compressor-identity clause in the status below is added only when a package was
            // staged.
            var stagedPackage = _projectPackages?.StagePlantTopologyDraft(applied, "complete-chiller-plant", generated);
            StageConfiguratorDesign();
            // The editor reloads from the applied topology, so it shows what the service accepted
            // rather than the values the user typed.
            LoadPlantConfiguration(applied);
            RebuildLogicViews();
            IsPlantConfigurationOpen = false;
            PlantConfigurationStatus = $"Applied topology and generated {generated.Nodes.Count} Signal Logic node(s).";
            // For example, with 2 compressors, 2 circuits, 4 fan banks and no aggregates, this
            // reads "Generated and staged one plant draft for 2 compressor(s), 2 circuit(s), 4 fan
            // bank(s), and 0 aggregate(s). …".
            PortableProjectStatus = $"Generated and staged one plant draft for {applied.Compressors.Count} compressor(s), {applied.CircuitCount} circuit(s), {applied.FanBanks.Count} fan bank(s), " +
                $"and {applied.AggregateConfirmations.Count} aggregate(s). " +
                (stagedPackage == null ? string.Empty : "Compressor identity was refreshed from Configure Plant; other equipment and communication settings were retained for review. ") +
                "Continue through Equipment and Protocol, then review and activate. Save project preserves the draft.";
            PortableProjectStatusBrush = "#1565C0";
            Refresh(true);
        }
        catch (Exception exception)
        {
            // An exception from any step is reported as a single Error diagnostic with code
            // "DesignInput", pointing at "DesignBasisSection". It is not rethrown, so the command
            // surfaces it as a design error.
            PresentDesignErrors(new[] { new PlantTopologyDiagnostic(PlantTopologyDiagnosticSeverity.Error, "DesignInput", exception.Message, "DesignBasisSection") });
            PlantConfigurationStatus = "Apply topology failed: " + exception.Message;
            PlantConfigurationStatusBrush = "#C62828";
            PortableProjectStatus = PlantConfigurationStatus;
            PortableProjectStatusBrush = "#C62828";
        }
    }

    /// <summary>
    /// Unapplied editor changes are dropped by reloading the editor from ProjectTopologySource
    /// before the panel closes.
    /// </summary>
    [RelayCommand]
    public void CancelPlantConfiguration()
    {
        LoadPlantConfiguration(ProjectTopologySource());
        IsPlantConfigurationOpen = false;
    }

    [RelayCommand]
    public void AddProtocolAdapter()
    {
        // Input roles from the current editor topology, minus aggregate commands, are added to the
        // options when their Id is not already listed. The display name replaces dots with spaces,
        // so "a.b" becomes "a b". This loop only adds options; it never removes them.
        foreach (var candidate in PlantIntegrationTopologyService.BuildIoRoleBindings(CreatePlantTopologyFromEditor())
            .Where(item => item.Direction == "Input" && !PlantIoRoles.IsAggregateCommand(item.RoleId)))
        {
            if (ProtocolAdapterRoleOptions.All(item => item.Id != candidate.RoleId))
            {
                ProtocolAdapterRoleOptions.Add(new PlantProtocolRoleOption(candidate.RoleId, candidate.RoleId.Replace('.', ' '),
                    candidate.DataType, candidate.Dimension, UnitForRole(candidate.DataType, candidate.Dimension)));
            }
        }
        // The first option whose Id no adapter uses yet is picked, compared ordinally. A null
        // result means every listed role is already assigned.
        var assigned = ProtocolAdapters.Select(item => item.RoleId).ToHashSet(StringComparer.Ordinal);
        var role = ProtocolAdapterRoleOptions.FirstOrDefault(item => !assigned.Contains(item.Id));
        if (role == null)
        {
            PlantConfigurationStatus = "Every active input role already has a protocol adapter. Enable another input role or remove an existing adapter.";
            return;
        }
        // The lowest unused suffix is chosen. With adapters protocol-input-1 and protocol-input-3,
        // the new Id is protocol-input-2.
        var number = 1;
        while (ProtocolAdapters.Any(item => string.Equals(item.Id, $"protocol-input-{number}", StringComparison.Ordinal))) number++;
        // The new adapter uses the first device option, or "water-loop-io" when there are none. It
        // reads address 40001 as an unsigned 16-bit value with no codec and bit 0, in the role's
        // default unit.
        ProtocolAdapters.Add(new PlantProtocolAdapterConfigurationItem
        {
            Id = $"protocol-input-{number}",
            DisplayName = role.DisplayName,
            RoleId = role.Id,
            StableDeviceId = ProtocolAdapterDeviceOptions.FirstOrDefault()?.Id ?? "water-loop-io",
            Address = 40001,
            ValueType = RawRegisterValueType.Unsigned16,
            CodecKind = RawCodecKind.None,
            UnitId = role.DefaultUnitId,
            BitIndex = 0
        });
        PlantConfigurationStatus = $"Added a legacy read-only holding-register adapter for {role.Id}. This does not create a TCP channel or coil; configure coils in Physical System > Communication.";
    }

    [RelayCommand]
    public void RemoveProtocolAdapter(PlantProtocolAdapterConfigurationItem? item)
    {
        // A null item is ignored. Otherwise the status reports the removal by Id.
        if (item == null) return;
        ProtocolAdapters.Remove(item);
        PlantConfigurationStatus = "Removed protocol adapter " + item.Id + "; the role will use its named-point assignment.";
    }

    [RelayCommand]
    public void AddFanBank()
    {
        if (!IsAirCooledCondenser)
        {
            PlantConfigurationStatus = "Condenser fan banks are available only for air-cooled chillers.";
            return;
        }
        // The count check comes before picking a number. With fewer than 8 banks, at most 7 of the
        // numbers 1–8 are taken, so First below always finds a free one.
        if (PlantFanBanks.Count >= 8)
        {
            PlantConfigurationStatus = "No more than 8 condenser fan banks can be configured.";
            return;
        }
        var number = Enumerable.Range(1, 8).First(candidate => PlantFanBanks.All(item => item.Number != candidate));
        // The circuit is capped by ConfiguredCircuitCount: bank 3 with 2 circuits gets circuit 2.
        // The speed reference follows the bank number, so bank 3 uses AnalogOutput3.
        PlantFanBanks.Add(new PlantFanBankConfigurationItem
        {
            Number = number,
            DisplayName = $"Condenser Fan Bank {number}",
            CircuitNumber = Math.Min(number, ConfiguredCircuitCount),
            FanCount = 1,
            SpeedReferencePointId = $"water-loop-io/points/AnalogOutput{number}",
            ResponseSeconds = 5,
            RatedBankPowerKw = 0
        });
        PlantConfigurationStatus = $"Added condenser fan bank {number}. Configure its circuit, fan count, and optional native equipment membership.";
        // Raised by hand after the collection changes, so bindings on ShowFanBankConfiguration
        // read the property again.
        OnPropertyChanged(nameof(ShowFanBankConfiguration));
    }

    [RelayCommand]
    public void RemoveFanBank(PlantFanBankConfigurationItem? item)
    {
        if (item == null) return;
        PlantFanBanks.Remove(item);
        PlantConfigurationStatus = $"Removed {item.DisplayName}.";
        OnPropertyChanged(nameof(ShowFanBankConfiguration));
    }

    [RelayCommand]
    public void AddCoolingTower()
    {
        if (!IsWaterCooledCondenser)
        {
            PlantConfigurationStatus = "Cooling towers are available only for water-cooled chillers.";
            return;
        }
        // The limit of 2 ensures that Range(1, 2) below always has a free number.
        if (PlantCoolingTowers.Count >= 2)
        {
            PlantConfigurationStatus = "No more than 2 cooling towers can be configured.";
            return;
        }
        var number = Enumerable.Range(1, 2).First(candidate => PlantCoolingTowers.All(item => item.Number != candidate));
        // Default points are offset from the tower number. Tower 1 gets DigitalOutput3,
        // AnalogOutput3 and AnalogOutput5; tower 2 gets DigitalOutput4, AnalogOutput4 and
        // AnalogOutput6.
        PlantCoolingTowers.Add(new PlantCoolingTowerConfigurationItem
        {
            Number = number,
            DisplayName = $"Cooling Tower Bank {number}",
            EnableCommandPointId = $"water-loop-io/points/DigitalOutput{number + 2}",
            CapacityCommandPointId = $"water-loop-io/points/AnalogOutput{number + 2}",
            BypassCommandPointId = $"water-loop-io/points/AnalogOutput{number + 4}"
        });
        PlantConfigurationStatus = $"Added cooling-tower bank {number}. It serves the common plant by default; optionally select one circuit and an enable DO.";
        OnPropertyChanged(nameof(ShowCoolingTowerConfiguration));
    }

    [RelayCommand]
    public void RemoveCoolingTower(PlantCoolingTowerConfigurationItem? item)
    {
        if (item == null) return;
        PlantCoolingTowers.Remove(item);
        PlantConfigurationStatus = $"Removed {item.DisplayName}.";
        OnPropertyChanged(nameof(ShowCoolingTowerConfiguration));
    }

    [RelayCommand]
    public void AddAggregateConfirmation()
    {
        if (!IsAirCooledCondenser)
        {
            PlantConfigurationStatus = "Aggregate confirmations are available only for air-cooled chillers.";
            return;
        }
        if (AggregateConfirmations.Count >= 32)
        {
            PlantConfigurationStatus = "No more than 32 aggregate confirmations can be configured.";
            return;
        }
        // The lowest unused aggregate-N Id is chosen, as for protocol adapters. The name and the
        // canonical energize command id use the same N.
        var number = 1;
        while (AggregateConfirmations.Any(item => string.Equals(item.Id, $"aggregate-{number}", StringComparison.Ordinal))) number++;
        // The confirmation output is the first water digital output with a non-blank Id that no
        // other aggregate uses. When none is free it is left as an empty string.
        var usedConfirmations = AggregateConfirmations.Select(item => item.ConfirmationOutputPointId).ToHashSet(StringComparer.Ordinal);
        var item = new PlantAggregateConfirmationConfigurationItem
        {
            Id = $"aggregate-{number}",
            DisplayName = $"Aggregate {number}",
            CommandPointId = PlantSystemSignalIds.AggregateEnergizeCommand($"aggregate-{number}").Value,
            ConfirmationOutputPointId = WaterDigitalOutputPointOptions.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Id) && !usedConfirmations.Contains(item.Id))?.Id ?? string.Empty,
            ConfirmationDelaySeconds = 5
        };
        // Command options are configured before the item joins the collection.
        ConfigureAggregateCommandOptions(item);
        AggregateConfirmations.Add(item);
        PlantConfigurationStatus = $"Added Aggregate {number}. Its canonical energize command can be mapped to a protocol coil now or later.";
        OnPropertyChanged(nameof(ShowAggregateConfirmationConfiguration));
    }

    [RelayCommand]
    public void RemoveAggregateConfirmation(PlantAggregateConfirmationConfigurationItem? item)
    {
        // An item that is not in the list is ignored entirely, including the status text.
        if (item == null || !AggregateConfirmations.Contains(item)) return;
        AggregateConfirmations.Remove(item);
        PlantConfigurationStatus = $"Removed {item.DisplayName}.";
        OnPropertyChanged(nameof(ShowAggregateConfirmationConfiguration));
    }

    [RelayCommand]
    public void SelectLogicView(PlantLogicViewItem? item)
    {
        if (item != null) SelectedLogicView = item;
    }

    [RelayCommand]
    public void DetachSelectedModule()
    {
        // Detaching needs the permission flag, a selected view and a plant program. Status and
        // views update only when SetManagementMode returns true; otherwise its status text is
        // discarded and nothing changes.
        if (CanDetachSelectedModule && SelectedLogicView != null && _plantProgram != null)
        {
            if (_plantProgram.SetManagementMode(SelectedLogicView.Id, "Detached", out var status))
            {
                PortableProjectStatus = status;
                PortableProjectStatusBrush = "#1565C0";
                RebuildLogicViews();
            }
        }
    }

    [RelayCommand]
    public void RestoreSelectedModuleToWizard()
    {
        // Mirrors the detach command, setting the mode to "Wizard" under the
        // CanRestoreWizardModule flag.
        if (CanRestoreWizardModule && SelectedLogicView != null && _plantProgram != null)
        {
            if (_plantProgram.SetManagementMode(SelectedLogicView.Id, "Wizard", out var status))
            {
                PortableProjectStatus = status;
                PortableProjectStatusBrush = "#1565C0";
                RebuildLogicViews();
            }
        }
    }


    [RelayCommand]
    public void Activate()
    {
        // While the configuration panel is open and the project is editable, activation is refused
        // with the warning brush. The user must apply the topology or leave the panel first.
        if (IsPlantConfigurationOpen && CanEditProject)
        {
            PlantConfigurationStatus = "Apply topology or return to the canvas before activating Signal Logic.";
            PlantConfigurationStatusBrush = "#ED6C02";
            PortableProjectStatus = PlantConfigurationStatus;
            PortableProjectStatusBrush = "#ED6C02";
            return;
        }
        // A pending package takes precedence over the compiled draft. The topology is marked
        // active only when the compiled draft activates.
        if (_projectPackages?.HasPendingPackage == true)
        {
            ApplyPackageResult(_projectPackages.ActivatePending());
        }
        else if (CanEditProject && _service.ActivateCompiled(out _))
        {
            _topologyService!.MarkCurrentActive();
        }
        // Run mode is entered only if the service ends up Active after either path. Refresh runs
        // in every case.
        if (_service.State == VisualGraphLifecycleState.Active) EnterRunModeCore(false);
        Refresh(true);
    }

    [RelayCommand]
    public void ReloadReference()
    {
        // The pending package is cleared first, so a later Activate uses the compiled-draft path
        // instead of a package staged before the reload. The plant program is then rebuilt from a
        // manifest of the reloaded draft.
        if (!CanEditProject) return;
        _projectPackages?.ClearPending();
        _service.ReloadReferenceDraft();
        _plantProgram?.Load(_plantProgram.CreateManifest(_service.GetDraftSnapshot(), null, false));
        PortableProjectStatus = "Checked-in reference reloaded; the active runtime was not changed.";
        PortableProjectStatusBrush = "#607D8B";
        RebuildLogicViews();
        Refresh(true);
    }

    [RelayCommand]
    public void SaveDraft()
    {
        if (!CanEditProject) return;
        // SaveDraft receives null, and Refresh is given false rather than true as in the other
        // commands.
        _service.SaveDraft(null);
        Refresh(false);
    }

    [RelayCommand]
    public void OpenPortableProject()
    {
        if (_projectPackages == null) return;
        // The dialog accepts both module projects and plant packages. The chosen path goes to
        // OpenPortableProjectFromPath; cancelling does nothing.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open System Integration Project",
            Filter = "QuavoDor modules and plants|*.quavodor;*.modbusplant|Module projects (*.quavodor)|*.quavodor|Plant packages (*.modbusplant)|*.modbusplant|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = IntegrationInitialDirectory
        };
        if (dialog.ShowDialog() == true)
        {
            OpenPortableProjectFromPath(dialog.FileName);
        }
    }

    [RelayCommand]
    public void CopyPortableProject()
    {
        if (_projectPackages == null) return;
        // The default name is the sanitised project name plus "-copy.quavodor", in the workspace
        // save directory.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = LocalizationResourceHelper.GetString("License_CopyProject", "Copy prepared project"),
            Filter = "TelteRex project (*.quavodor)|*.quavodor",
            AddExtension = true,
            FileName = SafeFileName(PortableProjectName) + "-copy.quavodor",
            InitialDirectory = _workspacePaths.SaveDirectory
        };
        if (dialog.ShowDialog() == true) ApplyPackageResult(_projectPackages.CopyPreparedProject(dialog.FileName));
    }

    [RelayCommand]
    public void SavePortableProject()
    {
        SavePortableProjectDialog(useModuleEditorDraft: false);
    }

    /// <summary>
    /// Uses the same save flow as SavePortableProject but asks for the module editor's draft. With
    /// saveAs, the dialog shows even when a pending project path exists.
    /// </summary>
    public void SaveModuleSetupProject(bool saveAs = false)
    {
        SavePortableProjectDialog(useModuleEditorDraft: true, saveAs);
    }

    private void SavePortableProjectDialog(bool useModuleEditorDraft, bool saveAs = false)
    {
        // Saving is a silent no-op without packages, without authoring rights, or during an
        // embedded machine edit.
        if (_projectPackages == null || !CanEngineerIntegration) return;
        var pendingPath = _projectPackages.PendingProjectPath;
        if (IsEmbeddedMachineEdit)
        {
            return;
        }
        // A pending path is reused only when it is fully qualified and ends in .quavodor. A plant
        // package or relative path always goes through the dialog.
        var hasPendingProject = Path.IsPathFullyQualified(pendingPath) && string.Equals(Path.GetExtension(pendingPath), ".quavodor", StringComparison.OrdinalIgnoreCase);
        if (hasPendingProject && !saveAs)
        {
            SavePortableProjectToPath(pendingPath, useModuleEditorDraft);
            return;
        }
        // For Save As on a pending project, the dialog is prefilled with that file's name and
        // folder. Otherwise it uses the sanitised project name in the workspace save directory.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save System Integration Project",
            Filter = "TelteRex project (*.quavodor)|*.quavodor",
            DefaultExt = ".quavodor",
            AddExtension = true,
            FileName = hasPendingProject ? Path.GetFileName(pendingPath) : SafeFileName(PortableProjectName) + ".quavodor",
            OverwritePrompt = true,
            InitialDirectory = hasPendingProject ? Path.GetDirectoryName(pendingPath) : _workspacePaths.SaveDirectory
        };
        if (dialog.ShowDialog() == true) SavePortableProjectToPath(dialog.FileName, useModuleEditorDraft);
    }

    [RelayCommand]
    public void RecoverPortableProject()
    {
        if (_projectPackages == null) return;
        // CheckFileExists is false, so the dialog accepts a path that does not exist; that name is
        // passed to RecoverBackup unchanged. The folder is remembered only when recovery succeeds.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Project to Recover from Backup",
            Filter = "TelteRex project (*.quavodor)|*.quavodor|All files (*.*)|*.*",
            CheckFileExists = false,
            Multiselect = false,
            InitialDirectory = IntegrationInitialDirectory
        };
        if (dialog.ShowDialog() == true)
        {
            var result = _projectPackages.RecoverBackup(dialog.FileName);
            ApplyPackageResult(result);
            if (result.Succeeded) RememberIntegrationDirectory(dialog.FileName);
        }
    }

    [RelayCommand]
    public void ExportInternalGraphJson()
    {
        if (_projectPackages == null || !CanEngineerIntegration) return;
        // Same dialog-then-package pattern as the text export below, writing the current graph as
        // JSON.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Advanced Export — Internal Graph JSON",
            Filter = "JSON definition (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            FileName = SafeFileName(PortableProjectName) + "-integration.json",
            OverwritePrompt = true,
            InitialDirectory = IntegrationInitialDirectory
        };
        if (dialog.ShowDialog() == true)
        {
            var result = _projectPackages.ExportCurrentGraphJson(dialog.FileName);
            ApplyPackageResult(result);
            if (result.Succeeded) RememberIntegrationDirectory(dialog.FileName);
        }
    }


    [RelayCommand]
    public void ExportTextLogic()
    {
        if (_projectPackages == null || !CanEngineerIntegration) return;
        // The folder is remembered only after a successful export. Failures are reported only
        // through ApplyPackageResult.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Editable Integration Logic",
            Filter = "TelteRex logic (*.modbuslogic)|*.modbuslogic|Text files (*.txt)|*.txt",
            DefaultExt = ".modbuslogic",
            AddExtension = true,
            FileName = SafeFileName(PortableProjectName) + ".modbuslogic",
            OverwritePrompt = true,
            InitialDirectory = IntegrationInitialDirectory
        };
        if (dialog.ShowDialog() == true)
        {
            var result = _projectPackages.ExportCurrentLogic(dialog.FileName);
            ApplyPackageResult(result);
            if (result.Succeeded) RememberIntegrationDirectory(dialog.FileName);
        }
    }

    [RelayCommand]
    public void ImportTextLogic()
    {
        // Importing needs edit rights rather than authoring rights, and returns when the dialog is
        // cancelled.
        if (_projectPackages == null || !CanEditProject) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import and Compile Integration Logic",
            Filter = "TelteRex logic (*.modbuslogic)|*.modbuslogic|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = IntegrationInitialDirectory
        };
        if (dialog.ShowDialog() != true) return;
        var result = _projectPackages.ImportLogicAsCompiledDraft(dialog.FileName);
        ApplyPackageResult(result);
        // On success, the plant program is refreshed from the newly compiled draft, and edit mode
        // is entered before the logic views are rebuilt. A failed import changes only the status
        // reported by ApplyPackageResult.
        if (result.Succeeded)
        {
            RememberIntegrationDirectory(dialog.FileName);
            _plantProgram?.UpdateFromGraph(_service.GetDraftSnapshot());
            EnterEditModeCore();
            RebuildLogicViews();
            Refresh(true);
        }
    }

}
