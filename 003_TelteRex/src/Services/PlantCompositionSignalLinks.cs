/*
 * Validates signal links between machines in a plant composition and tests whether a source output
 * can feed a target point, matching data type and unit. The validator throws InvalidDataException
 * at its first failed check.
 */
using System;
using System.IO;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

public static class PlantCompositionSignalLinks
{
    /// <summary>
    /// Both units must be present; the dimension test fails only when two units share an Id but
    /// differ in Dimension.
    /// </summary>
    public static bool Compatible(MachineSignalOutput source, SystemPointDefinition target)
        => source.Unit is not null && target.EngineeringUnit is not null && source.DataType == target.DataType && source.Unit.Id == target.EngineeringUnit.Id && source.Unit?.Dimension == target.EngineeringUnit?.Dimension;
    public static void ValidateStructure(PlantCompositionProject project)
    {
        // A null list or a null link fails here, so the later checks can read every link's fields.
        if (project.SignalLinks is null || project.SignalLinks.Any(l => l is null || string.IsNullOrWhiteSpace(l.Id) || string.IsNullOrWhiteSpace(l.SourceMachineId) || string.IsNullOrWhiteSpace(l.SourceOutputId) || string.IsNullOrWhiteSpace(l.TargetMachineId) || string.IsNullOrWhiteSpace(l.TargetInputId) || l.Timing != "PreviousPlantTick"))
            throw new InvalidDataException("Signal links need stable machine/point identities and PreviousPlantTick timing.");
        // Destinations are compared as (TargetMachineId, TargetInputId) pairs with ordinal string
        // equality, so two links writing (M1, In3) fail.
        if (project.SignalLinks.Select(l => l.Id).Distinct(StringComparer.Ordinal).Count() != project.SignalLinks.Count || project.SignalLinks.Select(l => (l.TargetMachineId, l.TargetInputId)).Distinct().Count() != project.SignalLinks.Count)
            throw new InvalidDataException("Each link needs a unique identity and each destination accepts only one signal writer.");
        var machines = project.Machines.Select(m => m.InstanceId).ToHashSet(StringComparer.Ordinal);
        // Machine ids match ordinally, so "Pump1" and "pump1" differ.
        if (project.SignalLinks.Any(l => l.SourceMachineId == l.TargetMachineId || !machines.Contains(l.SourceMachineId) || !machines.Contains(l.TargetMachineId)))
            throw new InvalidDataException("Select two different machines that belong to this plant.");
    }
}
