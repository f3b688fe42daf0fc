/*
 * Declares two private records nested in CompressorsViewModel: a shared empty behavior-table
 * analysis with no state details, no per-state entries and both flags false, and a stored
 * runtime-limit override.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    private sealed partial record BehaviorTableAnalysis
    {
        public static BehaviorTableAnalysis Empty { get; } = new(
            Array.Empty<TrainStateTables.StateDetail>(),
            new Dictionary<CompressorState, IReadOnlyList<string>>(),
            false,
            false);
    }

    /// <summary>
    /// SourcePath defaults to null, so an override created without a path carries none.
    /// </summary>
    private sealed record StoredRuntimeLimitOverride(
        double Value,
        CompressorRuntimeLimitSourceKind SourceKind,
        string SourcePath = null);
}
