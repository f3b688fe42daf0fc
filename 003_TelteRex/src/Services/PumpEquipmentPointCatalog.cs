/*
 * Builds the fixed set of six point definitions for one pump device. Each point is keyed by a
 * SystemPointId made from the device id and one of the local-id constants, and the finished list
 * is checked with SystemPointCatalogValidator inside the constructor. Two points allow Command
 * access and four are ReadOnly.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Canonical native point contract for one selected pump. Protocol maps choose only presentation and
/// encoding; the register bank owns the values and their cross-profile change counters.
/// </summary>
public sealed class PumpEquipmentPointCatalog
{
    /// <summary>
    /// These constants are the local ids passed to Point, so other code can refer to a pump point
    /// without repeating the string literal.
    /// </summary>
    public const string EnableCommand = "EnableCommand";
    public const string SpeedCommand = "SpeedCommand";
    public const string SpeedFeedback = "SpeedFeedback";
    public const string RunProof = "RunProof";
    public const string Alarm = "Alarm";
    public const string FlowFeedback = "FlowFeedback";

    public PumpEquipmentPointCatalog(SystemDeviceId deviceId)
    {
        // Array.AsReadOnly wraps the array, so callers of Definitions cannot replace elements in
        // it.
        Definitions = Array.AsReadOnly(new[]
        {
            Point(deviceId, EnableCommand, "Enable Command", SystemPointCategory.Command,
                SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.Command,
                "Native pump enable request; a selected map family owns its register encoding."),
            Point(deviceId, SpeedCommand, "Speed Command", SystemPointCategory.Command,
                SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.Command,
                "Native pump or drive speed request in canonical percent."),
            Point(deviceId, SpeedFeedback, "Speed Feedback", SystemPointCategory.Analog,
                SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly,
                "Native pump or drive speed feedback in canonical percent."),
            Point(deviceId, RunProof, "Run Proof", SystemPointCategory.State,
                SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly,
                "Native pump running proof."),
            Point(deviceId, Alarm, "Alarm", SystemPointCategory.Protection,
                SystemPointDataType.Boolean, EngineeringUnits.Boolean, SystemPointAccess.ReadOnly,
                "Native common pump or drive alarm."),
            Point(deviceId, FlowFeedback, "Flow Feedback", SystemPointCategory.Analog,
                SystemPointDataType.FloatingPoint, EngineeringUnits.Percent, SystemPointAccess.ReadOnly,
                "Optional native water-flow feedback as percent of configured full scale.")
        });
        // Validation runs only after Definitions is assigned, so the validator sees exactly the
        // list that callers will get.
        SystemPointCatalogValidator.ValidateAndThrow(Definitions);
    }

    public IReadOnlyList<SystemPointDefinition> Definitions { get; }

    /// <summary>
    /// The same localId builds both the SystemPointId and the definition's local id field, which
    /// keeps the two from disagreeing.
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
        => new(SystemPointId.Create(deviceId, localId), deviceId, localId, displayName, category, dataType,
            unit, access, description);
}
