using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NCalc;

namespace TelteRex.Models;

/// <summary>
/// Simulation table for a single compressor state.
/// </summary>
public class StateSimulationTable
{
    /// <summary>
    /// SetTable overwrites this value, so a stored table's State always matches its dictionary key.
    /// </summary>
    [JsonPropertyName("state")]
    public CompressorState State { get; set; }

    /// <summary>
    /// Selects which axis GetValues interpolates along; any value other than TimeBasedInterpolation is
    /// treated as demand-based.
    /// </summary>
    [JsonPropertyName("lookupMode")]
    public LookupMode LookupMode { get; set; }

    [JsonPropertyName("origin")]
    public TableOrigin Origin { get; set; }

    /// <summary>
    /// Any order is accepted, because lookups sort the points on each call.
    /// </summary>
    [JsonPropertyName("dataPoints")]
    public List<StateDataPoint> DataPoints { get; set; } = new();

    [JsonPropertyName("faultEvents")]
    public List<FaultEventDefinition>? FaultEvents { get; set; }

    [JsonPropertyName("statusEvents")]
    public List<StatusEventDefinition>? StatusEvents { get; set; }

    [JsonPropertyName("vtCapacityStatusEvents")]
    public List<VtCapacityStatusEvent>? VtCapacityStatusEvents { get; set; }

    [JsonPropertyName("anchorSets")]
    public List<SyntheticAnchorSet>? AnchorSets { get; set; }

    [JsonPropertyName("metadata")]
    public StateTableMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Running state supports multiple stable operating regimes.
    /// </summary>
    [JsonPropertyName("regimes")]
    public List<RunningRegime>? Regimes { get; set; }

    /// <summary>
    /// Get interpolated values for a given demand and time.
    /// </summary>
    public Dictionary<string, double> GetValues(double demand, double timeInState)
    {
        // An empty table yields an empty dictionary rather than null, so callers can enumerate the
        // result without a null check.
        if (DataPoints.Count == 0)
        {
            return new Dictionary<string, double>();
        }

        if (DataPoints.Count == 1)
        {
            // A single point needs no interpolation; the point's own dictionary is returned, not a
            // copy, so changes by the caller alter the table.
            return DataPoints[0].Values;
        }

        // Only one axis drives the lookup: time-based tables ignore demand here and demand-based
        // tables ignore time.
        var (p1, p2) = LookupMode == LookupMode.TimeBasedInterpolation
            ? FindSurroundingPointsByTime(timeInState)
            : FindSurroundingPointsByDemand(demand);

        // With two or more points both finders always return a pair, so interpolation always has
        // two endpoints.
        return InterpolateValues(p1, p2, demand, timeInState);
    }

    public Dictionary<string, SimulatedValue> GetValuesWithMetadata(double demand, double timeInState)
    {
        var values = GetValues(demand, timeInState);
        var metadata = new Dictionary<string, SimulatedValue>();

        var method = LookupMode == LookupMode.TimeBasedInterpolation
            ? InterpolationMethod.TimeBased
            : InterpolationMethod.DemandBased;

        // The context reports only the axis actually used, formatted to one decimal place, for
        // example "Demand=42.5%".
        string lookupContext = LookupMode == LookupMode.TimeBasedInterpolation
            ? $"Time={timeInState:F1}s"
            : $"Demand={demand:F1}%";

        foreach (var kvp in values)
        {
            // Every value is tagged with the same method and lookup context, because the whole
            // table is looked up along one axis.
            metadata[kvp.Key] = new SimulatedValue(
                kvp.Value,
                ValueSource.StateTableLookup,
                method,
                lookupContext);
        }

        return metadata;
    }

    private (StateDataPoint P1, StateDataPoint P2) FindSurroundingPointsByTime(double timeInState)
    {
        // Points are sorted on every call, so DataPoints may be stored in any order. Equal
        // TimeInState values sort next to each other, and the first matching pair wins.
        var sorted = DataPoints.OrderBy(p => p.TimeInState).ToList();

        for (int i = 0; i < sorted.Count - 1; i++)
        {
            // Both bounds are inclusive, so a time exactly on a point matches the pair ending
            // there first. For example, points at 0, 5 and 10 with time 5 select (0, 5).
            if (timeInState >= sorted[i].TimeInState && timeInState <= sorted[i + 1].TimeInState)
            {
                return (sorted[i], sorted[i + 1]);
            }
        }

        // Before the first point, the first two points are returned and the clamp in
        // InterpolateValues pins the result to the first point's values.
        if (timeInState < sorted[0].TimeInState)
        {
            return (sorted[0], sorted[Math.Min(1, sorted.Count - 1)]);
        }

        // Past the last point, the last two points are returned and the factor clamps to 1, so the
        // output holds at the last point's values. This needs at least two points, which GetValues
        // guarantees.
        return (sorted[^2], sorted[^1]);
    }

