/*
 * Builds one merged CSV per candidate role from slices of each candidate's source log.
 * SaveRoleFiles groups candidates by Role, and LoadCandidateRows reads each candidate's row range,
 * keeping the first timestamp-like column plus that candidate's compressor columns renamed to the
 * "-1" suffix. SaveRoleFile joins the tables' headers and collapses the rows into bins: by rounded
 * demand for the "Table" role, otherwise by percent of progress through each table. Each bin
 * becomes one output row holding the median of its numeric values or its most common text, stamped
 * with a synthetic time one second after the previous row.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace TelteRex.ViewModels;

internal static class BehaviorLogCandidateCompositeExporter
{
    /// <summary>
    /// Base for the output time column: bin n gets this value plus n seconds, so source timestamps
    /// are replaced by an evenly spaced sequence.
    /// </summary>
    private static readonly DateTime SyntheticStartTime = new(2026, 1, 1, 0, 0, 0);

    public static IReadOnlyList<string> SaveRoleFiles(
        IReadOnlyList<BehaviorLogCandidateVm> candidates,
        string outputFolder,
        string compressorPrefix)
    {
        Directory.CreateDirectory(outputFolder);

        var outputFiles = new List<string>();

        foreach (var group in candidates.GroupBy(candidate => candidate.Role))
        {
            var outputPath = Path.Combine(
                outputFolder,
                compressorPrefix + "_" + ResolveRoleFileToken(group.Key) + "_Candidate.csv");

            // A table is empty when the header line is blank, no compressor column matches, or the
            // row range holds no lines; such tables are dropped.
            var candidateTables = group
                .Select(LoadCandidateRows)
                .Where(table => table.Rows.Count > 0)
                .ToList();

            // When every table in a role is empty, no file is written and its path is left out of
            // the result.
            if (candidateTables.Count == 0)
            {
                continue;
            }

            SaveRoleFile(group.Key, candidateTables, outputPath);
            outputFiles.Add(outputPath);
        }

        // Holds only paths that were written, in the order each role first appears among the
        // candidates.
        return outputFiles;
    }

    private static void SaveRoleFile(
        string role,
        IReadOnlyList<CandidateExportTable> tables,
        string outputPath)
    {
        var headers = BuildUnionHeaders(tables);
        // Either branch yields the same string BuildUnionHeaders puts first when no timestamp
        // header exists, so the header line and the row keys agree.
        var timestampHeader = headers.FirstOrDefault(IsTimestampHeader) ?? "*Date Time";

        // Compares the raw Role exactly, so only candidates whose Role is "Table" are binned by
        // demand.
        var processedRows = role == "Table"
            ? BuildDemandBinnedRows(tables, headers, timestampHeader)
            : BuildProgressBinnedRows(tables, headers, timestampHeader);

        // Replaces any existing file; Encoding.UTF8 makes the writer emit a byte order mark.
        using var writer = new StreamWriter(outputPath, false, Encoding.UTF8);
        writer.WriteLine(string.Join(",", headers.Select(BehaviorLogCandidateScanner.EscapeCsvValue)));

        foreach (var row in processedRows)
        {
            // Cells follow the header order; a key missing from a binned row is written as an
            // empty cell.
            writer.WriteLine(string.Join(",",
                headers.Select(header => BehaviorLogCandidateScanner.EscapeCsvValue(row.GetValueOrDefault(header, string.Empty)))));
        }
    }

    private static List<Dictionary<string, string>> BuildDemandBinnedRows(
        IReadOnlyList<CandidateExportTable> tables,
        IReadOnlyList<string> headers,
        string timestampHeader)
    {
        // Rows with no parsable demand are dropped. Demand is rounded away from zero, so 42.5 and
        // 43.4 share bin 43 and -2.5 falls in -3; bins are sorted ascending and their position
        // sets the synthetic time.
        var allRows = tables.SelectMany(table => table.Rows)
            .Select(row => new
            {
                Row = row,
                Demand = ResolveDemand(row)
            })
            .Where(item => item.Demand.HasValue)
            .GroupBy(item => (int)Math.Round(item.Demand!.Value, MidpointRounding.AwayFromZero))
            .OrderBy(group => group.Key)
            .Select((group, index) => BuildMedianRow(headers, timestampHeader, group.Select(item => item.Row).ToList(), index))
            .ToList();

        return allRows;
    }

    private static List<Dictionary<string, string>> BuildProgressBinnedRows(
        IReadOnlyList<CandidateExportTable> tables,
        IReadOnlyList<string> headers,
        string timestampHeader)
    {
        var groupedRows = new Dictionary<int, List<Dictionary<string, string>>>();

        foreach (var table in tables)
        {
            var count = table.Rows.Count;
            for (var i = 0; i < count; i++)
            {
                // Maps row i to its position through its own table: with 5 rows, i = 0..4 gives 0,
                // 25, 50, 75, 100; with 7 rows, i = 1 gives 16.67, rounded to 17. A one-row table
                // goes to 0, and rows from tables of different lengths meet in the same percent
                // bucket.
                var progressPercent = count <= 1 ? 0 : (int)Math.Round((double)i * 100 / (count - 1), MidpointRounding.AwayFromZero);
                if (!groupedRows.TryGetValue(progressPercent, out var bucket))
                {
                    bucket = [];
                    groupedRows[progressPercent] = bucket;
                }

                bucket.Add(table.Rows[i]);
            }
        }

        // At most 101 buckets exist, and percents that no table hits are absent, not empty.
        return groupedRows
            .OrderBy(pair => pair.Key)
            .Select((pair, index) => BuildMedianRow(headers, timestampHeader, pair.Value, index))
            .ToList();
    }

    private static Dictionary<string, string> BuildMedianRow(
        IReadOnlyList<string> headers,
        string timestampHeader,
        IReadOnlyList<Dictionary<string, string>> sourceRows,
        int rowIndex)
    {
        // Case-insensitive keys match the row dictionaries from LoadCandidateRows, so header
        // lookups ignore case.
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [timestampHeader] = SyntheticStartTime.AddSeconds(rowIndex).ToString("M/d/yyyy H:mm:ss", CultureInfo.InvariantCulture)
        };

        foreach (var header in headers.Where(header => !string.Equals(header, timestampHeader, StringComparison.OrdinalIgnoreCase)))
        {
            // Blank and whitespace cells are ignored, so a bin with one filled value takes that
            // value.
            var rawValues = sourceRows
                .Select(sourceRow => sourceRow.GetValueOrDefault(header, string.Empty))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            if (rawValues.Count == 0)
            {
                row[header] = string.Empty;
                continue;
            }

            var numericValues = rawValues
                .Select(value => TryParseDouble(value, out var numeric) ? numeric : (double?)null)
                .Where(value => value.HasValue)
                .Select(value => value!.Value)
                .OrderBy(value => value)
                .ToList();

            // The median is used only when every non-blank value parses. For [1, 2, 3, 10], middle
            // is 2 and the median is (2 + 3) / 2 = 2.5; for three values it is the one at index 1.
            // "0.###" keeps up to three decimals.
            if (numericValues.Count == rawValues.Count)
            {
                var middle = numericValues.Count / 2;
                var median = numericValues[middle];
                if (numericValues.Count % 2 == 0)
                {
                    median = (numericValues[middle - 1] + median) / 2.0;
                }

                row[header] = median.ToString("0.###", CultureInfo.InvariantCulture);
                continue;
            }

            // Text columns take the most frequent value, compared without case; ties go to the
            // alphabetically first, and the group key is the first spelling seen.
            var modalValue = rawValues
                .GroupBy(value => value, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .First();

            row[header] = modalValue.Key;
        }

        return row;
    }

    private static double? ResolveDemand(IReadOnlyDictionary<string, string> row)
    {
        // Headers are tried in this order; one that is present but not numeric falls through to
        // the next.
        foreach (var preferredHeader in new[] { "DEMAND Actual-1", "DEMAND Requested-1", "VT_DEMAND-1" })
        {
            if (row.TryGetValue(preferredHeader, out var raw) && TryParseDouble(raw, out var numeric))
            {
                return numeric;
            }
        }

        return null;
    }

    private static CandidateExportTable LoadCandidateRows(BehaviorLogCandidateVm candidate)
    {
        using var reader = new StreamReader(candidate.SourceFilePath);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            return CandidateExportTable.Empty;
        }

        var sourceHeaders = BehaviorLogCandidateScanner.ParseCsvLine(headerLine);
        // A table needs at least one compressor column; a timestamp column alone is not enough.
        var exportColumns = BuildExportColumns(sourceHeaders, candidate.CompressorNumber);
        if (!exportColumns.Any(column => column.IsCompressorColumn))
        {
            return CandidateExportTable.Empty;
        }

        var rows = new List<Dictionary<string, string>>();
        var rowIndex = 0;
        string? line;
        // rowIndex counts data lines after the header from zero, blank lines included, and both
        // StartRowIndex and EndRowIndex are inclusive: with 2 and 4, the third to fifth data lines
        // are kept.
        while ((line = reader.ReadLine()) != null)
        {
            if (rowIndex < candidate.StartRowIndex)
            {
                rowIndex++;
                continue;
            }

            if (rowIndex > candidate.EndRowIndex)
            {
                break;
            }

            var rawValues = BehaviorLogCandidateScanner.ParseCsvLine(line);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in exportColumns)
            {
                // A short line leaves its missing columns empty instead of failing.
                row[column.ExportHeader] = column.SourceIndex < rawValues.Count ? rawValues[column.SourceIndex] : string.Empty;
            }

            rows.Add(row);
            rowIndex++;
        }

        return new CandidateExportTable(exportColumns.Select(column => column.ExportHeader).ToList(), rows);
    }

    /// <summary>
    /// Headers are merged in first-seen order with case-insensitive duplicates removed, keeping the
    /// first spelling; the timestamp header is then moved to the front, or "*Date Time" is added
    /// there.
    /// </summary>
    private static List<string> BuildUnionHeaders(IReadOnlyList<CandidateExportTable> tables)
    {
        var headers = new List<string>();
        foreach (var header in tables.SelectMany(table => table.Headers))
        {
            if (!headers.Contains(header, StringComparer.OrdinalIgnoreCase))
            {
                headers.Add(header);
            }
        }

        var timestampHeader = headers.FirstOrDefault(IsTimestampHeader);
        if (timestampHeader is null)
        {
            headers.Insert(0, "*Date Time");
        }
        else
        {
            var currentIndex = headers.IndexOf(timestampHeader);
            if (currentIndex > 0)
            {
                headers.RemoveAt(currentIndex);
                headers.Insert(0, timestampHeader);
            }
        }

        return headers;
    }

    private static List<ExportColumn> BuildExportColumns(IReadOnlyList<string> headers, int compressorNumber)
    {
        var columns = new List<ExportColumn>();

        // Only the first timestamp-like header is kept; its name is trimmed but keeps any leading
        // '*'.
        var timestampIndex = headers
            .Select((header, index) => new { header, index })
            .FirstOrDefault(item => IsTimestampHeader(item.header))?.index ?? -1;

        if (timestampIndex >= 0)
        {
            columns.Add(new ExportColumn(timestampIndex, headers[timestampIndex].Trim(), false));
        }

        // Columns are taken from this compressor's state column onward, so its columns to the left
        // are skipped, and a log without that state column gives only the timestamp.
        var compressorBlockStartIndex = FindCompressorBlockStartIndex(headers, compressorNumber);
        if (compressorBlockStartIndex < 0)
        {
            return columns;
        }

        // Keeps only columns whose trailing suffix equals this compressor's number, skipping other
        // compressors interleaved in the block.
        for (var index = compressorBlockStartIndex; index < headers.Count; index++)
        {
            if (!BehaviorLogCandidateScanner.TryGetTrailingCompressorSuffix(headers[index], out var headerCompressorNumber))
            {
                continue;
            }

            if (headerCompressorNumber != compressorNumber)
            {
                continue;
            }

            columns.Add(new ExportColumn(
                index,
                NormalizeHeaderToCompressorOne(headers[index], compressorNumber),
                true));
        }

        return columns;
    }

    private static int FindCompressorBlockStartIndex(IReadOnlyList<string> headers, int compressorNumber)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (!BehaviorLogCandidateScanner.TryGetTrailingCompressorSuffix(headers[index], out var headerCompressorNumber))
            {
                continue;
            }

            if (headerCompressorNumber != compressorNumber)
            {
                continue;
            }

            var normalized = BehaviorLogCandidateScanner.Normalize(BehaviorLogCandidateScanner.RemoveTrailingSuffix(headers[index]));
            if (normalized == "COMPSTATE" || normalized == "COMPRESSORSTATE")
            {
                return index;
            }
        }

        return -1;
    }

    private static string NormalizeHeaderToCompressorOne(string header, int compressorNumber)
    {
        // For compressor 3, " *Discharge Temp-3 " becomes "Discharge Temp-1", so tables from
        // different compressors share column names. Compressor 1 headers are only trimmed, and a
        // header not ending exactly in "-3" stays as it is.
        var trimmed = header.Trim().TrimStart('*').Trim();
        if (compressorNumber == 1)
        {
            return trimmed;
        }

        var suffix = $"-{compressorNumber}";
        if (!trimmed.EndsWith(suffix, StringComparison.Ordinal))
        {
            return trimmed;
        }

        return trimmed[..^suffix.Length] + "-1";
    }

    /// <summary>
    /// Any other role, null included, maps to "Table".
    /// </summary>
    private static string ResolveRoleFileToken(string role)
    {
        return role switch
        {
            "Startup" => "Startup",
            "Shutdown" => "Shutdown",
            "PowerLoss" => "PowerLoss",
            _ => "Table"
        };
    }

    private static bool IsTimestampHeader(string header)
    {
        var normalizedHeader = BehaviorLogCandidateScanner.Normalize(header);
        return normalizedHeader.Contains("DATETIME", StringComparison.OrdinalIgnoreCase)
               || normalizedHeader.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase)
               || normalizedHeader == "TIME";
    }

    /// <summary>
    /// The invariant culture is tried first so "1.5" reads the same in every locale; the
    /// current-culture fallback with NumberStyles.Any also accepts group separators and currency
    /// symbols.
    /// </summary>
    private static bool TryParseDouble(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
               || double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out result);
    }

    /// <summary>
    /// IsCompressorColumn lets LoadCandidateRows reject a table that has only a timestamp column.
    /// </summary>
    private sealed record ExportColumn(int SourceIndex, string ExportHeader, bool IsCompressorColumn);

    private sealed record CandidateExportTable(
        IReadOnlyList<string> Headers,
        IReadOnlyList<Dictionary<string, string>> Rows)
    {
        /// <summary>
        /// A shared instance with no headers or rows, removed by the Rows.Count filter in
        /// SaveRoleFiles.
        /// </summary>
        public static CandidateExportTable Empty { get; } = new([], []);
    }
}
