/*
 * Builds the fixed set of six point definitions for one cooling tower device. Each point id comes
 * from the device id and a local id constant. The set is validated in the constructor, so an
 * invalid catalog throws there and the object is never created.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class CoolingTowerEquipmentPointCatalog
{
    /// <summary>
    /// Local ids are the same for every tower; SystemPointId.Create combines them with the device
    /// id to make each point's full id unique.
    /// </summary>
    public const string EnableCommand = "EnableCommand";
    public const string CapacityCommand = "CapacityCommand";
    public const string SpeedFeedback = "SpeedFeedback";
    public const string RunProof = "RunProof";
    public const string Alarm = "Alarm";
    public const string HeatRejection = "HeatRejection";

    public CoolingTowerEquipmentPointCatalog(SystemDeviceId deviceId)
    {
        // The wrapper keeps callers from replacing entries, and the list order is the order
        // written here.
        Definitions = Array.AsReadOnly([
            Point(deviceId, EnableCommand, "Enable Command", SystemPointCategory.Command, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.Command, "Native tower enable request."),
            Point(deviceId, CapacityCommand, "Speed Reference", SystemPointCategory.Command, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.Command, "Native 0-100 percent tower-bank speed reference."),
            Point(deviceId, SpeedFeedback, "Speed Feedback", SystemPointCategory.Analog, SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly, "Native fan-speed feedback in canonical percent."),
            Point(deviceId, RunProof, "Run Proof", SystemPointCategory.State, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Native cooling-tower running proof."),
            Point(deviceId, Alarm, "Alarm", SystemPointCategory.Protection, SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly, "Native common cooling-tower alarm."),
            Point(deviceId, HeatRejection, "Heat Rejection", SystemPointCategory.Capacity, SystemPointDataType.FloatingPoint, EngineeringUnits.Kilowatt, SystemPointAccess.ReadOnly, "Native or simulated heat rejection in canonical kW.")
        ]);
        SystemPointCatalogValidator.ValidateAndThrow(Definitions);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }

    /// <summary>
    /// deviceId is used twice: inside the point id and again as the point's own device field.
    /// </summary>
    private static SystemPointDefinition Point(
        SystemDeviceId deviceId,
        string localId,
        string displayName,
        SystemPointCategory category,
        SystemPointDataType dataType,
        EngineeringUnitDefinition unit,
        SystemPointAccess access,
        string description)
    {
        return new SystemPointDefinition(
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
}
