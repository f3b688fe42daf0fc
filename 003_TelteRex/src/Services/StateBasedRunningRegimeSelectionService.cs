/*
 * Holds the inputs and outputs for choosing a running regime table: the context bundles the table
 * set, state, demand, regime settings, the current regime and when it was chosen, the last
 * outputs, a random source and a per-index table cache, and the result returns the effective table
 * with the regime and a changed flag.
 */
using TelteRex.Models;

namespace TelteRex.Services
{
    public sealed class StateBasedRunningRegimeSelectionContext
    {
        public required StateSimulationTableSet TableSet { get; init; }
        public required CompressorState State { get; init; }
        public required StateSimulationTable BaseTable { get; init; }
        public required double Demand { get; init; }
        public required bool EnableRunningRegimes { get; init; }
        public required double RunningRegimeMinHoldSeconds { get; init; }
        public required int? CurrentRunningRegimeIndex { get; init; }
        public required string CurrentRunningRegimeName { get; init; }
        public required DateTime CurrentRunningRegimeSelectedAt { get; init; }
        public required IReadOnlyDictionary<string, double> LastOutputValues { get; init; }
        public required Random Random { get; init; }
        public required Dictionary<int, StateSimulationTable> CachedRegimeTables { get; init; }
        /// <summary>
        /// Defaults to the UTC time at which the context object is created, unless it is set
        /// explicitly.
        /// </summary>
        public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    }

    public sealed class StateBasedRunningRegimeSelectionResult
    {
        public required StateSimulationTable EffectiveTable { get; init; }
        public int? CurrentRunningRegimeIndex { get; init; }
        public string? CurrentRunningRegimeName { get; init; }
        public DateTime CurrentRunningRegimeSelectedAt { get; init; }
        public bool RegimeChanged { get; init; }
    }
}
