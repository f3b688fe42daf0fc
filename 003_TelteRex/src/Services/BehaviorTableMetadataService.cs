/*
 * Fills in and recomputes the metadata of a StateSimulationTableSet in place, so that its
 * collections are non-null and its per-state summaries match the tables' current data points.
 * EnsureMetadata first settles on a compressor identity and copies it onto the set metadata. It
 * tries the explicit argument first, then the table file's location, then the fields already
 * stored, and finally a generic TT/VT identity. It then rebuilds the source file list and walks
 * the tables in key order. For each table it rewrites the point count, source type and inherited
 * training date, and it fills the set-level coverage dictionaries and totals.
 */
using System.IO;
using TelteRex.Models;

namespace TelteRex.Services;

public static class BehaviorTableMetadataService
{
    /// <summary>
    /// Written only when the stored schema version is blank, so an existing value survives.
    /// </summary>
    public const string SchemaVersion = "1.0";
    /// <summary>
    /// Values that ResolveSourceType assigns; the one other value it keeps is "AutoTuned", carried
    /// over from the table.
    /// </summary>
    public const string SourceTypeUnknown = "Unknown";
    public const string SourceTypeFieldLog = "FieldLog";
    public const string SourceTypeEngineeringApproved = "EngineeringApproved";
    public const string SourceTypeMixed = "Mixed";
    public const string ValidationStatusUnvalidated = "Unvalidated";

    private const string BehaviorModelsDirectoryName = "BehaviorModels";
    private const string BehaviorTableFileName = "behavior-table.json";

    public static void EnsureMetadata(
        StateSimulationTableSet tableSet,
        string? tablePath = null,
        CompressorBehaviorIdentity? identity = null)
    {
        ArgumentNullException.ThrowIfNull(tableSet);

        tableSet.Metadata ??= new TableSetMetadata();
        tableSet.Tables ??= new();

        var metadata = tableSet.Metadata;
        metadata.SchemaVersion = string.IsNullOrWhiteSpace(metadata.SchemaVersion)
            ? SchemaVersion
            : metadata.SchemaVersion;

        // CreateGenericIdentity never returns null, so resolvedIdentity is always set. The path
        // and metadata steps return null when they recognise nothing, which passes the decision on
        // to the next step.
        var resolvedIdentity = identity
            ?? InferIdentityFromPath(tablePath)
            ?? InferIdentityFromMetadata(metadata)
            ?? CreateGenericIdentity(metadata.CompressorModel);

        ApplyIdentity(metadata, resolvedIdentity);
        metadata.SourceFiles ??= new();
        metadata.StateCoverage ??= new();
        metadata.SourceTypeByState ??= new();
        metadata.DemandRangeCoverage ??= new();
        metadata.StateCoverageDetails ??= new();
        metadata.Warnings ??= new();

        metadata.SourceFiles = CollectSourceFiles(tableSet);
        // Keeps the larger of the stored total and the fresh distinct count, so the total never
        // shrinks: a stored 12 with 9 distinct files stays 12.
        metadata.TotalSourceFiles = Math.Max(metadata.TotalSourceFiles, metadata.SourceFiles.Count);

        // These dictionaries are cleared and rebuilt from Tables, so a state removed from the set
        // leaves no stale entry.
        metadata.SourceTypeByState.Clear();
        metadata.DemandRangeCoverage.Clear();
        metadata.StateCoverageDetails.Clear();
        metadata.StateCoverage.Clear();
        var totalDataPoints = 0;

        // Sorting by key gives the coverage dictionaries a deterministic insertion order.
        foreach (var (state, table) in tableSet.Tables.OrderBy(kvp => kvp.Key))
        {
            table.DataPoints ??= new();
            table.Metadata ??= new();
            table.Metadata.SourceCsvFiles ??= new();
            var dataPointCount = table.DataPoints?.Count ?? 0;
            totalDataPoints += dataPointCount;
            table.Metadata.DataPointCount = dataPointCount;
            // Recomputed on every call from Origin and CSV provenance; only an existing
            // "AutoTuned" value is preserved.
            table.Metadata.SourceType = ResolveSourceType(table);
            // A table inherits the set's training date only when it has none of its own.
            if (!table.Metadata.TrainingDate.HasValue && metadata.TrainingDate.HasValue)
            {
                table.Metadata.TrainingDate = metadata.TrainingDate;
            }

            var rangeCoverage = BuildRangeCoverage(table);

            metadata.StateCoverage[state] = dataPointCount;
            metadata.SourceTypeByState[state] = table.Metadata.SourceType;
            metadata.DemandRangeCoverage[state] = rangeCoverage;
            // DurationSeconds is the longest TimeInState seen. For an empty table the demand and
            // time fields keep their defaults.
            metadata.StateCoverageDetails[state] = new BehaviorTableStateCoverage
            {
                DataPointCount = dataPointCount,
                LookupMode = table.LookupMode.ToString(),
                Origin = table.Origin.ToString(),
                SourceType = table.Metadata.SourceType,
                DemandMin = rangeCoverage.DemandMin,
                DemandMax = rangeCoverage.DemandMax,
                DurationSeconds = rangeCoverage.TimeMaxSeconds
            };
        }

        metadata.TotalDataPoints = totalDataPoints;

        // An existing status is never overwritten; only a blank one becomes Unvalidated.
        if (string.IsNullOrWhiteSpace(metadata.ValidationStatus))
        {
            metadata.ValidationStatus = ValidationStatusUnvalidated;
        }
    }

