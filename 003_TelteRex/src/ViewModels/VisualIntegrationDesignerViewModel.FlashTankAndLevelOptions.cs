/*
 * Rebuilds the selectable IO point lists and default selections for each flash-tank economizer and
 * each condenser level in the plant editor. It reruns whenever the set of PointConfig functions
 * changes. The handler refreshes readiness text and water confirmation options, then reconfigures
 * compressors, then flash tanks, then evaporators and condenser levels. Flash tanks read
 * per-compressor stepper and spare option dictionaries keyed by StableDeviceId. Most lists are
 * cleared and rebuilt with a "Not used" entry with an empty Id first, deduplicated by Id. Saved
 * selections are then kept, validated, defaulted or cleared depending on what is published.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    private void ConfigureFlashTankPointOptions(
        PlantEconomizerConfigurationItem economizer)
    {
        // Only an empty id or the generic placeholder is replaced, so a custom group id survives.
        // For example, circuit 2 slot "A" becomes "fte-2a-evaporator-feed". The display name below
        // is always overwritten.
        if (string.IsNullOrWhiteSpace(economizer.EvaporatorFeedValveGroup.Id) ||
            string.Equals(
                economizer.EvaporatorFeedValveGroup.Id,
                "fte-evaporator-feed",
                StringComparison.Ordinal))
        {
            economizer.EvaporatorFeedValveGroup.Id =
                $"fte-{economizer.CircuitNumber}{economizer.Slot.ToLowerInvariant()}-evaporator-feed";
        }
        economizer.EvaporatorFeedValveGroup.DisplayName =
            $"FTE {economizer.CircuitNumber}{economizer.Slot} to Evaporator EXVs";
        // A compressor feeds this flash tank when it is on the same circuit and any of three
        // sources names this slot: its economizer assignment, the slot of its main liquid path, or
        // the slot of its interstage source. Ordering by Number makes stepper options append in
        // compressor order.
        var compressors = PlantCompressors
            .Where(item =>
                item.CircuitNumber == economizer.CircuitNumber &&
                (string.Equals(item.EconomizerAssignment, economizer.Slot, StringComparison.Ordinal) ||
                 string.Equals(
                    PlantMainLiquidPathTypes.Slot(item.MainLiquidPath),
                    economizer.Slot,
                    StringComparison.Ordinal) ||
                 string.Equals(
                    PlantInterstageSourceTypes.Slot(item.Interstage.Source),
                    economizer.Slot,
                    StringComparison.Ordinal)))
            .OrderBy(item => item.Number)
            .ToArray();
        var circuit = PlantCircuits
            .FirstOrDefault(item => item.Number == economizer.CircuitNumber);
        string routeDestination =
            PlantLiquidLineRouteDestinations.ForFlashTankSlot(economizer.Slot);
        string[] fedLineCircuits = circuit?.CondenserLevels
            .SelectMany(level => level.DownstreamValveGroup.Valves
                .Where(valve => valve.Enabled && string.Equals(
                    valve.RouteDestination,
                    routeDestination,
                    StringComparison.Ordinal))
                .Select(valve => $"Side {level.Side} {valve.DisplayName}"))
            .ToArray() ?? [];
        economizer.LiquidLineCapacitySummary = fedLineCircuits.Length == 0
            ? $"No condenser-outlet liquid line currently routes through Flash Tank {economizer.Slot}."
            : $"Condenser-outlet routes feeding this flash tank: {string.Join(", ", fedLineCircuits)}.";
        economizer.SupportsAnalogValveCommand = true;
        economizer.SupportsPressureTemperatureOutputs = true;

        // The command list starts from the economizer analog command options. Each matched
        // compressor's native stepper commands are then appended if not already present.
        Replace(
            economizer.FlashValveCommandPointOptions,
            EconomizerAnalogCommandPointOptions);
        foreach (var compressor in compressors)
        {
            if (_compressorStepperCommandOptions.TryGetValue(
                compressor.StableDeviceId,
                out List<PlantSystemPointOption>? stepperOptions))
            {
                foreach (var option in stepperOptions)
                {
                    AddPointOptionIfMissing(economizer.FlashValveCommandPointOptions, option);
                }
            }
        }
        // Each evaporator feed valve gets a fresh command list: "Not used", then the flash command
        // options without duplicate Ids. Its feedback list uses the water analog outputs.
        foreach (var valve in economizer.EvaporatorFeedValveGroup.Valves)
        {
            valve.CommandPointOptions.Clear();
            valve.CommandPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "This physical valve slot is disabled or unmapped.",
                string.Empty));
            foreach (var option in economizer.FlashValveCommandPointOptions)
            {
                AddDistinct(valve.CommandPointOptions, option);
            }
            valve.FeedbackPointOptions.Clear();
            valve.FeedbackPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "Use simulated actuator response instead of physical position feedback.",
                string.Empty));
            foreach (var option in WaterAnalogOutputPointOptions)
            {
                AddDistinct(valve.FeedbackPointOptions, option);
            }
            // This keeps an enabled valve's saved command selectable even when the current options
            // no longer contain it. An empty saved id already matches the "Not used" entry, so
            // nothing is added for it.
            if (valve.Enabled &&
                valve.CommandPointOptions.All(option => !string.Equals(
                    option.Id,
                    valve.CommandPointId,
                    StringComparison.Ordinal)))
            {
                valve.CommandPointOptions.Add(new PlantSystemPointOption(
                    valve.CommandPointId,
                    valve.DisplayName,
                    "Saved physical valve command.",
                    string.Empty));
            }
            // The matched option's Function fills PointConfigFunction only when that is blank, so
            // a user-entered function is never overwritten. Provenance records where the value
            // came from.
            var matchedValve = valve.CommandPointOptions.FirstOrDefault(option =>
                string.Equals(option.Id, valve.CommandPointId, StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(valve.PointConfigFunction) &&
                !string.IsNullOrWhiteSpace(matchedValve?.Function))
            {
                valve.PointConfigFunction = matchedValve.Function;
                valve.Provenance = "PointConfig function discovery";
            }
        }
        foreach (var valve in economizer.EvaporatorFeedValveGroup.Valves
            .Where(valve => string.IsNullOrWhiteSpace(valve.DisplayName) ||
                            valve.DisplayName.StartsWith("EXV ", StringComparison.Ordinal)))
        {
            valve.DisplayName = $"Line {valve.Number} · FTE {economizer.CircuitNumber}{economizer.Slot} to Evaporator";
        }
        // The solenoid list is "Not used" followed by every digital command option with a distinct
        // Id.
        economizer.FlashSolenoidCommandPointOptions.Clear();
        economizer.FlashSolenoidCommandPointOptions.Add(new PlantSystemPointOption(
            string.Empty,
            "Not used",
            "No solenoid command signal is selected.",
            string.Empty));
        foreach (var option in EconomizerDigitalCommandPointOptions)
        {
            AddDistinct(economizer.FlashSolenoidCommandPointOptions, option);
        }

        Replace(
            economizer.FlashLevelOutputPointOptions,
            WaterAnalogOutputPointOptions);
        // Pressure and temperature lists each start with "Not used". Pressure then takes the water
        // analog outputs, and temperature takes the economizer temperature outputs.
        economizer.FlashPressureOutputPointOptions.Clear();
        economizer.FlashPressureOutputPointOptions.Add(new PlantSystemPointOption(
            string.Empty,
            "Not used",
            "Pressure publication is disabled.",
            string.Empty));
        foreach (var option in WaterAnalogOutputPointOptions)
        {
            AddDistinct(economizer.FlashPressureOutputPointOptions, option);
        }
        economizer.FlashTemperatureOutputPointOptions.Clear();
        economizer.FlashTemperatureOutputPointOptions.Add(new PlantSystemPointOption(
            string.Empty,
            "Not used",
            "Temperature publication is disabled.",
            string.Empty));
        foreach (var option in EconomizerTemperatureOutputPointOptions)
        {
            AddDistinct(economizer.FlashTemperatureOutputPointOptions, option);
        }
        // Spare pressure and temperature points of every matched compressor are appended after the
        // shared options. Duplicates by Id are skipped.
        foreach (var compressor in compressors)
        {
            if (_compressorSparePressureOptions.TryGetValue(
                compressor.StableDeviceId,
                out List<PlantSystemPointOption>? pressureOptions))
            {
                foreach (var option in pressureOptions)
                {
                    AddDistinct(economizer.FlashPressureOutputPointOptions, option);
                }
            }
            if (_compressorSpareTemperatureOptions.TryGetValue(
                compressor.StableDeviceId,
                out List<PlantSystemPointOption>? temperatureOptions))
            {
                foreach (var option in temperatureOptions)
                {
                    AddDistinct(economizer.FlashTemperatureOutputPointOptions, option);
                }
            }
        }
        // Level publication is always forced on, and the level list has no "Not used" entry. So
        // EnsureValidPointSelection below is called with true, unlike the analog command call that passes false.
        economizer.PublishFlashLevelOutput = true;
        if (!economizer.SupportsAnalogValveCommand)
        {
            economizer.FlashValveCommandPointId = string.Empty;
        }
        else
        {
            EnsureValidPointSelection(
                economizer.FlashValveCommandPointOptions,
                economizer.FlashValveCommandPointId,
                value => economizer.FlashValveCommandPointId = value,
                false);
        }
        // The solenoid selection is validated only when the tank has a solenoid valve. Otherwise
        // the saved id is left untouched.
        if (economizer.HasSolenoidValve)
        {
            EnsureValidPointSelection(
                economizer.FlashSolenoidCommandPointOptions,
                economizer.FlashSolenoidCommandPointId,
                value => economizer.FlashSolenoidCommandPointId = value,
                true);
        }
        EnsureValidPointSelection(
            economizer.FlashLevelOutputPointOptions,
            economizer.FlashLevelOutputPointId,
            value => economizer.FlashLevelOutputPointId = value,
            true);
        // When publication is off the id is cleared, so no stale point stays bound. Temperature
        // below follows the same rule.
        if (economizer.PublishFlashPressureOutput)
        {
            EnsureValidPointSelection(
                economizer.FlashPressureOutputPointOptions,
                economizer.FlashPressureOutputPointId,
                value => economizer.FlashPressureOutputPointId = value,
                true);
        }
        else
        {
            economizer.FlashPressureOutputPointId = string.Empty;
        }
        if (economizer.PublishFlashTemperatureOutput)
        {
            EnsureValidPointSelection(
                economizer.FlashTemperatureOutputPointOptions,
                economizer.FlashTemperatureOutputPointId,
                value => economizer.FlashTemperatureOutputPointId = value,
                true);
        }
        else
        {
            economizer.FlashTemperatureOutputPointId = string.Empty;
        }

        // Deduplication is an ordinal Id comparison where the first entry wins. Because "Not used"
        // is added first, any later option with an empty Id is dropped. Each add scans the whole
        // target list.
        void AddDistinct(
            ICollection<PlantSystemPointOption> target,
            PlantSystemPointOption option)
        {
            if (target.All(existing => !string.Equals(
                    existing.Id,
                    option.Id,
                    StringComparison.Ordinal)))
            {
                target.Add(option);
            }
        }
        // These counts include the "Not used" entries in the solenoid, pressure and temperature
        // lists. For example, two distinct non-empty DO options report 3 DO commands.
        economizer.FlashPointConfigStatus =
            $"Mixed-compressor flash tank: {economizer.FlashValveCommandPointOptions.Count} IO AO/native stepper command(s), {economizer.FlashSolenoidCommandPointOptions.Count} DO command(s), {economizer.FlashLevelOutputPointOptions.Count} level AI(s), {economizer.FlashPressureOutputPointOptions.Count} pressure output(s), and {economizer.FlashTemperatureOutputPointOptions.Count} temperature output(s).";
    }

    private void ConfigureCondenserLevelPointOptions(PlantCondenserLevelConfigurationItem level)
    {
        // An empty id or either of two generic defaults is replaced with a circuit-specific id.
        // For example, circuit 1 side "A" gives "circuit-1a-condenser-outlet-liquid"; comparison
        // uses the lowercased side.
        if (string.IsNullOrWhiteSpace(level.DownstreamValveGroup.Id) ||
            string.Equals(
                level.DownstreamValveGroup.Id,
                "condenser-" + level.Side.ToLowerInvariant() + "-downstream",
                StringComparison.Ordinal) ||
            string.Equals(
                level.DownstreamValveGroup.Id,
                "circuit-" + level.Side.ToLowerInvariant() + "-liquid-route",
                StringComparison.Ordinal))
        {
            level.DownstreamValveGroup.Id =
                $"circuit-{level.CircuitNumber}{level.Side.ToLowerInvariant()}-condenser-outlet-liquid";
        }
        level.DownstreamValveGroup.DisplayName =
            $"Circuit {level.CircuitNumber} Side {level.Side} Condenser Outlet Liquid EXVs";
        Replace(
            level.LevelOutputPointOptions,
            WaterAnalogOutputPointOptions);
        // Every downstream valve shows a route selector built from all known destinations. A saved
        // destination not in that set is reset to "DirectEvaporator", so the selector always has a
        // valid value.
        foreach (var valve in level.DownstreamValveGroup.Valves)
        {
            valve.ShowRouteDestination = true;
            valve.RouteDestinationOptions.Clear();
            foreach (var destination in PlantLiquidLineRouteDestinations.All)
            {
                valve.RouteDestinationOptions.Add(
                    new PlantLiquidLineRouteOption(
                        destination,
                        PlantLiquidLineRouteDestinations.DisplayName(destination)));
            }
            if (!PlantLiquidLineRouteDestinations.All.Contains(
                valve.RouteDestination,
                StringComparer.Ordinal))
            {
                valve.RouteDestination = "DirectEvaporator";
            }
            valve.CommandPointOptions.Clear();
            valve.CommandPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "This physical condenser liquid-valve slot is disabled or unmapped.",
                string.Empty));
            // Condenser liquid valves offer only the economizer analog commands, with no
            // compressor stepper options. Deduplication works the same way as in the flash tank
            // method.
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                if (valve.CommandPointOptions.All(existing => !string.Equals(
                    existing.Id,
                    option.Id,
                    StringComparison.Ordinal)))
                {
                    valve.CommandPointOptions.Add(option);
                }
            }
            valve.FeedbackPointOptions.Clear();
            valve.FeedbackPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "Use simulated actuator response instead of physical position feedback.",
                string.Empty));
            foreach (var option in WaterAnalogOutputPointOptions)
            {
                if (valve.FeedbackPointOptions.All(existing => !string.Equals(
                    existing.Id,
                    option.Id,
                    StringComparison.Ordinal)))
                {
                    valve.FeedbackPointOptions.Add(option);
                }
            }
            // Unlike the flash tank valves, a blank saved id is also excluded here before a
            // synthetic "Saved condenser liquid-valve command" option is added.
            if (valve.Enabled &&
                !string.IsNullOrWhiteSpace(valve.CommandPointId) &&
                valve.CommandPointOptions.All(option => !string.Equals(
                    option.Id,
                    valve.CommandPointId,
                    StringComparison.Ordinal)))
            {
                valve.CommandPointOptions.Add(new PlantSystemPointOption(
                    valve.CommandPointId,
                    valve.DisplayName,
                    "Saved condenser liquid-valve command.",
                    string.Empty));
            }
            var matchedValve = valve.CommandPointOptions.FirstOrDefault(option =>
                string.Equals(option.Id, valve.CommandPointId, StringComparison.Ordinal));
            if (string.IsNullOrWhiteSpace(valve.PointConfigFunction) &&
                !string.IsNullOrWhiteSpace(matchedValve?.Function))
            {
                valve.PointConfigFunction = matchedValve.Function;
                valve.Provenance = "PointConfig function discovery";
            }
        }
        // A level that is not published keeps whatever id it has. A published level keeps its
        // selection when it matches a non-empty option Id.
        if (!level.PublishLevelOutput)
        {
            return;
        }
        if (level.LevelOutputPointOptions.Any(option =>
                string.Equals(option.Id, level.LevelOutputPointId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(option.Id)))
        {
            return;
        }
        // The expected token for circuit 2 side "B" is "refriglevel2b". Each option's Function is
        // stripped of non-alphanumerics and lowercased, so "Refrig Level 2B" matches. Without a
        // match, the first non-empty option Id is used, or empty when there is none.
        string expected = $"refriglevel{level.CircuitNumber}{level.Side}".ToLowerInvariant();
        var matched = level.LevelOutputPointOptions.FirstOrDefault(option =>
            new string(option.Function
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray())
                .Contains(expected, StringComparison.Ordinal));
        level.LevelOutputPointId = matched?.Id ??
            level.LevelOutputPointOptions.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty;
    }

    /// <summary>
    /// Readiness bindings are raised first, then every dependent option list is rebuilt from the
    /// current function set.
    /// </summary>
    private void OnPointConfigFunctionsChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(PointConfigReadinessText));
        OnPropertyChanged(nameof(PointConfigReadinessBrush));
        // With compressors in the editor, topology comes from the editor's unsaved state;
        // otherwise it comes from the topology service's current value.
        LoadWaterConfirmationPointOptions(
            PlantCompressors.Count > 0
                ? CreatePlantTopologyFromEditor()
                : _topologyService.Current);
        foreach (var compressor in PlantCompressors)
        {
            ConfigureCompressorStepperCommandOptions(compressor);
            ConfigureCompressorRefrigerantPathOptions(compressor);
        }
        // Flash tanks are configured after every compressor because they read per-compressor
        // stepper and spare options by StableDeviceId.
        foreach (var economizer in PlantCircuits.SelectMany(circuit => circuit.Economizers))
        {
            ConfigureFlashTankPointOptions(economizer);
        }
        // Evaporator options depend on whether the condenser is air cooled. Each circuit's
        // condenser levels are configured after its evaporator.
        foreach (var circuit in PlantCircuits)
        {
            ConfigureEvaporatorPointOptions(
                circuit,
                IsAirCooledCondenser);
            foreach (var level in circuit.CondenserLevels)
            {
                ConfigureCondenserLevelPointOptions(level);
            }
        }
    }
}
