/*
 * Immutable link from a system signal to a register range on an endpoint, with derived display
 * address and target values.
 */
namespace TelteRex.Models;

public sealed record ProtocolProjectionRuntimeLink(
    string ProjectionId,
    SystemSignalId SignalId,
    ProtocolEndpointId EndpointId,
    ProtocolProjectionFlow Flow,
    RawModbusTable Table,
    int RegisterOffset,
    int WordCount,
    int Priority,
    SystemPointId? EquipmentPointId = null)
{
    /// <summary>
    /// One-based display address per table; for example, holding offset 5 gives 40006. Unlisted
    /// tables fall back to the raw offset.
    /// </summary>
    public int DisplayAddress =>
        Table switch
        {
            RawModbusTable.HoldingRegister => 40001 + RegisterOffset,
            RawModbusTable.InputRegister => 30001 + RegisterOffset,
            RawModbusTable.Coil => 1 + RegisterOffset,
            _ => RegisterOffset
        };

    /// <summary>
    /// The equipment point id is used when present; otherwise the signal id is the target.
    /// </summary>
    public string TargetId => EquipmentPointId?.Value ?? SignalId.Value;

    public bool TargetsEquipmentPoint => EquipmentPointId.HasValue;
}
