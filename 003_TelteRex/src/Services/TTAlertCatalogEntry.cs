/*
 * Describes one alert bit as an immutable record: its Modbus register and bit, display name, and
 * optional limit registers.
 */
namespace TelteRex.Services;

/// <summary>
/// Record equality compares every field, and any optional register that is not given stays null.
/// </summary>
public sealed record TTAlertCatalogEntry(
    string RegisterName,
    int ModbusAddress,
    int BitNumber,
    string DisplayName,
    string? AlertId,
    string ActualPoint,
    int? AlarmLimitRegister = null,
    int? FaultLimitRegister = null,
    int? StartupFactorRegister = null,
    int? StartupDelayRegister = null,
    string DefaultSource = "",
    bool IsReserved = false);
