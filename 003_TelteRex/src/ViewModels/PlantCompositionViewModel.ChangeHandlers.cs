/*
 * Keeps the plant composition view model's dependent state and command availability in step
 * whenever one of its observable properties changes. Choosing an operating I/O device clears its
 * rows and row selection. Choosing a writable row picks the matching manual input, which then
 * selects that input's machine and loads the point's current value from the running assembly.
 * Edits to design inputs discard any pending proposal, and a non-empty water draft error stops
 * assembly operation before status and presentation refresh.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    partial void OnSelectedOperatingIoChanged(AssemblyIoDeviceChoice? value)
    {
        OperatingIoRows.Clear();
        // Nulling the row selection also runs the row handler, which clears the selected manual
        // input.
        SelectedOperatingIoRow = null;
        RefreshSelectedOperatingMachine();
    }
    partial void OnSelectedOperatingIoRowChanged(AssemblyIoOperatingRow? value)
    {
        // Only writable rows get a manual input, and it must match both the selected machine's id
        // and the row id; a read-only row yields null.
        SelectedOperatingInput = value?.CanWrite == true
            ? OperatingInputs.FirstOrDefault(p => p.MachineId == SelectedMachine?.Id && p.PointId == value.Id)
            : null;
        ApplyOperatingInputCommand.NotifyCanExecuteChanged();
    }
    partial void OnSelectedSignalSourceChanged(MachineSignalSourceChoice? value)
    {
        AddSignalLinkCommand.NotifyCanExecuteChanged();
    }
    partial void OnSelectedSignalTargetChanged(MachineSignalTargetChoice? value)
    {
        AddSignalLinkCommand.NotifyCanExecuteChanged();
    }
    partial void OnSelectedSignalLinkChanged(MachineSignalLinkRow? value)
    {
        RemoveSignalLinkCommand.NotifyCanExecuteChanged();
    }
    partial void OnWaterDraftErrorChanged(string value)
    {
        // Any non-empty error halts operation, while clearing the error only refreshes status and
        // does not restart it.
        if (value.Length > 0)
        {
            StopAssemblyOperation();
        }
        OnPropertyChanged("HasUnsavedChanges");
        OnPropertyChanged(nameof(FileStatus));
        RefreshPlantPresentation(false);
    }
    partial void OnComposerPageChanged(int value)
    {
        OnPropertyChanged(nameof(ComposerPageTitle));
        OnPropertyChanged(nameof(HasPreviousComposerPage));
        OnPropertyChanged(nameof(HasNextComposerPage));
        PreviousComposerPageCommand.NotifyCanExecuteChanged();
        NextComposerPageCommand.NotifyCanExecuteChanged();
    }
    partial void OnSelectedMachineChanged(PlantMachineCard? value)
    {
        MachineName = value?.Name ?? string.Empty;
        RefreshLogicTest();
        RefreshPlantPresentation(false);
    }
    partial void OnNameChanged(string value)
    {
        Session.Rename(value);
        Changed();
    }
    partial void OnSelectedDesignLoopChanged(string value)
    {
        // While a design is being loaded, the loop change keeps the loaded inputs instead of
        // resetting them.
        if (!_loadingDesign)
        {
            ResetDesignInputs();
        }
    }
    partial void OnSelectedDesignStrategyChanged(AssemblyDesignStrategyChoice value)
    {
        OnPropertyChanged("DesignFixedQuantities");
        InvalidateDesignProposal();
    }
    partial void OnDesignEnteringChanged(string value)
    {
        InvalidateDesignProposal();
    }
    partial void OnDesignLeavingChanged(string value)
    {
        InvalidateDesignProposal();
    }
    partial void OnDesignCommonFlowChanged(string value)
    {
        InvalidateDesignProposal();
    }
    partial void OnDesignAllowOutsideLimitsChanged(bool value)
    {
        InvalidateDesignProposal();
    }
    partial void OnDesignDeviationReasonChanged(string value)
    {
        InvalidateDesignProposal();
    }
    partial void OnSelectedLogicInputChanged(MachineLogicInput? value)
    {
        LogicInputValue = value?.Value ?? string.Empty;
    }
    partial void OnMonitoringModuleIdChanged(string value)
    {
        RefreshOperatingTopology();
        // Subscribers are notified only after the topology is rebuilt, so they see the new
        // module's scope.
        MonitoringScopeChanged?.Invoke();
    }
    partial void OnSelectedOperatingInputChanged(AssemblyManualInput? value)
    {
        ApplyOperatingInputCommand.NotifyCanExecuteChanged();
        if (value is null)
        {
            return;
        }
        // Assigning only when the machine differs avoids rerunning the machine handler's
        // logic-test and presentation refresh.
        if (SelectedMachine?.Id != value.MachineId)
        {
            SelectedMachine = Machines.FirstOrDefault(m => m.Id == value.MachineId);
        }
        // Single throws if the running assembly has no instance or point with these ids, or has
        // more than one.
        SystemPointState state = AssemblyRun.Machines
            .Single(m => m.InstanceId == value.MachineId)
            .CapturePoints().Points
            .Single(p => p.Definition.Id.Value == value.PointId)
            .State;
        // Booleans show as 1 or 0. Other values use the current culture, so 2.5 may appear as 2,5.
        OperatingInputValue = state.Value is bool flag
            ? (flag ? "1" : "0")
            : Convert.ToString(state.Value, CultureInfo.CurrentCulture) ?? "0";
    }
}
