/*
 * Builds the live projection of an assembly run: channel indicators, a signal dictionary and an
 * overview run with a growing frame history. RefreshApplicationProjection first refreshes
 * equipment and rebuilds the channel indicators when the running channels or the active activation
 * change. It then starts or stops a 100 ms dispatcher timer that keeps channel activity current.
 * While the run is active it gathers control, point and logic signals per machine, numbers
 * compressors and circuits across the plant, derives evaporator water temperatures and appends a
 * frame to _applicationFrames under the current run id. When the run is not active it clears that
 * state instead, and either way it ends by refreshing topology and notifying listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    private void RefreshApplicationProjection()
    {
        RefreshEquipmentProjection();
        var runningChannels = AssemblyRun.CaptureChannels();
        // Keys take the form machine/connection and are compared in order against the existing
        // indicators' keys, so a reordered channel list also counts as a change.
        var keys = runningChannels.Select(c => $"{c.MachineId}/{c.ConnectionId}").ToArray();
        // The indicators are rebuilt only when the key sequence differs or some indicator's target
        // belongs to another activation. The same channels under a new ActiveContext therefore get
        // fresh targets.
        if (!ApplicationChannels.Select(c => c.Key).SequenceEqual(keys) || ApplicationChannels.Any(c => c.Target?.ActivationId != ActiveContext?.ActivationId))
        {
            ApplicationChannels.Clear();
            foreach (var channel in runningChannels)
            {
                // With no active context the prepared context supplies the modules and targets.
                var context = ActiveContext ?? AssemblyRun.PreparedContext;
                // index is the machine's 1-based position among the context modules and feeds the
                // M label. Every running channel's machine must appear in the context's modules.
                var index = context.Modules.ToList().FindIndex(m => m.Id == channel.MachineId) + 1;
                // Single requires exactly one channel in that module with the connection id.
                var runningChannel = context.Modules[index - 1].Channels.Single(c => c.Id == channel.ConnectionId);
                var hasIo = runningChannel.Devices.Any(d => d.Kind == PlantEquipmentKind.Io);
                var hasCompressors = runningChannel.Devices.Any(d => d.Kind == PlantEquipmentKind.Compressor);
                // Label example: a channel on the second module with both I/O and compressor
                // devices reads "M2 I/O + VTX". A channel with neither kind also falls through to
                // "VTX".
                ApplicationChannels.Add(new AssemblyChannelIndicator(
                    $"{channel.MachineId}/{channel.ConnectionId}",
                    $"M{index} {(hasIo && hasCompressors ? "I/O + VTX" : hasIo ? "I/O" : "VTX")}")
                {
                    Target = context.Target(channel.MachineId, channel.ConnectionId),
                    DeviceLinks = runningChannel.Devices
                        .Where(d => d.Kind is PlantEquipmentKind.Compressor or PlantEquipmentKind.Io)
                        .Select(d => new AssemblyChannelDeviceLink($"{d.Name} · Unit {d.UnitId}", context.Target(channel.MachineId, channel.ConnectionId, d.Id)))
                        .ToArray()
                });
            }
        }
        // Activity is refreshed right away on every call, and the timer keeps refreshing it
        // between calls.
        RefreshChannelActivity();
        // The timer is created once and kept. Because the Tick handler is attached only here,
        // repeated calls never stack handlers.
        if (AssemblyRun.IsActive && _channelStatusTimer is null)
        {
            _channelStatusTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _channelStatusTimer.Tick += (_, _) => RefreshChannelActivity();
        }
        // Each call starts or stops the timer to match IsActive.
        if (AssemblyRun.IsActive) _channelStatusTimer?.Start();
        else _channelStatusTimer?.Stop();
        if (!AssemblyRun.IsActive)
        {
            // Resetting the run id to empty makes the next active call mint a new one.
            ApplicationSignals = new Dictionary<string, AssemblyApplicationSignal>();
            ApplicationOverview = null;
            _applicationFrames.Clear();
            _applicationRunId = "";
        }
        else
        {
            // A new run id is made only when none is held. It stays stable across calls until the
            // run ends or a test run replaces it.
            if (_applicationRunId.Length == 0) _applicationRunId = "assembly:" + Guid.NewGuid().ToString("N");
            var signals = new Dictionary<string, AssemblyApplicationSignal>();
            foreach (var control in AssemblyRun.ControlSignals)
            {
                // A control whose machine is not found gets FindIndex -1 and so the label M0.
                var machineIndex = AssemblyRun.Machines.ToList().FindIndex(m => m.InstanceId == control.MachineId);
                // Ids carry the machine and a kind segment (control, point, logic). An entry added
                // later with the same id overwrites the earlier one.
                var signalId = $"assembly:{control.MachineId}/control:{control.Id}";
                signals[signalId] = new(
                    signalId,
                    $"M{machineIndex + 1} / {control.Name}",
                    $"M{machineIndex + 1} / Module and water services",
                    control.UnitId,
                    control.Role,
                    control.UnitId == "boolean",
                    control.Value,
                    control.Quality,
                    $"{control.Source}; {control.Reason}");
            }
            var compressorDefinitions = new List<OverviewCompressorDefinition>();
            var compressorSamples = new List<OverviewCompressorSample>();
            var circuitNumber = 0;
            // bus is a plant-wide 1-based compressor number that continues across machines, like
            // circuitNumber.
            var bus = 0;
            foreach (var (machine, machineIndex) in AssemblyRun.Machines.Select((m, i) => (m, i)))
            {
                // Every running machine must have a presentation package under its instance id.
                var package = _presentationPackages[machine.InstanceId];
                var moduleName = $"M{machineIndex + 1} · {machine.Name}";
                var point = machine.CapturePoints();
                // Device ids must be unique within a capture for this map.
                var devices = point.Devices.ToDictionary(d => d.Id, d => d.DisplayName);
                foreach (var snapshot in point.Points)
                {
                    var definition = snapshot.Definition;
                    var id = $"assembly:{machine.InstanceId}/point:{definition.Id.Value}";
                    // The converted number is stored only when finite; otherwise the signal value
                    // is null.
                    var value = SystemMonitorViewModel.WorkspaceNumber(
                        snapshot.State.Value,
                        snapshot.State.Quality);
                    // When the device is not in the map, its raw id value stands in for the name.
                    // Boolean, enumeration and bitfield points are flagged as discrete.
                    signals[id] = new(
                        id,
                        $"M{machineIndex + 1} · {devices.GetValueOrDefault(definition.DeviceId, definition.DeviceId.Value)} · {definition.DisplayName}",
                        $"{moduleName} / {devices.GetValueOrDefault(definition.DeviceId, definition.DeviceId.Value)}",
                        definition.EngineeringUnit?.Symbol ?? "",
                        definition.Access.ToString(),
                        definition.DataType is SystemPointDataType.Boolean or SystemPointDataType.Enumeration or SystemPointDataType.Bitfield,
                        double.IsFinite(value) ? value : null,
                        snapshot.State.Quality,
                        machine.AssemblyInputOwner(definition.Id));
                }
                // Outputs without a definition still appear, named by their key and with the kind
                // "Response".
                var packageDefinitions = package.SystemModel.Signals.ToDictionary(s => s.Id);
                foreach (var (key, output) in machine.Snapshot.Outputs)
                {
                    var id = $"assembly:{machine.InstanceId}/logic:{key}";
                    var definition = packageDefinitions.GetValueOrDefault(key);
                    // Dimensionless unit ids map to an empty symbol and known ids to display
                    // symbols. Any other id passes through unchanged, and a missing definition
                    // yields "".
                    var unit = definition?.UnitId switch
                    {
                        "boolean" or "enumeration" or "unitless" or "bitfield" or "ratio" => "",
                        "degC" => "°C",
                        "degF" => "°F",
                        "deltaK" => "K",
                        "kg_s" => "kg/s",
                        "percent" => "%",
                        "rpm" => "RPM",
                        "psig" => "PSIG",
                        var value => value ?? ""
                    };
                    // A logic value is kept only when its quality is Good and it is finite. Only
                    // boolean and enumeration outputs are flagged discrete here, unlike points.
                    signals[id] = new(
                        id,
                        $"M{machineIndex + 1} · {definition?.DisplayName ?? key}",
                        $"{moduleName} / Machine logic",
                        unit,
                        definition?.Kind.ToString() ?? "Response",
                        definition?.DataType is SystemPointDataType.Boolean or SystemPointDataType.Enumeration,
                        output.Quality == SystemPointQuality.Good && double.IsFinite(output.Value) ? output.Value : null,
                        output.Quality,
                        "Machine logic");
                }
                // Circuit numbers are renumbered plant-wide across machines. For example, if M1
                // has circuits {1,2} and M2 has {1}, they become 1, 2 and 3. The counter lives
                // outside the machine loop, so the numbering keeps going from one machine to the
                // next.
                // A signal is read from this machine's own points first, then from its logic
                // outputs, as collected in signals above.
                double? Signal(string id) => (signals.GetValueOrDefault($"assembly:{machine.InstanceId}/point:{id}")
                    ?? signals.GetValueOrDefault($"assembly:{machine.InstanceId}/logic:{id}"))?.Value;
                // Local circuits are sorted ascending before numbering, so a machine's lowest
                // local circuit gets the lowest plant number.
                var circuitByNumber = package.PlantTopology.Compressors
                    .Select(c => c.CircuitNumber).Distinct().Order()
                    .ToDictionary(c => c, _ => ++circuitNumber);
                // Compressors are taken in Number order, so bus indices follow compressor numbers
                // within each machine.
                foreach (var compressor in package.PlantTopology.Compressors.OrderBy(c => c.Number))
                {
                    var index = ++bus;
                    // A compressor with no captured sample leaves its sample-based fields null.
                    var sample = machine.CaptureCompressors().FirstOrDefault(s => s.DeviceId == compressor.StableDeviceId);
                    // The id joins the machine instance and the stable device id, so equal devices
                    // on different machines stay distinct.
                    compressorDefinitions.Add(new(index, circuitByNumber[compressor.CircuitNumber], $"{machine.InstanceId}/{compressor.StableDeviceId}", compressor.Model, compressor.Refrigerant)
                    {
                        MachineLabel = $"M{machineIndex + 1}",
                        ModuleId = machine.InstanceId,
                        LocalCircuit = compressor.CircuitNumber
                    });
                    var signal = PlantSystemSignalIds.CompressorCoolingContribution(compressor.Number);
                    var cooling = Signal(signal.Value);
                    // Speed, power, state and the fault flag are reported only for a Good sample.
                    // The fault flag is true only for the state "FAULT".
                    var available = sample?.Quality == SystemPointQuality.Good;
                    compressorSamples.Add(new OverviewCompressorSample(
                        index,
                        Signal($"{compressor.StableDeviceId}/points/Demand"),
                        available ? sample?.SpeedRpm : null,
                        available ? sample?.PowerKw : null,
                        cooling,
                        available ? sample?.State : null,
                        null,
                        available ? sample?.State == "FAULT" : null,
                        null));
                }
            }

            // The dictionary is published only after every machine has been processed, so it holds
            // all gathered signals.
            ApplicationSignals = signals;
            var water = _presentationDraft.WaterAssembly;
            var settings = water?.Evaporator;
            var waterSamples = AssemblyRun.Water.Where(w => w.Loop == "Evaporator").ToArray();
            double? inlet = null, outlet = null;
            // Plant water temperatures are derived only when every evaporator sample has Good
            // quality.
            if (waterSamples.Length > 0 && waterSamples.All(w => w.Quality == SystemPointQuality.Good))
            {
                // In a series arrangement, water enters the first module of the saved order and
                // leaves the last one. First throws if either has no sample.
                if (settings?.Arrangement == "Series")
                {
                    // MachineOrder must name modules that have samples, in the saved order.
                    inlet = waterSamples.First(w => w.MachineId == settings.MachineOrder[0]).InletCelsius;
                    outlet = waterSamples.First(w => w.MachineId == settings.MachineOrder[^1]).OutletCelsius;
                }
                else if (waterSamples.Length == 1)
                {
                    // A single sample is used directly whenever the arrangement is not Series.
                    inlet = waterSamples[0].InletCelsius;
                    outlet = waterSamples[0].OutletCelsius;
                }
                else if (settings?.Arrangement == "Parallel")
                {
                    // Parallel loops mix by flow. For example, 2 kg/s at 12 °C and 1 kg/s at 9 °C
                    // give (24 + 9) / 3 = 11 °C. Zero total flow, a missing temperature or any
                    // other arrangement leaves the temperatures null.
                    var flow = waterSamples.Sum(w => w.FlowKgPerSecond);
                    if (flow > 0 && waterSamples.All(w => w.InletCelsius.HasValue && w.OutletCelsius.HasValue))
                    {
                        inlet = waterSamples.Sum(w => w.InletCelsius!.Value * w.FlowKgPerSecond) / flow;
                        outlet = waterSamples.Sum(w => w.OutletCelsius!.Value * w.FlowKgPerSecond) / flow;
                    }
                }
            }
            // Capacities come from every presentation package. The design total is summed only
            // when each package has a value.
            var capacities = _presentationPackages.Values.Select(p => p.SystemDesign?.Basis.CoolingCapacityKw).ToArray();
            var moduleDefinitions = AssemblyRun.Machines.Select((m, i) => new OverviewModuleDefinition(
                m.InstanceId, $"M{i + 1}", m.Name, _presentationPackages[m.InstanceId].SystemDesign?.Basis.CoolingCapacityKw)).ToArray();
            // Each module shows its own evaporator water and the sums of its compressors' cooling
            // and power; a sum is left unset when any of its compressors has no value.
            var moduleSamples = moduleDefinitions.Select(m =>
            {
                // A module without a water sample gets null temperatures and flow and the quality
                // Invalid.
                var water = waterSamples.FirstOrDefault(w => w.MachineId == m.Id);
                // Single finds exactly one sample per compressor because each bus index is unique.
                var own = compressorDefinitions.Where(c => c.ModuleId == m.Id)
                    .Select(c => compressorSamples.Single(s => s.Number == c.Number)).ToArray();
                return new OverviewModuleSample(m.Id, water?.InletCelsius, water?.OutletCelsius,
                    own.All(s => s.CoolingKw.HasValue) ? own.Sum(s => s.CoolingKw!.Value) : null,
                    own.All(s => s.PowerKw.HasValue) ? own.Sum(s => s.PowerKw!.Value) : null,
                    water?.FlowKgPerSecond, water?.Quality ?? SystemPointQuality.Invalid);
            }).ToArray();
            // A test run with a non-empty run id counts as evidence and supplies the start time,
            // phases and current setpoint and load.
            var testSnapshot = TestRunner?.Snapshot;
            var hasTestEvidence = !string.IsNullOrEmpty(testSnapshot?.RunId);
            // Moving to the test run id clears the frame history, so frames from the free-running
            // id are not mixed in.
            if (hasTestEvidence && _applicationRunId != $"assembly-test:{testSnapshot!.RunId}")
            {
                _applicationRunId = $"assembly-test:{testSnapshot.RunId}";
                _applicationFrames.Clear();
            }
            // Without test evidence the start is the Unix epoch, so elapsed seconds count from
            // 1970.
            var runStartedUtc = hasTestEvidence ? TestRunner!.StartedAt : DateTime.UnixEpoch;
            var header = new OverviewRunHeader
            {
                RunId = _applicationRunId,
                Signature = _applicationRunId,
                Name = _presentationDraft.Name,
                PlantName = _presentationDraft.Name,
                StartedUtc = runStartedUtc,
                Phases = hasTestEvidence ? TestRunner!.Phases : [],
                SampleIntervalSeconds = AssemblyRun.TickMilliseconds / 1000d,
                Compressors = compressorDefinitions.ToArray(),
                DesignCapacityKw = capacities.All(c => c.HasValue) ? capacities.Sum(c => c!.Value) : null,
                Modules = moduleDefinitions,
                HasWaterSideCooling = true
            };
            // Total cooling is null when there are no modules or any module lacks cooling. Total
            // power is null when any compressor lacks power; with no compressors the sum is 0.
            var frame = new OverviewSample(
                (AssemblyRun.SimulationTime - runStartedUtc).TotalSeconds,
                AssemblyRun.SimulationTime,
                testSnapshot?.CurrentSample?.PhaseId ?? "",
                inlet, outlet,
                testSnapshot?.CurrentSample?.LeavingSetpointCelsius,
                testSnapshot?.CurrentSample?.LoadKw,
                moduleSamples.Length == 0 || !moduleSamples.All(s => s.DeliveredCoolingKw.HasValue) ? null : moduleSamples.Sum(s => s.DeliveredCoolingKw!.Value),
                compressorSamples.All(s => s.PowerKw.HasValue) ? compressorSamples.Sum(s => s.PowerKw!.Value) : null,
                compressorSamples.ToArray(),
                null,
                null)
            {
                Modules = moduleSamples
            };
            // Frames stay in time order. A newer frame is appended, one with the same timestamp
            // replaces the last, and an older one is dropped.
            if (_applicationFrames.Count == 0 || frame.TimestampUtc > _applicationFrames[^1].TimestampUtc) _applicationFrames.Add(frame);
            else if (frame.TimestampUtc == _applicationFrames[^1].TimestampUtc) _applicationFrames[^1] = frame;
            // History from before the run started is trimmed from the front. FindIndex gives -1
            // when every frame is older, and then nothing is removed.
            var first = _applicationFrames.FindIndex(f => f.TimestampUtc >= runStartedUtc);
            if (first > 0) _applicationFrames.RemoveRange(0, first);
            // The run shows as Running while _assemblyTimer is enabled and as Completed otherwise.
            ApplicationOverview = new OverviewRun(
                header,
                _applicationFrames,
                _assemblyTimer?.IsEnabled == true ? PlantTestRunState.Running : PlantTestRunState.Completed,
                SourcePath: "");
        }
        // Topology refresh, property notifications and ApplicationUpdated run for both the active
        // and inactive paths, after all projection state is set.
        RefreshOperatingTopology();
        OnPropertyChanged(nameof(ActiveContext));
        OnPropertyChanged(nameof(ApplicationRunStatus));
        ApplicationUpdated?.Invoke();
    }
}
