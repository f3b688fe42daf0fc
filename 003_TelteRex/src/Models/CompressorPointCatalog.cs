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
    IReadOnlyList<CompressorPointThresholdDefinition>? Thresholds = null)
{
    /// <summary>
    /// The TT catalog's form: a point editable while a client is connected is one the external
    /// Modbus side writes, the server binding is its chart-era name, and the notes are its
    /// description. The alarm and fault percentages are accepted and not kept.
    /// </summary>
    public CompressorPointDefinition(string runtimeId, string displayName, string compressorType, string engineeringUnit,
        CompressorPointKind kind, int? modbusAddress = null, CompressorPointValueEncoding registerEncoding = CompressorPointValueEncoding.Raw,
        bool isWritable = false, bool isEditableWhenConnected = false, bool isDerived = false, double alarmPercent = 0,
        double faultPercent = 0, string? serverBinding = null, string? notes = null,
        IReadOnlyList<CompressorPointThresholdDefinition>? thresholds = null)
        : this(runtimeId, displayName, compressorType, engineeringUnit, kind, modbusAddress, registerEncoding, isWritable,
            isEditableWhenConnected, isDerived, Description: notes, ChartVariableName: serverBinding, Thresholds: thresholds)
    {
    }
}

/// <summary>
/// A default limit given in imperial units. FaultManagerUsesCelsius marks limits that are compared
/// in Celsius.
/// </summary>
public sealed record CompressorPointThresholdDefinition(
    double DefaultImperialValue,
    CompressorPointThresholdKind Kind,
    ThresholdDirection Direction,
    string? AlertId = null,
    bool FaultManagerUsesCelsius = false,
    bool IsPowerDependent = false);
