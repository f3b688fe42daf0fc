/*
 * Builds the five fixed endpoint definitions of one modulating valve device and validates them in
 * the constructor. Each definition's system point id is made from the device id and one of the
 * public local id constants, so different devices share local names but get distinct point ids.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Stable references to the equipment endpoints of one valve device.</summary>
public sealed class ModulatingValveEquipmentPointCatalog
{
    /// <summary>
    /// Combined with the device id into each point's system id, so renaming a constant changes that
    /// endpoint's id on every valve.
    /// </summary>
    public const string PositionCommand = "PositionCommand";
    public const string PositionFeedback = "PositionFeedback";
    public const string OpenProof = "OpenProof";
    public const string Alarm = "Alarm";
    public const string CalculatedEffect = "CalculatedEffect";

    public ModulatingValveEquipmentPointCatalog(SystemDeviceId deviceId)
    {
        // Wrapped read-only, so callers cannot change the list; the order is fixed, with the
        // command first and the four read-only points after it.
        Definitions = Array.AsReadOnly(new[]
        {
            Point(deviceId, PositionCommand, "Position Command", SystemPointCategory.Command, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.Command, "Canonical 0-100 percent position request."),
            Point(deviceId, PositionFeedback, "Position Feedback", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly, "Measured or simulated valve position."),
            Point(deviceId, OpenProof, "Open Proof", SystemPointCategory.State, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Optional native open proof."),
            Point(deviceId, Alarm, "Alarm", SystemPointCategory.Protection, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Optional native common alarm."),
            Point(deviceId, CalculatedEffect, "Calculated Effect", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly, "Bounded simulated flow, capacity, or relief effect.")
        });
        // Runs before the constructor returns, so a catalog exists only with definitions that
        // passed validation; a failing set throws from here.
        SystemPointCatalogValidator.ValidateAndThrow(Definitions);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }

    /// <summary>
    /// Builds the point id from the same device and local id it stores, so the id and those two
    /// fields cannot disagree.
    /// </summary>
    private static SystemPointDefinition Point(
        SystemDeviceId deviceId,
        string localId,
        string displayName,
        SystemPointCategory category,
        SystemPointDataType dataType,
        EngineeringUnitDefinition unit,
        SystemPointAccess access,
        string description) => new(
            SystemPointId.Create(deviceId, localId),
            deviceId,
            localId,
            displayName,
            category,
            dataType,
            unit,
            access,
            description);
}
