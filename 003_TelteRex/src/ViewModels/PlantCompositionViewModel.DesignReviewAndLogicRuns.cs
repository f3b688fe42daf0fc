/*
 * Drives the assembly design workflow, the local machine-logic test and the module enable-control
 * editor for a plant composition. A design candidate from PreviewAssemblyDesign is held in
 * _designProposal and can then be applied or later reverted through Session, and each of these
 * re-runs the design review. The logic test must be prepared by CheckLogic, then activated, before
 * inputs can be set or simulation time advanced. RefreshLogicTest re-reads the LogicTest state
 * into the input and output lists and re-raises every dependent flag. Module-control rows are
 * rebuilt from Session.Capture() and refreshed in place with live run observations.
 */
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
/// <summary>
/// Runs the offline design review, passing the leaving setpoint of the test runner's current
/// sample, or null when there is no runner or sample.
/// </summary>
[RelayCommand]
    private void ReviewAssemblyDesign()
    {
        HydraulicLimitsEditor = null;
        // Runs before Try, so it happens even if the review throws.
        InvalidateDesignProposal();
        Try(() =>
        {
            PresentDesignReview(Session.ReviewAssemblyDesign(ValidateMachine, TestRunner?.Snapshot.CurrentSample?.LeavingSetpointCelsius));
            // Falls back to the evaporator loop when the selected loop is not among the choices
            // the review produced.
            if (!DesignLoopChoices.Contains(SelectedDesignLoop)) SelectedDesignLoop = "Evaporator";
            if (DesignInputs.Count == 0) ResetDesignInputs();
        }, "Offline design review complete. Performance and external-controller targets require separate verification.");
    }

    [RelayCommand]
    private void PreviewAssemblyDesign()
    {
        InvalidateDesignProposal();
        Try(() =>
        {
            // Each guard throws inside Try, so a blocked preview leaves no stored proposal and no
            // comparison rows.
            if (!CanEditAssemblyDraft) throw new InvalidOperationException("Stop the active assembly before preparing a design change.");
            if (WaterDraftError.Length > 0) throw new InvalidOperationException(WaterDraftError);
            if (ValidateMachine is null) throw new InvalidOperationException("Module-package validation is unavailable.");
            if (DesignInputs.Count == 0) ResetDesignInputs();
            // The proposal is kept in a field so that ApplyAssemblyDesign applies exactly the
            // candidate the user compared.
            _designProposal = Session.PreviewAssemblyDesign(ReadDesignRequest(), ValidateMachine);
            PresentDesignReview(_designProposal.Review);
            DesignComparison.Clear();
            foreach (var after in _designProposal.After)
            {
                // Single throws when Before has no entry, or several entries, for a machine in
                // After; Try then reports the failure.
                var before = _designProposal.Before.Single(p => p.MachineId == after.MachineId);
                DesignComparison.Add(new AssemblyDesignComparisonRow(
                    after.Name,
                    PointText(before),
                    PointText(after),
                    $"External cooling target: {ShowTemperature(after.CoolingSetpointCelsius):0.###} {DesignTemperatureUnit}. Enter in the module controller; no write is made."));
            }
            DesignProposalExplanation = DisplayTemperatureText(_designProposal.Explanation);
            // CanApplyAssemblyDesign raises no change notice of its own, so the command's enabled
            // state is refreshed by hand.
            OnPropertyChanged(nameof(CanApplyAssemblyDesign));
            OnPropertyChanged(nameof(HasDesignComparison));
            ApplyAssemblyDesignCommand.NotifyCanExecuteChanged();
        }, "Candidate prepared. Compare the values, then apply to the assembly draft.");
    }

    [RelayCommand(CanExecute = nameof(CanApplyAssemblyDesign))]
    private void ApplyAssemblyDesign()
    {
        Try(() =>
        {
            // Re-checked because the command can run after its CanExecute has gone stale.
            if (!CanApplyAssemblyDesign || ValidateMachine is null) throw new InvalidOperationException("Prepare a current design proposal first.");
            Session.ApplyAssemblyDesign(_designProposal!, ValidateMachine);
            Refresh();
            // Re-reviews the applied draft so the findings match what was just written.
            ReviewAssemblyDesign();
        }, "Design applied atomically to embedded copies and assembly allocation. Save plant to keep it. Source files and compressor behavior are unchanged.");
    }

    [RelayCommand(CanExecute = nameof(CanRevertAssemblyDesign))]
    private void RevertAssemblyDesign()
    {
        Try(() =>
        {
            if (!CanRevertAssemblyDesign) throw new InvalidOperationException("Stop operation and use a current revert checkpoint.");
            Session.RevertAssemblyDesign();
            Refresh();
            ReviewAssemblyDesign();
        }, "Previous assembly draft restored exactly.");
    }

    /// <summary>
    /// Routes a design finding to the editor for its field: loop basis, water page, hydraulic
    /// limits, or a module setup section.
    /// </summary>
    [RelayCommand]
    private void OpenDesignFinding(AssemblyDesignFindingRow? row)
    {
        if (row is null) return;
        if (!CanEditAssemblyDraft)
        {
            Status = "Stop the assembly before editing a design field.";
            return;
        }
        HydraulicLimitsEditor = null;
        var finding = row.Finding;
        // These basis fields describe the loop as a whole rather than one machine, so the proposal
        // editor opens on that loop.
        if (finding.Field is "Basis.FlowKgPerSecond" or "Basis.EnteringCelsius")
        {
            SelectedDesignLoop = finding.Loop;
            IsProposalEditorExpanded = true;
            Status = "Review the common flow and stage temperatures in the proposal below.";
            return;
        }
        // A finding whose machine id matches no machine is treated as a water field on composer
        // page 2.
        var machine = Machines.FirstOrDefault(m => m.Id == finding.MachineId);
        if (machine is null)
        {
            ComposerPage = 2;
            Status = "Review water field: " + row.Field;
            return;
        }
        SelectedMachine = machine;
        if (finding.Field == "EngineeringSetup")
        {
            Try(() =>
            {
                var setup = PlantCompositionService.ReadMachine(machine.Snapshot.ProjectJson).SystemDesign
                    ?? throw new InvalidOperationException("Complete the module design first.");
                // The editor's callback repeats the draft and water checks, since the assembly or
                // water draft can change while the editor is open.
                HydraulicLimitsEditor = new AssemblyHydraulicLimitsEditor(machine.Name, finding.Loop, ManufacturerWaterLimits.Read(setup.EngineeringSetup, finding.Loop), DesignUseUsUnits, setup.Basis.FluidDensityKgPerM3,
                    limits =>
                    {
                        if (!CanEditAssemblyDraft) throw new InvalidOperationException("Stop the assembly before applying hydraulic data.");
                        if (WaterDraftError.Length > 0) throw new InvalidOperationException(WaterDraftError);
                        // Passes the snapshot's content hash along with the machine id and loop.
                        Session.SetManufacturerWaterLimits(machine.Id, machine.Snapshot.ContentSha256, finding.Loop, limits);
                        Refresh(machine.Id);
                        ReviewAssemblyDesign();
                    });
            }, "Enter the manufacturer's values for the selected module and loop. Save plant after applying.");
            return;
        }
        // Only RatedHeatRejectionKw opens the cooling-tower section; every other field opens the
        // design basis.
        var section = finding.Field == "RatedHeatRejectionKw" ? "CoolingTowersSection" : "DesignBasisSection";
        // Prefers the section handler, then the whole-module editor, and otherwise only reports in
        // Status.
        if (EditDesignSectionRequested is not null) EditDesignSectionRequested(machine.Snapshot, section);
        else if (EditMachineRequested is not null) EditMachineRequested(machine.Snapshot);
        else Status = "Open Module setup to review " + machine.Name + " · " + row.Field + ".";
    }

    [RelayCommand]
    private void CloseHydraulicLimits() => HydraulicLimitsEditor = null;

