/*
 * Exercises the plant fault-injection coordinator and the alarm fault-injection view model against
 * a fixture with one compressor target holding one point, and reports each expectation to the
 * supplied check callback as a description and a pass flag. The coordinator half ticks an idle
 * coordinator many times while counting delegate calls, change events and signal-registry version
 * bumps, then empties and rebuilds the signal catalog to see the power defaults return. The
 * view-model half counts property notifications across runtime refreshes, availability refreshes,
 * closing and reopening. The fixture lambdas capture local variables rather than their values, so
 * reassigning context later changes what both the environment and the view model return.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    private static void ValidateRefreshActivity(Action<string, bool> check)
    {
        var license = new FixtureLicense { Enabled = true };
        var point = new AlarmFaultInjectionPoint(
            "compressor-1/points/DischargePressure",
            "Discharge pressure",
            "PSIG",
            false)
        {
            Details = "Original threshold"
        };
        var context = new AlarmFaultInjectionContext(
            "refresh-fixture",
            "v1",
            true,
            new[]
            {
                new AlarmFaultInjectionTarget(
                    "compressor-1",
                    "Compressor 1",
                    AlarmFaultTargetKind.Compressor,
                    new[] { point })
            });
        // Counters bumped only from inside the fixture delegates and event handlers, so a nonzero
        // value shows the code under test called back or raised an event.
        int runnerReads = 0;
        int contextReads = 0;
        int coordinatorChanges = 0;

        var environment = new PlantFaultInjectionCoordinator.ValidationEnvironment(
            () => context,
            () => Array.Empty<CompressorInstanceViewModel>(),
            () =>
            {
                runnerReads++;
                // The runner-history delegate only records that it was called and returns the
                // type's default value.
                return default;
            },
            new ProjectPlantTopologyDefinition(),
            () => ReusableGraphRuntimeSnapshot.Empty,
            new HashSet<string>());
        var signals = new SystemSignalRegistry();
        var topology = new ProjectPlantTopologyDefinition();
        // Builds a new topology each time so that a second call after the catalog reset registers
        // its signals again, as the plant signal catalog service does on a topology change.
        void InitializeDefaults()
        {
            topology = new ProjectPlantTopologyDefinition();
            signals.ReplaceCatalog(PlantSystemSignalCatalogService.BuildObjects(topology),
                PlantSystemSignalCatalogService.BuildSignals(topology),
                PlantSystemSignalCatalogService.BuildCompatibilityAliases(topology));
        }

        // Fills the registry with the topology's signals, including power interruption, before the
        // coordinator is built around it.
        InitializeDefaults();
        using var coordinator = new PlantFaultInjectionCoordinator(
            license,
            new SystemPointRegistry(),
            new AlarmFaultInjectionActivity(),
            environment,
            () => 0,
            signals);
        coordinator.Changed += (_, _) => coordinatorChanges++;

        // The first tick runs before idleVersion is read, so it may publish; only the 10000 ticks
        // after it must leave the registry version unchanged.
        coordinator.TickForValidation();
        long idleVersion = signals.SystemVersion;
        for (int i = 0; i < 10000; i++)
            coordinator.TickForValidation();
        check(
            "Unused injection coordinator does not read runner history or equipment context over 10000 ticks",
            runnerReads == 0 && contextReads == 0);
        check(
            "Unused injection coordinator emits no UI change events over 10000 ticks",
            coordinatorChanges == 0);
        check(
            "Idle power defaults initialize without repeated signal publication",
            signals.SystemVersion == idleVersion
            && signals.TryGetState(PlantSystemSignalIds.PlantPowerInterruption(), out var idlePower)
            && idlePower.Value is false
            && idlePower.Quality == SystemPointQuality.Good);

        // Swaps in an empty catalog through the overload without compatibility aliases, dropping
        // every signal so the re-initialization below has to register them again.
        signals.ReplaceCatalog(Array.Empty<SystemObjectDefinition>(), Array.Empty<SystemSignalDefinition>());
        InitializeDefaults();
        // One tick after rebuilding the catalog, so the state checked next is whatever the
        // coordinator leaves after a single pass.
        coordinator.TickForValidation();
        check(
            "Idle defaults initialize again after the signal catalog is replaced",
            signals.TryGetState(PlantSystemSignalIds.PlantPowerInterruption(), out var replacementPower)
            && replacementPower.Value is false
            && replacementPower.Quality == SystemPointQuality.Good);

        var viewModel = new AlarmFaultInjectionViewModel(
            license,
            () => { contextReads++; return context; },
            () => Array.Empty<AlarmFaultInjectionDraft>(),
            _ => string.Empty,
            _ => false,
            () => true,
            () => { });
        // Opens the panel, selects the first target and the first point (the fixture has one of
        // each) and enters draft values that the reopen check expects to find unchanged.
        viewModel.Open();
        viewModel.SelectedTarget = viewModel.Targets[0];
        viewModel.SelectedPoint = viewModel.Points[0];
        viewModel.TargetValue = "123";
        viewModel.HoldSeconds = "17";
        var changedNames = new Dictionary<string, int>();
        int graphNotifications = 0;
        int resultNotifications = 0;
        // GetValueOrDefault yields 0 for a name not yet seen, so the first notification stores 1;
        // a null property name is counted under the empty-string key.
        viewModel.PropertyChanged += (_, e) => changedNames[e.PropertyName ?? string.Empty] =
            changedNames.GetValueOrDefault(e.PropertyName ?? string.Empty) + 1;
        viewModel.Graph.PropertyChanged += (_, _) => graphNotifications++;
        viewModel.Results.PropertyChanged += (_, _) => resultNotifications++;

        // One refresh with the panel open, so each derived label and the graph and results objects
        // should each notify exactly once.
        viewModel.RefreshRuntimeState();
        check(
            "Visible injection runtime change refreshes each derived label once",
            changedNames.GetValueOrDefault("PointDetails") == 1
            && changedNames.GetValueOrDefault("LiveSupplies") == 1
            && changedNames.GetValueOrDefault("PlantEvents") == 1);
        check(
            "Visible injection runtime change refreshes graph and results only once",
            graphNotifications == 1 && resultNotifications == 1);

        // Reset so that only reads made by the 100 PointDetails getter calls below are counted.
        contextReads = 0;
        for (int i = 0; i < 100; i++)
            _ = viewModel.PointDetails;
        check(
            "Repeated point-details binding reads use the captured catalog",
            contextReads == 0 && viewModel.PointDetails == "Original threshold");

        // The with expressions build new records, leaving the original point unchanged; only the
        // captured local is reassigned, so the next delegate call returns the edited details.
        context = context with
        {
            Targets = new[]
            {
                context.Targets[0] with
                {
                    Points = new[] { point with { Details = "Edited threshold" } }
                }
            }
        };
        // Availability refresh is the step expected to re-read the context, since plain
        // PointDetails reads do not.
        viewModel.RefreshAvailability();
        check(
            "Visible availability refresh updates edited threshold details",
            viewModel.PointDetails == "Edited threshold");

        viewModel.CloseCommand.Execute(null);
        changedNames.Clear();
        // Chained assignment sets all three counters to 0 so only the closed-panel refreshes are
        // measured.
        graphNotifications = resultNotifications = contextReads = 0;
        for (int i = 0; i < 100; i++)
            viewModel.RefreshRuntimeState();
        check(
            "Closed injection panel ignores unchanged runtime refreshes",
            changedNames.Count == 0
            && graphNotifications == 0
            && resultNotifications == 0
            && contextReads == 0);

        // Counters are still at 0 after the closed refreshes, so any graph or results notification
        // counted here comes from Open itself.
        viewModel.Open();
        check(
            "Reopening injection panel refreshes retained state without losing draft edits",
            graphNotifications > 0
            && resultNotifications > 0
            && viewModel.TargetValue == "123"
            && viewModel.HoldSeconds == "17"
            && viewModel.PointDetails == "Edited threshold");
    }
}
