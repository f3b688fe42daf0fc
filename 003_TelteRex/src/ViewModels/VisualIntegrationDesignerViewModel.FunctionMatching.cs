using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Determines whether a normalized function name refers to a flash tank or economizer.
    /// </summary>
    internal static bool IsFlashTankFunction(string function)
    {
        // Ordinal checks expect input already passed through NormalizeFunctionName, so "Flash
        // Tank" must first become "flashtank".
        return function.Contains("fte", StringComparison.Ordinal) ||
            function.Contains("flashtank", StringComparison.Ordinal) ||
            function.Contains("economizer", StringComparison.Ordinal);
    }

    /// <summary>
    /// Determines whether a normalized function name refers to a level point.
    /// </summary>
    internal static bool IsLevelFunction(string function)
    {
        return function.Contains("level", StringComparison.Ordinal);
    }

    /// <summary>
    /// Determines whether a normalized function name refers to an expansion valve or valve.
    /// </summary>
    internal static bool IsValveFunction(string function)
    {
        return function.Contains("exv", StringComparison.Ordinal) ||
            function.Contains("valve", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only letters and digits of a function name, in lower case.
    /// </summary>
    internal static string NormalizeFunctionName(string value)
    {
        // Char.IsLetterOrDigit keeps non-ASCII letters and digits too; an input with none gives an
        // empty string.
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Determines whether a normalized function name belongs to the given circuit and side.
    /// </summary>
    internal static bool MatchesCircuitSide(string function, int circuit, string normalizedSide)
    {
        // The side-suffixed form matches names like "2suction" that carry no circuit prefix;
        // "c{circuit}" also matches any longer number starting with the same digits, so circuit 1
        // matches "c12".
        bool matchesCircuit = function.Contains($"circuit{circuit}", StringComparison.Ordinal) ||
            function.Contains($"c{circuit}", StringComparison.Ordinal) ||
            function.Contains($"{circuit}{normalizedSide}", StringComparison.Ordinal);
        if (!matchesCircuit)
        {
            return false;
        }

        // A "circuit{circuit}" match is accepted without the side, so such a name matches every
        // side of that circuit.
        return function.Contains(normalizedSide, StringComparison.Ordinal) ||
            function.Contains($"circuit{circuit}", StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only letters and digits of a matching key, in lower case.
    /// </summary>
    internal static string NormalizeMatchKey(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Adds a point option unless an option with the same id is already present.
    /// </summary>
    internal static void AddPointOptionIfMissing(ICollection<PlantSystemPointOption> target, PlantSystemPointOption option)
    {
        // Ids compare ordinally and case-sensitively, so "A1" and "a1" are both kept; the scan is
        // linear in the target size.
        if (target.All(existing => !string.Equals(existing.Id, option.Id, StringComparison.Ordinal)))
        {
            target.Add(option);
        }
    }

    /// <summary>
    /// Replaces a selection that is no longer offered with the first available option.
    /// </summary>
    internal static void EnsureValidPointSelection(
        IReadOnlyList<PlantSystemPointOption> options,
        string selected,
        Action<string> assign,
        bool requireNonEmpty = false)
    {
        // With requireNonEmpty, a blank id never counts as a valid selection even when it is
        // offered.
        if (options.Any(option =>
            string.Equals(option.Id, selected, StringComparison.Ordinal) &&
            (!requireNonEmpty || !string.IsNullOrWhiteSpace(option.Id))))
        {
            return;
        }

        // If no option qualifies, including an empty list, the selection is set to an empty string
        // rather than left unchanged.
        assign(options.FirstOrDefault(option => !requireNonEmpty || !string.IsNullOrWhiteSpace(option.Id))?.Id ?? string.Empty);
    }

    /// <summary>
    /// Creates the project definition of one configured compressor.
    /// </summary>
    private ProjectPlantCompressorDefinition CreateCompressorDefinition(PlantCompressorConfigurationItem item)
    {
        // For a water-cooled condenser the slot comes from the interstage source, falling back to
        // the main liquid path when that source maps to "None"; otherwise only a flash tank
        // assignment is kept, any other assignment becomes "None".
        return new ProjectPlantCompressorDefinition
        {
            InjectionResponse = item.InjectionResponse.Copy(),
            Number = item.Number,
            StableDeviceId = item.StableDeviceId,
            Model = item.Model,
            Refrigerant = item.Refrigerant,
            BehaviorMode = item.BehaviorMode,
            CircuitNumber = item.CircuitNumber,
            MainLiquidPath = item.MainLiquidPath,
            DirectLiquidValveGroup = CreateValveGroupDefinition(item.DirectLiquidValveGroup),
            MainLiquidDesignMassFlowKgPerSecond = item.MainLiquidDesignMassFlowKgPerSecond,
            InterstageConnection = CreateCompressorInterstageDefinition(item.Interstage),
            StagingValve = CreateCompressorStagingValveDefinition(item.StagingValve),
            EconomizerSlot = SelectedCondenserType == PlantCondenserType.WaterCooled
                ? PlantInterstageSourceTypes.Slot(item.Interstage.Source) != "None"
                    ? PlantInterstageSourceTypes.Slot(item.Interstage.Source)
                    : PlantMainLiquidPathTypes.Slot(item.MainLiquidPath)
                : IsFlashTankAssignment(item.EconomizerAssignment)
                    ? item.EconomizerAssignment
                    : "None",
            HeatExchangerEconomizer = item.EconomizerAssignment == "HeatExchanger"
                ? CreateCompressorHeatExchangerDefinition(item.HeatExchanger)
                : null
        };
    }

    /// <summary>
    /// Finds a logic view item by id in the given item or its descendants.
    /// </summary>
    internal static PlantLogicViewItem? FindLogicViewItem(PlantLogicViewItem item, string id)
    {
        // Depth-first, parent before children; the first match in child order wins when ids
        // repeat.
        if (string.Equals(item.Id, id, StringComparison.Ordinal))
        {
            return item;
        }

        foreach (PlantLogicViewItem child in item.Children)
        {
            // Recursion depth equals tree depth, so a very deep tree can overflow the stack.
            PlantLogicViewItem? match = FindLogicViewItem(child, id);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }
}