    private (StateDataPoint P1, StateDataPoint P2) FindSurroundingPointsByDemand(double demand)
    {
        // Demand lookup mirrors the time lookup, with the same inclusive bounds and the same end
        // behaviour.
        var sorted = DataPoints.OrderBy(p => p.Demand).ToList();

        for (int i = 0; i < sorted.Count - 1; i++)
        {
            if (demand >= sorted[i].Demand && demand <= sorted[i + 1].Demand)
            {
                return (sorted[i], sorted[i + 1]);
            }
        }

        if (demand < sorted[0].Demand)
        {
            return (sorted[0], sorted[Math.Min(1, sorted.Count - 1)]);
        }

        return (sorted[^2], sorted[^1]);
    }

    private Dictionary<string, double> InterpolateValues(
        StateDataPoint p1,
        StateDataPoint p2,
        double demand,
        double timeInState)
    {
        var result = new Dictionary<string, double>();
        // A zero or negative span between the two points gives factor 0, which avoids dividing by
        // zero on duplicate keys and yields p1's values.
        var factor = LookupMode switch
        {
            LookupMode.TimeBasedInterpolation =>
                p2.TimeInState - p1.TimeInState > 0
                    ? (timeInState - p1.TimeInState) / (p2.TimeInState - p1.TimeInState)
                    : 0,
            _ =>
                p2.Demand - p1.Demand > 0
                    ? (demand - p1.Demand) / (p2.Demand - p1.Demand)
                    : 0
        };

        // Clamping makes out-of-range lookups hold the edge values instead of extrapolating. For
        // example, demand 120 on a pair at 40 and 80 gives a raw factor of 2, clamped to 1, which
        // yields the values at 80.
        factor = Math.Clamp(factor, 0, 1);

        // Keys from both points are kept, so a variable recorded at only one point still appears
        // in the output.
        var allKeys = p1.Values.Keys.Union(p2.Values.Keys);
        foreach (var key in allKeys)
        {
            if (p1.Values.TryGetValue(key, out var value1) &&
                p2.Values.TryGetValue(key, out var value2))
            {
                // Linear blend: with value1 = 10, value2 = 20 and factor 0.25, the result is 12.5.
                result[key] = value1 + (value2 - value1) * factor;
            }
            else
            {
                // A key present in only one point is passed through unblended from whichever point
                // has it.
                result[key] = p1.Values.TryGetValue(key, out var value1Only) ? value1Only : p2.Values[key];
            }
        }

        return result;
    }

    /// <summary>
    /// Add a new data point.
    /// </summary>
    public void AddDataPoint(StateDataPoint point)
    {
        DataPoints.Add(point);
        // The metadata count is only kept in step through this method; adding to DataPoints
        // directly leaves DataPointCount stale.
        Metadata.DataPointCount = DataPoints.Count;
    }
}

public class SyntheticAnchorSet
{
    [JsonPropertyName("variable")]
    public string Variable { get; set; } = string.Empty;

    [JsonPropertyName("anchors")]
    public List<SyntheticAnchorPoint> Anchors { get; set; } = new();
}

public class FaultEventDefinition
{
    [JsonPropertyName("timeInState")]
    public double TimeInState { get; set; }

    [JsonPropertyName("bitName")]
    public string BitName { get; set; } = string.Empty;

    [JsonPropertyName("bitValue")]
    public int BitValue { get; set; } = 1;
}

public class StatusEventDefinition
{
    [JsonPropertyName("bitNumber")]
    public int BitNumber { get; set; }

    [JsonPropertyName("bitName")]
    public string BitName { get; set; } = string.Empty;

    [JsonPropertyName("timeInState")]
    public double TimeInState { get; set; }

