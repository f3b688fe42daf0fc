/*
 * Cuts one compressor's columns out of a CSV export and renames them so they read as compressor 1.
 * Create parses the header and finds the first column ending in "-N" whose tag is a compressor
 * state column. It keeps the timestamp column, if there is one, plus every "-N" column from that
 * point on. It then re-parses and re-escapes each row. If no state column is found, the input
 * comes back unchanged with its original compressor number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelteRex.ViewModels;

internal static class BehaviorCsvTrendRegionExporter
{
    public static BehaviorCsvTrendRegionExport Create(string headerLine, IEnumerable<string> sourceLines, int compressorNumber)
    {
        var headers = BehaviorCsvTrendCsvReader.ParseCsvLine(headerLine);
        var lines = sourceLines.ToList();
        // FindIndex takes the first matching header, or -1 when none matches. The timestamp is
        // then simply left out of the export.
        var timestampIndex = headers.FindIndex(IsTimestampHeader);
        var blockStartIndex = FindCompressorBlockStartIndex(headers, compressorNumber);

        if (blockStartIndex < 0)
        {
            return new BehaviorCsvTrendRegionExport(headerLine, lines, compressorNumber);
        }

        var columnIndexes = new List<int>();
        if (timestampIndex >= 0)
        {
            columnIndexes.Add(timestampIndex);
        }

        // Columns before the state column are skipped even when they end in "-N". With compressor
        // 2 and headers Time,Temp-2,CompState-2,Speed-2,Speed-3, the kept indexes are 0, 2 and 3.
        for (var index = blockStartIndex; index < headers.Count; index++)
        {
            if (TryGetTrailingCompressorSuffix(headers[index], out var suffix) &&
                suffix == compressorNumber)
            {
                columnIndexes.Add(index);
            }
        }

        if (columnIndexes.Count <= (timestampIndex >= 0 ? 1 : 0))
        {
            return new BehaviorCsvTrendRegionExport(headerLine, lines, compressorNumber);
        }

        // The timestamp header is only trimmed, so a leading asterisk survives. Other headers lose
        // their asterisks and get their suffix rewritten, so "*CompState-2" becomes "CompState-1".
        var exportedHeaders = columnIndexes
            .Select(index => index == timestampIndex ? headers[index].Trim() : NormalizeHeaderToCompressorOne(headers[index], compressorNumber))
            .ToList();
        var exportedLines = new List<string>();
        foreach (var line in lines)
        {
            var fields = BehaviorCsvTrendCsvReader.ParseCsvLine(line);
            // Rows whose field count differs from the header are dropped, because the column
            // indexes would otherwise be misaligned or out of range.
            if (fields.Count != headers.Count)
            {
                continue;
            }

            exportedLines.Add(string.Join(",", columnIndexes.Select(index => EscapeCsvField(fields[index]))));
        }

        // The result reports compressor 1 because the headers were renamed to that suffix.
        return new BehaviorCsvTrendRegionExport(
            string.Join(",", exportedHeaders.Select(EscapeCsvField)),
            exportedLines,
            1);
    }

    private static int FindCompressorBlockStartIndex(IReadOnlyList<string> headers, int compressorNumber)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (!TryGetTrailingCompressorSuffix(headers[index], out var suffix) ||
                suffix != compressorNumber)
            {
                continue;
            }

            // The tag is the text before the last dash. For "*Comp State-3" that is "Comp State",
            // which is then normalized before the comparison.
            var headerText = headers[index].Trim().TrimStart('*').Trim();
            var dashIndex = headerText.LastIndexOf('-');
            var tagName = BehaviorCsvTrendCsvReader.Normalize(dashIndex > 0 ? headerText[..dashIndex] : headerText);
            if (tagName == "COMPSTATE" || tagName == "COMPRESSORSTATE")
            {
                return index;
            }
        }

        return -1;
    }

    private static bool IsTimestampHeader(string header)
    {
        var normalized = BehaviorCsvTrendCsvReader.Normalize(header.Trim().TrimStart('*'));
        // The normalized header must contain DATETIME or TIMESTAMP, or equal TIME exactly.
        return normalized.Contains("DATETIME", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase) ||
               normalized == "TIME";
    }

    private static bool TryGetTrailingCompressorSuffix(string header, out int compressorNumber)
    {
        compressorNumber = 0;
        var normalized = header.Trim().TrimStart('*').Trim();
        var dashIndex = normalized.LastIndexOf('-');
        // A dash that is first or last gives no suffix, so "-5" and "Temp-" are rejected.
        if (dashIndex <= 0 || dashIndex >= normalized.Length - 1)
        {
            return false;
        }

        var suffix = normalized[(dashIndex + 1)..].Trim();
        // The digit check rejects a sign such as "+3", which NumberStyles.Integer would accept. A
        // suffix too large for int fails TryParse and also returns false.
        return suffix.All(char.IsDigit) && int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out compressorNumber);
    }

    private static string NormalizeHeaderToCompressorOne(string header, int compressorNumber)
    {
        var normalized = header.Trim().TrimStart('*').Trim();
        var suffix = $"-{compressorNumber}";
        // Only an exact "-N" ending is replaced. "Speed- 2" passes the suffix parse but keeps its
        // name, because of the space.
        return normalized.EndsWith(suffix, StringComparison.Ordinal)
            ? normalized[..^suffix.Length] + "-1"
            : normalized;
    }

    private static string EscapeCsvField(string value)
    {
        // Fields with a comma, a quote or a line break are wrapped in quotes, and inner quotes are
        // doubled, so a"b becomes "a""b".
        return value.Contains(',') || value.Contains('"') || value.Contains('\r') || value.Contains('\n')
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }
}
