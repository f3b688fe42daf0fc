/*
 * Commands and refresh helpers for the workspace's parallel water manifolds, shared pumps and flow
 * proofs, plus the project inventory, channel resource checks and run evidence export. Commands
 * read the current selections and text fields, parse numbers in the current culture, and pass the
 * session change to Edit with a status message. The Refresh*Draft methods rebuild observable lists
 * from the session draft, then restore the earlier selection by id or fall back to the first item.
 * The Refresh*Selection methods copy the selected item's values into the editable text fields. The
 * runtime refresh methods read the active generation or activated program instead of the draft, so
 * they show what is running rather than pending edits.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    [RelayCommand(CanExecute = nameof(CanConvertToParallelWater))]
    private void ConvertToParallelWater()
    {
        var supply = SelectedParallelSupply;
        if (supply is null)
        {
            return;
        }

        // Stays null unless the conversion lambda ran and returned, so the selection below only
        // changes after a completed conversion.
        string? converted = null;
        Edit(() => converted = Session.ConvertSeriesToParallel(supply.Reference),
            "Converted the selected series string to parallel branches with equal test allocation weights. Review weights and flow-proof thresholds; activate to apply.");
        if (converted is not null)
        {
            // Single requires exactly one manifold in ParallelManifolds whose ModuleId equals the
            // id returned by the conversion.
            SelectedParallelManifold = ParallelManifolds.Single(manifold => manifold.ModuleId == converted);
        }
    }

    [RelayCommand]
    private void ApplyParallelBranchWeight()
    {
        if (SelectedParallelManifold is not { } manifold || SelectedParallelBranch is not { } branch)
        {
            return;
        }

        // ParsePump runs inside the lambda, so the weight text is parsed only when Edit invokes
        // the action.
        Edit(() => Session.ConfigureParallelBranch(manifold.ModuleId, branch.Index, ParsePump(ParallelBranchWeight)),
            "Branch allocation weight updated in the draft. Active flow changes on activation.");
    }

    [RelayCommand]
    private void ApplyParallelPressure()
    {
        if (SelectedParallelManifold is not { } manifold)
        {
            return;
        }
        // Branch resistances are entered as one ';'-separated string, trimmed per entry, in the
        // same order as the manifold's branches shown by RefreshParallelSelection.
        Edit(() => Session.ConfigureParallelPressure(manifold.ModuleId, ParsePump(ParallelShutoffPressure),
                ParsePump(ParallelPumpResistance), ParsePump(ParallelCommonResistance),
                ParallelBranchResistances.Split(';', StringSplitOptions.TrimEntries).Select(ParsePump).ToArray()),
            "Pressure-limited flow demand configured. Activate the draft to apply.");
    }

    [RelayCommand]
    private void UseParallelWeights()
    {
        if (SelectedParallelManifold is not { } manifold)
        {
            return;
        }

        Edit(() => Session.UsePrescribedParallelWeights(manifold.ModuleId),
            "Prescribed weight allocation restored in the draft.");
    }

    private void RefreshParallelDraft()
    {
        // Ids are captured before the lists are cleared, so the same manifold and supply can be
        // reselected after the rebuild.
        var selected = SelectedParallelManifold?.ModuleId;
        var source = SelectedParallelSupply?.Reference;
        var program = Session.CaptureDraft().Program;
        ParallelManifolds.Clear();
        foreach (var manifold in Session.ParallelWaterDefinitions())
        {
            ParallelManifolds.Add(manifold);
        }
        ParallelSupplies.Clear();
        foreach (var module in program.Modules)
        {
            // Candidate supplies are output ports on sides that have no input port. For example, a
            // module with an Output and an Input on side A and only an Output on side B offers
            // just the side B output.
            foreach (var output in module.WaterPorts.Where(port => port.Direction == "Output"
                         && !module.WaterPorts.Any(input => input.Side == port.Side && input.Direction == "Input")))
            {
                var outputReference = new ModuleWaterPortReference(module.InstanceId, output.Name);
                // Outputs that already feed a recirculation loop, or that are wired directly to an
                // existing manifold's supply, are skipped so they cannot be converted twice.
                if (program.WaterRecirculations.Any(loop => loop.Supply == outputReference)
                    || ParallelManifolds.Any(manifold => program.WaterConnections.Any(link =>
                        link.Source == outputReference && link.Target == manifold.Supply)))
                {
                    continue;
                }
                ParallelSupplies.Add(new(outputReference, output.Side, output.FluidId, WaterPath(program, outputReference)));
            }
        }
        // Falls back to the first candidate when the earlier supply is gone, or to null when there
        // are none.
        SelectedParallelSupply = ParallelSupplies.FirstOrDefault(item => item.Reference == source) ?? ParallelSupplies.FirstOrDefault();
        SelectedParallelManifold = ParallelManifolds.FirstOrDefault(item => item.ModuleId == selected) ?? ParallelManifolds.FirstOrDefault();
        RefreshParallelSelection();
    }

    private void RefreshParallelSelection()
    {
        // The previous branch index is kept so the same branch stays selected when the manifold is
        // unchanged.
        var selected = SelectedParallelBranch?.Index;
        ParallelBranches.Clear();
        if (SelectedParallelManifold is not { } manifold)
        {
            // With no manifold, the branch list stays empty and the text fields keep their last
            // values.
            ParallelConnectionStatus = "Select a manifold to inspect its branch coordinates.";
            SelectedParallelBranch = null;
            return;
        }

        var program = Session.CaptureDraft().Program;
        ParallelFlowModel = manifold.PressureLimited ? "Pressure-limited flow demand" : "Prescribed weighted flow";
        // A shutoff pressure of zero or below is shown as an empty field rather than "0".
        ParallelShutoffPressure = manifold.ShutoffPressureKpa > 0
            ? manifold.ShutoffPressureKpa.ToString(CultureInfo.CurrentCulture) : "";
        ParallelPumpResistance = manifold.PumpCurveResistance.ToString(CultureInfo.CurrentCulture);
        ParallelCommonResistance = manifold.CommonResistance.ToString(CultureInfo.CurrentCulture);
        // Non-positive resistances become empty entries. For example, branch resistances 2.5, 0
        // and 4 give "2.5; ; 4".
        ParallelBranchResistances = string.Join("; ", manifold.Branches.Select(branch =>
            branch.Resistance > 0 ? branch.Resistance.ToString(CultureInfo.CurrentCulture) : ""));
        foreach (var branch in manifold.Branches)
        {
            ParallelBranches.Add(new(branch.Index, branch.Supply.PortName + " → " + branch.Return.PortName, branch.Weight));
        }

        SelectedParallelBranch = ParallelBranches.FirstOrDefault(branch => branch.Index == selected)
            ?? ParallelBranches.FirstOrDefault();
        // Tracing runs after the branch list is filled, so branches stay editable even when the
        // water connections cannot be traced.
        try
        {
            var paths = PlantProgramService.TraceParallelBranches(program, manifold);
            // Each branch becomes one line: supply path, then every inlet on its path, then the
            // return path, joined by arrows.
            ParallelConnectionStatus = string.Join("\n", paths.Select(path => WaterPath(program, path.Branch.Supply)
                + " → " + string.Join(" → ", path.Inlets.Select(inlet => WaterPath(program, inlet)).Append(WaterPath(program, path.Branch.Return)))));
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is turned into a status message; other exception
            // types propagate.
            ParallelConnectionStatus = "Review water connections: " + exception.Message;
        }
    }

    private void RefreshParallelRuntime()
    {
        ParallelRows.Clear();
        // Without an active generation, the runtime table is left empty.
        if (Session.ActiveGeneration is not { } generation)
        {
            return;
        }
        foreach (var observation in Session.ParallelWaterObservations(generation))
        {
            // One row per manifold: supply and mixed-return flow, return temperature, flow and
            // mixing residuals, per-branch flows and temperatures, and a pressure summary when the
            // manifold is pressure-limited.
            ParallelRows.Add(new(observation.Definition.DisplayPath, FormatQuantity(observation.Supply.MassFlow, " kg/s"),
                FormatQuantity(observation.MixedReturn.MassFlow, " kg/s"), FormatQuantity(observation.MixedReturn.Temperature, " °C"),
                FormatQuantity(observation.FlowResidual, " kg/s"), FormatQuantity(observation.MixingResidual, " kW"),
                observation.Branches.Select(branch => new ModularParallelBranchRow(branch.Supply.DisplayPath + " → "
                    + branch.Return.Reference.PortName, FormatQuantity(branch.Supply.MassFlow, " kg/s"),
                    FormatQuantity(branch.Return.MassFlow, " kg/s"), FormatQuantity(branch.Supply.Temperature, " °C"),
                    FormatQuantity(branch.Return.Temperature, " °C"))).ToArray(),
                observation.Definition.PressureLimited
                    ? "Branch header: " + FormatQuantity(observation.BranchPressure, " kPa") + " · Required pump pressure: "
                      + FormatQuantity(observation.RequiredPumpPressure, " kPa") : "Prescribed weighted flow · no pressure model"));
        }
    }

    private void RefreshProjectOverview()
    {
        var program = Session.CaptureDraft().Program;
        // Boundary fixtures are counted apart and subtracted from the module count. For example, 5
        // modules including 1 fixture show "Modules: 4 · Boundary fixtures: 1".
        var boundaries = program.Modules.Count(module => module.TemplateId == "builtin:prescribed-water-boundaries");
        ProjectInventory = $"Modules: {program.Modules.Count - boundaries} · Boundary fixtures: {boundaries} · "
            + $"I/O maps: {program.IoInstances.Count} · Equipment: {program.Modules.Sum(module => module.Equipment.Count)} · "
            + $"Channels: {program.Communication.Channels.Count} · Water connections: {program.WaterConnections.Count}";
        ProjectDescription = program.Description;
        ProjectModules.Clear();
        foreach (var module in program.Modules)
        {
            // A module's I/O maps are the instances whose OwnerModuleId matches its InstanceId; a
            // module can own several.
            var io = program.IoInstances.Where(item => item.OwnerModuleId == module.InstanceId).ToArray();
            var kind = module.TemplateId == "builtin:prescribed-water-boundaries" ? "Boundary fixture" : module.ModuleType;
            var ioText = string.Join(", ", io.Select(item => $"{item.DisplayName} ({item.InterfaceKind})"));
            // When a module has no owned I/O instances, the joined text is empty and the line ends
            // with "no I/O map".
            ProjectModules.Add(new(module.DisplayName, $"{module.InstanceId} · {kind} · {module.Equipment.Count} equipment · {module.WaterPorts.Count} water ports" + (ioText.Length == 0 ? " · no I/O map" : " · " + ioText)));
        }
    }

    [RelayCommand]
    private void AddSharedPumps()
    {
        Edit(Session.AddSharedWaterPumps,
            "Added shared evaporator/condenser pumps and local flow proofs. Module 1 DO-2/DO-3 command them; each single-map module receives proof on DI-2/DI-3. Review the example timings and I/O roles before activation.");
    }

    [RelayCommand]
    private void ApplyPumpSettings()
    {
        if (SelectedPump is null)
        {
            return;
        }

        Edit(() => Session.ConfigurePump(SelectedPump.NodeId, ParsePump(PumpDesignFlow), ParsePump(PumpStartSeconds),
                ParsePump(PumpStopSeconds)),
            "Pump response updated in the draft. Activate to apply.");
    }

    [RelayCommand]
    private void ApplyProofSettings()
    {
        if (SelectedFlowProof is null)
        {
            return;
        }

        Edit(() => Session.ConfigureFlowProof(SelectedFlowProof.NodeId, ParsePump(ProofMinimumFlow),
                ParsePump(ProofDelaySeconds)),
            "This module's flow proof updated in the draft. Activate to apply.");
    }

    [RelayCommand]
    private void ConnectPumpCommand()
    {
        if (SelectedPump is null || SelectedPumpSource is null)
        {
            return;
        }

        Edit(() => Session.BindInput(SelectedPump.ModuleId, "Command", SelectedPumpSource.Reference),
            "Pump command connected through its public module input.");
    }

    [RelayCommand]
    private void ConnectPumpFault()
    {
        if (SelectedPump is null || SelectedPumpFaultSource is null)
        {
            return;
        }
        Edit(() => Session.BindInput(SelectedPump.ModuleId, "Fault", SelectedPumpFaultSource.Reference),
            "Pump fault connected. True stops flow immediately; unavailable fault data makes flow unavailable.");
    }

    [RelayCommand]
    private void DisconnectPumpFault()
    {
        if (SelectedPump is not null)
        {
            Edit(() => Session.DisconnectInput(SelectedPump.ModuleId, "Fault"),
                "Removed the fault source. An unconnected optional fault input means no injected pump fault.");
        }
    }

    /// <summary>
    /// Uses the user's culture with NumberStyles.Float, so "1,5" means 1.5 under a comma-decimal
    /// culture. double.Parse throws on empty or malformed text.
    /// </summary>
    private static double ParsePump(string value)
    {
        return double.Parse(value, NumberStyles.Float, CultureInfo.CurrentCulture);
    }

    private void RefreshPumpDraft()
    {
        // Node ids are captured before the lists are rebuilt so the previous pump and proof can be
        // reselected.
        var pump = SelectedPump?.NodeId;
        var proof = SelectedFlowProof?.NodeId;
        Pumps.Clear();
        foreach (var item in Session.PumpDefinitions())
        {
            Pumps.Add(item);
        }
        FlowProofs.Clear();
        foreach (var item in Session.FlowProofDefinitions())
        {
            FlowProofs.Add(item);
        }
        PumpSources.Clear();
        // Only Boolean sources are offered for pump command and fault bindings.
        foreach (var source in Session.Sources().Where(item => item.Point.DataType == SystemPointDataType.Boolean))
        {
            PumpSources.Add(source);
        }
        SelectedPump = Pumps.FirstOrDefault(item => item.NodeId == pump) ?? Pumps.FirstOrDefault();
        SelectedFlowProof = FlowProofs.FirstOrDefault(item => item.NodeId == proof) ?? FlowProofs.FirstOrDefault();
        RefreshPumpSelection();
        // A CommunityToolkit generated setter calls its change hook only when the value differs,
        // so the hook is invoked directly to refresh the proof fields even when the same proof
        // stays selected.
        OnSelectedFlowProofChanged(SelectedFlowProof);
    }

    private void RefreshPumpSelection()
    {
        var selected = SelectedPump;
        // With no pump selected, all three fields become empty strings.
        PumpDesignFlow = selected?.DesignFlow.ToString(CultureInfo.CurrentCulture) ?? "";
        PumpStartSeconds = selected?.StartSeconds.ToString(CultureInfo.CurrentCulture) ?? "";
        PumpStopSeconds = selected?.StopSeconds.ToString(CultureInfo.CurrentCulture) ?? "";
        var program = Session.CaptureDraft().Program;
        var module = program.Modules.FirstOrDefault(item => item.InstanceId == selected?.ModuleId);
        // Reads the current bindings of the module's "Command" and "Fault" inputs from the draft,
        // giving the bound source if any and a text for the status.
        var (commandSource, commandText) = DescribeInputSource(module, "Command", program);
        var (faultSource, faultText) = DescribeInputSource(module, "Fault", program);
        // An unbound command defaults the picker to the first Boolean source, while an unbound
        // fault leaves its picker empty, matching DisconnectPumpFault's unconnected state.
        SelectedPumpSource = commandSource ?? PumpSources.FirstOrDefault();
        SelectedPumpFaultSource = faultSource;
        PumpConnectionStatus = selected is null
            ? "Add or select a pump."
            : $"Command: {commandText}\nFault: {faultText}";
    }

    private void RefreshPumpRuntime()
    {
        PumpRows.Clear();
        // Uses the activated program rather than the draft, so unactivated pump edits do not
        // appear in the runtime rows.
        var program = Session.CaptureActiveProgram();
        if (program is not null)
        {
            var snapshot = Session.Snapshot;
            foreach (var pump in ModularSignalWorkspaceService.Pumps(program))
            {
                // The flag marks the row as a flow proof: false for pumps, true for proofs. Pumps
                // are added first, then proofs.
                AddPumpRow(pump.NodeId, pump.DisplayPath, false, snapshot);
            }
            foreach (var proof in ModularSignalWorkspaceService.Proofs(program))
            {
                AddPumpRow(proof.NodeId, proof.DisplayPath, true, snapshot);
            }
        }
    }

    [RelayCommand]
    private void CheckChannelResources()
    {
        Run(() =>
        {
            // Issues are text entries; the count decides both the resource panel text and the
            // overall status, and a popup is raised only when at least one is found.
            var issues = Session.CheckNativeResources(false);
            ChannelResourceStatus = issues.Count == 0
                ? "Local IP/COM resources checked. Opening the channels still checks access, occupancy and changes since this check."
                : string.Join(Environment.NewLine + Environment.NewLine, issues);
            Status = issues.Count == 0
                ? "Local communication resources checked. Run checks availability again."
                : $"{issues.Count} communication resource(s) unavailable. Review Resources on this PC or the warning popup.";
            if (issues.Count > 0)
            {
                NotifyChannelResources(issues);
            }
        }, null);
    }

    [RelayCommand]
    private void ShowRunTrends()
    {
        // Tab index 1 is the trends tab of the operating view; it is set before the view is
        // opened.
        OperatingTabIndex = 1;
        OpenOperatingView?.Invoke();
        RefreshRunEvidence();
    }

    [RelayCommand]
    private void ClearTrendComparison()
    {
        ComparisonTrend = null;
    }

    [RelayCommand]
    private void ExportRunEvidence()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "QuavoDor run evidence|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            FileName = "Modular-run-evidence.zip"
        };
        // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false or null,
        // and nothing is exported.
        if (dialog.ShowDialog() == true)
        {
            ExportRunEvidenceFile(dialog.FileName);
        }
    }

    /// <summary>
    /// Returns true only when the export action reached its last statement. A missing activation
    /// record throws before Save, so the result stays false.
    /// </summary>
    public bool ExportRunEvidenceFile(string path)
    {
        var succeeded = false;
        Run(() =>
        {
            var capture = Session.CaptureRunEvidence()
                ?? throw new InvalidOperationException("No activation has been recorded.");
            ModularRunEvidenceExport.Save(path, capture);
            succeeded = true;
        }, "Exported retained run samples, events and the activated configuration. The plant keeps its current state.");
        return succeeded;
    }
}
