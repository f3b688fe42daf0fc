using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// The selected machine (card).
    /// </summary>
    [ObservableProperty]
    public partial PlantMachineCard? SelectedMachine { get; set; }

    [ObservableProperty]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial string MachineName { get; set; }

    [ObservableProperty]
    public partial string Status { get; set; }

    [ObservableProperty]
    public partial string Review { get; set; }

    [ObservableProperty]
    public partial AssemblyHydraulicLimitsEditor HydraulicLimitsEditor { get; set; }

    [ObservableProperty]
    public partial bool IsProposalEditorExpanded { get; set; }

    [ObservableProperty]
    public partial string SelectedDesignLoop { get; set; }

    [ObservableProperty]
    public partial AssemblyDesignStrategyChoice SelectedDesignStrategy { get; set; }

    [ObservableProperty]
    public partial string DesignEntering { get; set; }

    [ObservableProperty]
    public partial string DesignLeaving { get; set; }

    [ObservableProperty]
    public partial string DesignCommonFlow { get; set; }

    [ObservableProperty]
    public partial bool DesignAllowOutsideLimits { get; set; }

    [ObservableProperty]
    public partial string DesignDeviationReason { get; set; }

    [ObservableProperty]
    public partial string AssemblyDesignStatus { get; set; }

    [ObservableProperty]
    public partial string AssemblyDesignSummary { get; set; }

    [ObservableProperty]
    public partial string DesignProposalExplanation { get; set; }

    [ObservableProperty]
    public partial MachineLogicInput SelectedLogicInput { get; set; }

    [ObservableProperty]
    public partial string LogicInputValue { get; set; }

    [ObservableProperty]
    public partial string LogicStatus { get; set; }

    [ObservableProperty]
    public partial string LogicMachineStatus { get; set; }

    [ObservableProperty]
    public partial string ModuleControlError { get; set; }

    [ObservableProperty]
    public partial string MonitoringModuleId { get; set; }

    [ObservableProperty]
    public partial bool IsOperatingTopologyExpanded { get; set; }

    [ObservableProperty]
    public partial AssemblyCompressorChoice SelectedOperatingCompressor { get; set; }

    [ObservableProperty]
    public partial AssemblyManualInput SelectedOperatingInput { get; set; }

    [ObservableProperty]
    public partial string OperatingDemand { get; set; }

    [ObservableProperty]
    public partial bool OperatingInterlock { get; set; }

    [ObservableProperty]
    public partial bool OperatingPower { get; set; }

    [ObservableProperty]
    public partial bool OperatingFault { get; set; }

    [ObservableProperty]
    public partial string OperatingInputValue { get; set; }

    [ObservableProperty]
    public partial string AssemblyRunStatus { get; set; }

    [ObservableProperty]
    public partial string AssemblyCompressorResults { get; set; }

    [ObservableProperty]
    public partial string AssemblyWaterResults { get; set; }
}
