/*
 * Result and row types for checking an external controller's Modbus log against the simulator. The
 * result holds the acceptance state, integrity and trace flags, three-unit coverage, and counts of
 * units, errors, simulator rejections and acceptances, and missing requests. Its default text is
 * guidance shown before any log is attached. Each correlation item ties one error change to a
 * unit, channel, function code and simulator result, with optional request timing and address
 * range.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class PlantTestExternalControllerAcceptanceResult
{
    public PlantTestModbusAcceptanceState State { get; set; }
    public string Summary { get; set; } = "Attach an external controller log to evaluate Modbus field acceptance.";
    public string RecommendedAction { get; set; } = "Run the controller log before the Plant Test so cumulative counters have a baseline row.";
    public bool IntegrityValid { get; set; }
    public bool RequestTraceAvailable { get; set; }
    public bool ThreeUnitCoverage { get; set; }
    public int DetectedUnitCount { get; set; }
    public int ErrorEventCount { get; set; }
    public int SimulatorRejectionCount { get; set; }
    public int SimulatorAcceptedCount { get; set; }
    public int MissingRequestCount { get; set; }
}

public sealed class PlantTestExternalControllerCorrelationItem
{
    public System.DateTime TimestampUtc { get; set; }
    /// <summary>
    /// Used only for display and not serialized. ToLocalTime converts the UTC timestamp to the
    /// machine's time zone, which is then formatted as year-month-day hours:minutes:seconds with
    /// milliseconds.
    /// </summary>
    [JsonIgnore]
    public string LocalTime
    {
        get
        {
            var value = TimestampUtc;
            value = value.ToLocalTime();
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }
    }
    public int UnitId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public string ErrorChange { get; set; } = string.Empty;
    public string Classification { get; set; } = string.Empty;
    public string FunctionCode { get; set; } = string.Empty;
    public string SimulatorResult { get; set; } = string.Empty;
    public System.DateTime? RequestTimestampUtc { get; set; }
    /// <summary>
    /// Used only for display and not serialized. The three-section format rounds to whole
    /// milliseconds and adds an explicit sign, so 12.6 shows as "+13 ms" and -4 as "-4 ms". A value
    /// that rounds to zero, such as 0.3, falls to the third section and shows "0 ms". A missing
    /// offset shows a dash.
    /// </summary>
    [JsonIgnore]
    public string RequestOffset
    {
        get
        {
            return RequestOffsetMilliseconds.HasValue
                ? $"{RequestOffsetMilliseconds:+0;-0;0} ms"
                : "—";
        }
    }
    public double? RequestOffsetMilliseconds { get; set; }
    public int? StartingAddress { get; set; }
    public int? Quantity { get; set; }
    public string Explanation { get; set; } = string.Empty;
}
