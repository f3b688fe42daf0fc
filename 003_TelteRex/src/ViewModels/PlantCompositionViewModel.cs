/*
 * Keeps compressor measurement rows, the compressor summary, channel indicators and the run status
 * text in step with the running assembly held by AssemblyRun. RefreshEquipmentProjection finds the
 * machine of the selected operating compressor, reads its point snapshot and compressor samples,
 * and writes them into observable rows and a summary string. RefreshChannelActivity pushes
 * captured channel states into the existing indicators, matched by a machine/connection key.
 * Attaching a window as owner ties operation to that window's lifetime: closing it stops assembly
 * operation and drops the subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    private AssemblyEquipmentViewModel? _equipment;
    private DispatcherTimer? _channelStatusTimer;
    private Window? _applicationOwner;
    private string? _compressorEditorMachine;
    private readonly Func<bool> _confirmDiscard;
    /// <summary>
    /// The selected machine (card).
    /// </summary>
    [ObservableProperty]
    private PlantMachineCard? _selectedMachine;
    private AssemblyDesignProposal? _designProposal;
    private AssemblyDesignReview? _designReview;
    private AssemblyDesignRequest? _displayedDesignRequest;
    private bool _loadingDesign;
    [ObservableProperty]
    private AssemblyHydraulicLimitsEditor? _hydraulicLimitsEditor;
    [ObservableProperty]
    private bool _isProposalEditorExpanded;
    [ObservableProperty]
    private AssemblyDesignStrategyChoice _selectedDesignStrategy;
    [ObservableProperty]
    private bool _designAllowOutsideLimits;
    [ObservableProperty]
    private MachineLogicInput? _selectedLogicInput;
    [ObservableProperty]
    private bool _isOperatingTopologyExpanded;
    private SystemPointDisplayUnitSystem _monitoringUnits;
    private bool _refreshingOperatingTopology;
    private DispatcherTimer? _assemblyTimer;
    private long _nextAssemblyTickMs;
    [ObservableProperty]
    private AssemblyCompressorChoice? _selectedOperatingCompressor;
    [ObservableProperty]
    private AssemblyManualInput? _selectedOperatingInput;
    [ObservableProperty]
    private bool _operatingInterlock;
    [ObservableProperty]
    private bool _operatingFault;
    private PlantCompositionProject? _presentationDraft;
    [ObservableProperty]
    private AssemblySchematic? _plantSchematic;
    [ObservableProperty]
    private bool _isAssemblyActive;
    [ObservableProperty]
    private AssemblyIoDeviceChoice? _selectedOperatingIo;
    [ObservableProperty]
    private AssemblyIoOperatingRow? _selectedOperatingIoRow;
    private bool _refreshingSelectedOperatingMachine;
    [ObservableProperty]
    private MachineSignalSourceChoice? _selectedSignalSource;
    [ObservableProperty]
    private MachineSignalTargetChoice? _selectedSignalTarget;
    [ObservableProperty]
    private MachineSignalLinkRow? _selectedSignalLink;
    private string? _waterEditorPlant;
    private bool _loadingWaterAssembly;
    /// <summary>
    /// Keys are the machine name, a slash and the point display name, e.g. "M1/Inlet pressure";
    /// when no entry exists the point's local id is returned instead.
    /// </summary>
    internal string IoFunction(string machine, SystemPointDefinition point) => _presentationIoNames.GetValueOrDefault(machine + "/" + point.DisplayName, point.LocalPointId);
    /// <summary>
    /// Created on first access with this view model as its argument; the same instance is returned
    /// on every later access.
    /// </summary>
    public AssemblyEquipmentViewModel Equipment => _equipment ??= new AssemblyEquipmentViewModel(this);
    public PlantApplicationContext ActiveContext => AssemblyRun.ActiveContext;
    public OverviewRun ApplicationOverview { get; private set; }
    private void RefreshEquipmentProjection()
    {
        // Entries come only from the machine whose InstanceId equals the choice's MachineId,
        // filtered to points of the chosen DeviceId; with no machine, entries is empty, so
        // existing rows are cleared.
        AssemblyCompressorChoice? choice = SelectedOperatingCompressor;
        PlantMachineLogicRuntime? machine = AssemblyRun.Machines.FirstOrDefault(m => m.InstanceId == choice?.MachineId);
        SystemPointSnapshotEntry[] entries = machine?.CapturePoints().Points.Where(p => p.Definition.DeviceId.Value == choice?.DeviceId).ToArray() ?? [];
        // Rows are rebuilt only when the ordered list of point ids differs; otherwise the existing
        // row objects are kept and only their values are updated below.
        if (!CompressorMeasurements.Select(r => r.Id).SequenceEqual(entries.Select(p => p.Definition.Id.Value)))
        {
            CompressorMeasurements.Clear();
            foreach (SystemPointSnapshotEntry entry in entries) CompressorMeasurements.Add(new(entry.Definition.Id.Value, entry.Definition.DisplayName, entry.Definition.EngineeringUnit?.Symbol ?? ""));
        }
        // Zip pairs rows and entries by position, which lines up because the rows were built in
        // the same id order; with empty entries it yields nothing, so machine is non-null whenever
        // this body runs.
        foreach ((AssemblyIoOperatingRow row, SystemPointSnapshotEntry entry) in CompressorMeasurements.Zip(entries))
        {
            double value = SystemMonitorViewModel.WorkspaceNumber(entry.State.Value, entry.State.Quality);
            // Non-finite values show as a dash; finite ones keep up to three decimals, e.g.
            // 12.34567 becomes "12.346" and 5 becomes "5".
            row.Value = double.IsFinite(value) ? value.ToString("0.###") : "—"; row.Quality = entry.State.Quality.ToString();
            row.Owner = machine!.AssemblyInputOwner(entry.Definition.Id);
        }
        MachineCompressorSample? item = machine?.CaptureCompressors().FirstOrDefault(c => c.DeviceId == choice?.DeviceId);
        // Model and circuit number come from the machine's presentation package topology, matched
        // on the stable device id.
        ProjectPlantCompressorDefinition? module = machine is null ? null : _presentationPackages[machine.InstanceId].PlantTopology.Compressors.FirstOrDefault(c => c.StableDeviceId == choice?.DeviceId);
        // Without a live compressor sample the text asks for a selection; a sample with no state
        // reads "Unavailable". The change is raised by hand just below.
        SelectedCompressorSummary = item is null ? "Select a compressor" : $"{module?.Model} · module circuit {module?.CircuitNumber} · {item.State ?? "Unavailable"} · {item.SpeedRpm:0} RPM · {item.PowerKw:0.##} kW · {item.Quality}";
        OnPropertyChanged(nameof(SelectedCompressorSummary));
    }
    /// <summary>
    /// Yields three shapes: inactive gives "Plant stopped"; active with the assembly timer enabled
    /// gives "Plant running", otherwise "Plant activated · paused", each followed by the controller
    /// mode.
    /// </summary>
    public string ApplicationRunStatus => AssemblyRun.IsActive ? (_assemblyTimer?.IsEnabled == true ? "Plant running" : "Plant activated · paused") + (AssemblyRun.UsesExternalControllers ? " · external controllers" : " · local controls") : "Plant stopped";
    public event Action? ApplicationUpdated;
    private void RefreshChannelActivity()
    {
        // One timestamp serves every indicator in this pass; indicators with no captured channel
        // for their key are left unchanged.
        DateTime now = DateTime.UtcNow;
        Dictionary<string, AssemblyChannelState> states = AssemblyRun.CaptureChannels().ToDictionary(c => c.MachineId + "/" + c.ConnectionId);
        foreach (AssemblyChannelIndicator indicator in ApplicationChannels)
        {
            if (states.TryGetValue(indicator.Key, out AssemblyChannelState? state)) indicator.Update(state, now);
        }
    }
    internal void AttachApplicationOwner(Window owner)
    {
        // Re-attaching the same window returns early, so its Closed handler is not added twice; a
        // previous owner is unsubscribed before switching.
        if (owner is null || ReferenceEquals(owner, _applicationOwner)) return;
        if (_applicationOwner is not null) _applicationOwner.Closed -= ApplicationOwnerClosed;
        _applicationOwner = owner; owner.Closed += ApplicationOwnerClosed;
    }
    private void ApplicationOwnerClosed(object? sender, EventArgs args)
    {
        // Closing the owner stops assembly operation, then forgets the window so a later
        // AttachApplicationOwner call subscribes again.
        StopAssemblyOperation();
        if (_applicationOwner is not null) _applicationOwner.Closed -= ApplicationOwnerClosed;
        _applicationOwner = null;
    }
}
