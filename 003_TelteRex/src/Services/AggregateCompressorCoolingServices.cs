/*
 * Maps plant-topology compressors to aggregate cooling definitions and lowers their simulated
 * inverter and cavity temperatures while a fresh, energized speed command is present. Each
 * topology change rebuilds the map and drops all per-compressor state. Apply reads the aggregate's
 * command point and, if that is energized, its speed point from the point or signal registry, then
 * hands the speed to a per-compressor AggregateCompressorCoolingResponse. The response turns
 * elapsed time weighted by speed into accumulated Kelvin reductions, clamped so a temperature
 * never drops below its configured floor. Map and response access goes through one lock, so
 * topology events and Apply calls do not interleave.
 */
namespace TelteRex.Services;

using TelteRex.Models;

/// <summary>Reads aggregate compressor-cooling inputs and applies a thermal response.</summary>
public sealed class AggregateCompressorCoolingService
{
    private readonly SystemPointRegistry _points;
    private readonly SystemSignalRegistry _signals;
    private readonly SystemIntegrationRuntimeService _runtime;
    /// <summary>
    /// Guards both dictionaries; SetTopology swaps _aggregates and clears _responses under it, so
    /// Apply never pairs a new definition with stale reductions.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Per-compressor accumulated cooling, keyed by compressor number and created on the first
    /// Apply for that number.
    /// </summary>
    private readonly Dictionary<int, AggregateCompressorCoolingResponse> _responses = new();
    private Dictionary<int, ProjectAggregateConfirmationDefinition> _aggregates = new();

    /// <summary>Creates the service and follows topology changes.</summary>
    public AggregateCompressorCoolingService(PlantIntegrationTopologyService topology, SystemPointRegistry points, SystemSignalRegistry signals, SystemIntegrationRuntimeService runtime)
    {
        _points = points; _signals = signals; _runtime = runtime;
        SetTopology(topology.Active);
        // The initial topology is applied before subscribing, and each later change replaces the
        // map through the same locked path.
        topology.ActiveTopologyChanged += (_, active) => SetTopology(active);
    }

    private void SetTopology(ProjectPlantTopologyDefinition topology)
    {
        lock (_gate)
        {
            // Only compressors whose model begins with "TT" in any case qualify, each paired with
            // the aggregate whose cooling block names its stable device id. SingleOrDefault throws
            // if two aggregates name the same device, and ToDictionary throws on duplicate
            // compressor numbers. Entries without an aggregate or a confirmation output point are
            // dropped.
            _aggregates = topology.Compressors.Where(c => c.Model.StartsWith("TT", StringComparison.OrdinalIgnoreCase))
                .Select(c => (c.Number, Aggregate: topology.AggregateConfirmations.SingleOrDefault(a => a.CompressorCooling?.CompressorDeviceId == c.StableDeviceId)))
                .Where(x => x.Aggregate is not null && !string.IsNullOrWhiteSpace(x.Aggregate.ConfirmationOutputPointId))
                .ToDictionary(x => x.Number, x => x.Aggregate!);
            // Reductions built under the previous topology are discarded, so cooling restarts from
            // the baseline.
            _responses.Clear();
        }
    }

    /// <summary>Clears one compressor's accumulated reduction and timing state.</summary>
    public void Reset(int number) { lock (_gate) _responses.Remove(number); }

    /// <summary>Applies only float temperature baselines and never changes non-temperature analogs.</summary>
    public IReadOnlyDictionary<string, double> Apply(int number, IReadOnlyDictionary<string, double> baseline, DateTime timestamp)
    {
        lock (_gate)
        {
            // Unmapped compressors get the caller's dictionary back as is, not a copy.
            if (!_aggregates.TryGetValue(number, out var aggregate) || aggregate.CompressorCooling is not { } settings) return baseline;
            if (!_responses.TryGetValue(number, out var response)) _responses[number] = response = new();
            // With the runtime stopped the speed is 0, which adds no cooling but keeps the
            // reduction already held.
            var speed = _runtime.IsRunning ? ReadCoolingSpeedPercent(aggregate, _points, _signals, timestamp) : 0;
            return response.Apply(baseline, settings, speed, timestamp);
        }
    }