    public static CompressorBehaviorIdentity CreateGenericIdentity(string? compressorType)
    {
        // Any input other than "VT" (case-insensitive), including null, gives TT. For example,
        // "vt" produces type VT, series VT, model GENERIC_VT, refrigerant UNKNOWN and lift mode
        // Unknown.
        var type = string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase)
            ? "VT"
            : "TT";

        return new CompressorBehaviorIdentity(
            type,
            type,
            "GENERIC_" + type,
            "UNKNOWN",
            CompressorLiftMode.Unknown);
    }

    private static void ApplyIdentity(
        TableSetMetadata metadata,
        CompressorBehaviorIdentity identity)
    {
        metadata.CompressorType = identity.CompressorType;
        metadata.Series = identity.Series;
        metadata.Model = identity.Model;
        metadata.Refrigerant = identity.Refrigerant;
        metadata.LiftMode = identity.LiftMode.ToString();
        metadata.BehaviorKey = identity.BehaviorKey;
        // Generic identities store the bare type, such as "TT", in CompressorModel.
        // InferIdentityFromMetadata recognises that token on a later run and rebuilds the same
        // generic identity.
        metadata.CompressorModel = IsGenericIdentity(identity)
            ? identity.CompressorType
            : identity.Model;
    }

    private static CompressorBehaviorIdentity? InferIdentityFromMetadata(TableSetMetadata metadata)
    {
        // Full route: type and model are both present, so they are trimmed and uppercased, and the
        // series is resolved when it is absent.
        if (!string.IsNullOrWhiteSpace(metadata.CompressorType)
            && !string.IsNullOrWhiteSpace(metadata.Model))
        {
            var liftMode = ParseLiftMode(metadata.LiftMode);
            var series = string.IsNullOrWhiteSpace(metadata.Series)
                ? CompressorBehaviorIdentity.ResolveSeries(metadata.Model, metadata.CompressorType)
                : metadata.Series.Trim().ToUpperInvariant();

            return new CompressorBehaviorIdentity(
                metadata.CompressorType.Trim().ToUpperInvariant(),
                series,
                metadata.Model.Trim().ToUpperInvariant(),
                NormalizeRefrigerant(metadata.Refrigerant),
                liftMode);
        }

        // Fallback route: only CompressorModel is set. A bare TT or VT token means generic;
        // anything else is treated as a model, and its type is inferred from the prefix when none
        // is stored.
        if (!string.IsNullOrWhiteSpace(metadata.CompressorModel))
        {
            var token = metadata.CompressorModel.Trim();
            if (string.Equals(token, "TT", StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, "VT", StringComparison.OrdinalIgnoreCase))
            {
                return CreateGenericIdentity(token);
            }

            return CompressorBehaviorIdentity.Create(
                string.IsNullOrWhiteSpace(metadata.CompressorType)
                    ? InferCompressorTypeFromModel(token)
                    : metadata.CompressorType,
                token,
                NormalizeRefrigerant(metadata.Refrigerant),
                ParseLiftMode(metadata.LiftMode));
        }

        return null;
    }

    private static CompressorBehaviorIdentity? InferIdentityFromPath(string? tablePath)
    {
        if (string.IsNullOrWhiteSpace(tablePath))
            return null;

        var fileName = Path.GetFileName(tablePath);
        // Other file names are recognised only by prefix. For example,
        // "TrainedStateTables_VT_2.json" gives a generic VT identity.
        if (!string.Equals(fileName, BehaviorTableFileName, StringComparison.OrdinalIgnoreCase))
        {
            if (fileName.StartsWith("TrainedStateTables_VT", StringComparison.OrdinalIgnoreCase))
                return CreateGenericIdentity("VT");
            if (fileName.StartsWith("TrainedStateTables_TT", StringComparison.OrdinalIgnoreCase))
                return CreateGenericIdentity("TT");
            return null;
        }

        var root = Path.Combine(ConfigPaths.Dir, BehaviorModelsDirectoryName);
        var directory = Path.GetDirectoryName(tablePath);
        if (string.IsNullOrWhiteSpace(directory))
            return null;

        var relative = Path.GetRelativePath(root, directory);
        // A relative path that begins with ".." lies outside the BehaviorModels root, so the
        // folders carry no identity.
        if (relative.StartsWith("..", StringComparison.Ordinal))
            return null;

        // For BehaviorModels/TT/M100_R1_Standard/behavior-table.json the parts are ["TT",
        // "M100_R1_Standard"]. Only the first part (type) and the last part (id) are used; any
        // folders between them are ignored.
        var parts = relative
            .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !string.IsNullOrWhiteSpace(part) && part != ".")
            .ToArray();
        // A file directly in the root gives relative ".", which is filtered out and leaves
        // nothing.
        if (parts.Length == 0)
            return null;

        var type = parts[0].Trim().ToUpperInvariant();
        // A file directly under a type folder gets that type's generic identity, and any folder
        // name other than VT becomes TT.
        if (parts.Length == 1)
            return CreateGenericIdentity(type);

        var id = parts[^1].Trim();
        var pieces = id.Split('_', StringSplitOptions.RemoveEmptyEntries);

        if (pieces.Length >= 2)
        {
            // Two pieces default to Standard lift mode. A third piece that fails to parse gives
            // Unknown, so "M100_R1_Standard" becomes model M100, refrigerant R1 and lift mode
            // Standard.
            var liftMode = pieces.Length >= 3 ? ParseLiftMode(pieces[2]) : CompressorLiftMode.Standard;
            return CompressorBehaviorIdentity.Create(type, pieces[0], pieces[1], liftMode);
        }

        // A single piece containing a digit is taken as a model with unknown refrigerant. A piece
        // without digits is treated as a unit name.
        if (id.Any(char.IsDigit))
            return CompressorBehaviorIdentity.Create(type, id, "UNKNOWN", CompressorLiftMode.Unknown);

        // For example, a folder "scroll" gives series SCROLL and model GENERIC_SCROLL, which
        // IsGenericIdentity later treats as generic.
        var unit = id.ToUpperInvariant();
        return new CompressorBehaviorIdentity(
            type,
            unit,
            "GENERIC_" + unit,
            "UNKNOWN",
            CompressorLiftMode.Unknown);
    }

    private static List<string> CollectSourceFiles(StateSimulationTableSet tableSet)
    {
        // Paths are merged across all tables, with duplicates that differ only in case dropped,
        // and sorted case-insensitively.
        return tableSet.Tables.Values
            .SelectMany(table => table.Metadata?.SourceCsvFiles ?? new())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static BehaviorTableDemandRangeCoverage BuildRangeCoverage(StateSimulationTable table)
    {
        var points = table.DataPoints ?? new();
        var coverage = new BehaviorTableDemandRangeCoverage
        {
            DataPointCount = points.Count
        };

        // With no points, only the count is set and the min/max fields keep their defaults.
        if (points.Count == 0)
            return coverage;

        coverage.DemandMin = points.Min(point => point.Demand);
        coverage.DemandMax = points.Max(point => point.Demand);
        coverage.TimeMinSeconds = points.Min(point => point.TimeInState);
        coverage.TimeMaxSeconds = points.Max(point => point.TimeInState);

        return coverage;
    }

    private static string ResolveSourceType(StateSimulationTable table)
    {
        if (table.Metadata.SourceType == "AutoTuned")
            return "AutoTuned";

        var hasCsvProvenance = table.Metadata?.SourceCsvFiles?.Count > 0;
        // A CsvTrained table is FieldLog. A Synthetic table with CSV files is Mixed, and without
        // them EngineeringApproved. Any other origin is FieldLog when it has CSV files and Unknown
        // otherwise.
        return table.Origin switch
        {
            TableOrigin.CsvTrained => SourceTypeFieldLog,
            TableOrigin.Synthetic when hasCsvProvenance => SourceTypeMixed,
            TableOrigin.Synthetic => SourceTypeEngineeringApproved,
            _ when hasCsvProvenance => SourceTypeFieldLog,
            _ => SourceTypeUnknown
        };
    }

    private static CompressorLiftMode ParseLiftMode(string? value)
    {
        // Matching is case-insensitive. Null or unrecognised text gives Unknown rather than
        // throwing.
        return Enum.TryParse<CompressorLiftMode>(value, true, out var mode)
            ? mode
            : CompressorLiftMode.Unknown;
    }

    private static string NormalizeRefrigerant(string? value)
    {
        // A blank refrigerant becomes "UNKNOWN"; any other value is only trimmed, not uppercased.
        return string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim();
    }

    private static string InferCompressorTypeFromModel(string model)
    {
        var trimmed = model.Trim();
        // Only a "VT" prefix selects VT; every other model defaults to TT.
        return trimmed.ToUpperInvariant().StartsWith("VT", StringComparison.OrdinalIgnoreCase)
            ? "VT"
            : "TT";
    }

    private static bool IsGenericIdentity(CompressorBehaviorIdentity identity)
    {
        // An identity is generic when its model has the GENERIC_ prefix or simply repeats the
        // compressor type.
        return identity.Model.StartsWith("GENERIC_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(identity.Model, identity.CompressorType, StringComparison.OrdinalIgnoreCase);
    }
}
