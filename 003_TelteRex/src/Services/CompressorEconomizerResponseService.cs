/*
 * Turns live economizer stepper or interstage mass-flow feedback into a time-filtered adjustment
 * of discharge pressure and temperature, kept separately for each compressor number. The active
 * topology decides which compressors have an injection path. Each compressor has its own response
 * filter and last-call timestamp, and a topology change replaces the compressor list and discards
 * all filter state. Every method takes the same lock, so concurrent callers see consistent state.
 */
namespace TelteRex.Services;

using System.Diagnostics;
using TelteRex.Models;

/// <summary>
/// Converts retained economizer or interstage-loop signals into bounded compressor discharge response.
/// The calculation does not mutate stored signals, common bindings, or register runtime caches.
/// </summary>
public sealed class CompressorEconomizerResponseService
{
    private readonly SystemSignalRegistry _signals;
    private readonly object _gate = new();
    private Dictionary<int, ProjectPlantCompressorDefinition> _compressors = [];
    private readonly Dictionary<int, CompressorInjectionResponse> _responses = [];
    private readonly Dictionary<int, long> _timestamps = [];

    public CompressorEconomizerResponseService(PlantIntegrationTopologyService topology, SystemSignalRegistry signals)
    {
        _signals = signals;
        SetTopology(topology.Active);
        topology.ActiveTopologyChanged += (_, active) => SetTopology(active);
    }

    private void SetTopology(ProjectPlantTopologyDefinition active)
    {
        lock (_gate)
        {
            // Duplicate compressor numbers make ToDictionary throw.
            _compressors = active.Compressors.ToDictionary(c => c.Number);
            _responses.Clear();
            _timestamps.Clear();
        }
    }

    public void Reset(int number)
    {
        // The next Apply for this compressor starts from zero response and zero elapsed time.
        lock (_gate) { _responses.Remove(number); _timestamps.Remove(number); }
    }

    public IReadOnlyDictionary<string, double> Apply(int number, IReadOnlyDictionary<string, double> baseline, bool running)
    {
        lock (_gate)
        {
            if (!_compressors.TryGetValue(number, out var compressor)) return baseline;
            var hasEconomizer = compressor.HeatExchangerEconomizer is not null;
            var hasInterstage = compressor.InterstageConnection.Source != "NotUsed";
            if (!hasEconomizer && !hasInterstage) return baseline;

            // An economizer takes precedence over an interstage connection when both are
            // configured.
            var feedbackId = hasEconomizer
                ? PlantSystemSignalIds.CompressorEconomizerStepperPosition(number)
                : PlantSystemSignalIds.CompressorInterstageMassFlow(number);
            double fraction = 0;
            // While stopped there is no injection; the modeled physical flow response below
            // relaxes toward 0%.
            if (running && _signals.TryGetState(feedbackId, out var feedback) &&
                feedback.Quality == SystemPointQuality.Good && feedback.Value is not null)
            {
                // Stepper position is read as a percent, so 50 gives 0.5. Interstage flow is
                // divided by the design injection flow. The response clamps the fraction to the
                // range 0 to 1.
                fraction = Convert.ToDouble(feedback.Value) /
                    (hasEconomizer ? 100d : compressor.InterstageConnection.DesignInjectionMassFlowKgPerSecond);
            }
            var now = Stopwatch.GetTimestamp();
            // The first call for a compressor uses 0 s, so the filter does not move. Later steps
            // are capped at 1 s, so a long gap cannot jump the response.
            var seconds = _timestamps.TryGetValue(number, out var previous)
                ? Stopwatch.GetElapsedTime(previous, now).TotalSeconds : 0;
            _timestamps[number] = now;
            if (!_responses.TryGetValue(number, out var response)) _responses[number] = response = new();
            return response.Apply(baseline, fraction, compressor.InjectionResponse, Math.Clamp(seconds, 0, 1));
        }
    }
}
