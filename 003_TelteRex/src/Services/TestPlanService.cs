/*
 * Holds event data and settings classes for compressor access codes and selection, monitor layouts
 * and Modbus connections as plain mutable properties. System.Text.Json attributes control how the
 * access-code fields serialize. The technician properties always read as zero and are skipped when
 * writing, while a positive value read in updates the matching OEM field.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Services;

public sealed class CompressorWorkingConfigurationChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both arguments are optional, so a bare instance carries a null compressor number and a false
    /// count flag.
    /// </summary>
    public CompressorWorkingConfigurationChangedEventArgs(int? compressorNumber = null, bool compressorCountChanged = false)
    {
        CompressorNumber = compressorNumber;
        CompressorCountChanged = compressorCountChanged;
    }

    public int? CompressorNumber { get; }
    public bool CompressorCountChanged { get; }
}

public class CompressorAccessCodeSettings
{
    public int CompressorNumber { get; set; }

    /// <summary>
    /// These initial values remain when deserialized input omits the field.
    /// </summary>
    public int TtOemAccessCode { get; set; } = 62876;

    /// <summary>
    /// The getter is fixed at 0, so WhenWritingDefault always omits this property from output. On
    /// read, a positive value replaces TtOemAccessCode, except for one value that is mapped to the
    /// default code instead.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int TtTechnicianAccessCode
    {
        get => 0;
        set
        {
            if (value > 0)
            {
                TtOemAccessCode = value == 2222 ? 62876 : value;
            }
        }
    }

    /// <summary>
    /// Zero, negatives and one excluded value are ignored; any other value overwrites VtOemUserId.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int VtTechnicianUserId
    {
        get => 0;
        set
        {
            if (value > 0 && value != 63786)
            {
                VtOemUserId = value;
            }
        }
    }

    /// <summary>
    /// Follows the same pattern for VtOemAccessCode: non-positive input or the one excluded value
    /// leaves it unchanged.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int VtTechnicianAccessCode
    {
        get => 0;
        set
        {
            if (value > 0 && value != 50571)
            {
                VtOemAccessCode = value;
            }
        }
    }

    public int VtOemUserId { get; set; } = 30568;
    public int VtOemAccessCode { get; set; } = 56470;
}

/// <summary>
/// Strings and lists start empty rather than null, so a profile missing those fields can still be
/// read and iterated.
/// </summary>
public class MonitorLayoutProfileSettings
{
    public string Name { get; set; } = string.Empty;
    public string ScopeKind { get; set; } = string.Empty;
    public string ScopeValue { get; set; } = string.Empty;
    public string PresetKey { get; set; } = string.Empty;
    public string PresetLabel { get; set; } = string.Empty;
    public List<string> SelectedPointSuffixes { get; set; } = new();
    public List<int> SelectedCompressorNumbers { get; set; } = new();
    public List<string> AdditionalVisibleChannelIds { get; set; } = new();
    public bool IsOverlayMode { get; set; }
    public string ComparePointSuffix { get; set; } = string.Empty;
    public double TimeWindowSeconds { get; set; } = 60;
    public bool IsNormalized { get; set; }
    public DateTime SavedUtc { get; set; }
}

public class CompressorSelectionSettings
{
    public int CompressorNumber { get; set; }
    public string CompressorType { get; set; } = "TT";
    public string SelectedModel { get; set; } = string.Empty;
    public string SelectedRefrigerant { get; set; } = string.Empty;
    public string LiftMode { get; set; } = string.Empty;
    public double? ConfiguredVoltage { get; set; }
    public int? FrequencyHz { get; set; }
    public string BehaviorTableSourceMode { get; set; } = "SelectedModel";
    public DateTime SavedUtc { get; set; }
}

/// <summary>
/// Defaults to RTU at 19200 baud with 8 data bits, no parity and one stop bit; TcpPort stays 0
/// unless set.
/// </summary>
public class ModbusConnectionSettings
{
    public string ConnectionType { get; set; } = "Rtu";
    public string IpAddress { get; set; } = string.Empty;
    public int TcpPort { get; set; }
    public string SerialPortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 19200;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
    public DateTime SavedUtc { get; set; }
}
