/*
 * Turns one compressor's columns in a CSV log into chart-ready trend channels, grouped and colored
 * for display. Load reads the header, settles on a compressor number that has a state column,
 * finds where that compressor's column block starts, and picks the X axis: a demand column when
 * the role asks for one and one is found, otherwise elapsed seconds from a timestamp column or the
 * accepted-row count. BuildDescriptors narrows the headers to that compressor's trend columns and
 * gives each a group and unit, then every data row feeds one SeriesAccumulator per descriptor.
 * Accumulators holding at least two samples become channels, which are bucketed into groups in
 * GroupOrder. Name matching goes through Normalize, so comparisons ignore case, spaces and
 * punctuation.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace TelteRex.ViewModels;

internal static class BehaviorCsvTrendCsvReader
{
    /// <summary>
    /// Order in which groups appear in the result. ClassifyGroup returns only these seven names, so
    /// every channel lands in one of them; groups left without channels are dropped in Load.
    /// </summary>
    private static readonly string[] GroupOrder =
    {
        "System",
        "Electrical",
        "Pressures",
        "Temperatures",
        "Positions",
        "Statuses",
        "Other"
    };

    /// <summary>
    /// Keyed case-insensitively; BuildGroup uses an empty description when a name is missing.
    /// </summary>
    private static readonly Dictionary<string, string> GroupDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["System"] = "Demand, RPM, speed, surge, choke, and general machine signals.",
        ["Electrical"] = "Power requested, actual power, amps, VAC, and DC bus only.",
        ["Pressures"] = "Ps/Pd pressure points plus SSH/DSH superheats derived from pressure and refrigerant properties.",
        ["Temperatures"] = "Suction, discharge, inverter, cavity, and related temperature points.",
        ["Positions"] = "IGV, stepper, valve, and position feedback points.",
        ["Statuses"] = "State, status, alarm, fault, interlock, and other discrete signals.",
        ["Other"] = "Other numeric engineering points found in the selected CSV."
    };

    /// <summary>
    /// Base color per group. ResolveColor uses it for channel positions 0, 3, 6 and so on, and
    /// falls back to the same gray as Other for an unknown group.
    /// </summary>
    private static readonly Dictionary<string, string> GroupColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["System"] = "#0078D4",
        ["Electrical"] = "#00A8B5",
        ["Pressures"] = "#5B8DEF",
        ["Temperatures"] = "#FD990F",
        ["Positions"] = "#D83B01",
        ["Statuses"] = "#2EA059",
        ["Other"] = "#8A8886"
    };

    /// <summary>
    /// Throws FileNotFoundException for a missing file and InvalidOperationException when the
    /// header is blank, no column qualifies, or no column yields at least two samples. The
    /// compressorNumber argument may be replaced by ResolveAvailableCompressorNumber, and the
    /// result reports the number actually used. maxChartPoints is passed unchanged to every
    /// channel.
    /// </summary>
    public static BehaviorCsvTrendPreviewData Load(
        string filePath,
        int compressorNumber,
        string compressorType,
        BehaviorCsvTrendFileRole role,
        int maxChartPoints)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("CSV file not found: " + filePath);
        }

        // The reader stays open for the whole method: the header is read first, then data lines
        // are streamed one at a time in the loop below.
        using var reader = new StreamReader(filePath);
        var header = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(header))
        {
            throw new InvalidOperationException("CSV file is empty or has no header.");
        }

        var headers = ParseCsvLine(header);
        var timestampIndex = FindTimestampColumnIndex(headers);
        // This has to run before the block-start, demand and descriptor lookups, because all of
        // them filter columns by this suffix number.
        compressorNumber = ResolveAvailableCompressorNumber(headers, compressorNumber);
        var compressorBlockStartIndex = FindCompressorBlockStartIndex(headers, compressorNumber);
        // The demand axis is used only when the role asks for it and a demand column exists among
        // this compressor's columns; otherwise the axis falls back to seconds.
        var demandIndex = role.PreferDemandAxis
            ? FindDemandColumnIndex(headers, compressorNumber, compressorBlockStartIndex)
            : -1;
        var useDemandAxis = demandIndex >= 0;
        var xAxisTitle = useDemandAxis ? "Demand (%)" : "Seconds";
        // sortByX is handed to every channel and is true only on the demand axis, where X follows
        // the demand readings rather than the row order.
        var sortByX = useDemandAxis;

        // BuildDescriptors is a lazy iterator, so it is materialized once here before being
        // counted and used to build accumulators.
        var descriptors = BuildDescriptors(headers, compressorNumber, demandIndex, compressorBlockStartIndex).ToList();
        if (descriptors.Count == 0)
        {
            throw new InvalidOperationException($"No trend columns were found for compressor {compressorNumber}.");
        }

        var accumulators = descriptors.Select(descriptor => new SeriesAccumulator(descriptor)).ToList();
        DateTime? startTime = null;
        var rowCount = 0;
        string? line;
        var rawRows = new List<BehaviorCsvTrendRawRow>();
        // Rows that are blank, have the wrong field count or have no usable X are skipped without
        // advancing rowCount. The row-index fallback for seconds therefore counts only accepted
        // rows.
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fields = ParseCsvLine(line);
            // A row whose field count differs from the header is dropped whole, so a value is
            // never read from the wrong column.
            if (fields.Count != headers.Count)
            {
                continue;
            }

            // With timestamps 10:00:00 and 10:00:05 the rows get 0 and 5 seconds. Without a
            // parsable timestamp a row gets its accepted-row index: 0, 1, 2 and so on.
            var timeSeconds = ResolveTimeSeconds(fields, timestampIndex, rowCount, ref startTime);
            var x = useDemandAxis
                ? (TryParseDouble(fields[demandIndex], out var demand) ? demand : double.NaN)
                : timeSeconds;
            if (double.IsNaN(x))
            {
                continue;
            }

            // The raw line is kept for every accepted row, even when no series takes a value from
            // it, so the X range below covers all accepted rows.
            rawRows.Add(new BehaviorCsvTrendRawRow(x, line));

            foreach (var accumulator in accumulators)
            {
                // The index is in range because the field count was checked against the header
                // above.
                var rawValue = fields[accumulator.Descriptor.Index];
                if (string.IsNullOrWhiteSpace(rawValue))
                {
                    continue;
                }

                // Numbers are stored as they are. Text is encoded only for Statuses columns, and
                // text in any other column is dropped for that row.
                if (TryParseDouble(rawValue, out var numericValue))
                {
                    accumulator.Add(x, numericValue);
                }
                else if (accumulator.Descriptor.IsCategoricalCandidate)
                {
                    accumulator.Add(x, accumulator.EncodeCategory(rawValue));
                }
            }

            rowCount++;
        }

        // A channel needs more than one sample. The Select index is the position among the kept
        // accumulators, not the column index, so colors follow the filtered order.
        var channels = accumulators
            .Where(accumulator => accumulator.Count > 1)
            .Select((accumulator, index) => accumulator.ToChannel(
                xAxisTitle,
                ResolveColor(accumulator.Descriptor.DisplayName, accumulator.Descriptor.GroupName, index),
                sortByX,
                maxChartPoints))
            .ToList();

        if (channels.Count == 0)
        {
            throw new InvalidOperationException("No numeric or status trend data was found in the selected CSV.");
        }

        // Each channel's GroupName comes from ClassifyGroup, so it matches exactly one name in
        // GroupOrder.
        var groups = GroupOrder
            .Select(groupName => BuildGroup(groupName, channels))
            .Where(group => group.Channels.Count > 0)
            .ToList();

        // XAxisMinimum and XAxisMaximum span every accepted row, including rows where no channel
        // had a value.
        return new BehaviorCsvTrendPreviewData
        {
            RoleDisplay = role.DisplayName + " · " + (useDemandAxis ? "X axis uses demand" : "X axis uses seconds"),
            XAxisTitle = xAxisTitle,
            UsesDemandAxis = useDemandAxis,
            CompressorNumber = compressorNumber,
            RowCount = rowCount,
            TrendColumnCount = channels.Count,
            HeaderLine = header,
            RawRows = rawRows,
            XAxisMinimum = rawRows.Count > 0 ? rawRows.Min(row => row.X) : channels.Min(channel => channel.XMin),
            XAxisMaximum = rawRows.Count > 0 ? rawRows.Max(row => row.X) : channels.Max(channel => channel.XMax),
            Groups = groups
        };
    }

    /// <summary>
    /// Collects, in their existing order, the channels whose GroupName matches groupName
    /// case-insensitively. Load calls it once per entry in GroupOrder.
    /// </summary>
    private static BehaviorCsvTrendGroupVm BuildGroup(string groupName, IEnumerable<BehaviorCsvTrendChannelVm> channels)
    {
        var group = new BehaviorCsvTrendGroupVm
        {
            Name = groupName,
            Description = GroupDescriptions.TryGetValue(groupName, out var description) ? description : string.Empty
        };

        foreach (var channel in channels.Where(channel =>
                     string.Equals(channel.GroupName, groupName, StringComparison.OrdinalIgnoreCase)))
        {
            group.Channels.Add(channel);
        }

        return group;
    }

    /// <summary>
    /// Yields one descriptor per header that survives cleaning, is not a timestamp and passes
    /// ShouldIncludeTrendColumn. The Index it carries points into the parsed fields of each data
    /// row.
    /// </summary>
    private static IEnumerable<ColumnDescriptor> BuildDescriptors(
        IReadOnlyList<string> headers,
        int compressorNumber,
        int demandIndex,
        int compressorBlockStartIndex)
    {
        var defaultTrendIndexes = FindDefaultTrendColumnIndexes(headers, compressorNumber, demandIndex, compressorBlockStartIndex);

        for (var index = 0; index < headers.Count; index++)
        {
            if (index == demandIndex && !defaultTrendIndexes.Contains(index))
            {
                continue;
            }

            var rawHeader = headers[index];
            // This rejects columns suffixed for another compressor and strips this compressor's
            // "-N" suffix from the display name.
            if (!TryCleanColumnName(rawHeader, compressorNumber, out var displayName))
            {
                continue;
            }

            if (IsTimestampColumn(displayName) || !ShouldIncludeTrendColumn(
                    headers,
                    index,
                    displayName,
                    compressorNumber,
                    compressorBlockStartIndex))
            {
                continue;
            }

            var groupName = ClassifyGroup(displayName);
            // Only Statuses columns may encode text values. IsDefaultTrend marks the principal RPM
            // and demand columns.
            yield return new ColumnDescriptor(
                index,
                rawHeader,
                displayName,
                groupName,
                ResolveUnit(displayName, groupName),
                defaultTrendIndexes.Contains(index),
                string.Equals(groupName, "Statuses", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Returns at most two indexes: the first qualifying principal RPM column and one demand
    /// column. When a demand X column was found it replaces the first demand-named column. For
    /// example, with RPM-1, DemandActual-1 and DemandRequested-1, and the X axis on DemandActual-1,
    /// the scan picks DemandRequested-1, which is then overwritten, giving {RPM-1, DemandActual-1}.
    /// </summary>
    private static HashSet<int> FindDefaultTrendColumnIndexes(
        IReadOnlyList<string> headers,
        int compressorNumber,
        int demandIndex,
        int compressorBlockStartIndex)
    {
        var indexes = new HashSet<int>();
        var principalRpmIndex = -1;
        var principalDemandIndex = -1;

        for (var index = 0; index < headers.Count; index++)
        {
            if (!TryCleanColumnName(headers[index], compressorNumber, out var displayName)
                || IsTimestampColumn(displayName)
                || !ShouldIncludeTrendColumn(headers, index, displayName, compressorNumber, compressorBlockStartIndex))
            {
                continue;
            }

            var normalized = Normalize(displayName);
            if (principalRpmIndex < 0 && IsPrincipalRpmTrend(normalized))
            {
                principalRpmIndex = index;
            }

            if (principalDemandIndex < 0 && index != demandIndex && IsDemandTrend(normalized))
            {
                principalDemandIndex = index;
            }
        }

        if (demandIndex >= 0)
        {
            principalDemandIndex = demandIndex;
        }

        if (principalRpmIndex >= 0)
        {
            indexes.Add(principalRpmIndex);
        }

        if (principalDemandIndex >= 0)
        {
            indexes.Add(principalDemandIndex);
        }

        return indexes;
    }

    /// <summary>
    /// Returns the index of the first header that IsTimestampColumn accepts, or -1 when there is
    /// none. The raw header is passed in, and IsTimestampColumn strips asterisks itself.
    /// </summary>
    private static int FindTimestampColumnIndex(IReadOnlyList<string> headers)
    {
        return headers
            .Select((header, index) => new { header, index })
            .FirstOrDefault(item => IsTimestampColumn(item.header))
            ?.index ?? -1;
    }

    /// <summary>
    /// Priority follows the candidate order, not the column order: a DEMANDACTUAL column anywhere
    /// wins over an earlier DEMANDREQUESTED. Only columns that pass cleaning and
    /// ShouldIncludeTrendColumn are considered, and -1 means none was found.
    /// </summary>
    private static int FindDemandColumnIndex(
        IReadOnlyList<string> headers,
        int compressorNumber,
        int compressorBlockStartIndex)
    {
        foreach (var candidate in new[] { "DEMANDACTUAL", "DEMANDREQUESTED", "VTDEMAND" })
        {
            for (var index = 0; index < headers.Count; index++)
            {
                if (!TryCleanColumnName(headers[index], compressorNumber, out var displayName)
                    || !ShouldIncludeTrendColumn(headers, index, displayName, compressorNumber, compressorBlockStartIndex))
                {
                    continue;
                }

                if (string.Equals(Normalize(displayName), candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Finds the index of this compressor's state column. For example, "*Comp State-2" gives the
    /// base name COMPSTATE with suffix 2. Suffixed columns before this index are treated as not
    /// belonging to the compressor. When a block start is found, unsuffixed columns are excluded.
    /// -1 means no such column exists.
    /// </summary>
    private static int FindCompressorBlockStartIndex(IReadOnlyList<string> headers, int compressorNumber)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            var rawHeader = headers[index].Trim().TrimStart('*').Trim();
            if (!TryGetTrailingCompressorSuffix(rawHeader, out var suffixNumber) || suffixNumber != compressorNumber)
            {
                continue;
            }

            var lastDashIndex = rawHeader.LastIndexOf('-');
            var baseName = lastDashIndex > 0
                ? Normalize(rawHeader[..lastDashIndex].Trim())
                : Normalize(rawHeader);
            if (baseName is "COMPSTATE" or "COMPRESSORSTATE")
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the requested number when its state column exists. Otherwise it returns the suffix
    /// of the first state column in header order, or the requested number when there is none. For
    /// example, a request for 3 in a file with Comp State-1 and Comp State-2 gives 1.
    /// </summary>
    private static int ResolveAvailableCompressorNumber(IReadOnlyList<string> headers, int requestedCompressorNumber)
    {
        if (FindCompressorBlockStartIndex(headers, requestedCompressorNumber) >= 0)
        {
            return requestedCompressorNumber;
        }

        for (var index = 0; index < headers.Count; index++)
        {
            var rawHeader = headers[index].Trim().TrimStart('*').Trim();
            if (!TryGetTrailingCompressorSuffix(rawHeader, out var suffixNumber))
            {
                continue;
            }

            var lastDashIndex = rawHeader.LastIndexOf('-');
            var baseName = lastDashIndex > 0
                ? Normalize(rawHeader[..lastDashIndex].Trim())
                : Normalize(rawHeader);
            if (baseName is "COMPSTATE" or "COMPRESSORSTATE")
            {
                return suffixNumber;
            }
        }

        return requestedCompressorNumber;
    }

    /// <summary>
    /// Returns false only for a header that is empty after trimming or that carries another
    /// compressor's numeric suffix. With compressor 2, "*Suct Temp-2" gives "Suct Temp" and "*Suct
    /// Temp-1" is rejected. "Ps-A" and "Suct Temp" come back unchanged, as does a header whose dash
    /// is the first or last character.
    /// </summary>
    private static bool TryCleanColumnName(string rawHeader, int compressorNumber, out string displayName)
    {
        displayName = rawHeader.Trim().TrimStart('*').Trim();
        if (displayName.Length == 0)
        {
            return false;
        }

        var lastDashIndex = displayName.LastIndexOf('-');
        if (lastDashIndex <= 0 || lastDashIndex >= displayName.Length - 1)
        {
            return true;
        }

        var suffix = displayName[(lastDashIndex + 1)..];
        if (!suffix.All(char.IsDigit) || !int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var suffixNumber))
        {
            return true;
        }

        if (suffixNumber != compressorNumber)
        {
            return false;
        }

        displayName = displayName[..lastDashIndex].Trim();
        return true;
    }

    /// <summary>
    /// A name on the exclusion lists is always rejected. A suffixed column must match this
    /// compressor and lie at or after the block start, when one exists. An unsuffixed column is
    /// kept only when no block start was found and its name is on the known list. So unsuffixed
    /// "Amps" is dropped when Comp State-1 exists and kept when it does not.
    /// </summary>
    private static bool ShouldIncludeTrendColumn(
        IReadOnlyList<string> headers,
        int index,
        string displayName,
        int compressorNumber,
        int compressorBlockStartIndex)
    {
        var rawHeader = headers[index].Trim().TrimStart('*').Trim();
        if (IsExcludedTrendHeader(rawHeader, displayName))
        {
            return false;
        }

        if (TryGetTrailingCompressorSuffix(rawHeader, out var suffixNumber))
        {
            if (suffixNumber != compressorNumber)
            {
                return false;
            }

            return compressorBlockStartIndex < 0 || index >= compressorBlockStartIndex;
        }

        return compressorBlockStartIndex < 0 && IsKnownUnsuffixedCompressorColumn(displayName);
    }

    /// <summary>
    /// "Ps-12" gives 12. "Ps-", "-5" and "Ps-1a" give false, and suffixNumber stays 0 whenever
    /// false is returned. Unlike TryCleanColumnName, this trims the text after the dash before
    /// checking it.
    /// </summary>
    private static bool TryGetTrailingCompressorSuffix(string rawHeader, out int suffixNumber)
    {
        suffixNumber = 0;
        var cleaned = rawHeader.Trim().TrimStart('*').Trim();
        var lastDashIndex = cleaned.LastIndexOf('-');
        if (lastDashIndex <= 0 || lastDashIndex >= cleaned.Length - 1)
        {
            return false;
        }

        var suffix = cleaned[(lastDashIndex + 1)..].Trim();
        return suffix.All(char.IsDigit)
               && int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out suffixNumber);
    }

    /// <summary>
    /// Names that count as compressor columns without a suffix. They are used only when the file
    /// has no state column for the chosen compressor.
    /// </summary>
    private static bool IsKnownUnsuffixedCompressorColumn(string displayName)
    {
        var normalized = Normalize(displayName);
        return IsDemandTrend(normalized)
               || IsPrincipalRpmTrend(normalized)
               || normalized is
                   "SURGERPM"
                   or "SUCTTEMP"
                   or "CHOKERPM"
                   or "BRGFAULT"
                   or "MTRFAULT"
                   or "IGV"
                   or "VAC"
                   or "SSH"
                   or "DSH"
                   or "STEPPER1POSITION"
                   or "POWERREQUESTED"
                   or "REQUESTEDPOWER"
                   or "ACTUALPOWER"
                   or "SUCTIONTEMP"
                   or "ACTUALPOWERKW"
                   or "DISCHPRESSURE"
                   or "DISCHARGETEMP"
                   or "AMPS"
                   or "DCBUS"
                   or "DCLINK"
                   or "SUCTPRESSURE"
                   or "INVERTERTEMP"
                   or "SENSORSFAULT"
                   or "SUCTIONPRESSURE"
                   or "COOLINGSOLENOID"
                   or "COMPRESSORSTATE"
                   or "DISCHARGEPRESSURE"
                   or "DISCHTEMP"
                   or "COMPSTATE"
                   or "COMPALARM"
                   or "COMPFAULT"
                   or "INTERLOCK"
                   or "CAVITYTEMP"
                   or "COMPALARM2";
    }

    /// <summary>
    /// Excludes a column when its normalized name is empty (for example "---"), is on the
    /// exact-name list, or contains one of the listed fragments. For example, "Fan Speed"
    /// normalizes to FANSPEED, which contains FAN. The I/O-point check runs last.
    /// </summary>
    private static bool IsExcludedTrendHeader(string rawHeader, string displayName)
    {
        var normalized = Normalize(displayName);
        if (normalized.Length == 0)
        {
            return true;
        }

        if (normalized is
            "DEMANDPERCENT"
            or "DEMANDPIDMODE"
            or "SLISOFEEDBACK"
            or "BASDEMANDLIMIT"
            or "BASKWLIMIT"
            or "SLISOSTATE"
            or "DEMANDLIMIT"
            or "DEMANDINDEX"
            or "BUTTONSTATE"
            or "CHILLERSTATE"
            or "SHUTDOWNTIME"
            or "NUMBERSTARTS"
            or "NUMBERFAULTS"
            or "DELAYONSTART"
            or "BASSTART"
            or "DELAYOFF"
            or "ECO"
            or "NUMBERBRGFAULTS"
            or "FAULTRESETDELAY"
            or "NUMBERBEARINGFAULTS"
            or "FAULTRESETCOUNTER")
        {
            return true;
        }

        if (normalized.Contains("FAN", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("FCM", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("MCM", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("AVG", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("AVERAGE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SMARDTLIFT", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SPTEMP", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ISOVALVE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("LADELAY", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SLOPE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SCOPE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("STATUS", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("HOURS", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This check uses the raw header because it needs the separators that Normalize removes.
        return ContainsIoToken(rawHeader);
    }

    /// <summary>
    /// Splits on spaces and common punctuation, so "Ps AI3" and "Ps(AI3)" both yield an "AI3"
    /// token.
    /// </summary>
    private static bool ContainsIoToken(string rawHeader)
    {
        var tokens = rawHeader.Split(
            new[] { ' ', '-', '_', '/', '\\', '.', ':', ';', '(', ')', '[', ']' },
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in tokens.Select(token => token.Trim().ToUpperInvariant()))
        {
            if (IsIoToken(token))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A token matches when it is one of the listed prefixes followed by one or more digits only.
    /// "AI3" and "EDO12" match, while "AIR", "DI" and "AI3B" do not.
    /// </summary>
    private static bool IsIoToken(string token)
    {
        if (token.Length < 2)
        {
            return false;
        }

        return HasNumericSuffix("AI")
               || HasNumericSuffix("AO")
               || HasNumericSuffix("DI")
               || HasNumericSuffix("DO")
               || HasNumericSuffix("EAI")
               || HasNumericSuffix("EAO")
               || HasNumericSuffix("EDI")
               || HasNumericSuffix("EDO");

        bool HasNumericSuffix(string prefix)
        {
            return token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                   && token.Length > prefix.Length
                   && token[prefix.Length..].All(char.IsDigit);
        }
    }

    /// <summary>
    /// The first parsable timestamp becomes the origin through the ref parameter and is shared
    /// across every later row of the same Load call. Earlier timestamps are clamped to 0. A row
    /// without a parsable timestamp returns rowIndex instead.
    /// </summary>
    private static double ResolveTimeSeconds(
        IReadOnlyList<string> fields,
        int timestampIndex,
        int rowIndex,
        ref DateTime? startTime)
    {
        if (timestampIndex >= 0 && timestampIndex < fields.Count && TryParseDateTime(fields[timestampIndex], out var timestamp))
        {
            startTime ??= timestamp;
            return Math.Max(0d, (timestamp - startTime.Value).TotalSeconds);
        }

        return rowIndex;
    }

    /// <summary>
    /// The listed exact formats are tried first, then a general invariant-culture parse. Both read
    /// the value as local time.
    /// </summary>
    private static bool TryParseDateTime(string value, out DateTime timestamp)
    {
        var formats = new[]
        {
            "M/d/yyyy H:mm:ss",
            "M/d/yyyy h:mm:ss tt",
            "MM/dd/yyyy HH:mm:ss",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss"
        };

        return DateTime.TryParseExact(
                   value.Trim(),
                   formats,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal,
                   out timestamp)
               || DateTime.TryParse(
                   value.Trim(),
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal,
                   out timestamp);
    }

    /// <summary>
    /// The invariant culture is tried before the current culture. With NumberStyles.Any the comma
    /// counts as a thousands separator, so "1,5" reads as 15 before the current culture is
    /// consulted. NaN and infinities are rejected, and result is 0 whenever false is returned.
    /// </summary>
    internal static bool TryParseDouble(string value, out double result)
    {
        var trimmed = value.Trim();
        if ((double.TryParse(
                 trimmed,
                 NumberStyles.Any,
                 CultureInfo.InvariantCulture,
                 out result)
             || double.TryParse(
                 trimmed,
                 NumberStyles.Any,
                 CultureInfo.CurrentCulture,
                 out result))
            && !double.IsNaN(result)
            && !double.IsInfinity(result))
        {
            return true;
        }

        result = 0d;
        return false;
    }

    /// <summary>
    /// The checks run in order and the first match wins. "IGV Position" gives Positions, "Inverter
    /// Temp Fault" gives Temperatures because TEMP is tested before FAULT, "DC Bus Fault" gives
    /// Electrical, and "Demand Actual" falls through to System.
    /// </summary>
    private static string ClassifyGroup(string displayName)
    {
        var normalized = Normalize(displayName);
        if (IsPressureOrSuperheatPoint(normalized))
        {
            return "Pressures";
        }

        if (IsTemperaturePoint(normalized))
        {
            return "Temperatures";
        }

        if (normalized.Contains("IGV", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("STEPPER", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("POSITION", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("VALVE", StringComparison.OrdinalIgnoreCase))
        {
            return "Positions";
        }

        if (IsElectricalPoint(normalized))
        {
            return "Electrical";
        }

        if (normalized.Contains("STATE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("STATUS", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ALARM", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("FAULT", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("INTERLOCK", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SOLENOID", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("COUNTER", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("START", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ONLINE", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("DELAY", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ISO", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("ECO", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("LEVITATION", StringComparison.OrdinalIgnoreCase))
        {
            return "Statuses";
        }

        if (IsSystemPoint(normalized))
        {
            return "System";
        }

        return "Other";
    }

    /// <summary>
    /// The first matching rule wins, and name fragments are tested before the group. "Surge RPM"
    /// gives rpm, "Power Requested" gives kW, "Suction Pressure" gives pressure, and "IGV" gives %.
    /// Anything unmatched gets an empty unit.
    /// </summary>
    private static string ResolveUnit(string displayName, string groupName)
    {
        var normalized = Normalize(displayName);
        if (normalized.Contains("RPM", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("SPEED", StringComparison.OrdinalIgnoreCase))
        {
            return "rpm";
        }

        if (normalized.Contains("POWER", StringComparison.OrdinalIgnoreCase))
        {
            return "kW";
        }

        if (normalized.Contains("AMPS", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("CURRENT", StringComparison.OrdinalIgnoreCase))
        {
            return "A";
        }

        if (normalized.Contains("VAC", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("VOLT", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("DCBUS", StringComparison.OrdinalIgnoreCase))
        {
            return "V";
        }

        if (string.Equals(groupName, "Pressures", StringComparison.OrdinalIgnoreCase))
        {
            return "pressure";
        }

        if (string.Equals(groupName, "Temperatures", StringComparison.OrdinalIgnoreCase))
        {
            return "temperature";
        }

        if (normalized is "SSH" or "DSH"
            || normalized.Contains("SUPERHEAT", StringComparison.OrdinalIgnoreCase))
        {
            return "superheat";
        }

        if (normalized.Contains("DEMAND", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("IGV", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("POSITION", StringComparison.OrdinalIgnoreCase))
        {
            return "%";
        }

        return string.Empty;
    }

    /// <summary>
    /// Exact matches only, so "Surge RPM" is not a principal RPM trend.
    /// </summary>
    private static bool IsPrincipalRpmTrend(string normalized)
    {
        return normalized is "RPM" or "VTRPM" or "ACTUALSPEEDRPM";
    }

    /// <summary>
    /// Exact matches only. The same three names are the candidates in FindDemandColumnIndex.
    /// </summary>
    private static bool IsDemandTrend(string normalized)
    {
        return normalized is "DEMANDACTUAL" or "DEMANDREQUESTED" or "VTDEMAND";
    }

    /// <summary>
    /// PS and PD match only as whole names. Any name containing PRESS, which includes PRESSURE, or
    /// SUPERHEAT also matches.
    /// </summary>
    private static bool IsPressureOrSuperheatPoint(string normalized)
    {
        return normalized is
            "PS"
            or "PD"
            or "SSH"
            or "DSH"
            or "SUCTIONPRESSURE"
            or "SUCPRESSURE"
            or "SUCTPRESSURE"
            or "SUCTIONPRESS"
            or "DISCHARGEPRESSURE"
            or "DISCHPRESSURE"
            or "DISCHPRESS"
               || normalized.Contains("PRESSURE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("PRESS", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("SUPERHEAT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TS and TD match only as whole names. The TEMP substring covers the other listed names as
    /// well.
    /// </summary>
    private static bool IsTemperaturePoint(string normalized)
    {
        return normalized is
            "TS"
            or "TD"
            or "SUCTIONTEMP"
            or "SUCTTEMP"
            or "SUCTIONTEMPERATURE"
            or "DISCHTEMP"
            or "DISCHARGETEMP"
            or "DISCHARGETEMPERATURE"
               || normalized.Contains("TEMPERATURE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TEMP", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// AMPS must be the whole name, so "Motor Amps" is not matched here. VAC matches anywhere in
    /// the name, while DCBUS and DCLINK must begin it.
    /// </summary>
    private static bool IsElectricalPoint(string normalized)
    {
        return normalized is
            "POWERREQUESTED"
            or "REQUESTEDPOWER"
            or "ACTUALPOWER"
            or "ACTUALPOWERKW"
            or "DCLINKVOLTAGE"
            or "AMPS"
            or "VAC"
            or "DCBUS"
            or "DCBUSVOLTAGE"
            or "DCLINK"
               || normalized.Contains("VAC", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("DCBUS", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("DCLINK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is the last check before Other, so a demand or speed name that also holds a status word
    /// has already been classed as Statuses.
    /// </summary>
    private static bool IsSystemPoint(string normalized)
    {
        return normalized.Contains("DEMAND", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("RPM", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("SPEED", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("SURGE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CHOKE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Principal RPM and demand channels get fixed colors whatever their index. Other channels get
    /// the group color at index 0 mod 3 and otherwise palette[index % 3]; index 4 in Temperatures,
    /// for example, picks the second palette entry. Each palette's first entry equals that group's
    /// base color.
    /// </summary>
    private static string ResolveColor(string displayName, string groupName, int index)
    {
        var normalized = Normalize(displayName);
        if (IsPrincipalRpmTrend(normalized))
        {
            return "#0078D4";
        }

        if (IsDemandTrend(normalized))
        {
            return "#F7630C";
        }

        var baseColor = GroupColors.TryGetValue(groupName, out var groupColor) ? groupColor : "#8A8886";
        if (index % 3 == 0)
        {
            return baseColor;
        }

        string[] palette = groupName switch
        {
            "System" => new[] { "#0078D4", "#4A89DC", "#64B5F6" },
            "Electrical" => new[] { "#00A8B5", "#367C91", "#4CC7D1" },
            "Pressures" => new[] { "#5B8DEF", "#2B579A", "#87A9F7" },
            "Temperatures" => new[] { "#FD990F", "#C96F00", "#F8B95E" },
            "Positions" => new[] { "#D83B01", "#A4262C", "#FF8C42" },
            "Statuses" => new[] { "#2EA059", "#107C10", "#69B578" },
            _ => new[] { "#8A8886", "#605E5C", "#A19F9D" }
        };

        return palette[index % palette.Length];
    }

    /// <summary>
    /// "Date/Time" normalizes to DATETIME and matches, and "Time" matches exactly. "Run Time"
    /// becomes RUNTIME and does not match.
    /// </summary>
    private static bool IsTimestampColumn(string header)
    {
        var normalized = Normalize(header.Trim().TrimStart('*'));
        return normalized.Contains("DATETIME", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase)
               || normalized == "TIME";
    }

    /// <summary>
    /// For example "*Suct Temp-2" becomes "SUCTTEMP2". Letters and digits are kept by Unicode
    /// category, and everything else is removed.
    /// </summary>
    internal static string Normalize(string value)
    {
        return new string(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// A quote toggles quoted mode, and a doubled quote inside quotes yields one literal quote.
    /// Commas split fields only outside quotes. Each field is trimmed, including text that was
    /// quoted. For example, a,"b,c","""" gives [a, b,c, "]. An empty line gives one empty field,
    /// and a trailing comma adds an empty last field.
    /// </summary>
    internal static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                fields.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        fields.Add(current.ToString().Trim());
        return fields;
    }

    /// <summary>
    /// Index is the column position in each parsed row. DisplayName has its asterisks and this
    /// compressor's suffix removed.
    /// </summary>
    private sealed record ColumnDescriptor(
        int Index,
        string RawColumnName,
        string DisplayName,
        string GroupName,
        string Unit,
        bool IsDefaultTrend,
        bool IsCategoricalCandidate);

    /// <summary>
    /// Collects the (X, Y) samples for one column in row order, plus the text-to-code maps for
    /// status columns that hold text.
    /// </summary>
    private sealed class SeriesAccumulator
    {
        private readonly List<(double X, double Y)> _samples = new();
        /// <summary>
        /// Codes are looked up case-insensitively, so text values that differ only in case share
        /// one code.
        /// </summary>
        private readonly Dictionary<string, double> _categoryCodes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse map from code to the first spelling seen, used for the legend.
        /// </summary>
        private readonly Dictionary<double, string> _categoryLabels = new();

        public SeriesAccumulator(ColumnDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public ColumnDescriptor Descriptor { get; }
        public int Count => _samples.Count;
        /// <summary>
        /// Becomes true once any text value has been encoded, even if the column also held numbers.
        /// </summary>
        public bool HasCategories => _categoryCodes.Count > 0;

        public void Add(double x, double y)
        {
            _samples.Add((x, y));
        }

        /// <summary>
        /// Codes are assigned in first-seen order starting at 0. For example, "Off", "Running",
        /// "off" gives 0, 1, 0, and the label for code 0 stays "Off".
        /// </summary>
        public double EncodeCategory(string rawValue)
        {
            var trimmed = rawValue.Trim();
            if (!_categoryCodes.TryGetValue(trimmed, out var code))
            {
                code = _categoryCodes.Count;
                _categoryCodes[trimmed] = code;
                _categoryLabels[code] = trimmed;
            }

            return code;
        }

        /// <summary>
        /// The legend lists up to the eight lowest codes, such as "0=Off, 1=Running", and is empty
        /// for purely numeric columns. The sample list and the sortByX and maxChartPoints settings
        /// are passed on to the channel.
        /// </summary>
        public BehaviorCsvTrendChannelVm ToChannel(string xAxisTitle, string colorHex, bool sortByX, int maxChartPoints)
        {
            var categoryLegend = HasCategories
                ? string.Join(
                    ", ",
                    _categoryLabels
                        .OrderBy(kvp => kvp.Key)
                        .Take(8)
                        .Select(kvp => $"{kvp.Key:0}={kvp.Value}"))
                : string.Empty;

            return new BehaviorCsvTrendChannelVm(
                Descriptor.RawColumnName,
                Descriptor.DisplayName,
                Descriptor.GroupName,
                Descriptor.Unit,
                xAxisTitle,
                colorHex,
                HasCategories,
                categoryLegend,
                Descriptor.IsDefaultTrend,
                _samples,
                sortByX,
                maxChartPoints);
        }
    }
}
