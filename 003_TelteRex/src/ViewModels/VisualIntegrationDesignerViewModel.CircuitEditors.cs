/*
 * Builds the pick lists of point options that the plant editors show, and repairs each item's
 * selected point ids so they match those lists. Circuits, compressor heat exchangers, compressor
 * refrigerant paths, evaporators and aggregates each get their own lists. The lists are filled
 * from the view model's shared option collections: economiser analog and digital commands, water
 * analog outputs and economiser temperature outputs. They also draw on per-compressor dictionaries
 * keyed by StableDeviceId. Most lists follow one pattern: clear the list, add a "Not used" entry
 * with an empty id, then append shared options and device options, deduplicated by ordinal Id. A
 * selection missing from its list is then either replaced by a default or kept by adding a
 * synthetic entry for it. The shared collections and dictionaries must already be filled before
 * these methods run, or the lists come out short.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Resizes PlantCircuits to exactly count items numbered 1 to count. Existing items with a
        /// matching Number are reused with their settings, and missing numbers get fresh items. For
        /// example, with circuits 1–3 and count 2, circuits 1 and 2 stay and 3 is dropped; with
        /// count 4, circuits 1–3 stay and 4 is new. A count of zero or less leaves the list empty.
        /// </summary>
        private void EnsurePlantCircuitEditors(int count)
        {
            // The snapshot is taken before Clear so reused items survive it; ToDictionary throws
            // if two circuits share a Number.
            var existing = PlantCircuits.ToDictionary(item => item.Number);
            PlantCircuits.Clear();
            for (var number = 1; number <= count; number++)
            {
                if (existing.TryGetValue(number, out var item))
                {
                    // Child items are re-stamped with the parent's number before their option
                    // lists are rebuilt, so the lists are built against the right circuit.
                    foreach (var economiser in item.Economizers)
                    {
                        economiser.CircuitNumber = number;
                        ConfigureFlashTankPointOptions(economiser);
                    }

                    foreach (var level in item.CondenserLevels)
                    {
                        level.CircuitNumber = number;
                        ConfigureCondenserLevelPointOptions(level);
                    }
                    // IsAirCooledCondenser is passed as allowAutoMap, so evaporator auto-mapping
                    // can only happen on air-cooled plants.
                    ConfigureEvaporatorPointOptions(item, IsAirCooledCondenser);

                    PlantCircuits.Add(item);
                    continue;
                }

                // A new circuit's Economizers and CondenserLevels come from the item itself and
                // get the same numbering and option setup as a reused circuit.
                var circuit = new PlantCircuitConfigurationItem
                {
                    Number = number
                };
                foreach (var economiser in circuit.Economizers)
                {
                    economiser.CircuitNumber = number;
                    ConfigureFlashTankPointOptions(economiser);
                }
                foreach (var level in circuit.CondenserLevels)
                {
                    level.CircuitNumber = number;
                    ConfigureCondenserLevelPointOptions(level);
                }
                ConfigureEvaporatorPointOptions(circuit, IsAirCooledCondenser);
                PlantCircuits.Add(circuit);
            }
        }

        /// <summary>
        /// Rebuilds the heat exchanger's four option lists (stepper command, solenoid command,
        /// pressure output, temperature output) and then corrects each selected id. The stepper
        /// list is the only one without a "Not used" entry.
        /// </summary>
        private void ConfigureCompressorStepperCommandOptions(PlantCompressorConfigurationItem compressor)
        {
            var heatExchanger = compressor.HeatExchanger;
            var options = heatExchanger.StepperCommandPointOptions;
            // The list object held by the heat exchanger is cleared and refilled, not replaced.
            options.Clear();
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                options.Add(option);
            }
            // Points belonging to this compressor, looked up by StableDeviceId, come after the
            // shared analog commands; an id already present (ordinal match) is skipped.
            if (_compressorStepperCommandOptions.TryGetValue(compressor.StableDeviceId, out var localOptions))
            {
                foreach (var option in localOptions)
                {
                    if (options.All(existing => !string.Equals(
                            existing.Id,
                            option.Id,
                            StringComparison.Ordinal)))
                    {
                        options.Add(option);
                    }
                }
            }

            // Runs only when the current stepper selection is not in the list. A blank selection
            // is also replaced here unless some option carries an empty id.
            if (options.All(option => !string.Equals(
                    option.Id,
                    heatExchanger.StepperCommandPointId,
                    StringComparison.Ordinal)))
            {
                // Models starting with "VT" (case-insensitive) prefer a device point ending
                // "/points/StagingTarget"; all others prefer "/points/Stepper2". For example,
                // model "vt10" with a local option "dev/points/StagingTarget" selects that option.
                var preferredLocalPoint = compressor.Model.StartsWith(
                        "VT",
                        StringComparison.OrdinalIgnoreCase)
                    ? "/points/StagingTarget"
                    : "/points/Stepper2";
                // Fallback order is the preferred local point, then the first option with a
                // non-blank id, then empty. localOptions is null when the compressor has no
                // dictionary entry, so the ?. skips straight to the fallback.
                heatExchanger.StepperCommandPointId =
                    localOptions?.FirstOrDefault(option => option.Id.EndsWith(
                        preferredLocalPoint,
                        StringComparison.Ordinal))?.Id
                    ?? options.FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id
                    ?? string.Empty;
            }

            // The solenoid list starts with an empty-id "Not used" entry, followed by the shared
            // digital commands as they are, without deduplication.
            var solenoidOptions = heatExchanger.SolenoidCommandPointOptions;
            solenoidOptions.Clear();
            solenoidOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "No solenoid command signal is selected.",
                string.Empty));
            foreach (var option in EconomizerDigitalCommandPointOptions)
            {
                solenoidOptions.Add(option);
            }
            // Without a solenoid valve the selection is cleared. With one, a blank selection
            // matches the "Not used" entry and stays blank; only an id absent from the list is
            // replaced by the first non-blank option.
            if (!heatExchanger.HasSolenoidValve)
            {
                heatExchanger.SolenoidCommandPointId = string.Empty;
            }
            else if (solenoidOptions.All(option => !string.Equals(
                    option.Id,
                    heatExchanger.SolenoidCommandPointId,
                    StringComparison.Ordinal)))
            {
                heatExchanger.SolenoidCommandPointId = solenoidOptions
                    .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id
                    ?? string.Empty;
            }

            // Pressure outputs are offered as "Not used", then the water analog outputs, then this
            // compressor's spare pressure points, each added only if its id is new.
            heatExchanger.PressureOutputPointOptions.Clear();
            heatExchanger.PressureOutputPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "No legacy pressure point is published; the canonical result remains available.",
                string.Empty));
            foreach (var option in WaterAnalogOutputPointOptions)
            {
                AddDistinct(heatExchanger.PressureOutputPointOptions, option);
            }
            if (_compressorSparePressureOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var sparePressureOptions))
            {
                foreach (var option in sparePressureOptions)
                {
                    AddDistinct(
                        heatExchanger.PressureOutputPointOptions,
                        option);
                }
            }

            // Temperature outputs follow the same order, using economiser temperature outputs and
            // this compressor's spare temperature points.
            heatExchanger.TemperatureOutputPointOptions.Clear();
            heatExchanger.TemperatureOutputPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "No legacy temperature point is published; the canonical result remains available.",
                string.Empty));
            foreach (var option in EconomizerTemperatureOutputPointOptions)
            {
                AddDistinct(heatExchanger.TemperatureOutputPointOptions, option);
            }
            if (_compressorSpareTemperatureOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var spareTemperatureOptions))
            {
                foreach (var option in spareTemperatureOptions)
                {
                    AddDistinct(
                        heatExchanger.TemperatureOutputPointOptions,
                        option);
                }
            }
            // Turning publishing off clears the pressure selection. When it is on, a blank
            // selection matches "Not used" and stays blank, so switching publishing on does not
            // auto-pick a point.
            if (!heatExchanger.PublishPressureOutput)
            {
                heatExchanger.PressureOutputPointId = string.Empty;
            }
            if (heatExchanger.PublishPressureOutput
                && heatExchanger.PressureOutputPointOptions.All(option => !string.Equals(
                    option.Id,
                    heatExchanger.PressureOutputPointId,
                    StringComparison.Ordinal)))
            {
                heatExchanger.PressureOutputPointId = heatExchanger
                    .PressureOutputPointOptions
                    .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id
                    ?? string.Empty;
            }
            if (!heatExchanger.PublishTemperatureOutput)
            {
                heatExchanger.TemperatureOutputPointId = string.Empty;
            }
            // With temperature publishing on, only an id absent from the list is replaced, by the
            // first non-blank option or else empty.
            if (heatExchanger.PublishTemperatureOutput
                && heatExchanger.TemperatureOutputPointOptions.All(option => !string.Equals(
                    option.Id,
                    heatExchanger.TemperatureOutputPointId,
                    StringComparison.Ordinal)))
            {
                heatExchanger.TemperatureOutputPointId = heatExchanger
                    .TemperatureOutputPointOptions
                    .FirstOrDefault(option => !string.IsNullOrWhiteSpace(option.Id))?.Id
                    ?? string.Empty;
            }

            // Appends the option only if no entry has the same Id (ordinal), so the first source
            // to supply an id wins. Because "Not used" already holds the empty id, any later
            // option with an empty id is dropped.
            void AddDistinct(ICollection<PlantSystemPointOption> target,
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
        }

        /// <summary>
        /// Sets up the direct-liquid and interstage valve groups, the staging valve, and the
        /// interstage solenoid, temperature source and pressure source for one compressor. Saved
        /// selections stay in their lists through EnsureSaved, and defaults are filled only for
        /// enabled features left blank.
        /// </summary>
        private void ConfigureCompressorRefrigerantPathOptions(
            PlantCompressorConfigurationItem compressor)
        {
            // A blank id or the generic "compressor-direct-liquid" becomes a numbered id;
            // compressor 2 gets "compressor-2-direct-liquid". An id that is already numbered is
            // left as it is, even if the compressor's Number has since changed.
            if (string.IsNullOrWhiteSpace(compressor.DirectLiquidValveGroup.Id)
                || string.Equals(
                    compressor.DirectLiquidValveGroup.Id,
                    "compressor-direct-liquid",
                    StringComparison.Ordinal))
            {
                compressor.DirectLiquidValveGroup.Id
                    = $"compressor-{compressor.Number}-direct-liquid";
            }
            // The interstage group gets the same treatment; compressor 2 gets
            // "compressor-2-interstage".
            if (string.IsNullOrWhiteSpace(compressor.Interstage.ModulatingValveGroup.Id)
                || string.Equals(
                    compressor.Interstage.ModulatingValveGroup.Id,
                    "compressor-interstage",
                    StringComparison.Ordinal))
            {
                compressor.Interstage.ModulatingValveGroup.Id
                    = $"compressor-{compressor.Number}-interstage";
            }

            // One deduplicated list feeds both valve groups: shared analog commands first, then
            // this compressor's stepper options.
            var analogOptions = new List<PlantSystemPointOption>();
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                AddDistinct(analogOptions, option);
            }
            if (_compressorStepperCommandOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var localOptions))
            {
                foreach (var option in localOptions)
                {
                    AddDistinct(analogOptions, option);
                }
            }

            ConfigureValveGroup(
                compressor.DirectLiquidValveGroup,
                analogOptions);
            ConfigureValveGroup(
                compressor.Interstage.ModulatingValveGroup,
                analogOptions);
            // Display names are overwritten on every call; "TT" models (case-insensitive) label
            // the interstage valve "Stepper Output 2".
            compressor.DirectLiquidValve.DisplayName = "Condenser → evaporator EXV";
            compressor.Interstage.ModulatingValve.DisplayName =
                compressor.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)
                    ? "Stepper Output 2"
                    : "Stepper Output";

            // Staging commands are "Not used", then the shared analog commands, then only those
            // device points ending "/points/Stepper1" or "/points/StagingTarget".
            var staging = compressor.StagingValve;
            staging.CommandLabel = "Staging valve open-position command";
            staging.CommandPointOptions.Clear();
            staging.CommandPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "The compressor-internal staging bypass is not commanded.",
                string.Empty));
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                AddDistinct(staging.CommandPointOptions, option);
            }
            if (_compressorStepperCommandOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var equipmentOptions))
            {
                foreach (var option in equipmentOptions.Where(option =>
                             option.Id.EndsWith(
                                 "/points/Stepper1",
                                 StringComparison.Ordinal)
                             || option.Id.EndsWith(
                                 "/points/StagingTarget",
                                 StringComparison.Ordinal)))
                {
                    AddDistinct(staging.CommandPointOptions, option);
                }
            }
            // EnsureSaved runs before the default is chosen, so a saved id missing from the
            // sources is still listed and kept.
            EnsureSaved(
                staging.CommandPointId,
                staging.CommandPointOptions,
                "Saved compressor staging-valve command");
            // Only an enabled staging valve with a blank command gets a default. It takes the
            // first device Stepper1 or StagingTarget point, then the first non-blank option, then
            // empty. equipmentOptions is null when the compressor has no entry.
            if (staging.Enabled && string.IsNullOrWhiteSpace(staging.CommandPointId))
            {
                staging.CommandPointId = equipmentOptions?.FirstOrDefault(option =>
                        option.Id.EndsWith("/points/Stepper1", StringComparison.Ordinal)
                        || option.Id.EndsWith("/points/StagingTarget", StringComparison.Ordinal))
                    ?.Id
                    ?? staging.CommandPointOptions.FirstOrDefault(option =>
                        !string.IsNullOrWhiteSpace(option.Id))?.Id
                    ?? string.Empty;
            }

            // The interstage solenoid list is "Not used" plus the shared digital commands. A blank
            // selection is never auto-filled.
            var interstage = compressor.Interstage;
            interstage.SolenoidCommandPointOptions.Clear();
            interstage.SolenoidCommandPointOptions.Add(new PlantSystemPointOption(
                string.Empty,
                "Not used",
                "No digital interstage valve is assigned.",
                string.Empty));
            foreach (var option in EconomizerDigitalCommandPointOptions)
            {
                AddDistinct(
                    interstage.SolenoidCommandPointOptions,
                    option);
            }
            EnsureSaved(
                interstage.SolenoidCommandPointId,
                interstage.SolenoidCommandPointOptions,
                "Saved interstage solenoid command");

            // The temperature source list has no "Not used" entry and holds only this compressor's
            // spare temperature points, so it is empty when the compressor has none.
            interstage.TemperatureSourcePointOptions.Clear();
            if (_compressorSpareTemperatureOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var temperatureOptions))
            {
                foreach (var option in temperatureOptions)
                {
                    AddDistinct(
                        interstage.TemperatureSourcePointOptions,
                        option);
                }
            }
            EnsureSaved(
                interstage.TemperatureSourcePointId,
                interstage.TemperatureSourcePointOptions,
                "Saved interstage temperature measurement");
            // When the source is enabled but blank, a point ending "/points/LeaveTemperature" is
            // preferred, then the first entry, then empty.
            if (interstage.UseTemperatureSource
                && string.IsNullOrWhiteSpace(interstage.TemperatureSourcePointId))
            {
                interstage.TemperatureSourcePointId =
                    interstage.TemperatureSourcePointOptions.FirstOrDefault(option =>
                        option.Id.EndsWith(
                            "/points/LeaveTemperature",
                            StringComparison.Ordinal))?.Id
                    ?? interstage.TemperatureSourcePointOptions.FirstOrDefault()?.Id
                    ?? string.Empty;
            }

            // The pressure source works the same way, built from spare pressure points with
            // "/points/DischargePressure" preferred.
            interstage.PressureSourcePointOptions.Clear();
            if (_compressorSparePressureOptions.TryGetValue(
                    compressor.StableDeviceId,
                    out var pressureOptions))
            {
                foreach (var option in pressureOptions)
                {
                    AddDistinct(
                        interstage.PressureSourcePointOptions,
                        option);
                }
            }
            EnsureSaved(
                interstage.PressureSourcePointId,
                interstage.PressureSourcePointOptions,
                "Saved interstage pressure measurement");
            if (interstage.UsePressureSource
                && string.IsNullOrWhiteSpace(interstage.PressureSourcePointId))
            {
                interstage.PressureSourcePointId =
                    interstage.PressureSourcePointOptions.FirstOrDefault(option =>
                        option.Id.EndsWith(
                            "/points/DischargePressure",
                            StringComparison.Ordinal))?.Id
                    ?? interstage.PressureSourcePointOptions.FirstOrDefault()?.Id
                    ?? string.Empty;
            }

            // For each valve in the group, builds a command list ("Not used" plus the given
            // commands) and a feedback list. In the feedback list, "Not used" means the simulated
            // actuator position is used, and the water analog outputs follow. Both saved
            // selections are kept in their lists.
            void ConfigureValveGroup(
                PlantValveGroupConfigurationItem group,
                IReadOnlyList<PlantSystemPointOption> availableCommands)
            {
                foreach (var valve in group.Valves)
                {
                    valve.CommandPointOptions.Clear();
                    valve.CommandPointOptions.Add(new PlantSystemPointOption(
                        string.Empty,
                        "Not used",
                        "This physical valve slot is disabled or unmapped.",
                        string.Empty));
                    foreach (var option in availableCommands)
                    {
                        AddDistinct(valve.CommandPointOptions, option);
                    }
                    valve.FeedbackPointOptions.Clear();
                    valve.FeedbackPointOptions.Add(new PlantSystemPointOption(
                        string.Empty,
                        "Not used",
                        "Use the simulated actuator position.",
                        string.Empty));
                    foreach (var option in WaterAnalogOutputPointOptions)
                    {
                        AddDistinct(valve.FeedbackPointOptions, option);
                    }
                    EnsureSaved(
                        valve.CommandPointId,
                        valve.CommandPointOptions,
                        "Saved physical valve command");
                    EnsureSaved(
                        valve.PositionFeedbackPointId,
                        valve.FeedbackPointOptions,
                        "Saved physical valve position feedback");
                }
            }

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

            // Adds a synthetic option whose Id and label are the saved id itself, with the given
            // detail, when the selection is non-blank and not already listed. The selection is
            // never changed, so a point that has left every source stays visible instead of
            // silently disappearing.
            void EnsureSaved(
                string selected,
                ICollection<PlantSystemPointOption> options,
                string detail)
            {
                if (string.IsNullOrWhiteSpace(selected)
                    || options.Any(option =>
                        string.Equals(option.Id, selected, StringComparison.Ordinal)))
                {
                    return;
                }
                options.Add(new PlantSystemPointOption(
                    selected,
                    selected,
                    detail,
                    string.Empty));
            }
        }

        /// <summary>
        /// Refills a circuit's EXV command list and refrigerant-level output list. When
        /// allowAutoMap is set, it can also switch on condenser level side A as an evaporator level
        /// monitor, wired to EXV commands and a level output found by function name.
        /// </summary>
        private void ConfigureEvaporatorPointOptions(PlantCircuitConfigurationItem circuit,
            bool allowAutoMap)
        {
            circuit.EvaporatorValveCommandPointOptions.Clear();
            circuit.EvaporatorValveCommandPointOptions.Add(new PlantSystemPointOption(
                string.Empty, "Not used", "No parallel EXV command is selected.",
                string.Empty));
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                circuit.EvaporatorValveCommandPointOptions.Add(option);
            }
            // The level output list has no "Not used" entry.
            circuit.EvaporatorLevelOutputPointOptions.Clear();
            foreach (var option in WaterAnalogOutputPointOptions)
            {
                circuit.EvaporatorLevelOutputPointOptions.Add(option);
            }

            // For example, circuit 1 looks for normalized function names starting with "exv1".
            var exvToken = $"exv{circuit.Number}";
            // Keeps the distinct ids in source order, at most two; both must be found for
            // auto-mapping to happen.
            var proposedExVs = EconomizerAnalogCommandPointOptions
                .Where(option => NormalizeFunctionName(option.Function)
                    .StartsWith(exvToken, StringComparison.Ordinal))
                .Select(option => option.Id)
                .Distinct(StringComparer.Ordinal)
                .Take(2)
                .ToArray();
            // A level output matches when its normalized function contains "refriglevel" or
            // "refrigerantlevel" and also contains the circuit number's digits, e.g. "2" for
            // circuit 2.
            var levelToken = circuit.Number.ToString(CultureInfo.InvariantCulture);
            var proposedLevel = WaterAnalogOutputPointOptions.FirstOrDefault(option =>
            {
                var normalized = NormalizeFunctionName(option.Function);
                return (normalized.Contains("refriglevel", StringComparison.Ordinal)
                        || normalized.Contains("refrigerantlevel", StringComparison.Ordinal))
                    && normalized.Contains(levelToken, StringComparison.Ordinal);
            });
            // Auto-mapping needs the evaporator level off, every condenser level disabled, two
            // EXVs and a level point. After it enables level A, later calls skip this block until
            // every level is disabled again.
            if (allowAutoMap && !circuit.EvaporatorLevelEnabled
                && circuit.CondenserLevels.All(level => !level.Enabled)
                && proposedExVs.Length >= 2 && proposedLevel is not null)
            {
                // First throws if the circuit has no side "A" level, and the Valves indexing needs
                // at least two downstream valves.
                var level = circuit.CondenserLevels.First(item => item.Side == "A");
                level.Enabled = true;
                level.MonitoringLocation = "Evaporator";
                level.PublishLevelOutput = true;
                level.LevelOutputPointId = proposedLevel.Id;
                for (var index = 0; index < proposedExVs.Length; index++)
                {
                    var valve = level.DownstreamValveGroup.Valves[index];
                    valve.Enabled = true;
                    valve.CommandPointId = proposedExVs[index];
                }
                // The level's option lists are rebuilt after the new ids are assigned, so those
                // ids appear in them.
                ConfigureCondenserLevelPointOptions(level);
            }

            // Adds a synthetic entry for a non-blank selection that is not listed, and leaves the
            // selection unchanged.
            void EnsureSaved(string selected, ICollection<PlantSystemPointOption> options,
                string detail)
            {
                if (string.IsNullOrWhiteSpace(selected) || options.Any(option => string.Equals(
                    option.Id, selected, StringComparison.Ordinal)))
                {
                    return;
                }
                options.Add(new PlantSystemPointOption(selected, selected, detail,
                    string.Empty));
            }
            // Saved EXV A and EXV B assignments stay listed even if they no longer come from the
            // shared analog commands.
            EnsureSaved(
                circuit.EvaporatorExvACommandPointId,
                circuit.EvaporatorValveCommandPointOptions,
                "Saved EXV A assignment");
            EnsureSaved(
                circuit.EvaporatorExvBCommandPointId,
                circuit.EvaporatorValveCommandPointOptions,
                "Saved EXV B assignment");
            EnsureSaved(
                circuit.EvaporatorLevelOutputPointId,
                circuit.EvaporatorLevelOutputPointOptions,
                "Saved refrigerant-level output");
        }

        /// <summary>
        /// Rebuilds an aggregate's cooling-compressor, speed and command lists and picks default
        /// command and speed points. It also moves an older setup, where the command point was a
        /// compressor's AnalogOutputRaw, over to the canonical energize command.
        /// </summary>
        private void ConfigureAggregateCommandOptions(
            PlantAggregateConfirmationConfigurationItem aggregate)
        {
            aggregate.CommandPointOptions.Clear();
            aggregate.CoolingCompressorOptions.Clear();
            aggregate.SpeedCommandPointOptions.Clear();
            // Only compressors whose model starts with "TT" (case-insensitive) are listed. Each
            // adds a cooling option whose id is its StableDeviceId, and a speed option
            // "<StableDeviceId>/points/AnalogOutputRaw".
            foreach (var compressor in PlantCompressors.Where(item =>
                item.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)))
            {
                aggregate.CoolingCompressorOptions.Add(new PlantSystemPointOption(
                    compressor.StableDeviceId,
                    $"Compressor {compressor.Number} — {compressor.Model}",
                    compressor.StableDeviceId,
                    string.Empty));
                aggregate.SpeedCommandPointOptions.Add(new PlantSystemPointOption(
                    $"{compressor.StableDeviceId}/points/AnalogOutputRaw",
                    $"TT Analog Output - Compressor {compressor.Number}",
                    "Manual mode: 40080 = 0. Output: 40081, 1:10 (500 = 50.0%).",
                    string.Empty));
            }
            // Canonical command and speed ids are derived from the aggregate's Id.
            var canonicalCommand =
                PlantSystemSignalIds.AggregateEnergizeCommand(aggregate.Id).Value;
            var canonicalSpeed =
                PlantSystemSignalIds.AggregateSpeedCommand(aggregate.Id).Value;
            // The speed list is built as TT raw outputs, then the canonical speed, then the shared
            // analog commands, with no "Not used" entry.
            aggregate.SpeedCommandPointOptions.Add(new PlantSystemPointOption(
                canonicalSpeed,
                "Canonical Output - Pump speed",
                "0–100% speed reference; assign an ADAM-6224 or other analog register in Protocol communication.",
                string.Empty));
            foreach (var option in EconomizerAnalogCommandPointOptions)
            {
                aggregate.SpeedCommandPointOptions.Add(option);
            }
            // For example, cooling enabled with command "dev/points/AnalogOutputRaw" and a blank
            // speed ends with speed "dev/points/AnalogOutputRaw" and command set to
            // canonicalCommand. An existing speed selection is not overwritten.
            if (aggregate.CompressorCoolingEnabled
                && aggregate.CommandPointId.EndsWith(
                    "/points/AnalogOutputRaw",
                    StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(aggregate.SpeedCommandPointId))
                {
                    aggregate.SpeedCommandPointId = aggregate.CommandPointId;
                }
                // Preserve the compressor-equipment analogue default already
                // saved with plants. A new choice is the canonical energize
                // signal, which an operator can then bind to an ADAM channel.
                aggregate.CommandPointId = canonicalCommand;
            }
            // A speed still blank after the migration defaults to the canonical speed, so the next
            // check never adds a blank entry.
            if (string.IsNullOrWhiteSpace(aggregate.SpeedCommandPointId))
            {
                aggregate.SpeedCommandPointId = canonicalSpeed;
            }
            // Uses ordinal string inequality; a saved speed id that is not listed gets a synthetic
            // "Saved speed assignment" entry.
            if (aggregate.SpeedCommandPointOptions.All(
                    option => option.Id != aggregate.SpeedCommandPointId))
            {
                aggregate.SpeedCommandPointOptions.Add(new PlantSystemPointOption(
                    aggregate.SpeedCommandPointId,
                    aggregate.SpeedCommandPointId,
                    "Saved speed assignment",
                    string.Empty));
            }
            // The command list has no "Not used" entry. It starts with the canonical energize
            // command, followed by the shared digital and then analog commands, deduplicated by
            // ordinal Id.
            aggregate.CommandPointOptions.Add(new PlantSystemPointOption(
                canonicalCommand,
                "Canonical energize command",
                $"{canonicalCommand} · map a Modbus coil now or after the aggregate is applied",
                string.Empty));
            foreach (var option in EconomizerDigitalCommandPointOptions
                         .Concat(EconomizerAnalogCommandPointOptions))
            {
                if (aggregate.CommandPointOptions.All(existing =>
                        !string.Equals(
                            existing.Id,
                            option.Id,
                            StringComparison.Ordinal)))
                {
                    aggregate.CommandPointOptions.Add(option);
                }
            }
            // A non-blank saved command that is not in the list is appended as "Saved command
            // assignment".
            if (!string.IsNullOrWhiteSpace(aggregate.CommandPointId)
                && aggregate.CommandPointOptions.All(existing =>
                    !string.Equals(
                        existing.Id,
                        aggregate.CommandPointId,
                        StringComparison.Ordinal)))
            {
                aggregate.CommandPointOptions.Add(new PlantSystemPointOption(
                    aggregate.CommandPointId,
                    aggregate.CommandPointId,
                    "Saved command assignment",
                    string.Empty));
            }
            // A blank command defaults to the canonical energize command. This runs after the
            // saved-entry check, so no blank synthetic option is ever added.
            if (string.IsNullOrWhiteSpace(aggregate.CommandPointId))
            {
                aggregate.CommandPointId = canonicalCommand;
            }
        }
    }
}
