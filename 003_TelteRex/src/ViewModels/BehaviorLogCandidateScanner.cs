/*
 * Scans a folder tree of CSV logs for stretches of per-compressor data worth reviewing and returns
 * them as scored candidates. ScanFile reads the header once to map each numbered compressor's
 * columns. It then turns every well-formed row into one sample per compressor and tags each sample
 * with how many compressors were running in that row. After the whole file is read, four detectors
 * look for steady running stretches, startups, shutdowns and fault periods. Each hit goes through
 * BuildCandidate, which computes ranges, percentages, change counts and a score, and Scan keeps
 * the 250 highest-scoring candidates across all files.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace TelteRex.ViewModels;

internal static class BehaviorLogCandidateScanner
{
    /// <summary>
    /// Minimum length, in samples, of a steady running stretch reported with the "Table" role.
    /// </summary>
    private const int MinimumRunningRows = 60;
    /// <summary>
    /// Minimum length of a startup or shutdown window; FindStableRunningEnd and FindStoppedEnd also
    /// extend a window by this many samples past the point where it settles.
    /// </summary>
    private const int MinimumTransitionRows = 20;
    /// <summary>
    /// A sample counts as stopped only at or below this RPM, and only when demand and power are
    /// also at most 1.
    /// </summary>
    private const double StoppedRpmThreshold = 500.0;
    /// <summary>
    /// Serves two purposes: the RPM at or above which a sample with some power counts as running,
    /// and the RPM step between adjacent samples that CountJumpRows treats as a jump.
    /// </summary>
    private const double RunningRpmThreshold = 5000.0;

    public static IReadOnlyList<BehaviorLogCandidateVm> Scan(string folderPath)
    {
        var candidates = new List<BehaviorLogCandidateVm>();

        // Paths are sorted case-insensitively so that files are always visited in the same order,
        // whatever order the file system enumerates them in.
        foreach (var filePath in Directory.EnumerateFiles(folderPath, "*.csv", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList())
        {
            // ScanFile yields only after it has read every row, so a read or parse failure drops
            // that file's candidates and scanning moves on to the next file.
            try
            {
                candidates.AddRange(ScanFile(filePath));
            }
            catch
            {
            }
        }

        // Ties in score are broken by file name and then compressor number, so the cut at 250
        // gives the same result on every run.
        return candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.SourceFileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.CompressorNumber)
            .Take(250)
            .ToList();
    }

    private static IEnumerable<BehaviorLogCandidateVm> ScanFile(string filePath)
    {
        using var reader = new StreamReader(filePath);
        // The first line is the header; a file whose first line is blank produces no candidates.
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            yield break;
        }

        var headers = ParseCsvLine(headerLine);
        // This is -1 when no header looks like a time column, and ResolveTimeSeconds then falls
        // back to row positions.
        var timestampIndex = FindTimestampColumnIndex(headers);
        var maps = BuildCompressorColumnMaps(headers);
        // A file with no compressor that has both demand and RPM columns is skipped before any
        // data row is parsed.
        if (maps.Count == 0)
        {
            yield break;
        }

        var rowsByCompressor = maps.ToDictionary(map => map.Number, _ => new List<CompressorLogSample>());
        // Shared by reference with ResolveTimeSeconds across every row of this file; it holds the
        // first timestamp that parsed, which becomes time zero.
        DateTime? startTime = null;
        // Counts only accepted rows, so blank lines and rows with the wrong field count do not
        // leave gaps in the sample indexes.
        var rowIndex = 0;
        string? line;

        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var fields = ParseCsvLine(line);
            // A row whose field count differs from the header's is dropped rather than read,
            // because a shifted column would put values under the wrong compressor.
            if (fields.Count != headers.Count)
            {
                continue;
            }

            var seconds = ResolveTimeSeconds(fields, timestampIndex, rowIndex, ref startTime);
            var parsedRows = new List<CompressorLogSample>();
            foreach (var map in maps)
            {
                var sample = CreateSample(fields, map, rowIndex, seconds);
                parsedRows.Add(sample);
            }

            // The running count can only be known once every compressor in the row has been
            // parsed, so it is set in a second pass; CountStagingChanges later relies on it.
            var onlineCount = parsedRows.Count(IsRunningCandidate);
            foreach (var sample in parsedRows)
            {
                sample.OnlineCompressorCount = onlineCount;
                rowsByCompressor[sample.CompressorNumber].Add(sample);
            }

            rowIndex++;
        }

        foreach (var map in maps)
        {
            var samples = rowsByCompressor[map.Number];
            if (samples.Count == 0)
            {
                continue;
            }

            // Each compressor's samples pass through all four detectors, and their results can
            // overlap in time.
            foreach (var candidate in BuildRunningCandidates(filePath, samples)) yield return candidate;
            foreach (var candidate in BuildStartupCandidates(filePath, samples)) yield return candidate;
            foreach (var candidate in BuildShutdownCandidates(filePath, samples)) yield return candidate;
            foreach (var candidate in BuildPowerLossCandidates(filePath, samples)) yield return candidate;
        }
    }

    private static List<CompressorColumnMap> BuildCompressorColumnMaps(IReadOnlyList<string> headers)
    {
        // Only headers that are state columns with a numeric suffix, such as "Comp State-3",
        // decide which compressor numbers exist; the numbers are deduplicated and sorted
        // ascending.
        var numbers = headers
            .Select((header, index) => new { header, index })
            .Where(item => TryGetTrailingCompressorSuffix(item.header, out _) && IsCompressorStateHeader(item.header))
            .Select(item =>
            {
                _ = TryGetTrailingCompressorSuffix(item.header, out var number);
                return number;
            })
            .Distinct()
            .OrderBy(number => number)
            .ToList();

        var maps = new List<CompressorColumnMap>();
        foreach (var number in numbers)
        {
            // This is the first state column for this number; columns carrying the same suffix
            // that appear before it are not examined by the loop below.
            var start = FindCompressorBlockStartIndex(headers, number);
            if (start < 0)
            {
                continue;
            }

            var map = new CompressorColumnMap(number, start);
            for (var index = start; index < headers.Count; index++)
            {
                if (!TryGetTrailingCompressorSuffix(headers[index], out var suffix) || suffix != number)
                {
                    continue;
                }

                // Spacing, case and punctuation are dropped before matching, so "Actual Power
                // (kW)-2" matches "ACTUALPOWERKW". If two columns map to the same field, the later
                // one wins, while fault columns accumulate.
                var baseName = Normalize(RemoveTrailingSuffix(headers[index]));
                switch (baseName)
                {
                    case "COMPSTATE":
                    case "COMPRESSORSTATE":
                        map.StateIndex = index;
                        break;
                    case "DEMANDACTUAL":
                        map.DemandActualIndex = index;
                        break;
                    case "DEMANDREQUESTED":
                        map.DemandRequestedIndex = index;
                        break;
                    case "RPM":
                    case "VTRPM":
                        map.RpmIndex = index;
                        break;
                    case "ACTUALPOWER":
                    case "ACTUALPOWERKW":
                    case "VTPOWER":
                        map.PowerIndex = index;
                        break;
                    case "COMPFAULT":
                    case "COMPRESSORFAULT":
                    case "BEARINGFAULT":
                    case "SENSORSFAULT":
                    case "BRGFAULT":
                    case "MTRFAULT":
                    case "MOTORFAULT":
                        map.FaultIndexes.Add(index);
                        break;
                }
            }

            // Compressors lacking demand or RPM columns are dropped, so every kept map can produce
            // the numbers the detectors rely on.
            if (map.HasCoreColumns)
            {
                maps.Add(map);
            }
        }

        return maps;
    }

    private static IEnumerable<BehaviorLogCandidateVm> BuildRunningCandidates(string filePath, IReadOnlyList<CompressorLogSample> samples)
    {
        // Holds -1 while outside a stretch; otherwise it is the index of the first running,
        // fault-free sample in the current stretch.
        var segmentStart = -1;
        for (var index = 0; index < samples.Count; index++)
        {
            if (IsRunningCandidate(samples[index]) && !samples[index].FaultActive)
            {
                segmentStart = segmentStart < 0 ? index : segmentStart;
                continue;
            }

            if (segmentStart >= 0)
            {
                foreach (var candidate in BuildSegmentIfLongEnough(filePath, "Table", samples, segmentStart, index - 1, MinimumRunningRows))
                {
                    yield return candidate;
                }

                segmentStart = -1;
            }
        }

        // Closes a stretch that is still open at the last sample, so a compressor running to the
        // end of the file is not lost.
        if (segmentStart >= 0)
        {
            foreach (var candidate in BuildSegmentIfLongEnough(filePath, "Table", samples, segmentStart, samples.Count - 1, MinimumRunningRows))
            {
                yield return candidate;
            }
        }
    }

    private static IEnumerable<BehaviorLogCandidateVm> BuildStartupCandidates(string filePath, IReadOnlyList<CompressorLogSample> samples)
    {
        // Once a startup has been reported, the indexes up to its end are skipped, so one startup
        // is not reported again from each of its neighbouring indexes.
        var consumedUntil = -1;
        for (var index = 1; index < samples.Count; index++)
        {
            if (index <= consumedUntil)
            {
                continue;
            }

            // Looks at up to 45 samples before index. For example, at index 100 the window is
            // 55..99, and at least 8 of those must be stopped; then at least 15 of samples
            // 100..189 must be running.
            var beforeStopped = samples
                .Skip(Math.Max(0, index - 45))
                .Take(Math.Min(45, index))
                .Count(IsStoppedCandidate);
            var afterRunning = samples.Skip(index).Take(90).Count(IsRunningCandidate);
            if (beforeStopped < 8 || afterRunning < 15)
            {
                continue;
            }

            // The window starts 45 samples before the transition point, or at 0, so the candidate
            // shows the stopped lead-in.
            var start = Math.Max(0, index - 45);
            var end = FindStableRunningEnd(samples, index, 45);
            if (end <= start)
            {
                continue;
            }

            foreach (var candidate in BuildSegmentIfLongEnough(filePath, "Startup", samples, start, end, MinimumTransitionRows))
            {
                yield return candidate;
                consumedUntil = end;
            }
        }
    }

    private static IEnumerable<BehaviorLogCandidateVm> BuildShutdownCandidates(string filePath, IReadOnlyList<CompressorLogSample> samples)
    {
        var consumedUntil = -1;
        for (var index = 1; index < samples.Count; index++)
        {
            if (index <= consumedUntil)
            {
                continue;
            }

            // Mirrors the startup check with a longer lead-in: up to 90 samples before index must
            // contain at least 15 running samples, and up to 90 samples from index must contain at
            // least 8 stopped ones.
            var beforeRunning = samples
                .Skip(Math.Max(0, index - 90))
                .Take(Math.Min(90, index))
                .Count(IsRunningCandidate);
            var afterStopped = samples.Skip(index).Take(90).Count(IsStoppedCandidate);
            if (beforeRunning < 15 || afterStopped < 8)
            {
                continue;
            }

            var start = Math.Max(0, index - 90);
            // The end is the first point where 45 consecutive stopped samples have been seen, plus
            // the padding, or start+180 if that never happens.
            var end = FindStoppedEnd(samples, index, 45);
            if (end <= start)
            {
                continue;
            }

            foreach (var candidate in BuildSegmentIfLongEnough(filePath, "Shutdown", samples, start, end, MinimumTransitionRows))
            {
                yield return candidate;
                consumedUntil = end;
            }
        }
    }

    private static IEnumerable<BehaviorLogCandidateVm> BuildPowerLossCandidates(string filePath, IReadOnlyList<CompressorLogSample> samples)
    {
        // Groups consecutive samples with an active fault into one event, regardless of running
        // state.
        var segmentStart = -1;
        for (var index = 0; index < samples.Count; index++)
        {
            if (samples[index].FaultActive)
            {
                segmentStart = segmentStart < 0 ? index : segmentStart;
                continue;
            }

            if (segmentStart >= 0)
            {
                // The event is padded by 30 samples on each side within the file's bounds. For
                // example, faults at 50..52 with 53 clear give 20..83, which is 64 rows; this
                // easily clears the 8-row minimum.
                var start = Math.Max(0, segmentStart - 30);
                var end = Math.Min(samples.Count - 1, index + 30);
                foreach (var candidate in BuildSegmentIfLongEnough(filePath, "PowerLoss", samples, start, end, 8))
                {
                    yield return candidate;
                }

                segmentStart = -1;
            }
        }

        if (segmentStart >= 0)
        {
            // A fault still active at the last sample only gets leading padding, since there are
            // no samples after it.
            var start = Math.Max(0, segmentStart - 30);
            foreach (var candidate in BuildSegmentIfLongEnough(filePath, "PowerLoss", samples, start, samples.Count - 1, 8))
            {
                yield return candidate;
            }
        }
    }

    private static IEnumerable<BehaviorLogCandidateVm> BuildSegmentIfLongEnough(
        string filePath,
        string role,
        IReadOnlyList<CompressorLogSample> samples,
        int start,
        int end,
        int minimumRows)
    {
        // Start and end are inclusive indexes into samples; an empty or reversed range yields
        // nothing.
        if (end < start)
        {
            yield break;
        }

        if (end - start + 1 < minimumRows)
        {
            yield break;
        }

        yield return BuildCandidate(filePath, role, samples, start, end);
    }

    private static BehaviorLogCandidateVm BuildCandidate(
        string filePath,
        string role,
        IReadOnlyList<CompressorLogSample> samples,
        int start,
        int end)
    {
        // Copies the inclusive range start..end; the callers guarantee at least minimumRows
        // samples, so segment[0] and segment[^1] exist.
        var segment = samples.Skip(start).Take(end - start + 1).ToList();
        var rows = segment.Count;
        var demandMin = segment.Min(sample => sample.Demand);
        var demandMax = segment.Max(sample => sample.Demand);
        var rpmMin = segment.Min(sample => sample.Rpm);
        var rpmMax = segment.Max(sample => sample.Rpm);
        // The guard of 1 only protects the division; rows is never zero here because the segment
        // is non-empty.
        var runningPercent = segment.Count(IsRunningCandidate) * 100.0 / Math.Max(1, rows);
        var faultPercent = segment.Count(sample => sample.FaultActive) * 100.0 / Math.Max(1, rows);
        // Counts how often the number of running compressors changes between adjacent samples of
        // this segment.
        var stagingChanges = CountStagingChanges(segment);
        var jumpCount = CountJumpRows(segment);
        var score = ScoreCandidate(role, rows, demandMin, demandMax, rpmMin, rpmMax, runningPercent, faultPercent, stagingChanges, jumpCount);

        return new BehaviorLogCandidateVm(
            role,
            filePath,
            segment[0].CompressorNumber,
            segment[0].RowIndex,
            segment[^1].RowIndex,
            segment[0].Seconds,
            segment[^1].Seconds,
            rows,
            demandMin,
            demandMax,
            rpmMin,
            rpmMax,
            runningPercent,
            faultPercent,
            stagingChanges,
            jumpCount,
            score);
    }

    private static double ScoreCandidate(
        string role,
        int rows,
        double demandMin,
        double demandMax,
        double rpmMin,
        double rpmMax,
        double runningPercent,
        double faultPercent,
        int stagingChanges,
        int jumpCount)
    {
        // Each term is capped, so no single statistic can dominate the total. Fault percentage,
        // staging changes and jumps lower the score, while range, duration and RPM swing raise it.
        var demandRange = Math.Max(0, demandMax - demandMin);
        var rowScore = Math.Min(15, rows / 120.0);
        var rpmScore = Math.Min(25, (Math.Max(0, rpmMax - rpmMin)) / 900.0);
        var stagingScore = Math.Min(30, stagingChanges * 4.0);
        var jumpScore = Math.Min(25, jumpCount * 2.0);
        var faultPenalty = Math.Min(45, faultPercent * 0.7);

        // Table example: demand from 0 to 100 gives 55, 100% running gives 20, and 600 rows give
        // 5; both extremes add 5 each, for 90. With 2 staging changes (8) and 1 jump (2), the
        // score is 80. Startup example: 35, plus 10 for a 9000 RPM swing, plus 1 for 120 rows,
        // plus 10 for a 40-point demand range, gives 56.
        var score = role switch
        {
            "Table" => Math.Min(55, demandRange * 0.55) + Math.Min(20, runningPercent * 0.2) + rowScore + (demandMin <= 5 ? 5 : 0) + (demandMax >= 95 ? 5 : 0) - faultPenalty - stagingScore - jumpScore,
            "Startup" => 35 + rpmScore + rowScore + Math.Min(15, demandRange * 0.25) - faultPenalty - Math.Min(20, stagingChanges * 3.0),
            "Shutdown" => 35 + rpmScore + rowScore + Math.Min(15, demandRange * 0.25) - faultPenalty - Math.Min(20, stagingChanges * 3.0),
            "PowerLoss" => Math.Min(60, faultPercent * 1.4) + rowScore + rpmScore,
            _ => 0
        };

        // Rounded to one decimal and clamped to 0..100, so heavy penalties give 0 rather than a
        // negative score, and an unknown role also scores 0.
        return Math.Clamp(Math.Round(score, 1), 0, 100);
    }

    private static CompressorLogSample CreateSample(IReadOnlyList<string> fields, CompressorColumnMap map, int rowIndex, double seconds)
    {
        // Demand comes from the actual-demand column, then from the requested-demand column, and
        // otherwise is 0. A column that is absent (index -1) or unparseable reads as null, which
        // selects the next fallback.
        var demand = ReadDouble(fields, map.DemandActualIndex) ?? ReadDouble(fields, map.DemandRequestedIndex) ?? 0;
        return new CompressorLogSample
        {
            CompressorNumber = map.Number,
            RowIndex = rowIndex,
            Seconds = seconds,
            Demand = demand,
            RequestedDemand = ReadDouble(fields, map.DemandRequestedIndex) ?? demand,
            Rpm = ReadDouble(fields, map.RpmIndex) ?? 0,
            Power = ReadDouble(fields, map.PowerIndex) ?? 0,
            State = ReadString(fields, map.StateIndex),
            FaultActive = map.FaultIndexes.Any(index => IsFaultValue(ReadString(fields, index)))
        };
    }

    private static int FindStableRunningEnd(IReadOnlyList<CompressorLogSample> samples, int start, int stableRows)
    {
        var stableCount = 0;
        for (var index = start; index < samples.Count; index++)
        {
            // Any sample that is not running resets the count, so only an unbroken run of
            // stableRows samples counts. For example, if every sample from 100 on is running, the
            // count reaches 45 at 144 and the method returns 164.
            stableCount = IsRunningCandidate(samples[index]) ? stableCount + 1 : 0;
            if (stableCount >= stableRows)
            {
                return Math.Min(samples.Count - 1, index + MinimumTransitionRows);
            }
        }

        // Without a stable run, the window is capped at 180 samples past the transition point or
        // at the last sample.
        return Math.Min(samples.Count - 1, start + 180);
    }

    private static int FindStoppedEnd(IReadOnlyList<CompressorLogSample> samples, int start, int stableRows)
    {
        var stableCount = 0;
        for (var index = start; index < samples.Count; index++)
        {
            stableCount = IsStoppedCandidate(samples[index]) ? stableCount + 1 : 0;
            if (stableCount >= stableRows)
            {
                return Math.Min(samples.Count - 1, index + MinimumTransitionRows);
            }
        }

        return Math.Min(samples.Count - 1, start + 180);
    }

    private static bool IsRunningCandidate(CompressorLogSample sample)
    {
        // A state text containing "RUNNING" in any case is enough on its own. Otherwise the sample
        // needs both high RPM and at least 1 unit of power.
        return sample.State.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ||
               (sample.Rpm >= RunningRpmThreshold && sample.Power >= 1.0);
    }

    private static bool IsStoppedCandidate(CompressorLogSample sample)
    {
        // All three conditions must hold, so a sample with low RPM but some demand does not count
        // as stopped.
        return sample.Rpm <= StoppedRpmThreshold && sample.Demand <= 1.0 && sample.Power <= 1.0;
    }

    private static int CountStagingChanges(IReadOnlyList<CompressorLogSample> samples)
    {
        var count = 0;
        for (var index = 1; index < samples.Count; index++)
        {
            // Compares the running count that ScanFile stored on adjacent samples; each row where
            // it differs counts once.
            if (samples[index].OnlineCompressorCount != samples[index - 1].OnlineCompressorCount)
            {
                count++;
            }
        }

        return count;
    }

    private static int CountJumpRows(IReadOnlyList<CompressorLogSample> samples)
    {
        var count = 0;
        for (var index = 1; index < samples.Count; index++)
        {
            // A row counts as a jump when demand moves more than 15 or RPM moves more than 5000
            // from the previous sample; a row that meets both conditions still counts once.
            if (Math.Abs(samples[index].Demand - samples[index - 1].Demand) > 15.0 ||
                Math.Abs(samples[index].Rpm - samples[index - 1].Rpm) > RunningRpmThreshold)
            {
                count++;
            }
        }

        return count;
    }

    private static int FindTimestampColumnIndex(IReadOnlyList<string> headers)
    {
        // Takes the first header whose normalized name contains DATETIME or TIMESTAMP or is
        // exactly TIME. For example, "Date/Time" normalizes to "DATETIME" and matches.
        var match = headers
            .Select((header, index) => new { header, index })
            .FirstOrDefault(item => Normalize(item.header).Contains("DATETIME", StringComparison.OrdinalIgnoreCase) ||
                                    Normalize(item.header).Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase) ||
                                    Normalize(item.header) == "TIME");
        return match?.index ?? -1;
    }

    private static int FindCompressorBlockStartIndex(IReadOnlyList<string> headers, int compressorNumber)
    {
        for (var index = 0; index < headers.Count; index++)
        {
            // A compressor's block begins at the first column that both carries its suffix and is
            // a state column.
            if (TryGetTrailingCompressorSuffix(headers[index], out var suffix) &&
                suffix == compressorNumber &&
                IsCompressorStateHeader(headers[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static bool IsCompressorStateHeader(string header)
    {
        // Strips the numeric suffix and normalizes, so "*Comp State - 4" becomes "COMPSTATE".
        var normalized = Normalize(RemoveTrailingSuffix(header));
        return normalized is "COMPSTATE" or "COMPRESSORSTATE";
    }

    internal static bool TryGetTrailingCompressorSuffix(string rawHeader, out int suffixNumber)
    {
        suffixNumber = 0;
        // A leading '*' and surrounding spaces are ignored before looking for the suffix.
        var header = rawHeader.Trim().TrimStart('*').Trim();
        var lastDashIndex = header.LastIndexOf('-');
        // The dash must have text both before and after it: "RPM-" and "-2" are rejected, while
        // "RPM - 2" is accepted because the suffix is trimmed.
        if (lastDashIndex <= 0 || lastDashIndex >= header.Length - 1)
        {
            return false;
        }

        var suffix = header[(lastDashIndex + 1)..].Trim();
        // Every suffix character must be a digit; a digit string too long for int fails TryParse,
        // so the method returns false.
        return suffix.All(char.IsDigit) &&
               int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out suffixNumber);
    }

    internal static string RemoveTrailingSuffix(string rawHeader)
    {
        var header = rawHeader.Trim().TrimStart('*').Trim();
        // Returns the trimmed header unchanged when there is no valid numeric suffix, so "RPM-A"
        // stays whole.
        if (!TryGetTrailingCompressorSuffix(header, out _))
        {
            return header;
        }

        return header[..header.LastIndexOf('-')].Trim();
    }

    internal static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var builder = new StringBuilder();
        var inQuotes = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            // A doubled quote inside a quoted field adds one literal quote, and any other quote
            // toggles quoting. For example, a,"b,c","""" gives a, b,c and a single ".
            if (character == '"')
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
            else if (character == ',' && !inQuotes)
            {
                // Fields are not trimmed here; callers trim where they need to.
                fields.Add(builder.ToString());
                builder.Clear();
            }
            else
            {
                builder.Append(character);
            }
        }

        // The last field is always added, so an empty line gives one empty field and a trailing
        // comma gives an empty last field.
        fields.Add(builder.ToString());
        return fields;
    }

    internal static string EscapeCsvValue(string value)
    {
        // Quoting is added only when the value holds a comma, quote or line break; for example, He
        // said "hi" becomes "He said ""hi""". This is the reverse of what ParseCsvLine reads.
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\r') && !value.Contains('\n'))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    internal static string Normalize(string value)
    {
        // Keeps only letters and digits, upper-cased, so "Demand Actual-1" becomes
        // "DEMANDACTUAL1".
        return new string(value.Trim().TrimStart('*').Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    private static double ResolveTimeSeconds(IReadOnlyList<string> fields, int timestampIndex, int rowIndex, ref DateTime? startTime)
    {
        if (timestampIndex >= 0 && timestampIndex < fields.Count && TryParseDateTime(fields[timestampIndex], out var timestamp))
        {
            // The first timestamp that parses becomes time zero, so a later row stamped 30 seconds
            // after it gets 30.
            startTime ??= timestamp;
            // Timestamps earlier than time zero give 0 instead of a negative offset.
            return Math.Max(0, (timestamp - startTime.Value).TotalSeconds);
        }

        // Without a parsable timestamp, the row position stands in for seconds, so rows before the
        // first good timestamp are numbered by position.
        return rowIndex;
    }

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

        // The exact formats are tried first, then a general invariant-culture parse; both read
        // times as local time.
        return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp) ||
               DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp);
    }

    private static double? ReadDouble(IReadOnlyList<string> fields, int index)
    {
        // A column index of -1 means the column is absent, and it yields null just as an
        // out-of-range index does.
        if (index < 0 || index >= fields.Count)
        {
            return null;
        }

        var raw = fields[index];
        // Invariant parsing without thousands separators is tried first, then the current
        // culture, where NumberStyles.Any also accepts thousands separators and currency symbols.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant) ||
               double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out invariant)
            ? invariant
            : null;
    }

    private static string ReadString(IReadOnlyList<string> fields, int index)
    {
        // Missing columns read as an empty string, so callers never see null.
        return index >= 0 && index < fields.Count ? fields[index].Trim() : string.Empty;
    }

    private static bool IsFaultValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Numeric text counts as a fault when it is nonzero: "1" and "-2" are faults, while "0.0"
        // is not.
        if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var numeric))
        {
            return Math.Abs(numeric) > 0.000001;
        }

        // Text that is not numeric counts as an active fault.
        return !string.Equals(value.Trim(), "0", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds the header positions for one compressor; each index stays -1 when its column was not
    /// found.
    /// </summary>
    private sealed class CompressorColumnMap
    {
        public CompressorColumnMap(int number, int blockStartIndex)
        {
            Number = number;
            BlockStartIndex = blockStartIndex;
        }

        public int Number { get; }

        public int BlockStartIndex { get; }

        public int StateIndex { get; set; } = -1;

        public int DemandActualIndex { get; set; } = -1;

        public int DemandRequestedIndex { get; set; } = -1;

        public int RpmIndex { get; set; } = -1;

        public int PowerIndex { get; set; } = -1;

        public List<int> FaultIndexes { get; } = new();

        /// <summary>
        /// Demand from either column, plus RPM, is the minimum that CreateSample and the detectors
        /// need.
        /// </summary>
        public bool HasCoreColumns => (DemandActualIndex >= 0 || DemandRequestedIndex >= 0) && RpmIndex >= 0;
    }

    /// <summary>
    /// One compressor's values for one accepted row; only the running count can change after
    /// creation.
    /// </summary>
    private sealed class CompressorLogSample
    {
        public int CompressorNumber { get; init; }

        public int RowIndex { get; init; }

        public double Seconds { get; init; }

        public string State { get; init; } = string.Empty;

        public double Demand { get; init; }

        public double RequestedDemand { get; init; }

        public double Rpm { get; init; }

        public double Power { get; init; }

        public bool FaultActive { get; init; }

        /// <summary>
        /// Set after the whole row is parsed to the number of compressors running in that row.
        /// </summary>
        public int OnlineCompressorCount { get; set; }
    }
}
