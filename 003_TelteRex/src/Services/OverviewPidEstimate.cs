namespace TelteRex.Services;

/// <summary>One editable PID working copy; Overview never mutates controller configuration.</summary>
public sealed record OverviewPidSettings(
    double PBand,
    double IntegralBand,
    double DerivativeBand,
    double InputMultiplier,
    double LoopSeconds,
    double InitialIntegral = 0.0,
    bool UseControllerMeasurement = false,
    IoTemperatureProfile ControllerCurve = IoTemperatureProfile.KiltechCurve0,
    double TemperatureOffsetCelsius = 0.0,
    double SetpointOffsetCelsius = 0.0,
    double? ActiveSetpointCelsius = null,
    int TemperatureInput = 2)
{
    public bool ProportionalEnabled { get; init; } = true;
    public bool IntegralEnabled { get; init; } = true;
    public bool DerivativeEnabled { get; init; } = true;
    /// <summary>
    /// When true, Calculate takes error as measurement minus setpoint; when false, setpoint minus
    /// measurement.
    /// </summary>
    public bool ForwardActing { get; init; } = true;
    /// <summary>
    /// Bands may be zero because Calculate treats a zero band as a disabled term. LoopSeconds must
    /// be positive because the integral and derivative scale by it. TemperatureInput is 1-based
    /// into an eight-entry raw array.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(PBand) && PBand >= 0.0 &&
        double.IsFinite(IntegralBand) && IntegralBand >= 0.0 &&
        double.IsFinite(DerivativeBand) && DerivativeBand >= 0.0 &&
        double.IsFinite(InputMultiplier) && InputMultiplier > 0.0 &&
        double.IsFinite(LoopSeconds) && LoopSeconds > 0.0 &&
        double.IsFinite(InitialIntegral) &&
        Enum.IsDefined(ControllerCurve) &&
        double.IsFinite(TemperatureOffsetCelsius) &&
        double.IsFinite(SetpointOffsetCelsius) &&
        (ActiveSetpointCelsius is null || double.IsFinite(ActiveSetpointCelsius.Value)) &&
        TemperatureInput is >= 1 and <= 8;
}

/// <summary>
/// One row per sample, where a null term could not be computed for that sample.
/// </summary>
public sealed record OverviewPidTerms(
    double Seconds,
    double? P,
    double? I,
    double? D);

public static class OverviewPidEstimate
{
    public static OverviewPidSettings Defaults(
        IoTemperatureProfile profile = IoTemperatureProfile.KiltechCurve0) =>
        new(
            PBand: 12.5,
            IntegralBand: 4166.67,
            DerivativeBand: 0.0,
            InputMultiplier: 1.0,
            LoopSeconds: 1.0,
            UseControllerMeasurement: true,
            ControllerCurve: profile);

    /// <summary>Non-mutating one-way import of an inspected controller preview.</summary>
    public static OverviewPidSettings? FromPreview(
        TelteRex.Models.PlantTestPreviewPreparation? preparation,
        OverviewPidSettings basis)
    {
        // Returns null unless the preview has native PID values and a scan-seconds assumption with
        // a value. That value becomes LoopSeconds.
        var native = preparation?.Settings.NativePid;
        if (native is null
            || !preparation!.Settings.Assumptions.TryGetValue(
                PidLab.Core.Preview.PreviewParameter.ScanSeconds,
                out var assumption)
            || assumption.Value is not { } loopSeconds)
            return null;
        // The with-copy keeps the basis record's curve, offsets, input choice and setpoint fields
        // as the caller set them.
        var imported = basis with
        {
            PBand = native.PBand,
            IntegralBand = native.IntegralGain,
            DerivativeBand = native.DerivativeGain,
            InputMultiplier = native.InputMultiplier,
            LoopSeconds = loopSeconds,
            ProportionalEnabled = native.ProportionalEnabled,
            IntegralEnabled = native.IntegralEnabled,
            DerivativeEnabled = native.DerivativeEnabled,
            ForwardActing = native.ForwardActing,
        };
        return imported.IsValid ? imported : null;
    }