    [JsonPropertyName("demand")]
    public double Demand { get; set; }

    [JsonPropertyName("isOn")]
    public bool IsOn { get; set; } = true;
}

public class VtCapacityStatusEvent
{
    [JsonPropertyName("timeInState")]
    public double TimeInState { get; set; }

    [JsonPropertyName("demand")]
    public double Demand { get; set; }

    [JsonPropertyName("statusValue")]
    public int StatusValue { get; set; }
}

/// <summary>
/// Data point representing state values at a specific time/demand.
/// </summary>
public class StateDataPoint
{
    [JsonPropertyName("timeInState")]
    public double TimeInState { get; set; }

    [JsonPropertyName("demand")]
    public double Demand { get; set; }

    [JsonPropertyName("values")]
    public Dictionary<string, double> Values { get; set; } = new();

    [JsonPropertyName("timestamp")]
    public DateTime? Timestamp { get; set; }
}

/// <summary>
/// Metadata about a trained state table.
/// </summary>
public class StateTableMetadata
{
    [JsonPropertyName("trainingDate")]
    public DateTime? TrainingDate { get; set; }

    [JsonPropertyName("sourceCsvFiles")]
    public List<string> SourceCsvFiles { get; set; } = new();

    [JsonPropertyName("dataPointCount")]
    public int DataPointCount { get; set; }

    [JsonPropertyName("averageDuration")]
    public double AverageDuration { get; set; }

    /// <summary>
    /// A value tuple has public fields rather than properties, so System.Text.Json does not write
    /// Min and Max by default unless field inclusion is enabled.
    /// </summary>
    [JsonPropertyName("demandRange")]
    public (double Min, double Max) DemandRange { get; set; }

