/*
 * Rebuilds the water-loop and isolation-valve lists from the session's draft and active program,
 * and turns runtime observations into display rows. It applies valve settings, input bindings and
 * test fixtures to the draft through Edit, and drives a six-step workflow. Draft refreshes re-read
 * the definitions and restore the previous selection by id. Runtime refreshes clear their rows and
 * stop early when no generation is active. Workflow navigation maps the 1-based WorkflowStep onto
 * the title, hint and tab arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    private void RefreshWaterLoopDraft()
    {
        // The id is captured before Clear so the same loop can be reselected after the rebuild; if
        // it is gone, the first loop is chosen, or null when the list is empty.
        var selected = SelectedWaterLoop?.Id;
        WaterLoops.Clear();
        foreach (var loop in Session.WaterLoopDefinitions()) WaterLoops.Add(loop);
        SelectedWaterLoop = WaterLoops.FirstOrDefault(loop => loop.Id == selected) ?? WaterLoops.FirstOrDefault();
    }

    private void RefreshWaterLoopRuntime()
    {
        WaterLoopRows.Clear();
        // With no active generation the rows are left empty.
        if (Session.ActiveGeneration is not { } generation) return;
        // Each observation becomes one row; the last column reports the Quality of the basin
        // temperature and of the balance residual, or "Unobserved" when either quantity is null.
        foreach (var observation in Session.WaterLoopObservations(generation))
            WaterLoopRows.Add(new ModularWaterLoopRow(
                observation.Definition.DisplayPath,
                FormatQuantity(observation.BasinTemperature, " °C"),
                FormatQuantity(observation.Flow, " kg/s"),
                FormatQuantity(observation.AppliedHeat, " kW"),
                FormatQuantity(observation.RejectedHeat, " kW"),
                FormatQuantity(observation.BasinStoragePower, " kW"),
                FormatQuantity(observation.TotalStoragePower, " kW"),
                FormatQuantity(observation.BalanceResidual, " kW"),
                "Basin: " + (observation.BasinTemperature?.Quality.ToString() ?? "Unobserved") + " · Balance interval: " + (observation.BalanceResidual?.Quality.ToString() ?? "Unobserved")));
    }

    [RelayCommand]
    private void AddWaterValves()
    {
        Edit(Session.AddWaterIsolationValves, "Added local isolation valves to water inlets. Open test commands and no stuck fault are explicit fixtures; initial position is closed, travel is 3 s, availability threshold is 95%. Review and activate to apply.");
    }

    [RelayCommand]
    private void ApplyValveSettings()
    {
        // Without a selected valve the command does nothing.
        if (SelectedWaterValve is null) return;
        // The three text fields are parsed inside the lambda, so parsing only happens when Edit
        // invokes it.
        Edit(() => Session.ConfigureWaterValve(SelectedWaterValve.NodeId, ParsePump(ValveTravelSeconds), ParsePump(ValveOpenThreshold), ParsePump(ValveInitialPosition)),
            "Valve settings updated in the draft. Activation resets position to the configured initial value.");
    }

    [RelayCommand]
    private void ConnectValveOpen()
    {
        if (SelectedWaterValve is null || SelectedValveOpenSource is null) return;
        // The false flag selects the valve's open input; ConnectValveStuck passes true for the
        // stuck input.
        Edit(() => Session.BindWaterValveInput(SelectedWaterValve.NodeId, false, SelectedValveOpenSource.Reference),
            "Valve open command connected to the selected scoped I/O point. External observations require a writer on I/O points.");
    }

    [RelayCommand]
    private void ConnectValveStuck()
    {
        if (SelectedWaterValve is null || SelectedValveStuckSource is null) return;
        Edit(() => Session.BindWaterValveInput(SelectedWaterValve.NodeId, true, SelectedValveStuckSource.Reference),
            "Valve stuck input connected. True holds physical position; it does not force a valve closed.");
    }

    [RelayCommand]
    private void UseValveTestCommands()
    {
        if (SelectedWaterValve is null) return;
        // The fixture values come from ValveTestOpen and ValveTestStuck, which
        // RefreshValveSelection seeds from the current bindings.
        Edit(() => Session.SetWaterValveFixtures(SelectedWaterValve.NodeId, ValveTestOpen, ValveTestStuck),
            "Selected valve now uses explicit test fixtures for Open and Stuck. Activate to apply; I/O bindings for those two inputs were replaced.");
    }

    private void RefreshValveDraft()
    {
        var selected = SelectedWaterValve?.NodeId;
        WaterValves.Clear();
        foreach (var valve in Session.ValveDefinitions()) WaterValves.Add(valve);
        // Selection is restored by NodeId and then falls back to the first valve. The next call
        // reloads the edit fields for whichever valve ends up selected.
        SelectedWaterValve = WaterValves.FirstOrDefault(valve => valve.NodeId == selected) ?? WaterValves.FirstOrDefault();
        RefreshValveSelection();
        var program = Session.CaptureDraft().Program;
        try
        {
            // A new PlantProgramService is built here only to compute the series valve paths of
            // the captured draft program.
            var paths = new PlantProgramService(new SystemPointRegistry(), new ReusableBlockLibrary()).SeriesValvePaths(program);
            // Each path is shown as the supply module/port followed by its inlets joined with
            // arrows, and paths are separated by a blank line.
            ValvePathSummary = paths.Count == 0 ? "No valve-controlled paths." : string.Join("\n\n", paths.Select(path =>
                path.Supply.ModuleId + " / " + path.Supply.PortName + " → " + string.Join(" → ", path.Inlets.Select(inlet => inlet.ModuleId + " / " + inlet.PortName))));
        }
        catch (InvalidOperationException ex) { ValvePathSummary = "Path review required: " + ex.Message; }
    }

    private void RefreshValveSelection()
    {
        // When no valve is selected, the three edit fields become empty strings.
        ValveTravelSeconds = SelectedWaterValve?.TravelSeconds.ToString(CultureInfo.CurrentCulture) ?? "";
        ValveOpenThreshold = SelectedWaterValve?.OpenThreshold.ToString(CultureInfo.CurrentCulture) ?? "";
        ValveInitialPosition = SelectedWaterValve?.InitialPosition.ToString(CultureInfo.CurrentCulture) ?? "";
        if (SelectedWaterValve is null) { ValveConnectionStatus = "Add or select an isolation valve."; SelectedValveOpenSource = SelectedValveStuckSource = null; return; }
        var program = Session.CaptureDraft().Program;
        // Single requires exactly one module whose InstanceId matches the valve's ModuleId.
        var module = program.Modules.Single(item => item.InstanceId == SelectedWaterValve.ModuleId);
        var open = DescribeValveInput(module, SelectedWaterValve.OpenInput, program);
        var stuck = DescribeValveInput(module, SelectedWaterValve.StuckInput, program);
        SelectedValveOpenSource = open.Source;
        SelectedValveStuckSource = stuck.Source;
        // When an input is not a direct command, the toggles default to open true and stuck false.
        ValveTestOpen = open.DirectCommand ?? true;
        ValveTestStuck = stuck.DirectCommand ?? false;
        ValveConnectionStatus = "Open: " + open.Label + "\nStuck: " + stuck.Label;
    }

    private void RefreshValveRuntime()
    {
        ValveRows.Clear();
        // Rows are only built when both an active generation and an active program exist.
        if (Session.ActiveGeneration is not { } generation || Session.CaptureActiveProgram() is not { } program) return;
        var ports = Session.WaterObservations(generation);
        var snapshot = Session.Snapshot;
        foreach (var valve in ModularSignalWorkspaceService.WaterValves(program))
        {
            var position = snapshot.NodeValues.GetValueOrDefault(valve.NodeId);
            // Flow is the mass flow observed at the valve's inlet port; it stays null if no
            // observation matches that module and inlet.
            var flow = ports.FirstOrDefault(port => port.Reference == new ModuleWaterPortReference(valve.ModuleId, valve.InletName))?.MassFlow;
            ValveRows.Add(new ModularValveRow(
                valve.DisplayPath,
                position is { Quality: SystemPointQuality.Good } ? position.Value.ToString("0.#", CultureInfo.CurrentCulture) + "%" : "Unavailable",
                position is null || position.Quality != SystemPointQuality.Good ? "Unknown" : position.Value >= valve.OpenThreshold ? "Passable" : "Blocks path",
                flow is { Quality: SystemPointQuality.Good } ? flow.Value.ToString("0.###", CultureInfo.CurrentCulture) + " kg/s" : "Unavailable",
                "Position: " + (position?.Quality.ToString() ?? "Unobserved") + " · Flow: " + (flow?.Quality.ToString() ?? "Unobserved")));
        }
    }

    /// <summary>
    /// WorkflowStep is 1-based and must stay within 1–6 to index the title, hint and tab arrays;
    /// GoWorkflow enforces that range.
    /// </summary>
    public string WorkflowTitle => WorkflowTitles[WorkflowStep - 1];

    public string WorkflowHint => WorkflowHints[WorkflowStep - 1];

    public bool CanPreviousWorkflow => WorkflowStep > 1;

    public bool CanNextWorkflow => WorkflowStep < 6;

    [RelayCommand]
    private void GoWorkflow(string step)
    {
        // Non-numeric input or a step outside 1–6 is ignored.
        if (!int.TryParse(step, out var nextStep) || nextStep is < 1 or > 6) return;
        // Navigating leaves the compact operator view, switches to the tab for the step, and then
        // invokes the optional readiness callback.
        CompactOperatorView = false;
        WorkflowStep = nextStep;
        SelectedWorkspaceTab = WorkflowTabs[nextStep - 1];
        OpenReadinessView?.Invoke();
    }

    [RelayCommand(CanExecute = nameof(CanPreviousWorkflow))]
    private void PreviousWorkflow() => GoWorkflow((WorkflowStep - 1).ToString());

    [RelayCommand(CanExecute = nameof(CanNextWorkflow))]
    private void NextWorkflow() => GoWorkflow((WorkflowStep + 1).ToString());
}
