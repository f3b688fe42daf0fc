namespace TelteRex.Models;

/// <summary>
/// System telemetry loaded from a CSV file: one data point per accepted row, with its offset in
/// seconds from the first row.
/// </summary>
public class SystemDataTable
{
    public SystemDataMetadata Metadata { get; set; } = new();

    public List<string> Columns { get; set; } = new();

    public List<SystemDataPoint> DataPoints { get; set; } = new();

    /// <summary>
    /// Value of a column at a time, interpolated linearly between the two rows around it. Times
    /// before the first row or after the last read that row. When only one of the two rows holds
    /// the column, its value is used; null means neither does.
    /// </summary>
    public double? GetValueAtTime(double timeSeconds, string column)
    {
        if (DataPoints.Count == 0)
            return null;
        if (timeSeconds <= DataPoints[0].TimeSeconds)
            return DataPoints[0].GetValue(column);
        if (timeSeconds >= DataPoints[^1].TimeSeconds)
            return DataPoints[^1].GetValue(column);

        // Rows are in time order, so a binary search finds the last row at or before the time.
        int low = 0, high = DataPoints.Count - 1;
        while (high - low > 1)
        {
            int middle = (low + high) / 2;
            if (DataPoints[middle].TimeSeconds <= timeSeconds) low = middle;
            else high = middle;
        }

        var before = DataPoints[low];
        var after = DataPoints[high];
        var first = before.GetValue(column);
        var second = after.GetValue(column);
        if (first is not double a || second is not double b)
            return first ?? second;
        double span = after.TimeSeconds - before.TimeSeconds;
        return span <= 0 ? a : a + (b - a) * (timeSeconds - before.TimeSeconds) / span;
    }
}

/// <summary>
/// One telemetry row. Cells that could not be read are not stored, so GetValue reports them as
/// missing rather than as zero.
/// </summary>
public class SystemDataPoint
{
    private readonly Dictionary<string, double> _values = new(StringComparer.OrdinalIgnoreCase);

    public DateTime Timestamp { get; set; }

    public double TimeSeconds { get; set; }

    public double? GetValue(string column) => _values.TryGetValue(column, out var value) ? value : null;

    public void SetValue(string column, double value) => _values[column] = value;
}

public class SystemDataMetadata
{
    public string Source { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public string CompressorModel { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Timestamp of the first accepted row; null until a row is read.
    /// </summary>
    public DateTime? RecordingDate { get; set; }

    public int RowCount { get; set; }

    public int ColumnCount { get; set; }

    public double SampleIntervalSeconds { get; set; }

    public double TotalDurationSeconds { get; set; }
}

/// <summary>
/// How a telemetry CSV is read. The timestamp column is found by a case-insensitive "contains"
/// match on the header; MaxRows null reads every row.
/// </summary>
public class SystemDataTableConfig
{
    public string TimestampColumn { get; set; } = "Date Time";

    public string TimestampFormat { get; set; } = "M/d/yyyy H:mm:ss";

    public int SkipRows { get; set; }

    public int? MaxRows { get; set; }

    public int CompressorNumber { get; set; }
}
