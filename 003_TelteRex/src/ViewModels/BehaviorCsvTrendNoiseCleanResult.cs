/*
 * Holds the outcome of a noise-clean pass: CSV header, data lines, counts, and the number of
 * edited values.
 */
using System.Collections.Generic;

namespace TelteRex.ViewModels;

internal sealed record BehaviorCsvTrendNoiseCleanResult(
    string HeaderLine,
    List<string> Lines,
    int RowCount,
    int ColumnCount,
    int EditedValueCount);