    [JsonPropertyName("sourceType")]
    public string SourceType { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// When true, discharge pressure and superheat are coupled during state-table lookup.
    /// When false (default), they are interpolated independently.
    /// </summary>
    [JsonPropertyName("coupleDischargeSuperheatDynamics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CoupleDischargeSuperheatDynamics { get; set; }
}

/// <summary>
/// Complete state simulation tables for all states.
/// </summary>
public class StateSimulationTableSet
{
    /// <summary>
    /// Tables indexed by state.
    /// </summary>
    [JsonPropertyName("tables")]
    public Dictionary<CompressorState, StateSimulationTable> Tables { get; set; } = new();

    /// <summary>
    /// State machine configuration.
    /// </summary>
    [JsonPropertyName("configuration")]
    public StateMachineConfig Configuration { get; set; } = new();

    /// <summary>
    /// Metadata about the table set.
    /// </summary>
    [JsonPropertyName("metadata")]
    public TableSetMetadata Metadata { get; set; } = new();

    /// <summary>
    /// Limit override values (LLA, HLA, etc.).
    /// </summary>
    [JsonPropertyName("limitOverrides")]
    public Dictionary<string, double>? LimitOverrides { get; set; }

    /// <summary>
    /// Startup register overrides read from Start_Data CSV files during training.
    /// Maps register number (Reg#) to Value1 for registers 10, 11, 12, 17, 18, 19, 20, 24, 25, 26.
    /// </summary>
    [JsonPropertyName("startupRegisterOverrides")]
    public Dictionary<int, double>? StartupRegisterOverrides { get; set; }

    /// <summary>
    /// Get table for a specific state.
    /// </summary>
    public StateSimulationTable? GetTable(CompressorState state)
    {
        // An absent state yields null rather than throwing, so callers must handle states that
        // have no trained table.
        return Tables.TryGetValue(state, out var table) ? table : null;
    }

    /// <summary>
    /// Set table for a specific state.
    /// </summary>
    public void SetTable(CompressorState state, StateSimulationTable table)
    {
        // The table's own State is overwritten to match its key, so GetTable(s).State always
        // equals s for tables stored this way.
        table.State = state;
        Tables[state] = table;
    }
}

/// <summary>
/// Metadata about a whole table set: the compressor it was trained for, its sources and the
/// per-state coverage that BehaviorTableMetadataService rebuilds from the tables.
/// </summary>
public class TableSetMetadata
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = string.Empty;

    [JsonPropertyName("compressorType")]
    public string CompressorType { get; set; } = string.Empty;

    [JsonPropertyName("compressorModel")]
    public string CompressorModel { get; set; } = string.Empty;

    [JsonPropertyName("series")]
    public string Series { get; set; } = string.Empty;

    [JsonPropertyName("model")]
    public string Model { get; set; } = string.Empty;

    [JsonPropertyName("refrigerant")]
    public string? Refrigerant { get; set; }

    [JsonPropertyName("liftMode")]
    public string LiftMode { get; set; } = string.Empty;

    [JsonPropertyName("behaviorKey")]
    public string BehaviorKey { get; set; } = string.Empty;

    [JsonPropertyName("trainingDate")]
    public DateTime? TrainingDate { get; set; }

    [JsonPropertyName("sourceFiles")]
    public List<string> SourceFiles { get; set; } = new();

    [JsonPropertyName("totalSourceFiles")]
    public int TotalSourceFiles { get; set; }

    [JsonPropertyName("totalDataPoints")]
    public int TotalDataPoints { get; set; }

    [JsonPropertyName("stateCoverage")]
    public Dictionary<CompressorState, int> StateCoverage { get; set; } = new();

    [JsonPropertyName("sourceTypeByState")]
    public Dictionary<CompressorState, string> SourceTypeByState { get; set; } = new();

    [JsonPropertyName("demandRangeCoverage")]
    public Dictionary<CompressorState, BehaviorTableDemandRangeCoverage> DemandRangeCoverage { get; set; } = new();

    [JsonPropertyName("stateCoverageDetails")]
    public Dictionary<CompressorState, BehaviorTableStateCoverage> StateCoverageDetails { get; set; } = new();

    [JsonPropertyName("validationStatus")]
    public string ValidationStatus { get; set; } = string.Empty;

    [JsonPropertyName("validationDate")]
    public DateTime? ValidationDate { get; set; }

    [JsonPropertyName("warnings")]
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Demand and time-in-state range covered by one state table; with no data points the ranges stay
/// zero.
/// </summary>
public class BehaviorTableDemandRangeCoverage
{
    [JsonPropertyName("dataPointCount")]
    public int DataPointCount { get; set; }

    [JsonPropertyName("demandMin")]
    public double DemandMin { get; set; }

    [JsonPropertyName("demandMax")]
    public double DemandMax { get; set; }

    [JsonPropertyName("timeMinSeconds")]
    public double TimeMinSeconds { get; set; }

    [JsonPropertyName("timeMaxSeconds")]
    public double TimeMaxSeconds { get; set; }
}

/// <summary>
/// Summary of one state table: how many points it holds, how it is looked up and where it came
/// from.
/// </summary>
public class BehaviorTableStateCoverage
{
    [JsonPropertyName("dataPointCount")]
    public int DataPointCount { get; set; }

    [JsonPropertyName("lookupMode")]
    public string LookupMode { get; set; } = string.Empty;

    [JsonPropertyName("origin")]
    public string Origin { get; set; } = string.Empty;

    [JsonPropertyName("sourceType")]
    public string SourceType { get; set; } = string.Empty;

    [JsonPropertyName("demandMin")]
    public double DemandMin { get; set; }

    [JsonPropertyName("demandMax")]
    public double DemandMax { get; set; }

    [JsonPropertyName("durationSeconds")]
    public double DurationSeconds { get; set; }
}

/// <summary>
/// One operating regime of the RUNNING table: the data points whose load index falls between
/// LoadIndexMin and LoadIndexMax. A regime without both bounds is never selected by load.
/// </summary>
public class RunningRegime
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("loadIndexMin")]
    public double? LoadIndexMin { get; set; }

    [JsonPropertyName("loadIndexMax")]
    public double? LoadIndexMax { get; set; }

    [JsonPropertyName("weight")]
    public double Weight { get; set; }

    [JsonPropertyName("pointIndexes")]
    public List<int> PointIndexes { get; set; } = new();
}

/// <summary>
/// A user-placed anchor of a synthetic curve; a fixed anchor is not moved by curve fitting.
/// </summary>
public class SyntheticAnchorPoint
{
    [JsonPropertyName("x")]
    public double X { get; set; }

    [JsonPropertyName("y")]
    public double Y { get; set; }

    [JsonPropertyName("isFixed")]
    public bool IsFixed { get; set; }
}
