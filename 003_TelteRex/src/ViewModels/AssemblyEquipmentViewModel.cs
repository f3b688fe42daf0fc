/*
 * Shows the live equipment of the plant's assembly run, which is its compressors and its I/O
 * modules, and sends operator commands back to that run. Refresh runs once at construction and
 * again on every ApplicationUpdated event. While the run is active it creates any missing
 * compressor view models and I/O choices and updates the existing ones; when the run is inactive
 * it disposes and clears them all. RefreshIo fills five grouped point collections for the selected
 * I/O device only. Each command or setter callback goes through Plant.Try and then refreshes
 * again, so the view follows the runtime's state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class AssemblyEquipmentViewModel : ObservableObject
{
    public PlantCompositionViewModel Plant { get; }
    public ObservableCollection<CompressorInstanceViewModel> Compressors { get; } = [];
    public ObservableCollection<AssemblyIoChoice> IoDevices { get; } = [];
    /// <summary>
    /// Keyed by "machineInstanceId/deviceId". SelectTarget builds the same key, so both places must
    /// keep that format.
    /// </summary>
    private readonly Dictionary<string, CompressorInstanceViewModel> _compressors = new();
    /// <summary>
    /// Holds the point items of the currently selected I/O device only, keyed by point id.
    /// OnSelectedIoChanged empties it so items from another device are never mixed in.
    /// </summary>
    private readonly Dictionary<string, AssemblyIoPoint> _io = new();
    [ObservableProperty] private CompressorInstanceViewModel? _selectedLiveCompressor;
    [ObservableProperty] private AssemblyIoChoice? _selectedIo;
    [ObservableProperty] private int _selectedLiveTabIndex;
    [ObservableProperty] private int _selectedIoGroup;
    /// <summary>Whether Equipment I/O temperatures are displayed in °C.</summary>
    [ObservableProperty] private bool _isMetricTemperature = true;
    public string SelectedChannel => SelectedLiveCompressor?.AssemblyIdentity ?? "";
    public string IoChannelSummary => SelectedIo?.Label ?? "Select an I/O module";
    public bool CanChangeTemperatureProfile => false;
    // Assembly runtimes are already created. Expose the existing profile only
    // for display; do not offer a stop/start operation in this selector.
    public int SelectedTemperatureProfile { get => 1; set { } }
    public ObservableCollection<AssemblyIoPoint> DigitalInputView { get; } = new();
    public ObservableCollection<AssemblyIoPoint> DigitalOutputView { get; } = new();
    public ObservableCollection<AssemblyIoPoint> AnalogInputView { get; } = new();
    public ObservableCollection<AssemblyIoPoint> AnalogOutputView { get; } = new();
    public ObservableCollection<AssemblyIoPoint> TemperatureInputView { get; } = new();
    /// <summary>
    /// Calling Refresh here fills the collections before the first ApplicationUpdated event
    /// arrives.
    /// </summary>
    public AssemblyEquipmentViewModel(PlantCompositionViewModel plant) { Plant = plant; plant.ApplicationUpdated += Refresh; Refresh(); }
    public PlantEquipmentKind? SelectTarget(PlantEquipmentTarget target)
    {
        // Returns null when there is no active context, the target does not resolve, no suitable
        // device is found, or the device has no live entry.
        if (Plant.ActiveContext is not { } app || !app.TryResolve(target, out var module, out var channel, out var device)) return null;
        // Refresh comes first so the lookups below see current entries. With no explicit device,
        // it prefers the I/O device already selected in this module, then falls back to the
        // channel's first compressor or I/O device.
        Refresh(); device ??= channel.Devices
            .FirstOrDefault(d => d.Kind == PlantEquipmentKind.Io && SelectedIo?.MachineId == module.Id && SelectedIo.DeviceId == d.Id)
            ?? channel.Devices.FirstOrDefault(d => d.Kind is PlantEquipmentKind.Compressor or PlantEquipmentKind.Io);
        if (device is null) return null;
        if (device.Kind == PlantEquipmentKind.Io)
        {
            var choice = IoDevices.FirstOrDefault(d => d.MachineId == module.Id && d.DeviceId == device.Id);
            // Selecting a device this way always shows the first I/O group tab.
            if (choice is null) return null; SelectedIo = choice; SelectedIoGroup = 0;
        }
        else if (device.Kind == PlantEquipmentKind.Compressor)
        {
            if (!_compressors.TryGetValue(module.Id + "/" + device.Id, out var live)) return null;
            SelectedLiveCompressor = live;
        }
        else return null;
        return device.Kind;
    }
    public void Refresh()
    {
        // An inactive run has no live equipment, so compressor view models are disposed and every
        // selection is dropped.
        if (!Plant.AssemblyRun.IsActive)
        {
            foreach (var c in Compressors) c.Dispose();
            Compressors.Clear(); _compressors.Clear(); IoDevices.Clear(); SelectedIo = null; SelectedLiveCompressor = null; return;
        }
        // Counts compressor samples across all machines in capture order, including ones that
        // already exist. Two compressors on machine 1 and one on machine 2 get indices 1, 2, 3.
        // The index is passed only when a view model is first created.
        var pointIndex = 0;
        foreach (var (machine, machineIndex) in Plant.AssemblyRun.Machines.Select((m, i) => (m, i)))
        {
            // One point capture per machine serves both the device lookup and the presentation
            // update below.
            var snapshot = machine.CapturePoints();
            foreach (var sample in machine.CaptureCompressors())
            {
                pointIndex++;
                var instanceId = machine.InstanceId + "/" + sample.DeviceId;
                if (!_compressors.TryGetValue(instanceId, out var vm))
                {
                    // Single throws unless the snapshot holds exactly one device with the sample's
                    // id.
                    var device = snapshot.Devices.Single(d => d.Id.Value == sample.DeviceId);
                    var modal = new EquationEngine();
                    vm = new CompressorInstanceViewModel(pointIndex, modal, new SimulationEngine(modal), new SimulationSettingsLoader(), new TableDrivenSimulationEngine(new SystemDataLoader()), true);
                    var channel = Plant.AssemblyRun.Channels.FirstOrDefault(c => c.MachineId == machine.InstanceId && c.ConnectionId == device.ConnectionId.Value);
                    // Circuit number and refrigerant come from the machine's stored project JSON,
                    // matched by stable device id.
                    var projectDevice = PlantCompositionService.ReadMachine(Plant.Machines.Single(m => m.Id == machine.InstanceId).Snapshot.ProjectJson).PlantTopology.Compressors
                        .Single(c => c.StableDeviceId == sample.DeviceId);
                    // The label reads like "M1 · name · Circuit 2 · device · channel". The
                    // callback receives the operator's demand and interlock values.
                    vm.ConfigureAssemblyPresentation($"M{machineIndex + 1} · {machine.Name} · Circuit {projectDevice.CircuitNumber} · {device.DisplayName} · {channel?.Name}", device.Model, projectDevice.Refrigerant,
                        (demand, interlock) =>
                        {
                            Plant.Try(() =>
                            {
                                // Points are captured again at command time rather than reusing
                                // the outer snapshot, so power and fault reflect the moment of the
                                // command.
                                var p = machine.CapturePoints().Points;
                                // Reads the device's "<deviceId>-<role>" assembly point and falls
                                // back when it is missing or null. Power therefore defaults to
                                // available (1) and fault to inactive (0).
                                double Input(string role, double fallback) =>
                                    p.FirstOrDefault(x => x.Definition.Id.Value == PlantMachineLogicRuntime.AssemblyPoint(sample.DeviceId + "-" + role))?.State.Value is { } v ? Convert.ToDouble(v) : fallback;
                                Plant.AssemblyRun.SetCompressor(Plant.Session.Capture(), machine.InstanceId, sample.DeviceId, demand, interlock, Input("PowerAvailable", 1) != 0, Input("FaultActive", 0) != 0);
                            }, "Compressor command applied.");
                            Refresh();
                        });
                    _compressors.Add(instanceId, vm); Compressors.Add(vm);
                }
                // New and existing view models alike get this device's points, the sample, and the
                // current control permission.
                vm.RefreshAssemblyPresentation(snapshot.Points.Where(p => p.Definition.DeviceId.Value == sample.DeviceId), sample, Plant.CanControlAssembly);
            }
            // Compressor and assembly-runtime devices are skipped. A device becomes an I/O choice
            // only if at least one of its points classifies as I/O and it is not already listed.
            foreach (var device in snapshot.Devices.Where(d => !d.Id.Value.StartsWith("compressor-") && d.Id.Value != "assembly-runtime"))
                if (snapshot.Points.Any(p => p.Definition.DeviceId == device.Id && IoKind(p.Definition.DisplayName) != "") && !IoDevices.Any(d => d.MachineId == machine.InstanceId && d.DeviceId == device.Id.Value))
                    IoDevices.Add(new(machine.InstanceId, device.Id.Value, $"M{machineIndex + 1} · {machine.Name} / {device.DisplayName} · Unit {device.UnitId}"));
        }
        // Existing selections are kept; the first entry is used only when nothing is selected.
        SelectedLiveCompressor ??= Compressors.FirstOrDefault();
        SelectedIo ??= IoDevices.FirstOrDefault();
        RefreshIo();
    }
    /// <summary>
    /// Checks only the last '/' segment, case-insensitively. The kind must be followed by '-' or a
    /// digit: "rack/DI-3" gives "DI" and "ai12" gives "AI", but "DIN" gives "". An empty result
    /// means the point is not I/O.
    /// </summary>
    private static string IoKind(string id)
    { var name = id.Split('/').Last(); return new[] { "DI", "DO", "AI", "AO", "TI" }.FirstOrDefault(k => name.StartsWith(k + "-", StringComparison.OrdinalIgnoreCase) || (name.StartsWith(k, StringComparison.OrdinalIgnoreCase) && name.Length > k.Length && char.IsDigit(name[k.Length]))) ?? ""; }
    private void RefreshIo()
    {
        var choice = SelectedIo;
        // With no selection or an inactive run, all five groups are emptied.
        if (choice is null || !Plant.AssemblyRun.IsActive)
        {
            foreach (var g in Groups()) g.Clear();
            return;
        }

        var runtime = Plant.AssemblyRun.Machines.Single(m => m.InstanceId == choice.MachineId);
        var live = runtime.CapturePoints().Points.Where(p => p.Definition.DeviceId.Value == choice.DeviceId);
        foreach (var point in live)
        {
            var id = point.Definition.Id.Value;
            var kind = IoKind(point.Definition.DisplayName);
            if (kind == "") continue;
            // Items are created once and then updated in place. The callback captures this choice
            // and point id, writes the input, and refreshes.
            if (!_io.TryGetValue(id, out var item))
            {
                item = new(id, point.Definition.DisplayName, Plant.IoFunction(choice.MachineId, point.Definition), kind, value =>
                {
                    Plant.Try(() => Plant.AssemblyRun.SetInput(Plant.Session.Capture(), choice.MachineId, id, value), "I/O value applied.");
                    RefreshIo();
                });
                _io.Add(id, item);
            }
            // Set on every pass so a change to IsMetricTemperature reaches items that already
            // exist.
            item.TemperatureMetric = IsMetricTemperature;
            item.Update(point, runtime.CanSetAssemblyInput(point.Definition.Id), runtime.AssemblyInputOwner(point.Definition.Id));
        }

        foreach (var (kind, target) in new[] { ("DI", DigitalInputView), ("DO", DigitalOutputView), ("AI", AnalogInputView), ("AO", AnalogOutputView), ("TI", TemperatureInputView) })
        {
            // Sorts by all digits in the name joined together: "AI-12" sorts as 12 and "TI2-5" as
            // 25. Names without digits get int.MaxValue and go last.
            var ordered = _io.Values.Where(v => v.Kind == kind)
                .OrderBy(v => int.TryParse(new string(v.Name.Where(char.IsDigit).ToArray()), out var n) ? n : int.MaxValue).ToArray();
            // A group that already holds the same items in the same order is left alone, which
            // avoids needless collection-change notifications.
            if (target.SequenceEqual(ordered)) continue;
            target.Clear();
            foreach (var point in ordered) target.Add(point);
        }
    }
    partial void OnSelectedLiveCompressorChanged(CompressorInstanceViewModel? value) => OnPropertyChanged(nameof(SelectedChannel));
    /// <summary>
    /// Point ids from the previous device must not survive, so the cache is cleared before the
    /// groups are rebuilt.
    /// </summary>
    partial void OnSelectedIoChanged(AssemblyIoChoice? value) { _io.Clear(); RefreshIo(); OnPropertyChanged(nameof(IoChannelSummary)); }
    partial void OnIsMetricTemperatureChanged(bool value) => RefreshIo();
    private IEnumerable<ObservableCollection<AssemblyIoPoint>> Groups() => [DigitalInputView, DigitalOutputView, AnalogInputView, AnalogOutputView, TemperatureInputView];
    /// <summary>
    /// Analog inputs step by 0.1 and stay within 0 to 100; the temperature commands below have no
    /// clamp.
    /// </summary>
    [RelayCommand] private void IncreaseAnalogInput(AssemblyIoPoint? p) { if (p is not null) p.Value = Math.Clamp(p.Value + .1, 0, 100); }
    [RelayCommand] private void DecreaseAnalogInput(AssemblyIoPoint? p) { if (p is not null) p.Value = Math.Clamp(p.Value - .1, 0, 100); }
    [RelayCommand] private void IncreaseTemperature(AssemblyIoPoint? p) { if (p is not null) p.Value += .1; }
    [RelayCommand] private void DecreaseTemperature(AssemblyIoPoint? p) { if (p is not null) p.Value -= .1; }
}
