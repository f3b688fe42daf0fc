/*
 * Builds one sealed preview input for a two-compressor, water-cooled plant. It checks that the
 * preview engine completes the calculation, applies and then releases a fixed capacity hold, and
 * that the recommender finds better native PID gains. It also checks that the engine refuses input
 * edited after sealing or input without a reason for its PID assumption. Input() gathers the
 * parameters as assumptions, two compressors, two phases and one hold action. It seals them last,
 * and the stale-input test shows that any later edit invalidates the seal.
 */
using System.Collections.Immutable;
using PidLab.Core;
using PidLab.Core.Preview;

namespace Tests.PidLabCore;

public class PreviewTests
{
    private static PreviewInput Input()
    {
        // Each parameter is wrapped as an assumption with the same source text. The same
        // dictionary is reused below as Preparation.Assumptions.
        var parameters = new Dictionary<PreviewParameter, double>
        {
            [PreviewParameter.DesignLoadKw] = 400, [PreviewParameter.TargetCelsius] = 7, [PreviewParameter.InitialWaterCelsius] = 10,
            [PreviewParameter.WaterVolumeLitres] = 3000, [PreviewParameter.FluidHeatCapacityKjPerKgK] = 4.186, [PreviewParameter.FluidDensityKgPerM3] = 1000,
            [PreviewParameter.CondenserEnteringCelsius] = 29.4, [PreviewParameter.ScanSeconds] = 1, [PreviewParameter.TtStartupPercent] = 35,
            [PreviewParameter.StartupSeconds] = 15, [PreviewParameter.RisePercentPerSecond] = 2, [PreviewParameter.FallPercentPerSecond] = 5,
            [PreviewParameter.InitialCompressors] = 1, [PreviewParameter.StageUpSeconds] = 60, [PreviewParameter.StageDownSeconds] = 60,
            [PreviewParameter.SettlingSeconds] = 30, [PreviewParameter.MinimumOnSeconds] = 120, [PreviewParameter.MinimumOffSeconds] = 120,
            [PreviewParameter.StageUpPercent] = 90, [PreviewParameter.StageDownRemainingPercent] = 60, [PreviewParameter.MinimumRunningPercent] = 25,
            [PreviewParameter.MinimumTemperatureCelsius] = 3, [PreviewParameter.TemperatureMarginKelvin] = 1, [PreviewParameter.MaximumPullDownKelvinPerMinute] = 1,
            [PreviewParameter.PowerLimitKw] = 200, [PreviewParameter.SensorSeconds] = 1, [PreviewParameter.ActuatorSeconds] = 2,
        }.ToImmutableDictionary(p => p.Key, p => PreviewValue.Assumption(p.Value, "test plant"));
        // Unit(n) gives compressor 1 the order values 1 and 2, and compressor 2 the values 2 and
        // 1, because 3 - n swaps them.
        PreviewCompressor Unit(int n) => new($"c{n}", n, 1, PreviewCompressorFamily.TT, "TT350", "R134a", "tt", PreviewValue.Project(250, "rating"),
            PreviewValue.Project(50, "rating"), PreviewValue.Project(n, "order"), PreviewValue.Project(3 - n, "order"), new("", "", "", ""), []);
        // Each phase lasts 300 s and ramps from its start value to its end value. Its second pair
        // of values is four times the first, so "ramp" from 40 to 90 also carries 160 and 360.
        PreviewPhase Phase(string id, double start, double from, double to) => new(id, id, start, 300, from, to, 4 * from, 4 * to,
            PreviewInterpolation.Ramp, true, 0, 0, null, null, null, null, "");
        var hold = new PreviewCapacityAction("hold", "ramp", "group", 60, 60, PreviewCapacityMode.HoldFixed, 40, PreviewCapacityBinding.Unavailable);
        // Seal is applied to the fully assembled input, so every field above is covered by the
        // seal.
        return PreviewRecommender.Seal(new PreviewInput(
            new("p", "Plant", "group", 1, "", "plan", "", "", PreviewContract.ModelVersion, PreviewContract.ControllerImplementation),
            PreviewCoolingType.WaterCooled, new("Water", null), [Unit(1), Unit(2)], parameters, [Phase("start", 0, 40, 40), Phase("ramp", 300, 40, 90)],
            new PreviewPreparation
            {
                NativePid = KiltechProfiles.Enhanced(new KiltechSettings()), PidAssumptionReason = "test", ThermalModel = new(29.4, -1, 1.5, "rated"),
                Assumptions = parameters, CapacityActions = [hold],
            }, []));
    }

    [Fact]
    public void Preview_calculates_a_result_with_its_capacity_hold_and_recommends_better_native_gains()
    {
        var input = Input();
        var result = PreviewEngine.Calculate(input);
        Assert.True(result.Completed);
        // The two 300 s phases make 600 s. At 0.05 s steps plus the initial sample, that gives
        // 12001 samples.
        Assert.Equal(600 / 0.05 + 1, result.Samples.Length);
        Assert.All(result.Samples[^1].Compressors, c => Assert.Equal(CompressorPhase.Off, c.State));
        Assert.Equal(["Applied", "Released"], result.Events.Where(e => e.State is "Applied" or "Released").Select(e => (e.State)));
        // Throughout the window from 361 s up to 420 s, every sample must show the hold's 40 %
        // capacity limit with the controller in Hand.
        Assert.All(result.Samples.Where(s => s.Seconds is >= 361 and < 420), s => Assert.Equal((40.0, "Hand"), (s.CapacityLimitPercent, s.ControllerState)));

        // The recommender is given options whose first value is 8, and the test expects between 2
        // and 8 trials.
        var recommendation = PreviewRecommender.Recommend(input, options: new(8, false));
        Assert.InRange(recommendation.Trials, 2, 8);
        // The baseline keeps the controller enabled for the full 600 s, to within 6 decimal
        // places.
        Assert.Equal(600, recommendation.BaselineMetrics.EnabledSeconds, 6);
        Assert.True(recommendation.Improved);
        Assert.Contains(recommendation.Changes, c => c.Parameter == "PBand");
    }

    [Fact]
    public void Preview_refuses_an_input_changed_after_sealing_or_without_pid_provenance()
    {
        var input = Input();
        // Only the Notes of phase 0 are edited and the input is not resealed. The calculation
        // therefore reports StaleInput and does not complete.
        var stale = PreviewEngine.Calculate(input with { Phases = input.Phases.SetItem(0, input.Phases[0] with { Notes = "edited" }) });
        Assert.False(stale.Completed);
        Assert.Contains(stale.Diagnostics, d => d.Code == "StaleInput");
        // This input is resealed after the edit, so staleness is ruled out. The empty PID
        // assumption reason alone must yield a NativePid diagnostic and no samples.
        var unexplained = PreviewEngine.Calculate(PreviewRecommender.Seal(input with { Preparation = input.Preparation with { PidAssumptionReason = "" } }));
        Assert.Contains(unexplained.Diagnostics, d => d.Code == "NativePid");
        Assert.Empty(unexplained.Samples);
    }
}
