/*
 * Supplies helpers that test whether a channel belongs to the active context, build numbered
 * overview modules, turn entered design-flow text back into stored units, and read optional values
 * from a dictionary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Writes indented JSON, reads property names case-insensitively, and stores enums as their
    /// names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions CompressorJsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    private bool IsChannelOutsideActiveContext(AssemblyChannelIndicator c)
    {
        // A channel is inside the context only when the two activation ids match; a missing target
        // and a missing context both give null, which counts as a match.
        return c.Target?.ActivationId != ActiveContext?.ActivationId;
    }
    private void OperatingStatus_PropertyChanged(object? sender, EventArgs e) { RefreshChannelActivity(); }

    private TelteRex.Models.OverviewModuleDefinition CreateOverviewModule(TelteRex.Services.PlantMachineLogicRuntime machine, int index)
    {
        // The label is one-based: index 0 gives "M1". The instance id must have an entry in the
        // presentation packages.
        return new TelteRex.Models.OverviewModuleDefinition(machine.InstanceId, $"M{index + 1}", machine.Name, _presentationPackages[machine.InstanceId].SystemDesign?.Basis.CoolingCapacityKw);
    }

    private double ParseDesignFlow(string value, double density, double? original)
    {
        // If the text still equals the formatted original, the exact original is returned, so no
        // rounding is lost.
        if (original.HasValue && value == Number(ShowFlow(original.Value, density)))
        {
            return original.Value;
        }
        var flow = ParseDesign(value, "flow");
        if (!DesignUseUsUnits)
        {
            return flow;
        }
        // For example, an entry of 100 with density 1000 gives 100 × 1000 × 6.30901964e-05 ≈
        // 6.309.
        return flow * density * 6.30901964e-05;
    }

    internal static double? LookupValue(Dictionary<string, double>? values, string id)
    {
        // A null dictionary and a missing key both give null instead of throwing.
        if (values is null || !values.TryGetValue(id, out var value))
        {
            return null;
        }
        return value;
    }
}
