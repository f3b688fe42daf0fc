/*
 * Builds the fixed set of five point definitions that a fan device exposes, each bound to the
 * device id passed in and checked by the catalog validator during construction. The string
 * constants serve as local ids, so callers can find a point in Definitions by the same names used
 * to build it.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class FanEquipmentPointCatalog
{
    /// <summary>
    /// Each constant is both a point's local id and, through SystemPointId.Create, part of its full
    /// id, so renaming one changes that point's id.
    /// </summary>
    public const string CapacityCommand = "CapacityCommand";
    public const string SpeedFeedback = "SpeedFeedback";
    public const string RunProof = "RunProof";
    public const string Alarm = "Alarm";
    public const string HeatRejection = "HeatRejection";

    public FanEquipmentPointCatalog(SystemDeviceId deviceId)
    {
        // The array is wrapped read-only, so the list cannot be altered through Definitions. The
        // Alarm point reuses its id as its display name.
        Definitions = Array.AsReadOnly(
        [
            Point(deviceId, CapacityCommand, "Capacity Command", SystemPointCategory.Command, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.Command, "Native fan-controller capacity request; the selected map family owns its register encoding."),
            Point(deviceId, SpeedFeedback, "Speed Feedback", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly, "Native fan-controller speed feedback in canonical percent."),
            Point(deviceId, RunProof, "Run Proof", SystemPointCategory.State, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Native running proof."),
            Point(deviceId, Alarm, Alarm, SystemPointCategory.Protection, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Native common alarm."),
            Point(deviceId, HeatRejection, "Heat Rejection", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint, EngineeringUnits.Kilowatt, SystemPointAccess.ReadOnly, "Native or simulated condenser heat-rejection measurement.")
        ]);
        // Validation runs before the constructor returns, so if it throws, no catalog object is
        // produced.
        SystemPointCatalogValidator.ValidateAndThrow(Definitions);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }
    private static SystemPointDefinition Point(SystemDeviceId deviceId, string localId, string displayName, SystemPointCategory category, SystemPointDataType dataType, EngineeringUnitDefinition unit, SystemPointAccess access, string description) =>
        new(SystemPointId.Create(deviceId, localId), deviceId, localId, displayName, category, dataType, unit, access, description);
}
