/*
 * Cleans noise out of one compressor's analog columns in a block of CSV rows and returns the
 * rewritten lines together with counts of rows, cleaned columns and edited values. Clean parses
 * the header and rows, then takes one of two paths. In the time-series path each eligible column
 * gets rolling-median spike removal, optionally followed by a two-way EMA, with cells rewritten in
 * place. In the demand-axis path rows are binned by demand, each bin collapses to one median
 * template row, and selected trends are then smoothed against demand with weighted local linear
 * fits. Header rules (compressor suffix, analog, protected and limit keyword lists) decide which
 * columns either path may touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TelteRex.ViewModels;

/// <summary>
/// Holds no fields, so every call works only on the lists built inside that call to Clean.
/// </summary>
internal static class BehaviorCsvTrendNoiseCleaner
{
    /// <summary>
    /// Throws InvalidOperationException when the header is blank, yields no columns, or no usable
    /// rows remain. selectedTrendHeaders matters only on the demand path; on the time-series path
    /// the returned row count always equals the number of rows kept here.
    /// </summary>
    public static BehaviorCsvTrendNoiseCleanResult Clean(string headerLine, IEnumerable<string> rawLines, int compressorNumber, bool useDemandAxis, IEnumerable<string>? selectedTrendHeaders = null)
    {
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            throw new InvalidOperationException("CSV header is missing.");
        }

        var headers = BehaviorCsvTrendCsvReader.ParseCsvLine(headerLine);
        if (headers.Count == 0)
        {
            throw new InvalidOperationException("CSV header has no columns.");
        }

        // Blank lines and rows whose field count differs from the header's are dropped without any
        // error, so each kept row lines up column for column with the header.
        var rows = rawLines
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(BehaviorCsvTrendCsvReader.ParseCsvLine)
            .Where(fields => fields.Count == headers.Count)
            .ToList();
        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No valid CSV rows were found in the selected region.");
        }

        // Names are reduced with the same suffix-stripping used for headers, so "Speed-2" and
        // "Speed" select the same trend. A null argument gives an empty set, which later turns
        // demand-curve smoothing off.
        var selectedTrendNames = selectedTrendHeaders?
                .Select(GetBaseNormalizedHeader)
                .Where(name => name.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // If useDemandAxis is true but this compressor has no demand column, execution falls
        // through to time-series cleaning instead of failing.
        if (useDemandAxis && TryFindDemandColumnIndex(headers, compressorNumber, out var demandIndex))
        {
            return CleanDemandTable(headerLine, headers, rows, compressorNumber, demandIndex, selectedTrendNames);
        }

        var cleanedColumns = 0;
        var editedValues = 0;
        // Each column passes three gates in order: header eligibility, a mode chosen from the
        // column's values, and then the cleaning itself. cleanedColumns counts only columns where
        // at least one cell was actually changed.
        for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
        {
            if (!ShouldCleanColumn(headers[columnIndex], compressorNumber))
            {
                continue;
            }

            var mode = ResolveCleanMode(headers[columnIndex], rows, columnIndex);
            if (mode == CleanMode.None)
            {
                continue;
            }

            if (TryCleanColumn(rows, columnIndex, mode, out var columnEdits))
            {
                cleanedColumns++;
                editedValues += columnEdits;
            }
        }

        // The header line is returned as received; only the data rows are re-serialized.
        var cleanedLines = rows.Select(ToCsvLine).ToList();
        return new BehaviorCsvTrendNoiseCleanResult(headerLine, cleanedLines, rows.Count, cleanedColumns, editedValues);
    }

    /// <summary>
    /// Replaces the input rows with one row per demand bin, so the output usually has fewer rows
    /// than the input. Rows whose demand cell is not numeric are dropped before binning.
    /// </summary>
    private static BehaviorCsvTrendNoiseCleanResult CleanDemandTable(
        string headerLine,
        IReadOnlyList<string> headers,
        IReadOnlyList<List<string>> rows,
        int compressorNumber,
        int demandIndex,
        IReadOnlySet<string> selectedTrends)
    {
        var demandRows = rows
            .Select(row => new { Row = row, Demand = TryGetNumeric(row, demandIndex, out var demand) ? demand : double.NaN })
            .Where(item => !double.IsNaN(item.Demand))
            .ToList();
        if (demandRows.Count == 0)
        {
            throw new InvalidOperationException("No valid demand values were found for table cleanup.");
        }

        var minDemand = demandRows.Min(item => item.Demand);
        var maxDemand = demandRows.Max(item => item.Demand);
        // The floor keeps the range positive when all demands are equal. Bins are 0.25 wide for
        // ranges up to 20 and 0.5 wide above that. Example: demands from 40.1 to 55.0 give a range
        // of 14.9 and a bin of 0.25, so 47.37 / 0.25 = 189.48 rounds to 189 and lands in bin
        // 47.25.
        var demandRange = Math.Max(0.000001, maxDemand - minDemand);
        var demandBinSize = demandRange <= 20 ? 0.25 : 0.5;
        var cleanedRows = new List<List<string>>();
        var cleanedColumns = new HashSet<int>();
        var editedValues = 0;

        // Bins are emitted in ascending key order, so the template rows come out sorted by demand.
        // SmoothSelectedDemandCurves depends on this, because its windows are taken by row
        // position.
        foreach (var group in demandRows
                     .GroupBy(item => Math.Round(item.Demand / demandBinSize, MidpointRounding.AwayFromZero) * demandBinSize)
                     .OrderBy(group => group.Key))
        {
            var groupRows = group.Select(item => item.Row).ToList();
            // Median sorts the list it is given, so a fresh list is passed to it here.
            var groupDemandMedian = Median(group.Select(item => item.Demand).ToList());
            // The row whose demand lies nearest the bin's median demand becomes the template.
            // OrderBy is stable, so ties keep the earlier row. ToList copies the row, so later
            // edits change the copy and not the parsed input.
            var template = groupRows
                .OrderBy(row => TryGetNumeric(row, demandIndex, out var value) ? Math.Abs(value - groupDemandMedian) : double.MaxValue)
                .First()
                .ToList();

            for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
            {
                // Demand columns would otherwise be rejected as protected, because their names
                // contain DEMAND. This branch always sets them to the bin median, with no check
                // for discrete values.
                if (columnIndex == demandIndex || IsDemandColumn(headers[columnIndex], compressorNumber))
                {
                    if (TryReplaceWithMedian(groupRows, template, columnIndex, out var edits))
                    {
                        editedValues += edits;
                        cleanedColumns.Add(columnIndex);
                    }

                    continue;
                }

                if (!ShouldCleanColumn(headers[columnIndex], compressorNumber))
                {
                    continue;
                }

                if (IsProtectedColumn(GetBaseNormalizedHeader(headers[columnIndex])))
                {
                    continue;
                }

                // A bin needs at least two numeric values in a column before that column is
                // touched. Single-row bins keep the template's value.
                if (!TryCollectNumericValues(groupRows, columnIndex, out var columnValues) || columnValues.Count < 2)
                {
                    continue;
                }

                var range = columnValues.Max() - columnValues.Min();
                // Columns that are constant or look discrete inside the bin keep the template's
                // own value rather than a median that may match no real reading.
                if (range <= 0.000001 || LooksDiscrete(columnValues, range))
                {
                    continue;
                }

                // TryReplaceWithMedian counts the whole bin's row count as edits whenever it
                // changes the template cell.
                if (TryReplaceWithMedian(groupRows, template, columnIndex, out var columnEdits))
                {
                    editedValues += columnEdits;
                    cleanedColumns.Add(columnIndex);
                }
            }

            cleanedRows.Add(template);
        }

        // Smoothing runs only after every bin has produced its template, because it needs the
        // complete demand-ordered curve.
        editedValues += SmoothSelectedDemandCurves(headers, cleanedRows, compressorNumber, demandIndex, selectedTrends, cleanedColumns);
        // Rows folded away by binning are added to the edit count. Example: 500 input rows
        // collapsing into 60 bins add 440 to the reported edits.
        var removedRows = Math.Max(0, rows.Count - cleanedRows.Count);
        var cleanedLines = cleanedRows.Select(ToCsvLine).ToList();
        return new BehaviorCsvTrendNoiseCleanResult(headerLine, cleanedLines, cleanedRows.Count, cleanedColumns.Count, editedValues + removedRows);
    }

    /// <summary>
    /// Works in place on the template rows and returns the number of cells it rewrote. It does
    /// nothing when fewer than five rows exist or no trends are selected. Columns are skipped when
    /// they are not selected, are protected or limit columns, are too sparse, are flat, or look
    /// discrete.
    /// </summary>
    private static int SmoothSelectedDemandCurves(
        IReadOnlyList<string> headers,
        IReadOnlyList<List<string>> rows,
        int compressorNumber,
        int demandIndex,
        IReadOnlySet<string> selectedTrends,
        ISet<int> cleanedColumnIndexes)
    {
        if (rows.Count < 5 || selectedTrends.Count == 0)
        {
            return 0;
        }

        var xValues = rows
            .Select(row => TryGetNumeric(row, demandIndex, out var value) ? value : double.NaN)
            .ToArray();
        // Demand values serve as the x coordinates, so every row must have a parsable demand or
        // the whole step is skipped.
        if (xValues.Any(double.IsNaN))
        {
            return 0;
        }

        var editedValues = 0;
        for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
        {
            if (columnIndex == demandIndex || !ShouldCleanColumn(headers[columnIndex], compressorNumber))
            {
                continue;
            }

            var normalized = GetBaseNormalizedHeader(headers[columnIndex]);
            if (!selectedTrends.Contains(normalized) || IsProtectedColumn(normalized) || IsCriticalLimitColumn(normalized))
            {
                continue;
            }

            var originalValues = rows
                .Select(row => TryGetNumeric(row, columnIndex, out var value) ? (double?)value : null)
                .ToArray();
            var numericValues = originalValues.Where(value => value.HasValue).Select(value => value!.Value).ToList();
            // Requires at least the larger of 5 and three quarters of the rows, using integer
            // division. Example: 20 rows need 15 numeric values and 6 rows need 5.
            if (numericValues.Count < Math.Max(5, rows.Count * 3 / 4))
            {
                continue;
            }

            var range = numericValues.Max() - numericValues.Min();
            if (range <= 0.000001 || LooksDiscrete(numericValues, range))
            {
                continue;
            }

            // Gaps are filled first so the filters see an unbroken series. A median pass of radius
            // 2 (radius 1 below 12 rows) removes single outliers, then two tricube local linear
            // passes follow. The linear radius is rows / 6 clamped to 3..6: 12 rows give 2,
            // clamped to 3; 30 give 5; 60 give 6.
            var filled = FillMissingValues(originalValues);
            filled = ApplyCenteredRollingMedian(filled, filled.Length >= 12 ? 2 : 1);
            var localSmoothingRadius = Math.Clamp(filled.Length / 6, 3, 6);
            filled = ApplyLocalLinearDemandSmoothing(xValues, filled, localSmoothingRadius);
            filled = ApplyLocalLinearDemandSmoothing(xValues, filled, localSmoothingRadius);
            // Changes smaller than 0.02% of the column range, or 0.0001 when that is larger, are
            // not written back. Cells that were non-numeric stay as they were, even though they
            // were filled for filtering.
            var epsilon = Math.Max(range * 0.0002, 0.0001);
            var columnEdited = false;

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                if (!originalValues[rowIndex].HasValue || Math.Abs(originalValues[rowIndex]!.Value - filled[rowIndex]) <= epsilon)
                {
                    continue;
                }

                rows[rowIndex][columnIndex] = FormatCleanValue(filled[rowIndex]);
                editedValues++;
                columnEdited = true;
            }

            if (columnEdited)
            {
                cleanedColumnIndexes.Add(columnIndex);
            }
        }

        return editedValues;
    }

    /// <summary>
    /// Leading gaps take the first known value, interior gaps are interpolated linearly, and
    /// trailing gaps take the last known value. Example: [null, 2, null, null, 8, null] becomes [2,
    /// 2, 4, 6, 8, 8]. If no value is known, the result is all zeros.
    /// </summary>
    private static double[] FillMissingValues(IReadOnlyList<double?> values)
    {
        var output = new double[values.Count];
        var firstKnown = -1;
        for (var index = 0; index < values.Count; index++)
        {
            if (values[index].HasValue)
            {
                firstKnown = index;
                break;
            }
        }

        if (firstKnown < 0)
        {
            return output;
        }

        for (var index = 0; index <= firstKnown; index++)
        {
            output[index] = values[firstKnown]!.Value;
        }

        var previousKnown = firstKnown;
        for (var index = firstKnown + 1; index < values.Count; index++)
        {
            if (!values[index].HasValue)
            {
                continue;
            }

            var previous = values[previousKnown]!.Value;
            var current = values[index]!.Value;
            var gap = index - previousKnown;
            for (var step = 1; step <= gap; step++)
            {
                output[previousKnown + step] = previous + ((current - previous) * step / gap);
            }

            previousKnown = index;
        }

        for (var index = previousKnown + 1; index < values.Count; index++)
        {
            output[index] = values[previousKnown]!.Value;
        }

        return output;
    }

    /// <summary>
    /// Windows are cut short at both ends, so edge points use fewer neighbours. An even-sized
    /// window returns the mean of its two middle values.
    /// </summary>
    private static double[] ApplyCenteredRollingMedian(IReadOnlyList<double> values, int radius)
    {
        var output = new double[values.Count];
        for (var index = 0; index < values.Count; index++)
        {
            var start = Math.Max(0, index - radius);
            var end = Math.Min(values.Count - 1, index + radius);
            var window = new List<double>(end - start + 1);
            for (var neighbor = start; neighbor <= end; neighbor++)
            {
                window.Add(values[neighbor]);
            }

            output[index] = Median(window);
        }

        return output;
    }

    /// <summary>
    /// Fits a tricube-weighted straight line of y against x around each point and evaluates it at
    /// that point's x. The weight bandwidth is the larger x distance to either end of the index
    /// window, so the farthest neighbour gets weight 0. Example: a neighbour at half that distance
    /// weighs (1 - 0.125)^3, about 0.67.
    /// </summary>
    private static double[] ApplyLocalLinearDemandSmoothing(IReadOnlyList<double> xValues, IReadOnlyList<double> yValues, int radius)
    {
        var output = new double[yValues.Count];
        for (var index = 0; index < yValues.Count; index++)
        {
            var start = Math.Max(0, index - radius);
            var end = Math.Min(yValues.Count - 1, index + radius);
            var maxDistance = Math.Max(
                Math.Abs(xValues[index] - xValues[start]),
                Math.Abs(xValues[end] - xValues[index]));
            // Falls back to the input value when the window's x values are effectively identical,
            // since distance ratios would otherwise divide by about zero.
            if (maxDistance <= 0.000001)
            {
                output[index] = yValues[index];
                continue;
            }

            var sumWeight = 0d;
            var sumXWeight = 0d;
            var sumYWeight = 0d;
            for (var neighbor = start; neighbor <= end; neighbor++)
            {
                var distanceRatio = Math.Min(1, Math.Abs(xValues[neighbor] - xValues[index]) / maxDistance);
                var tricubeWeight = Math.Pow(1 - Math.Pow(distanceRatio, 3), 3);
                sumWeight += tricubeWeight;
                sumXWeight += tricubeWeight * xValues[neighbor];
                sumYWeight += tricubeWeight * yValues[neighbor];
            }

            if (sumWeight <= 0.000001)
            {
                output[index] = yValues[index];
                continue;
            }

            var meanX = sumXWeight / sumWeight;
            var meanY = sumYWeight / sumWeight;
            var numerator = 0d;
            var denominator = 0d;
            var minNeighborY = double.MaxValue;
            var maxNeighborY = double.MinValue;
            for (var neighbor = start; neighbor <= end; neighbor++)
            {
                var distanceRatio = Math.Min(1, Math.Abs(xValues[neighbor] - xValues[index]) / maxDistance);
                var tricubeWeight = Math.Pow(1 - Math.Pow(distanceRatio, 3), 3);
                var dx = xValues[neighbor] - meanX;
                numerator += tricubeWeight * dx * (yValues[neighbor] - meanY);
                denominator += tricubeWeight * dx * dx;
                minNeighborY = Math.Min(minNeighborY, yValues[neighbor]);
                maxNeighborY = Math.Max(maxNeighborY, yValues[neighbor]);
            }

            // A near-zero spread in x drops the slope to 0, so the result becomes the weighted
            // mean of y.
            var slope = denominator <= 0.000001 ? 0 : numerator / denominator;
            var smoothed = meanY + (slope * (xValues[index] - meanX));
            // The fitted value is clamped to the window's own y range, so a steep fit cannot
            // overshoot the neighbouring data.
            output[index] = Math.Clamp(smoothed, minNeighborY, maxNeighborY);
        }

        return output;
    }

    /// <summary>
    /// Writes the median of the group's numeric values into the template cell. It does this when
    /// the current cell cannot be parsed, or when it differs from the median by more than 0.01% of
    /// the median's size, with a minimum tolerance of 0.0001. Example: a median of 1000 allows a
    /// gap of 0.1. On a write it reports the group's full row count as edits.
    /// </summary>
    private static bool TryReplaceWithMedian(
        IReadOnlyList<List<string>> rows,
        List<string> output,
        int columnIndex,
        out int edited)
    {
        edited = 0;
        if (!TryCollectNumericValues(rows, columnIndex, out var values))
        {
            return false;
        }

        var cleanedValue = Median(values);
        if (!BehaviorCsvTrendCsvReader.TryParseDouble(output[columnIndex], out var currentValue) ||
            Math.Abs(currentValue - cleanedValue) > Math.Max(Math.Abs(cleanedValue) * 0.0001, 0.0001))
        {
            output[columnIndex] = FormatCleanValue(cleanedValue);
            edited = rows.Count;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects parsable values in row order and returns false when none are found.
    /// </summary>
    private static bool TryCollectNumericValues(IReadOnlyList<List<string>> rows, int columnIndex, out List<double> values)
    {
        values = rows
            .Select(row => TryGetNumeric(row, columnIndex, out var value) ? (double?)value : null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToList();
        return values.Count > 0;
    }

    /// <summary>
    /// A column qualifies only with at least 7 numeric values covering at least 55% of the rows, a
    /// non-zero range, and a shape that does not look discrete. Example: 20 rows need 11 numeric
    /// values. Limit-type columns get MedianOnly, so they skip the EMA pass.
    /// </summary>
    private static CleanMode ResolveCleanMode(string header, IReadOnlyList<List<string>> rows, int columnIndex)
    {
        var normalized = GetBaseNormalizedHeader(header);
        if (normalized.Length == 0)
        {
            return CleanMode.None;
        }

        if (IsProtectedColumn(normalized))
        {
            return CleanMode.None;
        }

        var values = rows
            .Select(row => TryGetNumeric(row, columnIndex, out var value) ? (double?)value : null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToList();
        if (values.Count < 7 || values.Count < rows.Count * 0.55)
        {
            return CleanMode.None;
        }

        var min = values.Min();
        var max = values.Max();
        var range = max - min;
        if (range <= 0.000001)
        {
            return CleanMode.None;
        }

        if (LooksDiscrete(values, range))
        {
            return CleanMode.None;
        }

        return IsCriticalLimitColumn(normalized) ? CleanMode.MedianOnly : CleanMode.MedianAndEma;
    }

    /// <summary>
    /// Spike removal always runs; the EMA is applied only to its output and only in MedianAndEma
    /// mode. The same epsilon rule as the demand path decides which cells are rewritten, and each
    /// rewritten cell counts as one edit.
    /// </summary>
    private static bool TryCleanColumn(IReadOnlyList<List<string>> rows, int columnIndex, CleanMode mode, out int edits)
    {
        edits = 0;
        var originalValues = rows
            .Select(row => TryGetNumeric(row, columnIndex, out var value) ? (double?)value : null)
            .ToArray();
        var numericValues = originalValues.Where(value => value.HasValue).Select(value => value!.Value).ToList();
        if (numericValues.Count < 7)
        {
            return false;
        }

        var range = numericValues.Max() - numericValues.Min();
        if (range <= 0.000001)
        {
            return false;
        }

        var cleanedValues = ApplyRollingMedianSpikeCleanup(originalValues, range);
        if (mode == CleanMode.MedianAndEma)
        {
            cleanedValues = ApplyGuardedBidirectionalEma(cleanedValues, range);
        }

        var epsilon = Math.Max(range * 0.0002, 0.0001);
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            if (!originalValues[rowIndex].HasValue || !cleanedValues[rowIndex].HasValue)
            {
                continue;
            }

            if (Math.Abs(originalValues[rowIndex]!.Value - cleanedValues[rowIndex]!.Value) <= epsilon)
            {
                continue;
            }

            rows[rowIndex][columnIndex] = FormatCleanValue(cleanedValues[rowIndex]!.Value);
            edits++;
        }

        return edits > 0;
    }

    /// <summary>
    /// Each point is judged against a window of the original values rather than already-corrected
    /// ones, so one fix does not feed into the next. The point is replaced by the window median
    /// when its distance from that median exceeds the larger of 1.8% of the range and 5.1891 times
    /// the window's MAD. Example: in [10, 10.2, 10.1, 50, 9.9, 10, 10.1] the median is 10.1 and the
    /// MAD is 0.1; with a range of 40 the threshold is 0.72, so 50 becomes 10.1.
    /// </summary>
    private static double?[] ApplyRollingMedianSpikeCleanup(IReadOnlyList<double?> values, double range)
    {
        var output = values.ToArray();
        var radius = ResolveWindowRadius(values.Count);
        for (var index = 0; index < values.Count; index++)
        {
            if (!values[index].HasValue)
            {
                continue;
            }

            var window = CollectWindow(values, index, radius);
            // Windows with fewer than 5 numeric values, which happens near gaps or edges, are left
            // alone because their median and MAD would be unreliable.
            if (window.Count < 5)
            {
                continue;
            }

            var median = Median(window);
            var deviations = window.Select(value => Math.Abs(value - median)).ToList();
            var mad = Median(deviations);
            var threshold = Math.Max(range * 0.018, 5.1891 * mad);
            if (Math.Abs(values[index]!.Value - median) > threshold)
            {
                output[index] = median;
            }
        }

        return output;
    }

    /// <summary>
    /// Splits the known values into runs and smooths each run on its own, so real steps are kept
    /// rather than smeared. A run breaks at a missing row or at a jump larger than the greater of
    /// 5.5% of the range and 7 times the median jump. Example: a range of 100 and a median jump of
    /// 0.5 give a threshold of max(5.5, 3.5) = 5.5. Fewer than 8 known values leaves everything
    /// unchanged.
    /// </summary>
    private static double?[] ApplyGuardedBidirectionalEma(IReadOnlyList<double?> values, double range)
    {
        var output = values.ToArray();
        var knownIndexes = values
            .Select((value, index) => new { value, index })
            .Where(item => item.value.HasValue)
            .Select(item => item.index)
            .ToList();
        if (knownIndexes.Count < 8)
        {
            return output;
        }

        var jumps = new List<double>();
        for (var position = 1; position < knownIndexes.Count; position++)
        {
            var previous = values[knownIndexes[position - 1]]!.Value;
            var current = values[knownIndexes[position]]!.Value;
            jumps.Add(Math.Abs(current - previous));
        }

        var medianJump = jumps.Count == 0 ? 0 : Median(jumps);
        var gapThreshold = Math.Max(range * 0.055, medianJump * 7.0);
        var segment = new List<int>();
        foreach (var index in knownIndexes)
        {
            if (segment.Count > 0)
            {
                var previousIndex = segment[^1];
                var jump = Math.Abs(values[index]!.Value - values[previousIndex]!.Value);
                if (index != previousIndex + 1 || jump > gapThreshold)
                {
                    SmoothSegment(values, output, segment, 0.24);
                    segment.Clear();
                }
            }

            segment.Add(index);
        }

        SmoothSegment(values, output, segment, 0.24);
        return output;
    }

    /// <summary>
    /// Runs shorter than 6 are left untouched. A forward EMA is followed by a backward EMA over the
    /// forward result, which cancels most of the one-way lag. Example with alpha 0.24: values 10
    /// then 20 give forward values of 10 and 0.24·20 + 0.76·10 = 12.4.
    /// </summary>
    private static void SmoothSegment(IReadOnlyList<double?> values, double?[] output, IReadOnlyList<int> segment, double alpha)
    {
        if (segment.Count < 6)
        {
            return;
        }

        var forward = new double[segment.Count];
        forward[0] = values[segment[0]]!.Value;
        for (var index = 1; index < segment.Count; index++)
        {
            forward[index] = alpha * values[segment[index]]!.Value + (1 - alpha) * forward[index - 1];
        }

        var backward = new double[segment.Count];
        backward[^1] = forward[^1];
        for (var index = segment.Count - 2; index >= 0; index--)
        {
            backward[index] = alpha * forward[index] + (1 - alpha) * backward[index + 1];
        }

        for (var position = 0; position < segment.Count; position++)
        {
            var rowIndex = segment[position];
            var window = CollectWindow(values, rowIndex, radius: 2);
            if (window.Count == 0)
            {
                continue;
            }

            // Each result is clamped to the min and max of the input values within two rows either
            // side, which may reach outside the run, so smoothing cannot go past nearby readings.
            var smoothed = Math.Clamp(backward[position], window.Min(), window.Max());
            output[rowIndex] = smoothed;
        }
    }

    /// <summary>
    /// Null cells are skipped, so the list may hold fewer than 2·radius + 1 values, or none at all.
    /// </summary>
    private static List<double> CollectWindow(IReadOnlyList<double?> values, int centerIndex, int radius)
    {
        var start = Math.Max(0, centerIndex - radius);
        var end = Math.Min(values.Count - 1, centerIndex + radius);
        var window = new List<double>(end - start + 1);
        for (var index = start; index <= end; index++)
        {
            if (values[index].HasValue)
            {
                window.Add(values[index]!.Value);
            }
        }

        return window;
    }

    /// <summary>
    /// Longer series get wider spike windows: 15 points from 4000 rows, 11 from 800, and 7 below
    /// that.
    /// </summary>
    private static int ResolveWindowRadius(int rowCount)
    {
        if (rowCount >= 4000)
        {
            return 7;
        }

        if (rowCount >= 800)
        {
            return 5;
        }

        return 3;
    }

    /// <summary>
    /// Sorts the caller's list in place, so callers must pass a list whose order they no longer
    /// need. An empty list yields 0.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        values.Sort();
        var middle = values.Count / 2;
        if (values.Count % 2 == 0)
        {
            return (values[middle - 1] + values[middle]) / 2.0;
        }

        return values[middle];
    }

    /// <summary>
    /// Out-of-range indexes and unparsable cells both return false, with value left at 0.
    /// </summary>
    private static bool TryGetNumeric(IReadOnlyList<string> row, int columnIndex, out double value)
    {
        value = 0;
        return columnIndex >= 0 &&
               columnIndex < row.Count &&
               BehaviorCsvTrendCsvReader.TryParseDouble(row[columnIndex], out value);
    }

    /// <summary>
    /// Values are rounded to 4 decimals before counting distinct values, and Take(16) stops
    /// counting at 16. Three or fewer distinct values always count as discrete. Otherwise the
    /// column is discrete only with at most 12 distinct values, more than 92% near-integers, and a
    /// range of at most 128. Example: integer steps 0..10 are discrete, while steps 0, 20, ..., 200
    /// are not, because their range is 200.
    /// </summary>
    private static bool LooksDiscrete(IReadOnlyList<double> values, double range)
    {
        var distinctCount = values.Select(value => Math.Round(value, 4)).Distinct().Take(16).Count();
        if (distinctCount <= 3)
        {
            return true;
        }

        var integerLikeRatio = values.Count(value => Math.Abs(value - Math.Round(value)) < 0.000001) / (double)values.Count;
        return distinctCount <= 12 && integerLikeRatio > 0.92 && range <= 128;
    }

    /// <summary>
    /// Names are tried in priority order, and for each name the leftmost matching column wins.
    /// Columns suffixed for another compressor are skipped.
    /// </summary>
    private static bool TryFindDemandColumnIndex(IReadOnlyList<string> headers, int compressorNumber, out int index)
    {
        foreach (var targetName in new[] { "DEMANDACTUAL", "DEMANDREQUESTED", "VTDEMAND" })
        {
            for (var columnIndex = 0; columnIndex < headers.Count; columnIndex++)
            {
                if (!HeaderBelongsToCompressor(headers[columnIndex], compressorNumber))
                {
                    continue;
                }

                if (string.Equals(GetBaseNormalizedHeader(headers[columnIndex]), targetName, StringComparison.OrdinalIgnoreCase))
                {
                    index = columnIndex;
                    return true;
                }
            }
        }

        index = -1;
        return false;
    }

    private static bool IsDemandColumn(string header, int compressorNumber)
    {
        if (!HeaderBelongsToCompressor(header, compressorNumber))
        {
            return false;
        }

        var normalized = GetBaseNormalizedHeader(header);
        return normalized is "DEMANDACTUAL" or "DEMANDREQUESTED" or "VTDEMAND";
    }

    private static bool ShouldCleanColumn(string header, int compressorNumber)
    {
        if (!HeaderBelongsToCompressor(header, compressorNumber))
        {
            return false;
        }

        var normalized = GetBaseNormalizedHeader(header);
        if (IsProtectedColumn(normalized))
        {
            return false;
        }

        return IsKnownAnalogCompressorColumn(normalized);
    }

    /// <summary>
    /// An explicit "-N" suffix decides ownership on its own. Without one, analog or demand-named
    /// headers are treated as belonging to every compressor.
    /// </summary>
    private static bool HeaderBelongsToCompressor(string header, int compressorNumber)
    {
        if (TryGetTrailingCompressorSuffix(header, out var suffixNumber))
        {
            return suffixNumber == compressorNumber;
        }

        return IsKnownAnalogCompressorColumn(GetBaseNormalizedHeader(header)) ||
               GetBaseNormalizedHeader(header) is "DEMANDACTUAL" or "DEMANDREQUESTED" or "VTDEMAND";
    }

    /// <summary>
    /// Leading asterisks and whitespace are removed first. The text after the last '-' must be all
    /// digits, and the '-' may be neither first nor last. Examples: "*Suction Press-2" yields 2,
    /// while "Temp-" and "-3" yield false, as does a number too large for int.
    /// </summary>
    private static bool TryGetTrailingCompressorSuffix(string header, out int suffixNumber)
    {
        suffixNumber = 0;
        var trimmed = header.Trim().TrimStart('*').Trim();
        var separatorIndex = trimmed.LastIndexOf('-');
        if (separatorIndex <= 0 || separatorIndex >= trimmed.Length - 1)
        {
            return false;
        }

        var suffix = trimmed[(separatorIndex + 1)..].Trim();
        return suffix.All(char.IsDigit) && int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out suffixNumber);
    }

    /// <summary>
    /// Removes leading asterisks and any numeric suffix before the shared normalizer runs, so one
    /// base name matches every compressor's copy of a column.
    /// </summary>
    private static string GetBaseNormalizedHeader(string header)
    {
        var normalized = header.Trim().TrimStart('*').Trim();
        if (TryGetTrailingCompressorSuffix(normalized, out _))
        {
            var separatorIndex = normalized.LastIndexOf('-');
            normalized = normalized[..separatorIndex].Trim();
        }

        return BehaviorCsvTrendCsvReader.Normalize(normalized);
    }

    /// <summary>
    /// Exclusion tokens are checked first, so a name such as "FANSPEED" is rejected even though it
    /// contains SPEED. All other checks are substring matches except SSH, DSH and IGV, which must
    /// match exactly.
    /// </summary>
    private static bool IsKnownAnalogCompressorColumn(string normalized)
    {
        if (normalized.Contains("FAN", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("FCM", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("MCM", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("BAS", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return normalized.Contains("RPM", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("SPEED", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("SURGE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("CHOKE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("POWER", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("KW", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("AMP", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("CURRENT", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("VAC", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("VOLT", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("DCBUS", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("DCLINK", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("PRESS", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("TEMP", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("SUPERHEAT", StringComparison.OrdinalIgnoreCase) ||
               normalized is "SSH" or "DSH" ||
               normalized is "IGV" ||
               normalized.Contains("STEPPER", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("POSITION", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Time, state, command and counter-like columns are never cleaned. DEMAND is listed here as
    /// well, so demand columns are only ever changed through the explicit demand branch in
    /// CleanDemandTable.
    /// </summary>
    private static bool IsProtectedColumn(string normalized)
    {
        if (normalized is "TIME" or "DATETIME" or "TIMESTAMP")
        {
            return true;
        }

        if (normalized.Contains("DATETIME", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("TIMESTAMP", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return normalized.Contains("DEMAND", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("STATE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("STATUS", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("ALARM", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("FAULT", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("WARN", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("INTERLOCK", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("COMM", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("MODE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("PID", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("BUTTON", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("START", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("STOP", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("HOURS", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("COUNTER", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("FAN", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("FCM", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("MCM", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("BAS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching columns get only spike removal on the time-series path and are never curve-smoothed
    /// on the demand path.
    /// </summary>
    private static bool IsCriticalLimitColumn(string normalized)
    {
        return normalized.Contains("SURGE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("CHOKE", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("LIMIT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rounds to 3 decimals, writes with a '.' decimal point and drops trailing zeros. Example:
    /// 12.3456 becomes "12.346" and 5.0 becomes "5".
    /// </summary>
    private static string FormatCleanValue(double value)
    {
        return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string ToCsvLine(IEnumerable<string> fields)
    {
        return string.Join(",", fields.Select(EscapeCsvField));
    }

    /// <summary>
    /// Embedded quotes are doubled first, and the field is then quoted if it contains a comma,
    /// quote, CR or LF. Example: a"b becomes "a""b".
    /// </summary>
    private static string EscapeCsvField(string field)
    {
        if (field.Contains('"'))
        {
            field = field.Replace("\"", "\"\"", StringComparison.Ordinal);
        }

        return field.Contains(',') || field.Contains('"') || field.Contains('\r') || field.Contains('\n')
            ? $"\"{field}\""
            : field;
    }

    /// <summary>
    /// None leaves a column as it is, MedianOnly applies spike removal only, and MedianAndEma adds
    /// the segmented two-way EMA.
    /// </summary>
    private enum CleanMode
    {
        None,
        MedianOnly,
        MedianAndEma
    }
}
