/*
 * Runs the manual-override, native server channel and operating-plant parts of the workspace.
 * Commands pass Session calls to Run or Edit with a status message, then refresh the collections
 * bound to the view. The manual output list and the operating module list are rebuilt whenever
 * Session.ActiveGeneration changes, and remembered generation fields decide whether the selection
 * and inputs are kept or reset. Starting a native channel creates one shared DispatcherTimer that
 * calls RefreshRuntime every second and stops itself once no native channel is running or a
 * refresh throws. RefreshOperation gathers compressor, I/O, heat, water, tower and channel
 * observations into row records and patches OperatingRows in place.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the overridable output list from the given control states. The previous selection
    /// is kept by reference only while the active generation is unchanged. After a generation
    /// change the first output is selected, and the digital and analog entry values reset to false
    /// and "0".
    /// </summary>
    private void RefreshManual(IReadOnlyList<ScopedIoPointControlState> controls)
    {
        var sameGeneration = _manualGeneration == Session.ActiveGeneration;
        var selected = sameGeneration ? SelectedManualOutput?.Reference : null;
        _manualGeneration = Session.ActiveGeneration;
        _manualStates = controls;
        // The flag is set around the Clear and the reselection, and the finally block resets it,
        // so it does not stay set if an add or the selection throws.
        _refreshingManual = true;
        try
        {
            ManualOutputs.Clear();
            // Only controls with CanOverride are listed, and each one's effective source becomes
            // the list item.
            foreach (var control in controls.Where(state => state.CanOverride))
                ManualOutputs.Add(control.Effective.Source);
            // If the previous reference is gone or no longer overridable, the match fails and the
            // first item is selected, or null when the list is empty.
            SelectedManualOutput = ManualOutputs.FirstOrDefault(source => source.Reference == selected)
                ?? ManualOutputs.FirstOrDefault();
        }
        finally { _refreshingManual = false; }
        if (!sameGeneration)
        {
            ManualDigitalValue = false;
            ManualAnalogValue = "0";
        }
        // Runs after the flag is cleared, so the summaries are built from the final selection.
        RefreshManualDetails();
    }

    /// <summary>
    /// Builds the summary and detail text for SelectedControl, then raises change notifications for
    /// the four computed properties that depend on the manual selection.
    /// </summary>
    private void RefreshManualDetails()
    {
        // Maps a writer id to a label: this workspace's own _manualOwner, "none" for null or
        // empty, a generic label for ids with the scoped-model: prefix, otherwise the raw id.
        string Owner(string? owner) => owner == _manualOwner ? "This workspace" : string.IsNullOrEmpty(owner) ? "none" : owner.StartsWith("scoped-model:", StringComparison.Ordinal) ? "Active signal model" : owner;
        // Each observation yields two lines. The first holds value, quality and sample time as
        // hours:minutes:seconds UTC; the second holds the value source and the writer label.
        string Describe(ScopedIoPointObservation observation) =>
            $"{observation.Value ?? "Unobserved"} · {observation.Quality} · {observation.SourceTimestampUtc?.ToString("HH:mm:ss 'UTC'") ?? "no sample time"}\n"
            + $"Source: {observation.ValueSource?.ToString() ?? "unobserved"} · writer: {Owner(observation.LastWriter)}";
        var selected = SelectedControl;
        ManualSummary = selected is null
            ? "No active output selected."
            : $"{(selected.Manual is null ? "Following source" : "MANUAL")} · effective: {selected.Effective.Value ?? "Unobserved"} ({selected.Effective.Quality})\n"
              + $"Underlying: {selected.Underlying.Value ?? "Unobserved"} ({selected.Underlying.Quality})";
        // The heading for the underlying value depends on the point's access. Integration outputs
        // come from the model or a route, and all other points come from an incoming observation.
        ManualDetails = selected is null
            ? "No resolved model feedback or observed AO/DO with a declared writer is available in the active test."
            : "Effective I/O value\n" + Describe(selected.Effective)
              + "\n\nUnderlying " + (selected.Underlying.Source.Point.Access == SystemPointAccess.IntegrationOutput
                  ? "model / route result"
                  : "incoming observation") + "\n" + Describe(selected.Underlying) + "\n\n"
              + (selected.Manual is null
                  ? "Following the underlying source."
                  : "Manual owner: " + Owner(selected.Manual.OwnerId) + "\nRelease restores the current underlying value and quality.");
        // These computed properties have no setters of their own, so they are re-announced here
        // after every detail rebuild.
        OnPropertyChanged(nameof(IsManualDigital));
        OnPropertyChanged(nameof(IsManualAnalog));
        OnPropertyChanged(nameof(CanApplyManual));
        OnPropertyChanged(nameof(CanReleaseManual));
    }

    /// <summary>
    /// Both flags compare against the single NativeProtocol value, so at most one is true.
    /// ApplyNativeSettings uses them to choose which numeric field it parses.
    /// </summary>
    public bool NativeTcp => NativeProtocol == ProtocolKind.ModbusTcp;
    public bool NativeRtu => NativeProtocol == ProtocolKind.ModbusRtu;

    [RelayCommand]
    private void ApplyNativePilot()
    {
        // The status text is a fixed description of the layout this session method configures, so
        // it has to be kept in step with that method.
        Edit(Session.ApplyNativePilotChannels, "Draft now uses two shared TCP servers: I/O 192.168.2.1:1510, VTX 192.168.2.1:1520; sequential Unit IDs on each. Review routes and activate before starting.");
    }

    [RelayCommand]
    private void ApplyNativeModules()
    {
        Edit(Session.ApplyNativeModuleChannels, "Created separate I/O and compressor TCP channels for each chiller. Device Unit IDs are retained. Review every listening IP and port before running.");
    }

    [RelayCommand]
    private void ApplyNativeSettings()
    {
        // Does nothing when no channel is selected.
        if (SelectedNativeChannel is null) return;
        // Port is parsed only for TCP and baud only for RTU, both with the current culture, and
        // the unused value is sent as 0. A non-numeric entry makes int.Parse throw inside the
        // delegate passed to Edit.
        Edit(() => Session.ConfigureNativeChannel(
                SelectedNativeChannel.Id,
                new ModularNativeChannelSettings(
                    NativeProtocol,
                    NativeAddress,
                    NativeTcp ? int.Parse(NativePort!, CultureInfo.CurrentCulture) : 0,
                    NativeComPort,
                    NativeRtu ? int.Parse(NativeBaud!, CultureInfo.CurrentCulture) : 0,
                    NativeParity,
                    NativeStopBits,
                    NativeTemperatureCurve)),
            "Saved draft server settings. Activate the draft before opening the channel.");
    }

    [RelayCommand]
    private void StartNativeChannel()
    {
        if (SelectedNativeChannel is null) return;
        // Starts the channel first, then the continuous session clock, then makes sure the refresh
        // timer is running.
        Run(() =>
        {
            Session.StartNativeChannel(SelectedNativeChannel.Id);
            Session.StartContinuous();
            // The timer is created once and reused on later starts, so a second start does not add
            // another timer. It ticks every second at background priority on the dispatcher of the
            // calling thread.
            _nativeTimer ??= new DispatcherTimer(
                TimeSpan.FromSeconds(1),
                DispatcherPriority.Background,
                (_, _) =>
                {
                    // When every native channel has stopped, the timer stops itself but refreshes
                    // once more so the view shows the final state.
                    if (!Session.HasRunningNativeChannels)
                    {
                        _nativeTimer?.Stop();
                        RefreshRuntime();
                        return;
                    }
                    // If a refresh fails, the handler stops the active generation, stops the timer
                    // and reports the message. The last RefreshRuntime call is outside the try, so
                    // an exception there leaves the handler.
                    try { RefreshRuntime(); }
                    catch (Exception exception)
                    {
                        if (Session.ActiveGeneration is { } generation) Session.Stop(generation);
                        _nativeTimer?.Stop();
                        Status = "Native test stopped: " + exception.Message;
                        RefreshRuntime();
                    }
                },
                Dispatcher.CurrentDispatcher);
            // Start is called on every command, so a timer that stopped itself on an earlier tick
            // resumes here.
            _nativeTimer.Start();
            RefreshRuntime();
        }, "Native server started. The plant service advances the simulation while you navigate the application.");
    }

    [RelayCommand]
    private void StopNativeChannel()
    {
        if (SelectedNativeChannel is null) return;
        Run(() =>
        {
            // The refresh shows the channel as stopped right away, without waiting for a timer
            // tick.
            Session.StopNativeChannel(SelectedNativeChannel.Id);
            RefreshRuntime();
        }, "Channel stopped; its controller observations are invalid until fresh commands arrive.");
    }

    /// <summary>
    /// Keeps the selected channel by id if it is still visible, otherwise takes the first visible
    /// one or null. The change handler is then called directly, so the editor fields reload on
    /// every refresh and not only when the selection changes.
    /// </summary>
    private void RefreshNativeDraft()
    {
        var selectedId = SelectedNativeChannel?.Id;
        SelectedNativeChannel = VisibleModuleChannels.FirstOrDefault(c => c.Id == selectedId)
            ?? VisibleModuleChannels.FirstOrDefault();
        OnSelectedNativeChannelChanged(SelectedNativeChannel);
    }

    /// <summary>
    /// Replaces the channel state list with a fresh snapshot. It stops the timer when nothing is
    /// running, which is the same check the timer tick makes.
    /// </summary>
    private void RefreshNativeRuntime()
    {
        NativeChannelStates.Clear();
        foreach (var channel in Session.NativeChannels()) NativeChannelStates.Add(channel);
        if (!Session.HasRunningNativeChannels) _nativeTimer?.Stop();
    }

    /// <summary>
    /// Both hooks are set by the host, and every call site uses a null-conditional invoke, so
    /// either one may be left unset.
    /// </summary>
    public Action? OpenOperatingView { get; set; }
    public Action? PrepareApplicationActivation { get; set; }

    [RelayCommand] private void NewOperatingChiller() => CreateOperatingChillers(1);
    [RelayCommand] private void NewTwoOperatingChillers() => CreateOperatingChillers(2);

    /// <summary>
    /// Asks to discard the current work first, and creates nothing if that is refused.
    /// </summary>
    private void CreateOperatingChillers(int count)
    {
        if (!ConfirmDiscard()) return;
        Run(() =>
        {
            Session.CreateOperatingChiller(count);
            // Marks the draft as edited, reloads the draft state, moves the workflow to step "2"
            // and then refreshes the operating view.
            _hasUserEdits = true;
            RefreshDraft();
            GoWorkflow("2");
            RefreshOperation();
        }, "Created the chiller draft with a separate I/O channel and compressor channel per chiller. Review each chiller, then use Next. Save draft at any time.");
    }

    [RelayCommand] private void ShowOperatingPlant() { OpenOperatingView?.Invoke(); RefreshOperation(); }

    [RelayCommand]
    private void ApplyLocalModuleDemand()
    {
        Run(() =>
        {
            // Requires a running local scenario, an active generation and a selected chiller.
            // Otherwise it throws, and the message reaches Run.
            if (!LocalScenario || Session.ActiveGeneration is not { } g || SelectedLocalModule is null)
                throw new InvalidOperationException("Run a local scenario and select a chiller first.");
            Session.ApplyLocalModuleDemand(g, SelectedLocalModule.Id, LocalModuleDemand);
            // The "0.#" format drops a trailing zero, so 60 shows as "60%" and 62.5 as "62.5%".
            OperationStatus = $"{SelectedLocalModule.Name}: local demand set to {LocalModuleDemand:0.#}%. Water circulation and interlocks keep their existing sources.";
            RefreshOperation();
        });
    }

    [RelayCommand(CanExecute = nameof(CanRunLocalPlant))]
    private void RunLocalChiller()
    {
        Run(() =>
        {
            // Readiness is checked for local mode before any session state changes.
            RequireReadyToRun(controller: false);
            try
            {
                // Applies the local stimulus at 60 percent demand under this workspace's owner id,
                // so the claims it makes show as "This workspace" in the manual details.
                Session.ApplyLocalChillerStimulus(Session.ActiveGeneration!.Value, true, 60, _manualOwner);
                Session.StartContinuous();
                LocalScenario = true;
                _startedMode = "Local scenario";
                var selected = SelectedLocalModule;
                // Seeds the demand field from the selected chiller's compressor command. First
                // throws if no snapshot has that module id, which sends control to the catch
                // below.
                if (selected is not null)
                    LocalModuleDemand = Session.CompressorSnapshots(Session.ActiveGeneration!.Value).First(c => c.ModuleId == selected.Id).Command.DemandPercent;
            }
            catch { Session.Stop(Session.ActiveGeneration!.Value); IsApplicationPlant = false; LocalScenario = false; throw; }
            OperationStatus = "Local scenario: 60% demand per compressor and the configured local I/O test inputs applied. "
                + "Use Local demand to test sequential operation or load sharing; inspect the actual plant response and manual claims in Trends and evidence.";
            Status = OperationStatus;
            OpenOperatingView?.Invoke();
            RefreshOperation();
        });
    }

    [RelayCommand(CanExecute = nameof(CanRunControllerPlant))]
    private void RunControllerChiller()
    {
        Run(() =>
        {
            RequireReadyToRun(controller: true);
            try
            {
                // Native resources are checked before any channel opens. Every channel of the
                // active program is then started in program order, and the clock is started last.
                Session.RequireNativeResources();
                foreach (var channel in Session.CaptureActiveProgram().Communication.Channels) Session.StartNativeChannel(channel.Id);
                Session.StartContinuous();
                LocalScenario = false;
                _startedMode = "External controller";
                OperationStatus = "Controller mode: listening on the configured I/O and VTX channels. Set the configured enable inputs in Manual I/O to request a controller start. "
                    + "External controls own enable and demand; water proof does not start compressors.";
                Status = OperationStatus;
            }
            catch { Session.Stop(Session.ActiveGeneration!.Value); IsApplicationPlant = false; LocalScenario = false; throw; }
            OpenOperatingView?.Invoke();
            RefreshOperation();
        });
    }

    /// <summary>
    /// Runs the host's preparation hook, then activates the test. A failed activation throws with
    /// all diagnostic messages joined by "; ", and IsApplicationPlant is set only on success.
    /// </summary>
    private void ActivateApplicationPlant()
    {
        PrepareApplicationActivation?.Invoke();
        var result = Session.ActivateTest();
        if (!result.Succeeded)
            throw new InvalidOperationException(string.Join("; ", result.Diagnostics.Select(d => d.Message)));
        IsApplicationPlant = true;
    }

    [RelayCommand]
    private void UnloadLocalChiller()
    {
        Run(() =>
        {
            // Returns silently when no local scenario is running.
            if (!LocalScenario || Session.ActiveGeneration is not { } g) return;
            // Every compressor receives a test input with 0 demand. The other four arguments are
            // the same fixed literals for each compressor.
            foreach (var compressor in Session.CompressorSnapshots(g))
                Session.SubmitCompressorTestInput(g, compressor.DeviceId,
                    new ModularCompressorTestInput(0, false, true, 480, false));
            OperationStatus = "Local demand removed. Circulation continues while the compressors stop.";
            RefreshOperation();
        });
    }

    [RelayCommand(CanExecute = nameof(CanStopPlant))]
    private void StopOperatingPlant()
    {
        Run(() =>
        {
            // The generation is stopped only if one is active, but the mode flags and status are
            // reset either way.
            if (Session.ActiveGeneration is { } g) Session.Stop(g);
            IsApplicationPlant = false;
            LocalScenario = false;
            OperationStatus = "Plant stopped; all modular controller listeners are closed.";
            RefreshOperation();
        });
    }

    /// <summary>
    /// Lifecycle and run evidence are refreshed first. When no program is active, the title and
    /// summary fall back to the draft program.
    /// </summary>
    public void RefreshOperation()
    {
        RefreshLifecycle();
        RefreshRunEvidence();
        var rows = new List<ModularOperatingRow>();
        var program = Session.CaptureActiveProgram();
        OperationTitle = program?.Name ?? Session.CaptureDraft().Program.Name;
        OperationSummary = program?.Description ?? Session.CaptureDraft().Program.Description;
        // Totals start empty and grow only from complete data. Cooling and electrical sums need
        // every compressor's cooling to be Good, tower rejection needs every tower to be Good, and
        // the basin temperature needs exactly one water loop.
        OperationTotals = "";
        if (Session.RunError.Length > 0) OperationStatus = "Plant clock stopped: " + Session.RunError;
        // The module list is rebuilt only when the generation changes. It lists modules with at
        // least one compressor behavior and selects the first of them.
        if (_operatorGeneration != Session.ActiveGeneration)
        {
            _operatorGeneration = Session.ActiveGeneration; SelectedLocalModule = null; OperatingModules.Clear();
            if (program is not null)
                foreach (var module in program.Modules.Where(m => m.CompressorBehaviors.Count > 0))
                    OperatingModules.Add(new(module.InstanceId, module.DisplayName));
            SelectedLocalModule = OperatingModules.FirstOrDefault();
        }
        // With no active generation the rows are cleared and nothing else is built, but the title,
        // summary and totals set above remain.
        if (Session.ActiveGeneration is not { } g) { OperatingRows.Clear(); return; }
        // Builds maps from equipment stable id to "module / device" and from module instance id to
        // module name. ToDictionary throws on duplicate ids, and the indexer lookups below throw
        // on ids that are absent from the active program.
        var devices = program.Modules.SelectMany(m => m.Equipment.Select(d => (d.StableId, m.DisplayName + " / " + d.DisplayName)))
            .ToDictionary(d => d.StableId, d => d.Item2);
        var moduleNames = program.Modules.ToDictionary(m => m.InstanceId, m => m.DisplayName);
        AppendDeliveredCoolingRows(rows);
        var energy = Session.CompressorEnergyObservations(g);
        var cooling = Session.CoolingTowerObservations(g);
        var water = Session.WaterLoopObservations(g);
        if (energy.Count > 0 && energy.All(e => e.Cooling?.Quality == SystemPointQuality.Good))
            OperationTotals = $"Modeled refrigerant cooling {energy.Sum(e => e.Cooling!.Value):0.0} kW · Electrical {energy.Sum(e => e.ElectricalPower.Value):0.0} kW";
        if (cooling.Count > 0 && cooling.All(t => t.RejectedHeat?.Quality == SystemPointQuality.Good))
            OperationTotals += $" · Tower rejection {cooling.Sum(t => t.RejectedHeat!.Value):0.0} kW";
        if (water.Count == 1 && water[0].BasinTemperature?.Quality == SystemPointQuality.Good)
            OperationTotals += $" · Basin {water[0].BasinTemperature!.Value:0.00} °C";

        foreach (var compressor in Session.CompressorSnapshots(g))
        {
            // For example, demand 62.5, a closed interlock, 1480 rpm and 31.24 kW give "62.5%
            // demand · Interlock closed · 1480 RPM · 31.2 kW". A null value formats as empty text.
            rows.Add(new(devices[compressor.DeviceId], compressor.State?.ToString() ?? "Awaiting command",
                $"{compressor.EffectiveCommand?.DemandPercent:0.#}% demand · Interlock {(compressor.EffectiveCommand is null ? "unavailable" : compressor.EffectiveCommand.InterlockClosed ? "closed" : "open")} · {compressor.Values.GetValueOrDefault("ActualSpeedRPM")?.Value:0} RPM · {compressor.Values.GetValueOrDefault("ActualPowerKW")?.Value:0.0} kW",
                compressor.Quality.ToString()));
        }
        // Selects a fixed set of signals: DI 2 and 3 and DO 1 on any instance, plus DO 2, 3 and 12
        // and DI 1 on the one instance id named here. Because && binds tighter than ||, each line
        // is its own alternative.
        foreach (var input in Session.Controls(g).Where(c =>
                     c.Effective.Source.Reference.Type == "DI" && c.Effective.Source.Reference.Index is 2 or 3 ||
                     c.Effective.Source.Reference.Type == "DO" && c.Effective.Source.Reference.Index == 1 ||
                     c.Effective.Source.Reference.IoInstanceId == "kiltech-1" &&
                     c.Effective.Source.Reference.Type == "DO" && c.Effective.Source.Reference.Index is 2 or 3 or 12 ||
                     c.Effective.Source.Reference.IoInstanceId == "kiltech-1" && c.Effective.Source.Reference.Type == "DI" && c.Effective.Source.Reference.Index == 1))
        {
            var observation = input.Effective;
            // A boolean value is shown as a contact state, and a null or non-boolean value is
            // shown as Unavailable.
            rows.Add(new(observation.Source.DisplayPath, input.Manual is null ? "I/O signal" : "Manual override",
                observation.Value is bool on ? (on ? "Closed / On" : "Open / Off") : "Unavailable", observation.Quality.ToString()));
        }
        foreach (var item in energy)
            rows.Add(new(devices[item.Definition.DeviceId], "Heat transfer", $"Cooling {item.Cooling?.Value:0.0} kW · Condenser {item.CondenserHeat?.Value:0.0} kW", item.Cooling?.Quality.ToString() ?? "Unavailable"));
        // Port names get a space before each capital letter except the first, so "SupplyOutlet"
        // becomes "Supply Outlet".
        foreach (var item in Session.WaterObservations(g))
            rows.Add(new(moduleNames[item.Reference.ModuleId] + " / " + Regex.Replace(item.Reference.PortName, "(?<!^)([A-Z])", " $1"), "Water", $"{item.Temperature?.Value:0.00} °C · {item.MassFlow?.Value:0.00} kg/s", item.Temperature?.Quality.ToString() ?? "Unavailable"));
        foreach (var item in cooling)
            rows.Add(new(moduleNames[item.Definition.ModuleId], "Cooling tower", $"Rejecting {item.RejectedHeat?.Value:0.0} kW · Leaving {item.LeavingTemperature?.Value:0.00} °C", item.RejectedHeat?.Quality.ToString() ?? "Unavailable"));
        foreach (var item in water)
            rows.Add(new(moduleNames[item.Definition.Supply.ModuleId], "Condenser basin", $"{item.BasinTemperature?.Value:0.00} °C · Balance residual {item.BalanceResidual?.Value:0.000} kW", item.BasinTemperature?.Quality.ToString() ?? "Unavailable"));
        foreach (var channel in Session.NativeChannels())
            rows.Add(new(channel.Name, channel.Status, $"{channel.Requests} requests · {channel.Rejected} rejected · {channel.LastRequest}", channel.Running ? "Listening" : "Stopped"));
        // OperatingRows is patched rather than cleared. Items are replaced only where they differ
        // under !=, new ones are appended past the end, and surplus trailing items are removed, so
        // unchanged rows keep their position in the bound list.
        for (var i = 0; i < rows.Count; i++)
        {
            if (i == OperatingRows.Count) OperatingRows.Add(rows[i]);
            else if (OperatingRows[i] != rows[i]) OperatingRows[i] = rows[i];
        }
        while (OperatingRows.Count > rows.Count) OperatingRows.RemoveAt(OperatingRows.Count - 1);
        // The cycle count comes from the session snapshot, and "Stopped clock" appears whenever
        // the session is not running, even if a generation is active.
        RuntimeStatus = $"{OperationTitle} · {Session.Snapshot.ExecutedCycles} cycles · {(Session.IsRunning ? "Running" : "Stopped clock")}";
    }

    /// <summary>
    /// The command is available only while a parallel supply is selected.
    /// </summary>
    private bool CanConvertToParallelWater() => SelectedParallelSupply is not null;
}
