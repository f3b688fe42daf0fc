namespace TelteRex.Models;

/// <summary>
/// One compiled map row. SignalId stays default for a role-bound or constant row; SignalRole,
/// EquipmentPointRole, ValueSource and ConstantValue are optional so plain signal rows can omit
/// them.
/// </summary>
public sealed record ProtocolMapEntryDefinition(
    string Id,
    SystemSignalId SignalId,
    ProtocolProjectionFlow Flow,
    RawModbusTable Table,
    int RegisterOffset,
    RawRegisterValueType ValueType,
    RawByteOrder ByteOrder,
    RawWordOrder WordOrder,
    RawCodecConfiguration Codec,
    EngineeringUnitDefinition EngineeringUnit,
    ProtocolProjectionAccess Access,
    int Priority,
    bool Enabled,
    string? Description,
    string? SignalRole = null,
    string? EquipmentPointRole = null,
    ProtocolMapEntryValueSource ValueSource = ProtocolMapEntryValueSource.Target,
    double? ConstantValue = null);