    internal static bool ReadEnergized(ProjectAggregateConfirmationDefinition aggregate, SystemPointRegistry points, SystemSignalRegistry signals, DateTime timestamp)
    {
        // Energization is judged from the command point, not from the confirmation output point.
        var (value, quality, source) = ReadInput(aggregate.CommandPointId, points, signals);
        return IsEnergized(aggregate, value, quality, source, timestamp);
    }

    internal static double ReadCoolingSpeedPercent(ProjectAggregateConfirmationDefinition aggregate, SystemPointRegistry points, SystemSignalRegistry signals, DateTime timestamp)
    {
        // The speed point is read only after the command is energized; otherwise the result is 0.
        if (!ReadEnergized(aggregate, points, signals, timestamp) || aggregate.CompressorCooling is not { } settings) return 0;
        var (value, quality, source) = ReadInput(settings.SpeedCommandPointId, points, signals);
        return SpeedPercent(settings, value, quality, source, timestamp);
    }

    private static (object? Value, SystemPointQuality Quality, DateTime SourceTime) ReadInput(string id, SystemPointRegistry points, SystemSignalRegistry signals)
    {
        // Disabled quality and MinValue time make a missing state fail the freshness checks
        // downstream.
        object? value = null; var quality = SystemPointQuality.Disabled; var source = DateTime.MinValue;
        // Ids with the "system/" prefix resolve in the signal registry; any other non-blank id
        // resolves in the point registry.
        if (id.StartsWith("system/", StringComparison.Ordinal))
        {
            if (signals.TryGetState(new(id), out var state)) { value = state.Value; quality = state.Quality; source = state.TimestampUtc; }
        }
        else if (!string.IsNullOrWhiteSpace(id) && points.TryGetState(new(id), out var state))
        { value = state.Value; quality = state.Quality; source = state.TimestampUtc; }
        return (value, quality, source);
    }

    /// <summary>Converts one trusted, fresh speed command to percent; raw analog outputs are scaled by a tenth.</summary>
    public static double SpeedPercent(AggregateCompressorCoolingSettings settings, object? value, SystemPointQuality quality, DateTime sourceTime, DateTime now)
    {
        // A command at or beyond MaximumCommandAgeSeconds is stale: with a limit of 5, a command
        // 5.0 seconds old yields 0. Future timestamps and bool values also yield 0.
        if (string.IsNullOrWhiteSpace(settings.SpeedCommandPointId) || value is null || value is bool || quality != SystemPointQuality.Good || sourceTime > now || sourceTime == DateTime.MinValue || (now - sourceTime).TotalSeconds >= settings.MaximumCommandAgeSeconds) return 0;
        double raw;
        try { raw = Convert.ToDouble(value); } catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
        // Raw analog output values are tenths of a percent, so 655 becomes 65.5.
        if (settings.SpeedCommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal)) raw /= 10;
        // Out-of-range values fall to 0 rather than being clamped: raw 1200 scales to 120 and
        // yields 0.
        return double.IsFinite(raw) && raw is >= 0 and <= 100 ? raw : 0;
    }

    /// <summary>Evaluates the exact project-backed aggregate contact; absent optional fields are not assumed.</summary>
    public static bool IsEnergized(ProjectAggregateConfirmationDefinition aggregate, object? value, SystemPointQuality quality, DateTime sourceTime, DateTime now)
    {
        // Freshness uses the cooling block's MaximumCommandAgeSeconds, the same limit applied to
        // the speed command.
        if (aggregate.CompressorCooling is null || string.IsNullOrWhiteSpace(aggregate.ConfirmationOutputPointId) || value is null || quality != SystemPointQuality.Good || sourceTime > now || sourceTime == DateTime.MinValue || (now - sourceTime).TotalSeconds >= aggregate.CompressorCooling.MaximumCommandAgeSeconds) return false;
        // Without an analog threshold, only a boolean true counts as energized and numbers are
        // rejected.
        if (aggregate.AnalogCommandThresholdPercent is not { } threshold)
            return value is bool enabled && enabled;
        // With a threshold, a boolean is rejected and the number must exceed it strictly: with
        // threshold 20, raw output 200 scales to 20, which is not energized.
        if (value is bool) return false;
        double percent;
        try { percent = Convert.ToDouble(value); } catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return false; }
        if (aggregate.CommandPointId.EndsWith("/points/AnalogOutputRaw", StringComparison.Ordinal)) percent /= 10;
        return double.IsFinite(percent) && percent is >= 0 and <= 100 && percent > threshold;
    }
}

