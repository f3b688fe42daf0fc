/*
 * Rebuilds the designer's point-picker lists from the point registry snapshot and the optional
 * compressor topology. The loader first clears its lists, then sorts Modbus-bound IoModule points
 * into the water and economizer lists by data type, unit dimension and access. It also groups
 * selected compressor points per device into three dictionaries, dropping roles the compressor's
 * catalog profile lacks. Topology-derived stepper commands are added next, fallback entries fill
 * any list left empty, and "Not used" entries plus merged lists complete the pump-enable,
 * digital-output, pressure-relief and cooling-tower pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// A null topology means compressor models come only from the device records and no
    /// topology-derived command options are added.
    /// </summary>
    private void LoadWaterConfirmationPointOptions(ProjectPlantTopologyDefinition? compressorTopology = null)
    {
        WaterBooleanSourcePointOptions.Clear();
        WaterPumpEnablePointOptions.Clear();
        WaterDigitalOutputPointOptions.Clear();
        WaterAnalogOutputPointOptions.Clear();
        EconomizerAnalogCommandPointOptions.Clear();
        PressureReliefCommandPointOptions.Clear();
        EconomizerDigitalCommandPointOptions.Clear();
        EconomizerTemperatureOutputPointOptions.Clear();
        CoolingTowerAmbientPointOptions.Clear();
        ProtocolAdapterDeviceOptions.Clear();
        _compressorStepperCommandOptions.Clear();
        _compressorSparePressureOptions.Clear();
        _compressorSpareTemperatureOptions.Clear();
        // The fallback reuses the point id as its detail text.
        static void AddFallback(ICollection<PlantSystemPointOption> target, string id, string name)
        {
            target.Add(new PlantSystemPointOption(id, name, id));
        }

        // Without a registry, only topology-derived commands, fallback entries and the "Not used"
        // entries are produced.
        if (_pointRegistry is not null)
        {
            var snapshot = _pointRegistry.CreateSnapshot();
            var devices = snapshot.Devices.ToDictionary(item => item.Id);
            // Maps each non-blank stable device id to the model of the first compressor carrying
            // it. Keys are ordinal, so ids differing only in case stay separate.
            var compressorModelsByStableDeviceId = compressorTopology is null
                ? null
                : compressorTopology.Compressors
                    .Where(item => !string.IsNullOrWhiteSpace(item.StableDeviceId))
                    .GroupBy(item => item.StableDeviceId, StringComparer.Ordinal)
                    .ToDictionary(
                        group => group.Key,
                        group => group.First().Model,
                        StringComparer.Ordinal);
            // An empty map keeps the lookup below unconditional; every device then falls back to
            // its own Model.
            compressorModelsByStableDeviceId ??= new Dictionary<string, string>(StringComparer.Ordinal);
            // Compressors are left out of the adapter device list. Entries are ordered by display
            // name and show id, kind and connection as detail.
            foreach (var device in snapshot.Devices
                         .Where(item => !string.Equals(item.DeviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(item => item.DisplayName, StringComparer.Ordinal))
            {
                ProtocolAdapterDeviceOptions.Add(new PlantProtocolDeviceOption(
                    device.Id.Value,
                    device.DisplayName,
                    $"{device.Id.Value} · {device.DeviceKind} · {device.ConnectionId.Value}"));
            }

            // Keeps only points on IoModule devices that have a Modbus binding. Points whose
            // device is missing from the snapshot fail TryGetValue here, so the indexer below
            // cannot throw for them.
            foreach (var kvp in snapshot.Points
                         .Where(item => devices.TryGetValue(item.Definition.DeviceId, out var device)
                             && string.Equals(device.DeviceKind, "IoModule", StringComparison.OrdinalIgnoreCase))
                         .Where(item => _pointRegistry.TryGetModbusBinding(item.Definition.Id, out _))
                         .OrderBy(item => item.Definition.DeviceId.Value, StringComparer.Ordinal)
                         .ThenBy(item => item.Definition.DisplayName, StringComparer.Ordinal))
            {
                var point = kvp.Definition;
                var device = devices[point.DeviceId];
                // Without a function service the function is empty, and the display name omits it.
                var function = _pointConfigFunctions?.GetFunction(point) ?? string.Empty;
                var option = new PlantSystemPointOption(
                    point.Id.Value,
                    BuildIoPointDisplayName(point.DisplayName, function, device.DisplayName),
                    point.Id.Value + " · " + SystemPointDisplayFormatter.Humanize(point.Access.ToString()),
                    function);
                // One option instance can land in several lists. A Boolean ReadWrite point goes
                // into all four Boolean lists, a Command point into these three only, and an
                // IntegrationOutput point only into the digital output list.
                if (point.DataType == SystemPointDataType.Boolean
                    && point.Access is SystemPointAccess.Command or SystemPointAccess.ReadWrite)
                {
                    WaterBooleanSourcePointOptions.Add(option);
                    WaterPumpEnablePointOptions.Add(option);
                    EconomizerDigitalCommandPointOptions.Add(option);
                }

                if (point.DataType == SystemPointDataType.Boolean
                    && point.Access is SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput)
                {
                    WaterDigitalOutputPointOptions.Add(option);
                }

                // A point with no engineering unit fails all three dimension tests and joins no
                // analog or temperature list.
                if (point.EngineeringUnit?.Dimension == "Ratio"
                    && point.Access is SystemPointAccess.Command or SystemPointAccess.ReadWrite)
                {
                    EconomizerAnalogCommandPointOptions.Add(option);
                }

                if (point.EngineeringUnit?.Dimension == "Ratio"
                    && point.Access is SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput)
                {
                    WaterAnalogOutputPointOptions.Add(option);
                }

                if (point.EngineeringUnit?.Dimension == "Temperature"
                    && point.Access is SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput)
                {
                    EconomizerTemperatureOutputPointOptions.Add(option);
                }
            }

            // Selects compressor points by local role, ordered by device id and then role, so each
            // per-device list is sorted by role name.
            foreach (var key in snapshot.Points
                         .Where(item => devices.TryGetValue(item.Definition.DeviceId, out var device)
                             && string.Equals(device.DeviceKind, "Compressor", StringComparison.OrdinalIgnoreCase))
                         .Where(item => item.Definition.LocalPointId is
                             "Stepper1" or "Stepper2" or "StagingTarget"
                             or "SparePressure" or "DischargePressure"
                             or "LeaveTemperature" or "SpareTemperature" or "LiqTemperature" or "DischargeTemperature")
                         .OrderBy(item => item.Definition.DeviceId.Value, StringComparer.Ordinal)
                         .ThenBy(item => item.Definition.LocalPointId, StringComparer.Ordinal))
            {
                var point = key.Definition;
                var device = devices[point.DeviceId];
                // The topology model wins over the device record's model because topology stable
                // ids are matched against the device id value.
                var model = compressorModelsByStableDeviceId.TryGetValue(device.Id.Value, out var configuredModel)
                    ? configuredModel
                    : device.Model;
                // Skips roles absent from the model's catalog profile; unknown models keep every
                // role.
                if (!IsPointSupportedByCompressorModel(model, point.LocalPointId))
                {
                    continue;
                }

                Dictionary<string, List<PlantSystemPointOption>> target;
                string pointName;
                string detail;
                switch (point.LocalPointId)
                {
                    case "Stepper1" or "Stepper2" or "StagingTarget":
                        // Stepper roles also need a Ratio unit and Command or ReadWrite access;
                        // otherwise the point is skipped.
                        if (point.EngineeringUnit?.Dimension != "Ratio"
                            || point.Access is not (SystemPointAccess.Command or SystemPointAccess.ReadWrite))
                        {
                            continue;
                        }

                        target = _compressorStepperCommandOptions;
                        // Stepper2 falls to the last arm and uses the point's own display name.
                        pointName = point.LocalPointId switch
                        {
                            "StagingTarget" => "Compressor Staging Valve · " + device.DisplayName + " " + model,
                            "Stepper1" => "Compressor Staging Valve (Stepper Output 1) · " + device.DisplayName + " " + model,
                            _ => $"Compressor {point.DisplayName} · {device.DisplayName} {model}"
                        };
                        detail = point.Id.Value + " · native compressor stepper command";
                        break;

                    case "SparePressure" or "DischargePressure":
                        if (point.EngineeringUnit?.Dimension != "Pressure")
                        {
                            continue;
                        }

                        target = _compressorSparePressureOptions;
                        pointName = $"{point.DisplayName} · {device.DisplayName} {model}";
                        detail = point.Id.Value + " · engineering pressure";
                        break;

                    case "LeaveTemperature" or "SpareTemperature" or "DischargeTemperature":
                        if (point.EngineeringUnit?.Dimension != "Temperature")
                        {
                            continue;
                        }

                        target = _compressorSpareTemperatureOptions;
                        pointName = $"{point.DisplayName} · {device.DisplayName} {model}";
                        detail = point.Id.Value + " · engineering temperature";
                        break;

                    // LiqTemperature shares the temperature dictionary and differs only in its
                    // fixed name and detail text.
                    case "LiqTemperature":
                        if (point.EngineeringUnit?.Dimension != "Temperature")
                        {
                            continue;
                        }

                        target = _compressorSpareTemperatureOptions;
                        pointName = "TT Liquid Temperature · " + device.DisplayName + " " + model;
                        detail = point.Id.Value + " · TT liquid-temperature register";
                        break;

                    default:
                        continue;
                }

                // Each device's list is created when its first accepted point arrives.
                if (!target.TryGetValue(device.Id.Value, out var options))
                {
                    options = [];
                    target.Add(device.Id.Value, options);
                }

                options.Add(new PlantSystemPointOption(point.Id.Value, pointName, detail));
            }
        }

        // Runs after the registry pass so that its duplicate check sees points the registry
        // already supplied. Configured compressors that are absent from the snapshot still get
        // command options.
        EnsureConfiguredCompressorNativeCommandOptions(compressorTopology);

        // Each empty list gets a fixed default point so the picker is never empty.
        if (WaterBooleanSourcePointOptions.Count == 0)
        {
            AddFallback(WaterBooleanSourcePointOptions, "water-loop-io/points/DigitalOutput1", "DO-1 · I/O Module");
        }
        if (WaterPumpEnablePointOptions.Count == 0)
        {
            AddFallback(WaterPumpEnablePointOptions, "water-loop-io/points/DigitalOutput1", "DO-1 · I/O Module");
        }

        if (WaterDigitalOutputPointOptions.Count == 0)
        {
            AddFallback(WaterDigitalOutputPointOptions, "water-loop-io/points/DigitalInput2", "DI-2 · I/O Module");
            AddFallback(WaterDigitalOutputPointOptions, "water-loop-io/points/DigitalInput3", "DI-3 · I/O Module");
        }
        if (WaterAnalogOutputPointOptions.Count == 0)
        {
            AddFallback(WaterAnalogOutputPointOptions, "water-loop-io/points/AnalogInput1", "AI-1 · I/O Module");
        }
        if (EconomizerAnalogCommandPointOptions.Count == 0)
        {
            AddFallback(EconomizerAnalogCommandPointOptions, "water-loop-io/points/AnalogOutput1", "AO-1 · I/O Module");
        }
        if (EconomizerDigitalCommandPointOptions.Count == 0)
        {
            AddFallback(EconomizerDigitalCommandPointOptions, "water-loop-io/points/DigitalOutput1", "DO-1 · I/O Module");
        }
        if (EconomizerTemperatureOutputPointOptions.Count == 0)
        {
            AddFallback(EconomizerTemperatureOutputPointOptions, "water-loop-io/points/EnteringCondenserWaterTemperature", "TI-3 · I/O Module");
        }

        if (ProtocolAdapterDeviceOptions.Count == 0)
        {
            ProtocolAdapterDeviceOptions.Add(new PlantProtocolDeviceOption(
                "water-loop-io",
                "Water Loop I/O",
                "water-loop-io · I/O module"));
        }

        // The empty id marks "no selection". The same instance is shared by every list it is added
        // to.
        var notUsed = new PlantSystemPointOption(
            string.Empty,
            "Not used",
            "No signal selected.");

        // Built after the fallbacks, so this list holds "Not used" plus at least one temperature
        // option.
        CoolingTowerAmbientPointOptions.Add(notUsed);
        foreach (var option in EconomizerTemperatureOutputPointOptions)
        {
            CoolingTowerAmbientPointOptions.Add(option);
        }

        // Inserted at index 0 so "Not used" is the first entry.
        WaterPumpEnablePointOptions.Insert(0, notUsed);
        // Called directly with the unchanged index, because only the list behind it was rebuilt,
        // not the index itself. The label change is raised after that list has its final contents.
        OnModuleEnableSourceIndexChanged(ModuleEnableSourceIndex);
        OnPropertyChanged(nameof(DigitalEnableContactLabel));
        WaterDigitalOutputPointOptions.Insert(0, notUsed);
        // Starts with "Not used", then merges economizer analog commands and compressor stepper
        // commands. Any id already present is skipped.
        PressureReliefCommandPointOptions.Add(notUsed);
        foreach (var option in EconomizerAnalogCommandPointOptions)
        {
            if (PressureReliefCommandPointOptions.All(existing => !string.Equals(existing.Id, option.Id, StringComparison.Ordinal)))
            {
                PressureReliefCommandPointOptions.Add(option);
            }
        }

        // Includes the topology-derived commands added by
        // EnsureConfiguredCompressorNativeCommandOptions.
        foreach (var option in _compressorStepperCommandOptions.Values.SelectMany(items => items))
        {
            if (PressureReliefCommandPointOptions.All(existing => !string.Equals(existing.Id, option.Id, StringComparison.Ordinal)))
            {
                PressureReliefCommandPointOptions.Add(option);
            }
        }
    }

    private static string BuildIoPointDisplayName(string channel, string? function, string deviceName)
    {
        // Example: channel "DO-1", function " Pump " and device "Water I/O Module" give "DO-1 Pump
        // Water IO Module". A blank function gives "DO-1 Water IO Module". The replacement ignores
        // case, so "i/o" becomes "IO" too.
        var normalizedDevice = deviceName.Replace("I/O", "IO", StringComparison.OrdinalIgnoreCase);
        return string.IsNullOrWhiteSpace(function)
            ? channel + " " + normalizedDevice
            : $"{channel} {function.Trim()} {normalizedDevice}";
    }

    private static bool IsPointSupportedByCompressorModel(string? model, string localPointId)
    {
        var catalog = EquipmentProfileCatalog.Default;
        // Resolution can fail at two steps: mapping the model to a built-in reference, or loading
        // the profile for that reference.
        if (!catalog.TryResolveBuiltInReference(
                "Compressor",
                model,
                null,
                out var reference) ||
            !catalog.TryGet(reference, out var profile))
        {
            // The source snapshot contains compressor devices whose model IDs
            // are not part of the executable catalog.  Preserve the existing
            // full-role binding picker for those devices instead of silently
            // filtering all compressor-role options.
            return true;
        }

        // Role names are compared case-sensitively against the point's local id.
        return profile.PointRoles.Any(item =>
            string.Equals(item.Role, localPointId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Adds stepper command options implied by each configured compressor's model, whether or not
    /// the registry listed those points.
    /// </summary>
    private void EnsureConfiguredCompressorNativeCommandOptions(ProjectPlantTopologyDefinition? topology)
    {
        if (topology is null)
        {
            return;
        }

        // Compressors are processed in ascending Number order.
        foreach (var compressor in topology.Compressors.OrderBy(item => item.Number))
        {
            // A model starting with "VT" (case-insensitive) gets the single StagingTarget role. A
            // "TT" model gets Stepper1 and Stepper2, and any other model gets none.
            var commandRoles = compressor.Model.StartsWith("VT", StringComparison.OrdinalIgnoreCase)
                ? new[] { "StagingTarget" }
                : compressor.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "Stepper1", "Stepper2" }
                    : Array.Empty<string>();
            // Roles are filtered through the catalog profile; an unresolvable model keeps both of
            // its prefix roles.
            foreach (var commandRole in commandRoles.Where(role => IsPointSupportedByCompressorModel(compressor.Model, role)))
            {
                if (!_compressorStepperCommandOptions.TryGetValue(compressor.StableDeviceId, out var options))
                {
                    options = [];
                    _compressorStepperCommandOptions.Add(compressor.StableDeviceId, options);
                }

                // Builds the id in the stable-id "/points/" role form; stable id "c1" with
                // Stepper1 gives "c1/points/Stepper1". A point the registry pass already added
                // under that id is skipped by the check below.
                var pointId = compressor.StableDeviceId + "/points/" + commandRole;
                if (options.Any(option => string.Equals(option.Id, pointId, StringComparison.Ordinal)))
                {
                    continue;
                }

                // These names omit the device display name; they label the compressor by its
                // topology Number and model.
                var pointName = commandRole == "StagingTarget"
                    ? "Compressor Staging Valve"
                    : commandRole == "Stepper1"
                        ? "Compressor Stepper Output 1"
                        : "Compressor Stepper Output 2";
                options.Add(new PlantSystemPointOption(
                    pointId,
                    $"{pointName} · Compressor {compressor.Number} {compressor.Model}",
                    pointId + " · model-supported native command; available immediately after Live System sync"));
            }
        }
    }
}