    public static (double? PvCelsius, double? EffectiveSetpointCelsius) Inputs(
        TelteRex.Models.OverviewSample sample, OverviewPidSettings settings)
    {
        if (!settings.IsValid) return (null, null);
        // Without controller measurement, leaving temperature and target are used directly and
        // both offsets are ignored.
        if (!settings.UseControllerMeasurement)
            return (Finite(sample.LeavingCelsius), Finite(sample.TargetCelsius));

        var exact = sample.ControllerInputs;
        // Exact controller values take precedence, but only when both are present.
        if (exact?.PvCelsius is { } pv && exact.EffectiveSetpointCelsius is { } active)
            return (Finite(pv), Finite(active));
        var raw = sample.ControllerInputs?.TemperatureRaw;
        // The fallback decodes the chosen raw channel only when there are exactly eight entries;
        // input 2 reads raw[1].
        var measured = raw?.Length == 8
            ? IoRegisterCodec.DecodeTemperatureCelsius(
                raw[settings.TemperatureInput - 1], settings.ControllerCurve)
                + settings.TemperatureOffsetCelsius
            : (double?)null;
        // A fixed ActiveSetpointCelsius overrides the sample target, and the setpoint offset is
        // added in either case.
        var target = settings.ActiveSetpointCelsius ?? sample.TargetCelsius;
        var setpoint = target is { } value
            ? value + settings.SetpointOffsetCelsius
            : (double?)null;
        return (Finite(measured), Finite(setpoint));
    }

    public static IReadOnlyList<OverviewPidTerms> Calculate(
        IReadOnlyList<TelteRex.Models.OverviewSample> samples,
        OverviewPidSettings settings,
        double sampleInterval)
    {
        var terms = new List<OverviewPidTerms>(samples.Count);
        double? previousError = null;
        double? previousSeconds = null;
        var integral = settings.InitialIntegral;
        foreach (var sample in samples)
        {
            var (measured, active) = Inputs(sample, settings);
            // Nullable arithmetic gives a null error if either input is null.
            var error = settings.ForwardActing
                ? measured - active
                : active - measured;
            // Clearing the history here makes the next good sample start a fresh segment.
            if (!settings.IsValid || error is not { } currentError || !double.IsFinite(currentError))
            {
                terms.Add(new(sample.Seconds, null, null, null));
                previousError = null;
                previousSeconds = null;
                integral = settings.InitialIntegral;
                continue;
            }

            // The first sample of a segment gets dt = 0, so it is never contiguous.
            var dt = sample.Seconds - (previousSeconds ?? sample.Seconds);
            // The gap limit is three sample intervals with a 0.3 s floor. An interval of 0.5
            // allows up to 1.5 s; an interval of 0.05 allows 0.3 s.
            var contiguous = previousError is not null
                && dt > 0.0
                && dt <= Math.Max(0.3, sampleInterval * 3.0);
            if (!contiguous)
                integral = settings.InitialIntegral;

            // With band 12.5, multiplier 1 and error 2, P = 50 × (1 / 12.5) × 2 = 8. A disabled
            // term yields 0, not null.
            double? pTerm = settings.ProportionalEnabled && settings.PBand > 0.0
                ? 50.0 * (settings.InputMultiplier / settings.PBand) * currentError
                : 0.0;
            if (!settings.IntegralEnabled || settings.IntegralBand == 0.0)
                integral = 0.0;
            else if (contiguous)
            {
                // This is trapezoidal accumulation scaled by dt / LoopSeconds. With the defaults,
                // two errors of 1 and dt = 1 add 50 / 4166.67 ≈ 0.012.
                integral += 50.0 * (settings.InputMultiplier / settings.IntegralBand)
                    * ((currentError + previousError!.Value) / 2.0) * dt / settings.LoopSeconds;
            }
            // The derivative is null across a gap because there is no prior error to difference.
            // It is 0 when disabled.
            double? dTerm = settings.DerivativeEnabled && settings.DerivativeBand != 0.0
                ? contiguous
                    ? 50.0 * (settings.InputMultiplier / settings.DerivativeBand)
                        * (currentError - previousError!.Value) * settings.LoopSeconds / dt
                    : null
                : 0.0;
            terms.Add(new(
                sample.Seconds,
                Finite(pTerm),
                Finite(integral),
                Finite(dTerm)));
            previousError = currentError;
            previousSeconds = sample.Seconds;
        }
        return terms;
    }

    /// <summary>
    /// Maps NaN and infinities to null so they show as missing values.
    /// </summary>
    private static double? Finite(double? value) => value is { } finite && double.IsFinite(finite)
        ? finite
        : null;
}
