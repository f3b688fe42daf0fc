/*
 * Keeps the workspace's trend chart, run-event list and water-editing panels in step with the
 * session. RefreshRunEvidence pulls a capture and decides whether it is a new run from its
 * generation. It then updates, in order, the unit choices, the signal choices, the time window and
 * the plotted points, with _refreshingTrends raised around the selection writes. Water commands
 * wrap session edits in Edit or Run, each with a status message. RefreshWaterDraft and
 * RefreshWaterRuntime rebuild the source, target, route, fixture and storage lists from the draft
 * program or the active generation, and restore earlier selections by key where they still exist.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// A capture counts as a new run when its Generation differs from the held _trendCapture. A new
    /// run rereads the capacity program, turns FollowRun back on and clears both trend selections.
    /// With FollowRun off and the same generation, the held capture stays on screen, but the status
    /// text still reports the newest capture's counts.
    /// </summary>
    public void RefreshRunEvidence()
    {
        var capture = Session.CaptureRunEvidence();
        // A null capture makes the lifted comparison null > 0, which is false, so export is
        // disabled before the early return.
        CanExportRunEvidence = capture?.Frames.Count > 0;
        if (capture is null) { return; }
        var newRun = capture.Generation != _trendCapture?.Generation;
        if (newRun) { _capacityTopologyProgram = ModularCapacityReport.ReadProgram(capture); }
        // The null check covers the very first call, when nothing is held yet even if FollowRun is
        // off.
        if (FollowRun || newRun || _trendCapture is null) { _trendCapture = capture; }
        var visibleCapture = _trendCapture;
        _refreshingTrends = true;
        try
        {
            if (newRun)
            {
                FollowRun = true;
                PrimaryTrend = null;
                ComparisonTrend = null;
            }
            var units = visibleCapture.Signals.Select(s => s.Unit).Distinct().OrderBy(u => u).ToArray();
            // The list is rebuilt only when the sorted distinct units differ, so a repeated
            // refresh leaves the items and the selection alone.
            if (!TrendUnits.SequenceEqual(units))
            {
                var previous = SelectedTrendUnit;
                TrendUnits.Clear();
                foreach (var unit in units) { TrendUnits.Add(unit); }
                // The previous unit is kept if it still exists, otherwise "degC" is used if
                // present, otherwise the first unit. With no signals the selection becomes null.
                SelectedTrendUnit = units.Contains(previous) ? previous : units.Contains("degC") ? "degC" : units.FirstOrDefault();
            }
            if (visibleCapture.Frames.Count > 0)
            {
                // The retained range runs from the first to the last frame; the window and the
                // cursor are later bounded by it.
                TrendFirstSeconds = visibleCapture.Frames[0].Seconds;
                TrendLastSeconds = visibleCapture.Frames[^1].Seconds;
                if (FollowRun || newRun)
                {
                    TrendEndSeconds = TrendLastSeconds;
                    TrendCursorSeconds = TrendLastSeconds;
                }
                else
                {
                    // A held view is only clamped. For a range of 100..400 s, an end of 50 s
                    // becomes 100 s, and an end of 250 s stays put.
                    TrendEndSeconds = Math.Clamp(TrendEndSeconds, TrendFirstSeconds, TrendLastSeconds);
                }
            }
        }
        finally { _refreshingTrends = false; }
        // Runs after the unit update because the choices filter on SelectedTrendUnit, and before
        // BuildTrend, which reads the chosen signals.
        RefreshTrendChoices();
        RunEvidenceStatus = $"{capture.ProjectName} · {capture.State} · {capture.Mode} · {capture.Frames.Count} retained cycles · {capture.Signals.Count} signals · dropped {capture.DroppedFrames} cycles / {capture.DroppedEvents} events. {(FollowRun ? "Following the recorded run." : "View held; recording follows the plant clock. Export uses the latest retained record.")}";
        // Events are shown newest first, and the list is replaced only when the reversed sequence
        // differs.
        if (!RunEvents.SequenceEqual(visibleCapture.Events.Reverse()))
        {
            RunEvents.Clear();
            foreach (var item in visibleCapture.Events.Reverse()) { RunEvents.Add(item); }
        }
        BuildTrend();
    }

    /// <summary>
    /// The candidates are the held capture's signals in the selected unit, ordered by name. The
    /// primary keeps its Id if still offered, else falls back to the first "water/" signal, else to
    /// the first signal. The comparison is kept only if still offered and otherwise becomes null.
    /// </summary>
    private void RefreshTrendChoices()
    {
        var choices = (_trendCapture?.Signals ?? [])
            .Where(s => s.Unit == SelectedTrendUnit)
            .OrderBy(s => s.Name)
            .ToArray();
        _refreshingTrends = true;
        try
        {
            var selectedPrimary = PrimaryTrend?.Id;
            var selectedComparison = ComparisonTrend?.Id;
            if (!TrendSignals.SequenceEqual(choices))
            {
                TrendSignals.Clear();
                foreach (var signal in choices) { TrendSignals.Add(signal); }
            }
            var primary = choices.FirstOrDefault(s => s.Id == selectedPrimary)
                ?? choices.FirstOrDefault(s => s.Id.StartsWith("water/", StringComparison.Ordinal))
                ?? choices.FirstOrDefault();
            PrimaryTrend = primary;
            ComparisonTrend = choices.FirstOrDefault(s => s.Id == selectedComparison);
        }
        finally { _refreshingTrends = false; }
    }

    private void BuildTrend()
    {
        var end = TrendEndSeconds;
        // The window ends at TrendEndSeconds and is capped by the first retained second. With end
        // 600, window 300 and first 100, start is 300; if first were 400, start would be 400.
        var start = Math.Max(TrendFirstSeconds, end - TrendWindowSeconds);
        TrendView = new(
            (_trendCapture?.Frames ?? []).Where(f => f.Seconds >= start && f.Seconds <= end).Select(frame =>
            {
                var primary = frame.Values.FirstOrDefault(v => v.SignalId == PrimaryTrend?.Id);
                var comparison = frame.Values.FirstOrDefault(v => v.SignalId == ComparisonTrend?.Id);
                // Only Good-quality samples are plotted; any other quality, or a signal missing
                // from the frame, yields null and so a gap.
                static double? V(ModularRunValue? value) => value?.Quality == SystemPointQuality.Good ? value.Value : null;
                // A point is flagged when either selected sample carries a ManualOwner.
                return new ModularTrendPoint(frame.Seconds, V(primary), V(comparison), primary?.ManualOwner is not null || comparison?.ManualOwner is not null);
            }).ToArray(),
            start, Math.Max(start + 1, end), SelectedTrendUnit ?? "",
            PrimaryTrend?.Name ?? "No signal selected", ComparisonTrend?.Name ?? "");
        // Keeps the cursor inside the visible window after the window moves.
        TrendCursorSeconds = Math.Clamp(TrendCursorSeconds, start, Math.Max(start, end));
        RefreshTrendReadout();
    }

    private void RefreshTrendReadout()
    {
        // Searches every retained frame, not just those in the window, for the one nearest the
        // cursor; on a tie MinBy keeps the earlier frame.
        var frame = _trendCapture?.Frames.MinBy(f => Math.Abs(f.Seconds - TrendCursorSeconds));
        CapacityTopologyReadout = _trendCapture is not null && frame is not null
            ? ModularCapacityReport.Inspect(_trendCapture, frame, _capacityTopologyProgram)
            : "No recorded water-capacity sample.";
        if (frame is null) { TrendReadout = "No recorded sample."; return; }
        static string Line(ModularRunSignal? signal, ModularRunFrame frame) => signal is null ? "" : DescribeSample(frame, signal);
        // The comparison line, with its leading newline, is added only when a comparison signal is
        // selected.
        TrendReadout = $"Cycle {frame.Cycle} · {frame.Seconds:0} s\n{Line(PrimaryTrend, frame)}{(ComparisonTrend is null ? "" : "\n" + Line(ComparisonTrend, frame))}";
    }
    /// <summary>
    /// Maps known value-source names to display labels; any other name is returned unchanged.
    /// </summary>
    private static string SourceLabel(string source) => source switch
    {
        nameof(SystemPointValueSource.SystemIntegration) => "Plant model",
        nameof(SystemPointValueSource.ExternalProtocol) => "External controller",
        nameof(SystemPointValueSource.ManualOverride) => "Manual override",
        nameof(SystemPointValueSource.PlantTest) => "Test input",
        nameof(ValueSource.StateTableLookup) => "Compressor behavior",
        nameof(ValueSource.TransitionBlend) => "Compressor transition",
        _ => source
    };

    [RelayCommand]
    private void NewOneWaterModule() => NewWaterExample(1);

    [RelayCommand]
    private void NewTwoWaterModules() => NewWaterExample(2);

    [RelayCommand]
    private void AddWaterModule() => Edit(
        () => Session.AddModule(ModularWaterExampleFactory.CreateModuleTemplate(), "module-" + Guid.NewGuid().ToString("N"),
            $"Water module {Session.CaptureDraft().Program.Modules.Count(module => module.TemplateId == "builtin:two-sided-water-segment") + 1}"),
        "Added an independent water module. Connect both water inlets and its heat inputs, and assign I/O as needed before activation.");

    private void NewWaterExample(int count)
    {
        // Nothing happens when the user declines to discard the current draft.
        if (!ConfirmDiscard()) { return; }
        // Clears _hasUserEdits after creating the example, so the fresh example counts as
        // unedited. It then refreshes both the draft and the runtime views.
        Run(() => { Session.CreateWaterExample(count, ReverseCondenserOrder); _hasUserEdits = false; RefreshDraft(); RefreshRuntime(); },
            "Created prescribed-flow water boundaries and independent heat fixtures. Review and activate the draft to evaluate its water paths.");
    }

    [RelayCommand]
    private void ConnectWater()
    {
        // Both ends must be selected; otherwise the command does nothing.
        if (SelectedWaterSource is not { } source || SelectedWaterTarget is not { } target) { return; }
        Edit(() => Session.ConnectWater(source.Reference, target.Reference), "Connected temperature and mass flow together in the draft. Review before activation.");
    }

    [RelayCommand]
    private void DisconnectWater()
    {
        if (SelectedWaterRoute is not { } route) { return; }
        Edit(() => Session.DisconnectWater(route.Id), "Water path removed from the draft. Supply any required inlet before activation.");
    }

    [RelayCommand]
    private void ApplyWaterFixture()
    {
        if (SelectedWaterFixture is not { } fixture) { return; }
        // The entered text is parsed with the current culture inside the lambda given to Edit, so
        // parsing happens as part of the edit.
        Edit(() => Session.ConfigureWaterFixture(fixture.NodeId, double.Parse(WaterFixtureValue, NumberStyles.Float, CultureInfo.CurrentCulture)),
            "Updated the prescribed fixture in the draft. Activate test to evaluate the new boundary or heat load.");
    }

    /// <summary>
    /// Sub-panels refresh first. The selected keys are captured before the lists are cleared, so
    /// they can be restored from the new items.
    /// </summary>
    private void RefreshWaterDraft()
    {
        RefreshPumpDraft();
        RefreshValveDraft();
        RefreshWaterInventoryDraft();
        RefreshTowerDraft();
        RefreshWaterLoopDraft();
        RefreshParallelDraft();
        var source = SelectedWaterSource?.Reference;
        var route = SelectedWaterRoute?.Id;
        var fixture = SelectedWaterFixture?.NodeId;
        var program = Session.CaptureDraft().Program;
        WaterSources.Clear();
        WaterRoutes.Clear();
        WaterFixtures.Clear();
        foreach (var module in program.Modules)
        {
            // Only Output ports become selectable sources; inputs appear later as targets.
            foreach (var port in module.WaterPorts.Where(port => port.Direction == "Output"))
            {
                var reference = new ModuleWaterPortReference(module.InstanceId, port.Name);
                WaterSources.Add(new(reference, port.Side, port.FluidId, WaterPath(program, reference)));
            }
            // Fixtures come only from prescribed-boundary modules' Constant nodes, and a null node
            // value is shown as 0.
            if (module.TemplateId == "builtin:prescribed-water-boundaries")
            {
                foreach (var node in module.Graph.Nodes.Where(node => node.Kind == VisualGraphNodeKind.Constant))
                { WaterFixtures.Add(new(node.Id, node.DisplayName + " · " + node.UnitId, node.Value ?? 0)); }
            }
        }
        foreach (var connection in program.WaterConnections)
        {
            WaterRoutes.Add(new(connection.Id, WaterPath(program, connection.Source) + " → " + WaterPath(program, connection.Target)));
        }
        SelectedWaterSource = WaterSources.FirstOrDefault(item => item.Reference == source) ?? WaterSources.FirstOrDefault();
        RefreshWaterTargets();
        SelectedWaterRoute = WaterRoutes.FirstOrDefault(item => item.Id == route) ?? WaterRoutes.FirstOrDefault();
        // Called after the source and targets are restored: when a route is selected, its
        // endpoints overwrite the source and target chosen just above.
        SelectWaterRoute();
        SelectedWaterFixture = WaterFixtures.FirstOrDefault(item => item.NodeId == fixture) ?? WaterFixtures.FirstOrDefault();
    }

    private void SelectWaterRoute()
    {
        var route = Session.CaptureDraft().Program.WaterConnections.FirstOrDefault(connection => connection.Id == SelectedWaterRoute?.Id);
        if (route is null) { return; }
        // If the route's source is no longer listed, the source becomes null and
        // RefreshWaterTargets then empties the targets.
        SelectedWaterSource = WaterSources.FirstOrDefault(source => source.Reference == route.Source);
        RefreshWaterTargets();
        SelectedWaterTarget = WaterTargets.FirstOrDefault(target => target.Reference == route.Target);
    }

    private void RefreshWaterTargets()
    {
        var selected = SelectedWaterTarget?.Reference;
        WaterTargets.Clear();
        if (SelectedWaterSource is not { } source)
        {
            SelectedWaterTarget = null;
            return;
        }
        var program = Session.CaptureDraft().Program;
        foreach (var module in program.Modules)
        {
            // Targets are Input ports whose side and fluid match the selected source, so
            // mismatched ports are never offered.
            foreach (var port in module.WaterPorts.Where(port =>
                port.Direction == "Input" &&
                port.Side == source.Side && port.FluidId == source.FluidId))
            {
                var reference = new ModuleWaterPortReference(module.InstanceId, port.Name);
                WaterTargets.Add(new(reference, port.Side, port.FluidId, WaterPath(program, reference)));
            }
        }
        SelectedWaterTarget = WaterTargets.FirstOrDefault(item => item.Reference == selected) ?? WaterTargets.FirstOrDefault();
    }

    private static string WaterPath(ProjectPlantProgramDefinition program, ModuleWaterPortReference reference)
    {
        var module = program.Modules.FirstOrDefault(module => module.InstanceId == reference.ModuleId);
        // A reference whose module or port no longer exists gets a "Missing:" label instead of
        // failing.
        if (module is null || !module.WaterPorts.Any(port => port.Name == reference.PortName)) { return "Missing: " + reference.ModuleId + " / " + reference.PortName; }
        return $"{module.DisplayName} [{module.InstanceId}] / {reference.PortName}";
    }

    private void RefreshWaterRuntime()
    {
        RefreshPumpRuntime();
        RefreshValveRuntime();
        RefreshWaterInventoryRuntime();
        RefreshTowerRuntime();
        RefreshWaterLoopRuntime();
        RefreshParallelRuntime();
        RefreshEnergyRuntime();
        WaterRows.Clear();
        // The rows are cleared before this check, so with no active generation the table is left
        // empty.
        if (Session.ActiveGeneration is not { } generation) { return; }
        foreach (var observation in Session.WaterObservations(generation))
        {
            WaterRows.Add(new(observation.DisplayPath, observation.Side.ToString(), observation.Direction,
                FormatNumber(observation.Temperature), FormatNumber(observation.MassFlow),
                $"T: {observation.Temperature?.Quality.ToString() ?? "Unobserved"} · Flow: {observation.MassFlow?.Quality.ToString() ?? "Unobserved"}"));
        }
    }

    [RelayCommand]
    private void ApplyWaterStorage()
    {
        if (SelectedWaterInventory is not { } storage) { return; }
        Edit(() => Session.ConfigureWaterInventory(storage.NodeId, ParsePump(WaterMassKg), ParsePump(WaterInitialTemperature)),
            "Water storage configured for the selected segment. Existing heat, water and I/O connections are retained. Activate the draft to apply.");
    }

    private void RefreshWaterInventoryDraft()
    {
        var selected = SelectedWaterInventory?.NodeId;
        WaterInventories.Clear();
        foreach (var item in Session.WaterInventoryDefinitions()) { WaterInventories.Add(item); }
        SelectedWaterInventory = WaterInventories.FirstOrDefault(item => item.NodeId == selected) ?? WaterInventories.FirstOrDefault();
        // Calls the selection handler directly, so it runs after every rebuild whether or not the
        // assignment changed the value.
        OnSelectedWaterInventoryChanged(SelectedWaterInventory);
    }

    private void RefreshWaterInventoryRuntime()
    {
        WaterStorageRows.Clear();
        if (Session.ActiveGeneration is not { } generation) { return; }
        foreach (var item in Session.WaterInventoryObservations(generation))
        {
            // The stored energy uses 4.186 as the specific heat in kJ per kg per kelvin. For
            // example, 1000 kg warmed from 20 to 25 °C gives 5 × 1000 × 4.186 = 20930 kJ. A
            // non-Good temperature yields NaN.
            var accumulated = item.Temperature?.Quality == SystemPointQuality.Good
                ? (item.Temperature.Value - item.Definition.InitialTemperatureC) * item.Definition.WaterMassKg * 4.186
                : double.NaN;
            WaterStorageRows.Add(new(
                item.Definition.DisplayPath,
                FormatQuantity(item.Temperature, " °C"),
                FormatQuantity(item.Flow, " kg/s"),
                double.IsFinite(accumulated) ? accumulated.ToString("0.###", CultureInfo.CurrentCulture) + " kJ from initial" : "Unavailable",
                $"Applied heat: {FormatQuantity(item.Heat, " kW")} · Net flow heat: {FormatQuantity(item.Advection, " kW")} · Storage rate: {FormatQuantity(item.StoragePower, " kW")}",
                $"Temperature: {item.Temperature?.Quality.ToString() ?? "Unobserved"} · Flow: {item.Flow?.Quality.ToString() ?? "Unobserved"} · Completed interval: {item.StoragePower?.Quality.ToString() ?? "Unobserved"}"));
        }
    }

    [RelayCommand]
    private void CloseCondenserLoop()
    {
        if (SelectedCoolingTower is not { } tower) { return; }
        // The basin mass and initial temperature go through the same ParsePump conversion as the
        // pump fields.
        Edit(() => Session.CloseCondenserLoop(tower.NodeId, ParsePump(BasinWaterMass), ParsePump(BasinInitialTemperature)),
            "Declared condenser recirculation. The basin supplies the series or parallel path; every water volume retains its own temperature. Activate the draft to apply.");
    }


    /// <summary>
    /// Applies to the selected loop by Id; without a selection the command does nothing.
    /// </summary>
    [RelayCommand]
    private void ApplyWaterBasinSettings() { if (SelectedWaterLoop is not { } loop) { return; } Edit(() => Session.ConfigureWaterBasin(loop.Id, ParsePump(BasinWaterMass), ParsePump(BasinInitialTemperature)), "Basin settings updated in the draft. Activation starts from the specified initial temperatures."); }

    /// <summary>
    /// Replaces recirculation on the selected loop with a fixed supply temperature, parsed through
    /// ParsePump.
    /// </summary>
    [RelayCommand]
    private void OpenCondenserLoop() { if (SelectedWaterLoop is not { } loop) { return; } Edit(() => Session.OpenCondenserLoop(loop.Id, ParsePump(OpenLoopSupplyTemperature)), "Selected loop now uses your fixed supply temperature. The tower outlet is exposed. Activate the draft to apply."); }
}