/// <summary>Tracks monotonic thermal reduction for one compressor independently of refresh rate.</summary>
public sealed class AggregateCompressorCoolingResponse
{
    /// <summary>
    /// Timestamp and speed of the latest accepted call; the next call credits its interval at this
    /// speed.
    /// </summary>
    private DateTime? _previous;
    private double _previousSpeedPercent;
    /// <summary>
    /// Kelvin subtracted from each baseline, kept between calls and capped at measured minus floor.
    /// </summary>
    private double _inverterReduction;
    private double _cavityReduction;

    /// <summary>Backward-compatible boolean shorthand for a fixed full-speed command.</summary>
    public IReadOnlyDictionary<string, double> Apply(IReadOnlyDictionary<string, double> baseline, AggregateCompressorCoolingSettings settings, bool energized, DateTime timestamp) =>
        Apply(baseline, settings, energized ? 100 : 0, timestamp);

    /// <summary>Applies the existing floor/rate model multiplied by commanded speed percent.</summary>
    public IReadOnlyDictionary<string, double> Apply(IReadOnlyDictionary<string, double> baseline, AggregateCompressorCoolingSettings settings, double speedPercent, DateTime timestamp)
    {
        // Invalid speeds are treated as stopped.
        if (!double.IsFinite(speedPercent) || speedPercent is < 0 or > 100) speedPercent = 0;
        var elapsed = _previous.HasValue ? (timestamp - _previous.Value).TotalSeconds : 0;
        // Example: previous speed 50%, 2 seconds elapsed and a limit of 5 give 1 effective second.
        // Gaps of zero, negative or at least the command-age limit add nothing, as does a stop on
        // either side.
        var seconds = speedPercent > 0 && _previousSpeedPercent > 0 && elapsed > 0 && elapsed < settings.MaximumCommandAgeSeconds
            ? elapsed * _previousSpeedPercent / 100
            : 0;
        // A new command starts at zero contribution. This inclusive boundary contributes at most
        // 100% of one ordinary frame interval at the previously commanded speed.
        if (_previous is null || timestamp >= _previous.Value) { _previous = timestamp; _previousSpeedPercent = speedPercent; }
        // Works on a copy so the caller's baseline is never modified; keys other than the two
        // temperatures pass through.
        var result = new Dictionary<string, double>(baseline);
        Reduce("InverterTemperature", settings.InverterMinimumCelsius, settings.InverterCoolingKelvinPerSecond, ref _inverterReduction);
        Reduce("CavityTemperature", settings.CavityMinimumCelsius, settings.CavityCoolingKelvinPerSecond, ref _cavityReduction);
        return result;

        void Reduce(string key, double floor, double rate, ref double reduction)
        {
            // Missing or non-finite temperatures stay as they were in the result and leave the
            // stored reduction alone.
            if (!baseline.TryGetValue(key, out var measured) || !double.IsFinite(measured)) return;
            // Example: measured 60, floor 40, reduction 19, rate 0.5 K/s and 4 effective seconds
            // give 21, clamped to 20, so 40 is reported. A measurement at or below the floor
            // resets the reduction to 0, and a negative rate adds nothing.
            reduction = Math.Clamp(reduction + Math.Max(0, rate) * seconds, 0, Math.Max(0, measured - floor));
            result[key] = measured - reduction;
        }
    }
}
