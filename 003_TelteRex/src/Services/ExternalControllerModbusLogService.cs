/*
 * Imports an external controller's Modbus log, a delimited text file, into an evidence folder and
 * finds error events in it. Import parses the source first and refuses it if there is no timestamp
 * column or no error column. It then copies the file and writes a JSON manifest holding the copy's
 * SHA-256, both under the external-controller subfolder, each first as an ".importing" temporary
 * and then moved into place. AnalyzeEvidenceDirectory parses the stored copy again and checks it
 * against that manifest. Parse compares each error column's value with that column's last parsed
 * value to decide whether a row is an error event.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelteRex.Services;

public sealed class ExternalControllerModbusLogService
{
    public const string AttachmentDirectoryName = "external-controller";
    public const string StoredLogFileName = "external-controller-modbus.csv";
    public const string ImportManifestFileName = "import-manifest.json";
    private const string ImportSchemaVersion = "1.0";
    /// <summary>
    /// Matches a number at the end of a header that follows one or more dash, underscore, hash or
    /// space characters. "Read Errors-1" yields unit 1 and "Error Code # 12" yields 12; a header
    /// with no such suffix gives no match.
    /// </summary>
    private static readonly Regex UnitSuffix = new("(?:[-_# ]+)(?<unit>\\d+)\\s*$", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Throws before anything is written when the folder or the source file is missing, or when the
    /// parsed source has no timestamp column or no error column; an earlier stored log and manifest
    /// are overwritten.
    /// </summary>
    public ExternalControllerModbusImportResult Import(string evidenceDirectory, string sourcePath)
    {
        var evidenceRoot = Path.GetFullPath(evidenceDirectory);
        var source = Path.GetFullPath(sourcePath);
        if (!Directory.Exists(evidenceRoot))
        {
            throw new DirectoryNotFoundException("Plant Test evidence folder was not found: " + evidenceRoot);
        }

        if (!File.Exists(source))
        {
            throw new FileNotFoundException("External controller log was not found.", source);
        }

        // The source itself is parsed, not the copy, so a rejected file never reaches the evidence
        // folder.
        var analysis = Parse(source);
        if (string.IsNullOrWhiteSpace(analysis.TimestampColumn))
        {
            throw new InvalidDataException("No timestamp column was found. Use *Date Time, Date Time, DateTime, Timestamp, Time, or CapturedUtc.");
        }

        if (analysis.ErrorChannelCount == 0)
        {
            throw new InvalidDataException("No Modbus error counter/code columns were found. Include headers such as Read Errors-1, Write Errors-1, or Error Code-1.");
        }

        var directory = Path.Combine(evidenceRoot, AttachmentDirectoryName);
        Directory.CreateDirectory(directory);
        var storedPath = Path.Combine(directory, StoredLogFileName);
        var temporaryStoredPath = storedPath + ".importing";
        var manifestPath = Path.Combine(directory, ImportManifestFileName);
        var temporaryManifestPath = manifestPath + ".importing";

        // Hash and length are taken from the temporary copy, so the manifest describes exactly the
        // bytes that are moved into place.
        File.Copy(source, temporaryStoredPath, true);
        var sha256 = ComputeSha256(temporaryStoredPath);
        var info = new FileInfo(temporaryStoredPath);
        // AffectedUnitIds holds the distinct, sorted unit IDs that produced at least one event;
        // unit 0, which means the header had no numeric suffix, is left out, as it is in
        // DetectedUnitIds.
        var manifest = new ExternalControllerModbusImportManifest
        {
            SchemaVersion = ImportSchemaVersion,
            ImportedUtc = DateTime.UtcNow,
            SourceFileName = Path.GetFileName(source),
            StoredRelativePath = StoredLogFileName,
            ByteLength = info.Length,
            Sha256 = sha256,
            TimestampColumn = analysis.TimestampColumn,
            TimestampInterpretation = "Timestamps with no UTC offset are interpreted in the Windows local time zone at import/analysis time.",
            DataRowCount = analysis.DataRowCount,
            MalformedRowCount = analysis.MalformedRowCount,
            ErrorChannelCount = analysis.ErrorChannelCount,
            ErrorEventCount = analysis.ErrorEvents.Count,
            DetectedUnitIds = analysis.DetectedUnitIds,
            AffectedUnitIds = analysis.ErrorEvents.Select(item => item.UnitId).Where(item => item > 0).Distinct().OrderBy(item => item).ToList()
        };

        // UTF8Encoding(false) writes the manifest without a byte-order mark.
        File.WriteAllText(temporaryManifestPath, JsonSerializer.Serialize(manifest, JsonOptions), new UTF8Encoding(false));
        // Publish the log first, then the manifest that attests its hash.  A missing manifest remains untrusted.
        File.Move(temporaryStoredPath, storedPath, true);
        // If the process stops between the two moves, the new log sits beside an older manifest or
        // none at all, and AnalyzeEvidenceDirectory reports it as mismatching or missing.
        File.Move(temporaryManifestPath, manifestPath, true);

        return new ExternalControllerModbusImportResult
        {
            StoredLogPath = storedPath,
            ImportManifestPath = manifestPath,
            Sha256 = sha256,
            Analysis = analysis
        };
    }

    /// <summary>
    /// Returns a default analysis with Exists false when no stored log is present. Otherwise it
    /// parses the log, and IntegrityValid becomes true only when the manifest deserializes, has
    /// schema version "1.0", names the stored file (ignoring case) and carries the hash of the file
    /// now on disk.
    /// </summary>
    public ExternalControllerModbusLogAnalysis AnalyzeEvidenceDirectory(string evidenceDirectory)
    {
        var directory = Path.Combine(Path.GetFullPath(evidenceDirectory), AttachmentDirectoryName);
        var logPath = Path.Combine(directory, StoredLogFileName);
        if (!File.Exists(logPath))
        {
            return new ExternalControllerModbusLogAnalysis();
        }

        var analysis = Parse(logPath);
        analysis.Exists = true;
        var manifestPath = Path.Combine(directory, ImportManifestFileName);
        if (!File.Exists(manifestPath))
        {
            analysis.IntegrityValid = false;
            analysis.IntegrityMessage = "The external controller log exists, but its separate import manifest is missing.";
            return analysis;
        }

        try
        {
            // Only JsonException is caught, so I/O failures while reading the manifest or hashing
            // the log reach the caller. A manifest that holds the JSON literal null deserializes
            // to null and fails the check.
            var manifest = JsonSerializer.Deserialize<ExternalControllerModbusImportManifest>(File.ReadAllText(manifestPath));
            var actualHash = ComputeSha256(logPath);
            analysis.IntegrityValid = manifest is not null &&
                                     string.Equals(manifest.SchemaVersion, ImportSchemaVersion, StringComparison.Ordinal) &&
                                     string.Equals(manifest.StoredRelativePath, StoredLogFileName, StringComparison.OrdinalIgnoreCase) &&
                                     string.Equals(manifest.Sha256, actualHash, StringComparison.OrdinalIgnoreCase);
            analysis.IntegrityMessage = analysis.IntegrityValid
                ? "External log SHA-256 verified (" + actualHash[..12] + "…)."
                : "The external controller log does not match its separate import manifest.";
        }
        catch (JsonException ex)
        {
            analysis.IntegrityValid = false;
            analysis.IntegrityMessage = "The external controller import manifest is unreadable: " + ex.Message;
        }

        return analysis;
    }

    /// <summary>
    /// When the file is missing or empty, or no header is a timestamp header, returns with only
    /// Exists set. TimestampColumn then stays empty, and Import rejects that.
    /// </summary>
    public ExternalControllerModbusLogAnalysis Parse(string path)
    {
        var analysis = new ExternalControllerModbusLogAnalysis { Exists = File.Exists(path) };
        if (!analysis.Exists)
        {
            return analysis;
        }

        // The reader detects a byte-order mark; TrimStart on the headers also strips any BOM
        // character left at the start of the first header.
        using var reader = new StreamReader(path, Encoding.UTF8, true);
        var headerLine = ReadNextNonEmptyLine(reader);
        if (headerLine is null)
        {
            return analysis;
        }

        // The delimiter is chosen from the header line alone and is used for every data row.
        var delimiter = DetectDelimiter(headerLine);
        var headers = ParseDelimitedLine(headerLine, delimiter).Select((value, index) => new Column(index, value.Trim().TrimStart('\uFEFF'))).ToArray();
        // The first matching header from the left wins, so with both "Time" and "Date Time"
        // present, whichever comes first is used.
        var timestampColumn = headers.FirstOrDefault(item => IsTimestampHeader(item.Header));
        if (timestampColumn is null)
        {
            return analysis;
        }

        analysis.TimestampColumn = timestampColumn.Header;
        // Error columns keep their position in the row. A header with no numeric suffix gets unit
        // 0, which still yields events but is excluded from DetectedUnitIds.
        var errorColumns = headers.Where(item => IsErrorHeader(item.Header)).Select(item => new ErrorColumn(item.Index, item.Header, ExtractUnitId(item.Header), IsInstantaneousError(item.Header))).ToArray();
        analysis.ErrorChannelCount = errorColumns.Length;
        analysis.DetectedUnitIds = errorColumns.Select(item => item.UnitId).Where(item => item > 0).Distinct().OrderBy(item => item).ToList();
        // Maps a column index to the last value parsed from that column. Rows whose timestamp is
        // bad never update it, and a cell that fails to parse leaves the earlier value in place,
        // so the next good value is compared across the gap.
        var previous = new Dictionary<int, double>();

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var values = ParseDelimitedLine(line, delimiter);
            // Every non-blank line after the header counts as a data row, including the ones then
            // counted as malformed.
            analysis.DataRowCount++;
            if (timestampColumn.Index >= values.Count || !TryParseTimestampUtc(values[timestampColumn.Index], out var timestampUtc))
            {
                analysis.MalformedRowCount++;
                continue;
            }

            foreach (var column in errorColumns)
            {
                if (column.Index >= values.Count || !TryParseNumber(values[column.Index], out var current))
                {
                    continue;
                }

                // The first parsed value of each column only sets its baseline; it never raises an
                // event, even when it is nonzero.
                if (!previous.TryGetValue(column.Index, out var old))
                {
                    previous[column.Index] = current;
                    continue;
                }

                // Counter example: 5 then 7 gives an event with Increment 2, while 7 then 3, a
                // reset, gives none and makes 3 the new baseline. Code example: 0 then 4 gives an
                // event, 4 then 4 gives none, 4 then 6 gives one, and 4 then 0 gives none. The
                // 1e-9 margin ignores floating-point noise.
                var hasIncrement = column.Instantaneous
                    ? current != 0 && (old == 0 || Math.Abs(current - old) > 0.000000001)
                    : current > old + 0.000000001;
                if (hasIncrement)
                {
                    analysis.ErrorEvents.Add(new ExternalControllerModbusErrorEvent
                    {
                        TimestampUtc = timestampUtc,
                        UnitId = column.UnitId,
                        Channel = column.Header,
                        PreviousValue = old,
                        CurrentValue = current,
                        Increment = column.Instantaneous ? 1 : current - old,
                        Kind = column.Instantaneous ? "code" : "counter-increment"
                    });
                }

                previous[column.Index] = current;
            }
        }

        return analysis;
    }

    /// <summary>
    /// Normalize lowercases the header and drops non-alphanumerics, so "*Date Time", "Date_Time"
    /// and "DATETIME" all become "datetime". Any header that contains "datetime" also qualifies.
    /// </summary>
    private static bool IsTimestampHeader(string header)
    {
        var normalized = Normalize(header);
        return normalized is "datetime" or "timestamp" or "time" or "capturedutc" or "timestamputc" || normalized.Contains("datetime", StringComparison.Ordinal);
    }

    /// <summary>
    /// These are substring tests on the normalized header. "Read Errors-1" becomes "readerrors1"
    /// and qualifies; "Error Rate-1" contains "rate" and is excluded.
    /// </summary>
    private static bool IsErrorHeader(string header)
    {
        var normalized = Normalize(header);
        if (!normalized.Contains("error", StringComparison.Ordinal))
        {
            return false;
        }

        // These companion fields are supporting context, not controller-reported Modbus errors.
        return !normalized.Contains("scope", StringComparison.Ordinal)
            && !normalized.Contains("rate", StringComparison.Ordinal)
            && !normalized.Contains("ratio", StringComparison.Ordinal)
            && !normalized.Contains("percent", StringComparison.Ordinal);
    }

    /// <summary>
    /// Headers containing "code", "number" or "exception" hold the current error value; all other
    /// error columns are treated as cumulative counters.
    /// </summary>
    private static bool IsInstantaneousError(string header)
    {
        var normalized = Normalize(header);
        return normalized.Contains("code", StringComparison.Ordinal) || normalized.Contains("number", StringComparison.Ordinal) || normalized.Contains("exception", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns 0 when there is no suffix or when the digits do not fit in an int.
    /// </summary>
    private static int ExtractUnitId(string header)
    {
        var match = UnitSuffix.Match(header);
        return int.TryParse(match.Groups["unit"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// "Read Errors-1" becomes "readerrors1".
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static string? ReadNextNonEmptyLine(TextReader reader)
    {
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                return line;
            }
        }

        return null;
    }

    /// <summary>
    /// Splits the header once per candidate and keeps the delimiter that gives the most fields.
    /// "Time;Read Errors-1" gives 2 fields with ';' and 1 with the others, so ';' wins.
    /// OrderByDescending is stable, so a tie, such as a header with no delimiter at all, goes to
    /// the comma.
    /// </summary>
    private static char DetectDelimiter(string line) => new[] { ',', ';', '\t' }
        .Select(delimiter => new { delimiter, count = ParseDelimitedLine(line, delimiter).Count })
        .OrderByDescending(item => item.count)
        .First().delimiter;

    /// <summary>
    /// Quote characters switch quoted mode and are not copied; a doubled quote inside quotes yields
    /// one literal quote, and delimiters inside quotes stay in the field. For example a,"b,""c"""
    /// gives a and b,"c". The result always has at least one field, and a trailing delimiter adds
    /// an empty last field.
    /// </summary>
    private static List<string> ParseDelimitedLine(string line, char delimiter)
    {
        var values = new List<string>();
        var builder = new StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < line.Length; index++)
        {
            var current = line[index];
            if (current == '"')
            {
                if (inQuotes && index + 1 < line.Length && line[index + 1] == '"')
                {
                    builder.Append('"');
                    index++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (current == delimiter && !inQuotes)
            {
                values.Add(builder.ToString());
                builder.Clear();
            }
            else
            {
                builder.Append(current);
            }
        }

        values.Add(builder.ToString());
        return values;
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture. AssumeLocal treats a value with
    /// no offset as local time before it is converted to UTC; an explicit offset in the text is
    /// used as written.
    /// </summary>
    private static bool TryParseTimestampUtc(string value, out DateTime timestampUtc)
    {
        var styles = DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal;
        if (DateTimeOffset.TryParse(value, CultureInfo.CurrentCulture, styles, out var local) ||
            DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, styles, out local))
        {
            timestampUtc = local.UtcDateTime;
            return true;
        }

        timestampUtc = default;
        return false;
    }

    /// <summary>
    /// The invariant culture is tried first, so "1.5" reads as 1.5 even under a culture that uses a
    /// decimal comma; the current culture is only a fallback. AllowThousands makes "1,234" read as
    /// 1234 under the invariant culture.
    /// </summary>
    private static bool TryParseNumber(string value, out double number) =>
        double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out number) ||
        double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.CurrentCulture, out number);

    private static string ComputeSha256(string path)
    {
        // FileShare.ReadWrite lets the hash be computed while another process still has the file
        // open for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Lower-case hex is what Import stores in the manifest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Header text is already trimmed and free of any BOM character.
    /// </summary>
    private sealed record Column(int Index, string Header);
    private sealed record ErrorColumn(int Index, string Header, int UnitId, bool Instantaneous);
}

/// <summary>
/// Written by Import and read back by AnalyzeEvidenceDirectory, which checks only SchemaVersion,
/// StoredRelativePath and Sha256; the other fields are a record of the import.
/// </summary>
public sealed class ExternalControllerModbusImportManifest
{
    public string SchemaVersion { get; set; } = string.Empty;
    public DateTime ImportedUtc { get; set; }
    public string SourceFileName { get; set; } = string.Empty;
    public string StoredRelativePath { get; set; } = string.Empty;
    public long ByteLength { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string TimestampColumn { get; set; } = string.Empty;
    public string TimestampInterpretation { get; set; } = string.Empty;
    public long DataRowCount { get; set; }
    public long MalformedRowCount { get; set; }
    public int ErrorChannelCount { get; set; }
    public int ErrorEventCount { get; set; }
    public List<int> DetectedUnitIds { get; set; } = [];
    public List<int> AffectedUnitIds { get; set; } = [];
}

public sealed class ExternalControllerModbusImportResult
{
    public string StoredLogPath { get; set; } = string.Empty;
    public string ImportManifestPath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public ExternalControllerModbusLogAnalysis Analysis { get; set; } = new();
}

/// <summary>
/// Parse fills the counts and events. Only AnalyzeEvidenceDirectory sets IntegrityValid and
/// IntegrityMessage, so a plain Parse or Import result leaves IntegrityValid false.
/// </summary>
public sealed class ExternalControllerModbusLogAnalysis
{
    public bool Exists { get; set; }
    public bool IntegrityValid { get; set; }
    public string IntegrityMessage { get; set; } = string.Empty;
    public string TimestampColumn { get; set; } = string.Empty;
    public long DataRowCount { get; set; }
    public long MalformedRowCount { get; set; }
    public int ErrorChannelCount { get; set; }
    public List<int> DetectedUnitIds { get; set; } = [];
    public List<ExternalControllerModbusErrorEvent> ErrorEvents { get; set; } = [];
}

/// <summary>
/// For counter columns Increment is the difference between the two readings; for code columns it is
/// always 1.
/// </summary>
public sealed class ExternalControllerModbusErrorEvent
{
    public DateTime TimestampUtc { get; set; }
    public int UnitId { get; set; }
    public string Channel { get; set; } = string.Empty;
    public double PreviousValue { get; set; }
    public double CurrentValue { get; set; }
    public double Increment { get; set; }
    public string Kind { get; set; } = string.Empty;
}
