/*
 * Drives a local plant run and the monitoring topology shown beside it. ValidateAssembly prepares
 * AssemblyRun. ActivateAssembly starts it with paused time. After that, the DispatcherTimer, the
 * step command or the external controllers advance it. Every change to the run is followed by
 * RefreshAssemblyResults, which turns the run's captured state into text and observable lists, and
 * by RefreshAssemblyCommands, which re-evaluates the CanExecute gates. Those gates depend on
 * AssemblyRun and the timer, not on observable properties. StopAssemblyOperation stops the timer,
 * disposes the run and resets every displayed result. RefreshOperatingTopology separately builds
 * per-module status rows from ActiveContext and the latest overview sample, filtered by the
 * selected monitoring module and shown in MonitoringUnits.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Command parameter is the row the user acted on; enable and disable share one path that
    /// differs only in the flag written.
    /// </summary>
    [RelayCommand]
    private void EnableModule(AssemblyModuleControlEditor row) => WriteModuleEnable(row, true);

    [RelayCommand]
    private void DisableModule(AssemblyModuleControlEditor row) => WriteModuleEnable(row, false);

    /// <summary>
    /// Observations are refreshed first so CanEnable reflects the module's current state before the
    /// decision. They are refreshed again afterwards so the row shows the outcome. A null row, or
    /// CanEnable false or null, returns without writing or reporting anything.
    /// </summary>
    private void WriteModuleEnable(AssemblyModuleControlEditor row, bool enabled)
    {
        RefreshModuleObservations();
        if (row?.CanEnable != true) return;
        Try(() => AssemblyRun.SetModuleEnable(Session.Capture(), row.Id, enabled, AssemblyEnableAuthority.Manual),
            row.Label + (enabled ? ": enable requested." : ": enable released."));
        RefreshModuleObservations();
    }

    /// <summary>
    /// Choosing Imperial sets DesignUseUsUnits to true and any other system sets it to false. The
    /// topology is then rebuilt so device rows re-render in the new units; assigning the current
    /// value does nothing.
    /// </summary>
    public SystemPointDisplayUnitSystem MonitoringUnits
    {
        get => _monitoringUnits;
        set
        {
            if (_monitoringUnits == value) return;
            _monitoringUnits = value;
            DesignUseUsUnits = value == SystemPointDisplayUnitSystem.Imperial;
            RefreshOperatingTopology();
        }
    }
    public event Action? MonitoringScopeChanged;

    /// <summary>
    /// While a refresh runs, the flag makes any nested call return immediately, and finally clears
    /// it even if an exception escapes.
    /// </summary>
    private void RefreshOperatingTopology()
    {
        if (_refreshingOperatingTopology) return;
        _refreshingOperatingTopology = true;
        try
        {
        var context = ActiveContext;
        // The first choice, with an empty Id, stands for the whole plant; modules follow, labelled
        // by position. For example, modules A and B give "", "M1 · A" and "M2 · B".
        var modules = new[] { new PlantModuleChoice("", LocalizationResourceHelper.GetString("PlantStage3_AllModules", "Whole plant")) }
            .Concat(context?.Modules.Select((m, i) => new PlantModuleChoice(m.Id, $"M{i + 1} · {m.Name}")) ?? Array.Empty<PlantModuleChoice>());
        Synchronize(MonitoringModules, modules);
        // If the selected module is no longer in the context, the selection falls back to the
        // whole plant.
        if (!MonitoringModules.Any(m => m.Id == MonitoringModuleId))
            MonitoringModuleId = "";
        // An empty MonitoringModuleId selects every module; otherwise only the matching module is
        // kept.
        var scoped = context?.Modules.Where(m => MonitoringModuleId.Length == 0 || m.Id == MonitoringModuleId).ToArray()
            ?? Array.Empty<PlantModuleContext>();
        // Rows are rebuilt only when the sequence of module ids changes; otherwise the existing
        // row objects are kept and updated in place below. Each scoped module has a matching
        // choice, because both lists come from the same context.Modules.
        if (!OperatingTopology.Select(m => m.Id).SequenceEqual(scoped.Select(m => m.Id)))
        {
            OperatingTopology.Clear();
            foreach (var module in scoped)
                OperatingTopology.Add(new OperatingModuleStatus(module.Id,
                    MonitoringModules.Single(m => m.Id == module.Id).Label));
        }
        // Only the newest sample is used. With no overview or no samples, every device gets a null
        // sample and reads Unavailable.
        var frame = ApplicationOverview?.Samples.LastOrDefault();
        foreach (var row in OperatingTopology)
        {
            // When the context is null, scoped is empty, and any existing rows are cleared by the
            // comparison above, so this loop never runs with a null context.
            var module = context!.Modules.Single(m => m.Id == row.Id);
            // Compressors are matched to the module by ModuleId and to their sample by Number; a
            // module with no overview yields no device rows.
            var machine = ApplicationOverview?.Header.Compressors.Where(c => c.ModuleId == module.Id)
                .Select(c => DeviceStatus(context, module, c, frame?.Compressors.FirstOrDefault(s => s.Number == c.Number))).ToArray()
                ?? Array.Empty<OperatingDeviceStatus>();
            row.Update(frame?.Modules.FirstOrDefault(m => m.Id == module.Id), machine,
                ApplicationChannels.Where(c => c.Target?.ModuleId == module.Id).ToArray(),
                MonitoringUnits);
        }
        var evaporator = _presentationDraft?.WaterAssembly?.Evaporator;
        // A machine name is the label text before the first '·', so "M2 · Chiller" becomes "M2";
        // an id with no matching choice shows "—".
        var machineNames = evaporator?.MachineOrder.Select(id =>
            MonitoringModules.FirstOrDefault(m => m.Id == id)?.Label.Split('·')[0].Trim() ?? "—")
            ?? Array.Empty<string>();
        // This builds "Evaporator water · <arrangement>", with Independent used when no
        // arrangement is set. For Series it appends the machine order, for example " · M1 → M2".
        // The arrangement text is looked up under the key "PlantStage3_" plus the arrangement,
        // falling back to the arrangement itself.
        OperatingTopologyWater = LocalizationResourceHelper.GetString(
            "PlantStage3_Evaporator", "Evaporator water") + " · " +
            LocalizationResourceHelper.GetString("PlantStage3_" + (evaporator?.Arrangement ?? "Independent"),
                evaporator?.Arrangement ?? "Independent") +
            (evaporator?.Arrangement == "Series"
                ? " · " + string.Join(" → ", machineNames) : "");
        OnPropertyChanged(nameof(OperatingTopologyWater));
        }
        finally { _refreshingOperatingTopology = false; }
    }
    /// <summary>
    /// A compressor without a sample reads Unavailable; the target names the channel that carries
    /// the device, or is null when no channel does.
    /// </summary>
    private static OperatingDeviceStatus DeviceStatus(PlantApplicationContext context, PlantModuleContext module, OverviewCompressorDefinition compressor, OverviewCompressorSample? sample)
    {
        // The overview DeviceId carries the module id plus one separator character before the
        // device id; this strips that prefix. For example, module "m1" and "m1.c2" give "c2".
        var deviceId = compressor.DeviceId[(module.Id.Length + 1)..];
        // Only FAULT, RUNNING and STARTING map to their own states; any other reported state,
        // including an unknown one, reads Idle.
        var state = sample?.State switch { null => "Unavailable", "FAULT" => "Fault", "RUNNING" => "Running", "STARTING" => "Starting", _ => "Idle" };
        // The first channel listing the device is used when several do.
        var channel = module.Channels.FirstOrDefault(c => c.Devices.Any(d => d.Id == deviceId));
        return new OperatingDeviceStatus($"{compressor.MachineLabel} · {compressor.Model} · {deviceId}", state, OperatingModuleStatus.StateBrush(state),
            channel is null ? null : context.Target(module.Id, channel.Id, deviceId));
    }
    public event Action<string>? FocusAssemblyElementRequested;

    /// <summary>
    /// The timer period never goes below 50 ms; for example, a TickMilliseconds of 20 still ticks
    /// every 50 ms.
    /// </summary>
    private int AssemblyTimerPeriodMs => Math.Max(50, AssemblyRun.TickMilliseconds);

    public bool CanActivateAssembly => AssemblyRun.IsPrepared && !AssemblyRun.IsActive;

    /// <summary>
    /// False while the timer runs, so Run cannot be issued again during a running session.
    /// </summary>
    public bool CanRunAssembly => AssemblyRun.IsActive && _assemblyTimer?.IsEnabled != true;
    public bool CanControlAssembly => AssemblyRun.IsActive && !AssemblyRun.UsesExternalControllers;
    public bool CanSetAssemblyStimulus => AssemblyRun.IsActive;
    /// <summary>
    /// Controllers can start only on a prepared local run whose SimulationTime still equals
    /// UnixEpoch, the origin the status line measures elapsed time from, and while the timer is
    /// stopped.
    /// </summary>
    public bool CanStartControllers => AssemblyRun.IsPrepared && !AssemblyRun.UsesExternalControllers &&
        _assemblyTimer?.IsEnabled != true && AssemblyRun.SimulationTime == DateTime.UnixEpoch;
    public string RunControllersLabel => AssemblyRun.IsActive
        ? LocalizationResourceHelper.GetString("Plant_RunControllers", "Run with controllers")
        : LocalizationResourceHelper.GetString("Plant_ActivateRunControllers", "Activate & run with controllers");
    public bool CanCheckAssemblyChannels => AssemblyRun.IsPrepared;
    public bool CanStopAssembly => AssemblyRun.IsPrepared;
    public Action? PrepareApplicationActivation { get; set; }

    /// <summary>
    /// After a tick only the signal link observations are refreshed, which is the lighter path; any
    /// other change also refreshes module observations and rebuilds the signal links. Each
    /// command's CanExecute is then re-raised, because its gate reads AssemblyRun and timer state
    /// that raise no change notifications.
    /// </summary>
    private void RefreshAssemblyCommands(bool afterTick = false)
    {
        if (afterTick) RefreshSignalLinkObservations(_presentationDraft);
        else { RefreshModuleObservations(); RefreshSignalLinks(); }
        OnPropertyChanged(nameof(CanEditAssemblyDraft));
        IsAssemblyActive = AssemblyRun.IsActive;
        RunControllersCommand.NotifyCanExecuteChanged();
        CheckAssemblyChannelsCommand.NotifyCanExecuteChanged();
        ActivateAssemblyCommand.NotifyCanExecuteChanged();
        RunAssemblyCommand.NotifyCanExecuteChanged();
        StepAssemblyCommand.NotifyCanExecuteChanged();
        StopAssemblyCommand.NotifyCanExecuteChanged();
        ApplyOperatingCompressorCommand.NotifyCanExecuteChanged();
        ApplyOperatingInputCommand.NotifyCanExecuteChanged();
        ToggleWaterRequestCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanControlAssembly));
        OnPropertyChanged(nameof(CanSetAssemblyStimulus));
        OnPropertyChanged(nameof(ApplicationRunStatus));
        OnPropertyChanged(nameof(RunControllersLabel));
    }

    /// <summary>
    /// Each result block is rebuilt from fresh captures, one line per channel, pressure loop,
    /// tower, compressor and water loop. The plant presentation is refreshed last so it sees the
    /// updated module observations.
    /// </summary>
    private void RefreshAssemblyResults()
    {
        RefreshModuleObservations();
        AssemblyChannelResults = string.Join("\n", AssemblyRun.CaptureChannels()
            .Select(c => $"{c.Name} · {c.Endpoint} · {c.Status} · requests {c.Requests}, rejected {c.Rejected} · {c.LastRequest}"));
        AssemblyPhysicsResults = string.Join("\n", AssemblyRun.Pressure
            .Select(p => $"{p.Loop}: pump {p.PumpPressureKpa:0.###} kPa · header {p.HeaderPressureKpa:0.###} kPa · total {p.TotalFlowKgPerSecond:0.###} kg/s · pressure residual {p.PressureResidualKpa:0.######} kPa · {p.Quality}"))
            + "\n" + string.Join("\n", AssemblyRun.Towers
            .Select(t => $"Shared tower {t.TowerNumber}: basin {t.BasinCelsius:0.###} °C · return {t.ReturnCelsius:0.###} °C · fan {t.FanPercent:0.#}% · bypass {t.BypassPercent:0.#}% · rejected {t.RejectedKw:0.##} kW · stored {t.StorageKw:0.##} kW · balance {t.EnergyResidualKw:0.######} kW · {t.Quality}"));
        // Each water system of each machine offers up to two toggles, for enable request and pump.
        // A toggle is skipped when its Use flag is off or the machine does not accept that point
        // as an assembly input.
        var requests = new List<AssemblyWaterRequest>();
        foreach (var (machine, index) in AssemblyRun.Machines.Select((m, i) => (m, i)))
        {
            foreach (var group in AssemblyRun.WaterSystems(machine.InstanceId))
            {
                var commands = new (bool Use, string Point, string Label)[]
                {
                    (group.Confirmation.UseEnableRequest, group.Confirmation.EnableRequestPointId, "enable"),
                    (group.Confirmation.UsePumpEnable, group.Confirmation.PumpEnablePointId, "pump")
                };
                foreach (var command in commands)
                {
                    if (!command.Use) continue;
                    if (!machine.CanSetAssemblyInput(new SystemPointId(command.Point))) continue;
                    var state = machine.CapturePoints().Points.Single(p => p.Definition.Id.Value == command.Point).State;
                    // A point counts as ON only with Good quality and a value of exactly 1. A
                    // value of 0, or any non-Good quality, shows "OFF → turn on".
                    var enabled = state.Quality == SystemPointQuality.Good && Convert.ToDouble(state.Value) == 1;
                    requests.Add(new AssemblyWaterRequest(machine.InstanceId, command.Point,
                        $"Module {index + 1} · {group.Id} {command.Label}: {(enabled ? "ON → turn off" : "OFF → turn on")}"));
                }
            }
        }
        // The list is replaced only when SequenceEqual, using AssemblyWaterRequest's default
        // equality, reports a difference, so an unchanged list keeps its existing items.
        if (!OperatingWaterRequests.SequenceEqual(requests))
        {
            OperatingWaterRequests.Clear();
            foreach (var request in requests) OperatingWaterRequests.Add(request);
        }
        AssemblyCompressorResults = string.Join("\n",
            AssemblyRun.Machines.SelectMany((m, index) => m.CaptureCompressors()
                .Select(c => $"Module {index + 1} · {m.Name} / {c.DeviceId}: {c.State ?? "waiting"} · {c.SpeedRpm:0} RPM · {c.PowerKw:0.##} kW · {c.Quality} · {c.Origin}")));
        // The module number is the machine's position plus one; a loop whose MachineId matches no
        // machine shows as Module 0.
        AssemblyWaterResults = string.Join("\n", AssemblyRun.Water
            .Select(w => $"{w.Loop} · Module {AssemblyRun.Machines.ToList().FindIndex(m => m.InstanceId == w.MachineId) + 1}: {w.InletCelsius:0.###} → {w.OutletCelsius:0.###} °C · {w.FlowKgPerSecond:0.###} kg/s · heat to water {w.HeatToWaterKw:0.##} kW · untransferred {w.UntransferredHeatKw:0.##} kW · balance {w.ResidualKw:0.######} kW · {w.Quality}"));
        RefreshPlantPresentation();
    }

    /// <summary>
    /// Any current run and logic test are torn down before preparing, so validation always starts
    /// from a fresh state. On failure, Status is copied into both the run status and the validation
    /// error.
    /// </summary>
    [RelayCommand]
    private void ValidateAssembly()
    {
        AssemblyValidationError = "";
        StopAssemblyOperation();
        LogicTest.Dispose();
        RefreshLogicTest();
        if (Try(PrepareAssembly, "Local plant validation completed. Communications remain stopped."))
            RefreshAssemblyResults();
        else
        {
            AssemblyRunStatus = Status;
            AssemblyValidationError = Status;
            RefreshPlantPresentation();
        }
        RefreshAssemblyCommands();
    }

    [RelayCommand(CanExecute = nameof(CanActivateAssembly))]
    private void ActivateAssembly()
    {
        // The activation callback and Activate share one Try, so a throw from either takes the
        // failure branch. The run status inside the lambda is set only after Activate returns.
        if (Try(() => { PrepareApplicationActivation?.Invoke(); AssemblyRun.Activate(Session.Capture()); AssemblyRunStatus = "Activated with compressor demand zero and interlocks open. Choose Run local to apply commands below, or Run with controllers to listen on the saved channels."; },
            "Local plant activated; time is paused."))
            RefreshAssemblyResults();
        else { AssemblyRunStatus = Status; RefreshPlantPresentation(); }
        RefreshAssemblyCommands();
    }

    [RelayCommand(CanExecute = nameof(CanRunAssembly))]
    private void RunAssembly()
    {
        // The timer is created once and reused. The handler is detached before it is attached, so
        // repeated Run commands never subscribe it twice, and the first deadline is one period
        // from now.
        _assemblyTimer ??= new DispatcherTimer(DispatcherPriority.Background);
        _nextAssemblyTickMs = Environment.TickCount64 + AssemblyTimerPeriodMs;
        _assemblyTimer.Interval = TimeSpan.FromMilliseconds(AssemblyTimerPeriodMs);
        _assemblyTimer.Tick -= OnAssemblyTick;
        _assemblyTimer.Tick += OnAssemblyTick;
        _assemblyTimer.Start();
        AssemblyRunStatus = "Local plant running. Water requests and compressor commands are applied separately below.";
        RefreshAssemblyCommands();
    }

    [RelayCommand(CanExecute = nameof(CanCheckAssemblyChannels))]
    private void CheckAssemblyChannels()
    {
        Try(() =>
        {
            // An empty issue list means every channel resource was available; otherwise the status
            // shows the notification text for the issues, and the notification is shown in both
            // cases.
            var issues = AssemblyRun.CheckChannelResources();
            AssemblyRunStatus = issues.Count == 0
                ? "Channel resources are available. Opening the channels checks access again."
                : CommunicationResourceNotification.Message(issues);
            CommunicationResourceNotification.Show(issues);
            RefreshAssemblyResults();
        }, "Channel resource check completed.");
    }

    [RelayCommand(CanExecute = nameof(CanStartControllers))]
    private void RunControllers()
    {
        // RunExternalControllers throws on failure, which Try turns into a failed result so the
        // failure branch runs.
        if (Try(RunExternalControllers,
            "Controller operation started."))
            RefreshAssemblyResults();
        else { AssemblyRunStatus = Status; RefreshPlantPresentation(); }
        RefreshAssemblyCommands();
    }

    /// <summary>
    /// One tick is advanced per timer event; if that advance failed and stopped the timer,
    /// scheduling ends here. The next deadline moves by one period and the interval is set to the
    /// time remaining, which absorbs drift. For example, with a 100 ms period, a deadline of 1000
    /// and a tick arriving at 1030, the deadline becomes 1100 and the interval 70. If the tick
    /// arrives at 1250 instead, the deadline has already passed, so it resets to 1350 and the
    /// missed ticks are dropped.
    /// </summary>
    private void OnAssemblyTick(object? sender, EventArgs e)
    {
        AdvanceAssembly(1);
        if (_assemblyTimer?.IsEnabled != true) return;
        var now = Environment.TickCount64;
        _nextAssemblyTickMs += AssemblyTimerPeriodMs;
        if (_nextAssemblyTickMs <= now) _nextAssemblyTickMs = now + AssemblyTimerPeriodMs;
        _assemblyTimer.Interval = TimeSpan.FromMilliseconds(_nextAssemblyTickMs - now);
    }

    /// <summary>
    /// Stepping advances ten ticks at once and is allowed only under local control.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanControlAssembly))]
    private void StepAssembly() => AdvanceAssembly(10);

    /// <summary>
    /// On success the status shows Running or Paused, the elapsed seconds since UnixEpoch (for
    /// example 12.5 s) and the control mode. On failure the test runner is failed, and the run is
    /// stopped before the status is written, because stopping overwrites it. The early return skips
    /// the command refresh that StopAssemblyOperation already performed.
    /// </summary>
    private void AdvanceAssembly(int ticks)
    {
        if (Try(() => { AssemblyRun.Advance(Session.Capture(), ticks); },
            "Local plant advanced."))
        {
            AssemblyRunStatus = $"{(_assemblyTimer?.IsEnabled == true ? "Running" : "Paused")} · simulation time {(AssemblyRun.SimulationTime - DateTime.UnixEpoch).TotalSeconds:0.###} s · {(AssemblyRun.UsesExternalControllers ? "external controllers" : "local controls")}";
            RefreshAssemblyResults();
        }
        else
        {
            var message = Status;
            TestRunner?.Fail(message);
            StopAssemblyOperation();
            AssemblyRunStatus = "Stopped: " + message;
            return;
        }
        RefreshAssemblyCommands(afterTick: true);
    }

    [RelayCommand(CanExecute = nameof(CanControlAssembly))]
    private void ToggleWaterRequest(AssemblyWaterRequest? request)
    {
        // A null command parameter is ignored.
        if (request is null) return;
        if (Try(() =>
        {
            var state = AssemblyRun.Machines.Single(m => m.InstanceId == request.MachineId)
                .CapturePoints().Points.Single(p => p.Definition.Id.Value == request.PointId).State;
            // The point's current state is read fresh. An ON point is written 0, and anything
            // else, including a non-Good point, is written 1.
            var enabled = state.Quality == SystemPointQuality.Good && Convert.ToDouble(state.Value) == 1;
            AssemblyRun.SetInput(Session.Capture(), request.MachineId, request.PointId, enabled ? 0 : 1);
        }, "Water request applied. The machine's saved proof delay remains in effect."))
            RefreshAssemblyResults();
    }

    [RelayCommand(CanExecute = nameof(CanApplyOperatingCompressor))]
    private void ApplyOperatingCompressor()
    {
        Try(() =>
        {
            var target = SelectedOperatingCompressor ?? throw new InvalidOperationException("Select a compressor.");
            // Parsing uses the current culture, so the decimal separator follows the user's
            // regional settings.
            if (!double.TryParse(OperatingDemand, NumberStyles.Float, CultureInfo.CurrentCulture, out var demand))
                throw new ArgumentException("Enter demand from 0 to 100 percent.");
            AssemblyRun.SetCompressor(Session.Capture(), target.MachineId, target.DeviceId, demand,
                OperatingInterlock, OperatingPower, OperatingFault);
        }, "Command applied to the selected machine and compressor.");
        // Results are refreshed whether or not the command succeeded.
        RefreshAssemblyResults();
    }

    [RelayCommand(CanExecute = nameof(CanApplyOperatingInput))]
    private void ApplyOperatingInput()
    {
        Try(() =>
        {
            var target = SelectedOperatingInput ?? throw new InvalidOperationException("Select a machine I/O command.");
            if (!double.TryParse(OperatingInputValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
                throw new ArgumentException("Enter a numeric value; digital commands use 0 or 1.");
            AssemblyRun.SetInput(Session.Capture(), target.MachineId, target.PointId, value);
        }, "I/O input applied to the selected machine. Water proof follows its saved confirmation delay.");
        RefreshAssemblyResults();
    }

    /// <summary>
    /// Inputs need only an active run, even with external controllers; compressor commands
    /// additionally need local control.
    /// </summary>
    public bool CanApplyOperatingInput => CanSetAssemblyStimulus && SelectedOperatingInput is not null;
    public bool CanApplyOperatingCompressor => CanControlAssembly && SelectedOperatingCompressor is not null;
    [RelayCommand(CanExecute = nameof(CanStopAssembly))]
    private void StopAssembly() => StopAssemblyOperation();

    /// <summary>
    /// The timer is stopped before the run is disposed, so no further tick advances a disposed run.
    /// Selections are cleared before their source lists, and every result text is reset so nothing
    /// from the previous run remains on screen.
    /// </summary>
    public void StopAssemblyOperation()
    {
        TestRunner?.Stop("Plant stopped.");
        _assemblyTimer?.Stop();
        AssemblyRun.Dispose();
        SelectedOperatingCompressor = null;
        SelectedOperatingInput = null;
        OperatingCompressors.Clear();
        OperatingInputs.Clear();
        OperatingWaterRequests.Clear();
        AssemblyRunStatus = "Local plant stopped. Validate to prepare a fresh run.";
        AssemblyCompressorResults = "No active compressor run.";
        AssemblyWaterResults = "No active water run.";
        AssemblyChannelResults = "Controller channels stopped.";
        AssemblyPhysicsResults = "";
        RefreshAssemblyCommands();
        RefreshPlantPresentation();
    }

    /// <summary>
    /// Items are materialised once, so a lazy sequence is enumerated a single time. The collection
    /// is cleared and refilled only when its contents differ by default equality, which avoids
    /// change notifications when nothing changed.
    /// </summary>
    private static void Synchronize<T>(ObservableCollection<T> collection, IEnumerable<T> items)
    {
        var target = items.ToArray();
        if (collection.SequenceEqual(target)) return;
        collection.Clear();
        foreach (var item in target) collection.Add(item);
    }
}