/// <summary>
/// Derived from LogicTest without notifying, so RefreshLogicTest raises these by hand.
/// </summary>
public bool CanActivateLogic => LogicTest.IsPrepared && !LogicTest.IsActive;
    public bool CanAdvanceLogic => LogicTest.IsActive;
    public bool CanStopLogic => LogicTest.IsPrepared;

    /// <summary>
    /// Disposes the current logic test so its results cannot be mistaken for results from the
    /// changed draft.
    /// </summary>
    private void InvalidateLogicTest()
    {
        LogicTest.Dispose();
        LogicStatus = "Draft changed. Check machine logic before starting a new local test.";
        RefreshLogicTest();
    }

    private void RefreshLogicTest()
    {
        OnPropertyChanged(nameof(CanEditAssemblyDraft));
        // Remembers the selected input id so the selection survives clearing and rebuilding the
        // list.
        var inputId = SelectedLogicInput?.PointId;
        LogicInputs.Clear(); LogicOutputs.Clear();
        // Only the machine selected in the composer is shown; LogicTest may hold several.
        var runtime = LogicTest.Machines.FirstOrDefault(m => m.InstanceId == SelectedMachine?.Id);
        if (runtime is not null)
        {
            var snapshot = runtime.CapturePoints();
            // The indexers below expect every runtime input and its device to be present in this
            // captured snapshot.
            var points = snapshot.Points.ToDictionary(p => p.Definition.Id);
            var devices = snapshot.Devices.ToDictionary(d => d.Id, d => d.DisplayName);
            foreach (var input in runtime.Inputs)
            {
                var state = points[input.Id].State;
                // Digital values appear as 1 or 0 to match what ApplyLogicInput accepts; others
                // use the current culture, and null becomes empty.
                var text = state.Value switch
                {
                    bool b => b ? "1" : "0",
                    var v => Convert.ToString(v, CultureInfo.CurrentCulture) ?? string.Empty
                };
                LogicInputs.Add(new(input.Id.Value, $"{devices[input.DeviceId]} / {input.DisplayName} [{input.EngineeringUnit?.Symbol}]", text, state.Quality.ToString()));
            }
            // Merges point outputs and system-signal outputs into one id-to-name map; an output
            // whose id is missing is shown by its raw key.
            var names = runtime.Plan.Outputs.Select(o => (o.PointId.Value, o.DisplayName))
                .Concat(runtime.Plan.SystemSignalOutputs.Select(o => (o.SignalId.Value, o.DisplayName))).ToDictionary(o => o.Value, o => o.DisplayName);
            foreach (var output in runtime.Snapshot.Outputs)
                LogicOutputs.Add(new(names.GetValueOrDefault(output.Key, output.Key), $"{output.Value.Value:0.###} {output.Value.UnitId}", output.Value.Quality.ToString()));
            // Counts outputs whose quality is anything but Good.
            var nonGood = runtime.Snapshot.Outputs.Count(o => o.Value.Quality != SystemPointQuality.Good);
            LogicMachineStatus = $"{runtime.Name} · {runtime.Plan.Nodes.Count} logic blocks · {runtime.Snapshot.ExecutedCycles} cycles · {nonGood} outputs without Good quality";
        }
        else LogicMachineStatus = "Select a machine after checking its logic.";
        // Restores the earlier input, or else takes the first one, or null when the list is empty.
        SelectedLogicInput = LogicInputs.FirstOrDefault(i => i.PointId == inputId) ?? LogicInputs.FirstOrDefault();
        OnPropertyChanged(nameof(CanActivateLogic)); OnPropertyChanged(nameof(CanAdvanceLogic)); OnPropertyChanged(nameof(CanStopLogic));
        ActivateLogicCommand.NotifyCanExecuteChanged(); StepLogicCommand.NotifyCanExecuteChanged(); AdvanceLogicCommand.NotifyCanExecuteChanged(); StopLogicCommand.NotifyCanExecuteChanged(); ApplyLogicInputCommand.NotifyCanExecuteChanged();
        // These panels also read the logic test state, so they are refreshed with it.
        RefreshSignalLinks(); RefreshCompressors(); RefreshWater();
    }

    [RelayCommand]
    private void CheckLogic()
    {
        // Stops any running assembly before preparing the logic test.
        StopAssemblyOperation();
        // The lists are only rebuilt when preparation succeeds.
        if (Try(() =>
        {
            if (ValidateMachine is null) throw new InvalidOperationException("Open this plant through System Setup to validate its machine packages.");
            LogicTest.Prepare(Session.Capture(), ValidateMachine);
            LogicStatus = $"{LogicTest.Machines.Count} machine graphs checked. Activate the local test, then choose inputs and advance simulation time.";
        }, "Machine logic checked. No channels were started.")) RefreshLogicTest();
    }

    [RelayCommand(CanExecute = nameof(CanActivateLogic))]
    private void ActivateLogic()
    {
        Try(() => { LogicTest.Activate(Session.Capture()); LogicStatus = "Local logic test active. Saved test inputs are loaded; unset inputs remain unavailable. Time advances only when you press Step or Advance."; }, "Local machine logic test activated.");
        // Refreshes even on failure so the command states reflect LogicTest as it now is.
        RefreshLogicTest();
    }

    [RelayCommand(CanExecute = nameof(CanAdvanceLogic))] private void StepLogic() => AdvanceLogicTicks(1);
    [RelayCommand(CanExecute = nameof(CanAdvanceLogic))] private void AdvanceLogic() => AdvanceLogicTicks(10);
    /// <summary>
    /// Step advances 1 tick and Advance 10; each call captures the current draft first.
    /// </summary>
    private void AdvanceLogicTicks(int ticks)
    {
        // Shows simulation time as seconds since the Unix epoch; a SimulationTime 2.5 s past the
        // epoch shows "2.5 s".
        Try(() => { LogicTest.Advance(Session.Capture(), ticks); LogicStatus = $"Local test time: {(LogicTest.SimulationTime - DateTime.UnixEpoch).TotalSeconds:0.###} s. Select each machine to inspect its results."; }, "Machine logic advanced.");
        RefreshLogicTest();
    }

    [RelayCommand(CanExecute = nameof(CanAdvanceLogic))]
    private void ApplyLogicInput()
    {
        Try(() =>
        {
            if (SelectedMachine is null || SelectedLogicInput is null) throw new InvalidOperationException("Select a machine input.");
            // Parsed with the current culture, so in a culture using decimal commas "1,5" reads as
            // 1.5.
            if (!double.TryParse(LogicInputValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) throw new ArgumentException("Enter a numeric value; digital signals use 0 or 1.");
            LogicTest.SetInput(Session.Capture(), SelectedMachine.Id, new SystemPointId(SelectedLogicInput.PointId), value);
        }, "Local test input applied to this machine. Advance time to evaluate it. Test overrides are not saved in the machine project.");
        RefreshLogicTest();
    }

    [RelayCommand(CanExecute = nameof(CanStopLogic))]
    private void StopLogic()
    {
        // Also reachable while prepared but not yet active, because CanStopLogic only requires
        // preparation.
        LogicTest.Dispose(); LogicStatus = "Local test stopped. Check machines to start again from their saved inputs."; RefreshLogicTest();
    }

/// <summary>
/// Builds one editor row per captured machine, labelled by position, so the third machine reads "M3
/// · name".
/// </summary>
private void RefreshModuleControls()
    {
        ModuleControls.Clear();
        var project = Session.Capture();
        foreach (var pair in project.Machines.Select((m, i) => (m, i)))
        {
            var machine = pair.m;
            var doc = PlantCompositionService.ReadMachine(machine.ProjectJson);
            // SingleOrDefault throws if two authored bindings name the same machine.
            var authored = project.ModuleControls?.Modules.SingleOrDefault(b => b.MachineId == machine.InstanceId);
            var endpoint = doc.PlantTopology.ProtocolEnable;
            // A controller endpoint forces ExternalSupervisor authority and the endpoint's signal;
            // otherwise the authored values apply, falling back to Manual and the resolved module
            // enable. Each generic I/O bridge device offers 24 digital inputs as enable points.
            var row = new AssemblyModuleControlEditor
            {
                Id = machine.InstanceId,
                Label = $"M{pair.i + 1} · {machine.Name}",
                Configure = authored is not null,
                ControllerEndpoint = endpoint?.Description,
                Authority = endpoint is not null ? AssemblyEnableAuthority.ExternalSupervisor : authored?.EnableAuthority ?? AssemblyEnableAuthority.Manual,
                EnablePointId = endpoint is not null ? ModuleEnableTcpEndpoint.Signal.Value : authored?.EnableRequestPointId ?? PlantAssemblyRunService.ResolveModuleEnable(doc),
                EnablePoints = doc.Devices.Where(d => d.EquipmentProfileId is "quavodor.io-bridge.generic")
                    .SelectMany(d => Enumerable.Range(1, 24).Select(n => new AssemblyEnablePoint($"{d.StableId}/points/DigitalInput{n}", $"{d.DisplayName} / DI {n}")))
                    .ToArray()
            };
            // A compressor is out of service only if its id is a key in the authored map; the
            // reason is empty when absent.
            foreach (var compressor in doc.PlantTopology.Compressors)
                row.Compressors.Add(new AssemblyCompressorEligibility { Id = compressor.StableDeviceId, Label = $"{compressor.Model} / {compressor.StableDeviceId}", OutOfService = authored?.OutOfServiceCompressors.ContainsKey(compressor.StableDeviceId) == true, Reason = authored?.OutOfServiceCompressors.GetValueOrDefault(compressor.StableDeviceId) ?? "" });
            ModuleControls.Add(row);
        }
// The rebuilt rows start without observations, so these are filled in at once.
RefreshModuleObservations();
    }

/// <summary>
/// Updates CanEnable and Observation on the existing rows without rebuilding them.
/// </summary>
private void RefreshModuleObservations()
    {
        var project = Session.Capture();
        foreach (var row in ModuleControls)
        {
            AssemblyEnableAuthority? authored = project.ModuleControls?.Modules.FirstOrDefault(m => m.MachineId == row.Id)?.EnableAuthority;
            // Enabling needs an active run, a digital contact, manual or unset authority and no
            // legacy owner; when no binding is authored, the run machine must also accept the
            // enable point, and a missing point id is checked as an empty string.
            row.CanEnable = row.UsesDigitalContact && AssemblyRun.IsActive && (authored is null or AssemblyEnableAuthority.Manual) && TestRunner?.OwnsLegacyEnable(row.Id) != true
                && (authored is not null || AssemblyRun.Machines.First(m => m.InstanceId == row.Id).CanSetAssemblyInput(new(row.EnablePointId ?? "")));
            var sample = AssemblyRun.ModuleStates.FirstOrDefault(m => m.MachineId == row.Id);
            // Maps null to unavailable, true to ON and false to OFF.
            string Text(bool? value) => value is null ? "unavailable" : value.Value ? "ON" : "OFF";
            // The maximum is shown only at Good quality, and unknown counts print as a question
            // mark.
            row.Observation = sample is null ? "Validate and activate to observe module signals."
                : $"Enable {Text(sample.EnableActive)} · Running {Text(sample.Running)} · Available {sample.AvailableCount?.ToString() ?? "?"} · Running count {sample.RunningCount?.ToString() ?? "?"} · Maximum {(sample.Quality == SystemPointQuality.Good ? Text(sample.MaximumCapacity) : "unavailable")}\n{sample.Authority?.ToString() ?? "Module local"} · {sample.Reason}\n" + string.Join("; ", sample.Compressors.Select(c => $"{c.DeviceId}: {c.Reason} · {c.State ?? "unknown"} · accepted demand {c.AcceptedDemandPercent:0.#}%"));
            // Rows using a controller endpoint also show the run machine's protocol enable status.
            if (sample is not null && row.UsesControllerEndpoint) row.Observation += "\n" + AssemblyRun.Machines.First(m => m.InstanceId == row.Id).ProtocolEnableStatus;
        }
    }

    [RelayCommand]
    private void ApplyModuleControls()
    {
        // Silently ignored while the assembly is running.
        if (!CanEditAssemblyDraft) return;
        // On success the rows are rebuilt from the saved draft; on failure the Status text left by
        // Try is copied into ModuleControlError.
        if (Try(() =>
        {
            var bindings = ModuleControls.Where(r => r.Configure).Select(r => r.Capture()).ToList();
            // With no configured rows the plan is cleared to null rather than set to an empty
            // list.
            Session.SetModuleControls(bindings.Count == 0 ? null : new AssemblyModuleControlPlan { Modules = bindings });
            ModuleControlError = "";
            Changed();
        }, "Module enable owners saved in the assembly draft. Validate before activation.")) RefreshModuleControls();
        else ModuleControlError = Status;
    }
}
