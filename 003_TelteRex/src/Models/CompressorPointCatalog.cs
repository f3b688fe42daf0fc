using TelteRex.Services;

namespace TelteRex.Models;

/// <summary>
/// A monitored point. ModbusAddress stays null when the point has no register, and Thresholds stays
/// null when no alarm limits are defined.
/// </summary>
public sealed record CompressorPointDefinition(
    string RuntimeId,
    string DisplayName,
    string CompressorType,
    string EngineeringUnit,
    CompressorPointKind Kind,
    int? ModbusAddress = null,
    CompressorPointValueEncoding RegisterEncoding = CompressorPointValueEncoding.Raw,
    bool IsWritable = false,
    bool IsExternalModbusWritable = false,
    bool IsDerived = false,
    int ChartPriority = 0,
    int LoggingPriority = 0,
    string? Description = null,
    string? ChartVariableName = null,
    IReadOnlyList<CompressorPointThresholdDefinition>? Thresholds = null);

/// <summary>
/// A default limit given in imperial units. FaultManagerUsesCelsius marks limits that are compared
/// in Celsius.
/// </summary>
public sealed record CompressorPointThresholdDefinition(
    double DefaultImperialValue,
    CompressorPointThresholdKind Kind,
    ThresholdDirection Direction,
    string? AlertId = null,
    bool FaultManagerUsesCelsius = false);
