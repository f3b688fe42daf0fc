/*
 * An immutable pairing of a CSV header with data lines and a compressor number.
 */
using System.Collections.Generic;

namespace TelteRex.ViewModels;

internal sealed record BehaviorCsvTrendRegionExport(
    string HeaderLine,
    List<string> Lines,
    int CompressorNumber);
