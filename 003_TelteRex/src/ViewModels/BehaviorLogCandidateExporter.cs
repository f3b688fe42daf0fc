/*
 * Copies one compressor's part of a source CSV log into a new CSV: an optional time column plus
 * that compressor's columns, for a chosen range of data rows. Save reads the header and asks
 * BuildExportColumns to pick and rename the columns. BuildExportColumns uses
 * FindCompressorBlockStartIndex and NormalizeHeaderToCompressorOne. Save then streams the selected
 * rows to the target file. Parsing, normalizing and escaping are handled by
 * BehaviorLogCandidateScanner.
 */
using System.IO;
using System.Text;

namespace TelteRex.ViewModels;

internal static class BehaviorLogCandidateExporter
{
    public static int Save(BehaviorLogCandidateVm candidate, string targetPath)
    {
        if (!File.Exists(candidate.SourceFilePath))
        {
            throw new FileNotFoundException($"Source CSV file not found: {candidate.SourceFilePath}");
        }

        using var reader = new StreamReader(candidate.SourceFilePath);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            throw new InvalidOperationException("Source CSV file is empty or has no header.");
        }

        var headers = BehaviorLogCandidateScanner.ParseCsvLine(headerLine);
        var exportColumns = BuildExportColumns(headers, candidate.CompressorNumber);
        // A time column alone is not enough; at least one column for this compressor must be
        // found.
        if (exportColumns.Count == 0 || !exportColumns.Any(column => column.IsCompressorColumn))
        {
            throw new InvalidOperationException($"No exportable compressor columns were found for compressor {candidate.CompressorNumber}.");
        }

        var directoryPath = Path.GetDirectoryName(targetPath);
        // Path.GetDirectoryName gives an empty result for a bare file name, so the current
        // directory is used instead.
        if (string.IsNullOrEmpty(directoryPath))
        {
            directoryPath = Directory.GetCurrentDirectory();
        }
        Directory.CreateDirectory(directoryPath);

        using var writer = new StreamWriter(targetPath, false, Encoding.UTF8);
        writer.WriteLine(string.Join(",", exportColumns.Select(column => BehaviorLogCandidateScanner.EscapeCsvValue(column.ExportHeader))));

        // Row indexes count data rows from zero after the header, and both StartRowIndex and
        // EndRowIndex are inclusive. For example, start 2 and end 4 write rows 2, 3 and 4, so the
        // method returns 3.
        var currentRowIndex = 0;
        var exportedRows = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (currentRowIndex < candidate.StartRowIndex)
            {
                currentRowIndex++;
                continue;
            }

            // Once the row index passes EndRowIndex, the loop stops and the rest of the source
            // file is not read.
            if (currentRowIndex > candidate.EndRowIndex)
            {
                break;
            }

            var fields = BehaviorLogCandidateScanner.ParseCsvLine(line);
            // A row with fewer fields than needed gets empty strings for the missing columns, so
            // every output row has as many fields as the header.
            var exportedFields = exportColumns.Select(column => column.SourceIndex < fields.Count
                ? fields[column.SourceIndex]
                : string.Empty);

            writer.WriteLine(string.Join(",", exportedFields.Select(BehaviorLogCandidateScanner.EscapeCsvValue)));
            exportedRows++;
            currentRowIndex++;
        }

        return exportedRows;
    }

    private static List<ExportColumn> BuildExportColumns(IReadOnlyList<string> headers, int compressorNumber)
    {
        var columns = new List<ExportColumn>();

        // The first header whose normalized form contains DATETIME or TIMESTAMP, or equals TIME,
        // is used. If there is none, the index is -1 and no time column is added.
        var timeColumnIndex = headers.Select((header, index) => new { header, index })
            .FirstOrDefault(item =>
                BehaviorLogCandidateScanner.Normalize(item.header).Contains("DATETIME", StringComparison.OrdinalIgnoreCase) ||
                BehaviorLogCandidateScanner.Normalize(item.header).Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase) ||
                BehaviorLogCandidateScanner.Normalize(item.header) == "TIME")
            ?.index ?? -1;

        if (timeColumnIndex >= 0)
        {
            columns.Add(new ExportColumn(timeColumnIndex, headers[timeColumnIndex].Trim(), false));
        }

        var blockStartIndex = FindCompressorBlockStartIndex(headers, compressorNumber);
        if (blockStartIndex < 0)
        {
            return columns;
        }

        // The scan starts at the state column, so suffixed columns before it are left out. Columns
        // belonging to other compressors are skipped.
        for (var index = blockStartIndex; index < headers.Count; index++)
        {
            if (!BehaviorLogCandidateScanner.TryGetTrailingCompressorSuffix(headers[index], out var sourceCompressorNumber)
                || sourceCompressorNumber != compressorNumber)
            {
                continue;
            }

            columns.Add(new ExportColumn(index, NormalizeHeaderToCompressorOne(headers[index], compressorNumber), true));
        }

        return columns;
    }

    /// <summary>
    /// Finds the first header with this compressor's suffix whose base name normalizes to COMPSTATE
    /// or COMPRESSORSTATE.
    /// </summary>
    private static int FindCompressorBlockStartIndex(IReadOnlyList<string> headers, int compressorNumber)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            if (!BehaviorLogCandidateScanner.TryGetTrailingCompressorSuffix(headers[index], out var sourceCompressorNumber)
                || sourceCompressorNumber != compressorNumber)
            {
                continue;
            }

            var normalized = BehaviorLogCandidateScanner.Normalize(
                BehaviorLogCandidateScanner.RemoveTrailingSuffix(headers[index]));
            if (normalized == "COMPSTATE" || normalized == "COMPRESSORSTATE")
            {
                return index;
            }
        }

        return -1;
    }

    private static string NormalizeHeaderToCompressorOne(string header, int compressorNumber)
    {
        // Leading asterisks and surrounding spaces are removed before the suffix is checked.
        var trimmedHeader = header.Trim().TrimStart('*').Trim();
        if (compressorNumber == 1)
        {
            return trimmedHeader;
        }

        // For example, "Speed-3" for compressor 3 becomes "Speed-1". A header that does not end
        // exactly in "-3" is kept as it is after trimming.
        var suffix = $"-{compressorNumber}";
        if (!trimmedHeader.EndsWith(suffix, StringComparison.Ordinal))
        {
            return trimmedHeader;
        }

        return trimmedHeader[..^suffix.Length] + "-1";
    }

    /// <summary>
    /// IsCompressorColumn is false only for the time column.
    /// </summary>
    private sealed record ExportColumn(int SourceIndex, string ExportHeader, bool IsCompressorColumn);
}
