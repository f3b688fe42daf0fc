namespace TelteRex.Services;

/// <summary>
/// Catalog entry: the status register bit raising an alert; null limit or startup registers mean
/// none.
/// </summary>
public sealed record TTAlertCatalogEntry(
    string RegisterName,
    int ModbusAddress,
    int BitNumber,
    string DisplayName,
    string AlertId,
    string ActualPoint,
    int? AlarmLimitRegister,
    int? FaultLimitRegister,
    int? StartupFactorRegister,
    int? StartupDelayRegister,
    string DefaultSource,
    bool IsReserved = false);
