/*
 * Runs a two-compressor, water-cooled chiller through a fixed load program in plant test mode. It
 * then checks the finished run, its CSV export, a projection replayed from its capture, saving and
 * restoring through a zip archive, the load recommender, and a comparison of legacy and enhanced
 * control. Machine, Settings and Program are shared static values. Run() builds a fresh simulation
 * from them and steps it until it reports Finished, so each test works on its own run.
 */
using System.Text.Json;
using PidLab.Core;

namespace Tests.PidLabCore;

public class ChillerSimulationTests
{
    private static readonly ChillerMachine Machine = new() { CoolingType = ChillerCoolingType.WaterCooled, DesignCapacityKw = 360, Compressors = 2, CampusDesignKw = 600, CampusSharePercent = 50 };
    private static readonly ChillerSettings Settings = Machine.CreateSettings() with { WaterLitres = 1000, InitialTemperature = 9 };
    private static readonly ChillerLoadProgram Program = new() { InitialPercent = 40, Starting = new(300, 40, false), Increasing = new(120, 80, true), Running = new(300, 80, false), ShuttingDown = new(60, 20, true) };

    private static ChillerSimulation Run()
    {
        // The 200 kW power limit is checked later: the largest power found in any sample must not
        // exceed it.
        var simulation = new ChillerSimulation(Settings) { Setpoint = 7, PowerLimitKw = 200 };
        simulation.ConfigurePlantTest(Machine, Program, true);
        while (!simulation.Finished) simulation.Step(true);
        return simulation;
    }

    [Fact]
    public void Commissioning_run_ends_with_its_load_program_and_exports_and_projects_it()
    {
        var run = Run();
        // With 0.05 s steps plus a sample at time zero, a run of D seconds records D / 0.05 + 1
        // samples. For example, a 60 s run gives 1201 samples.
        Assert.Equal(Program.Duration / 0.05 + 1, run.Samples.Count);
        Assert.Equal((ChillerTestPhase.Complete, Program.Duration), (run.Samples[^1].TestPhase, run.Time));
        Assert.All(run.Samples[^1].Compressors, c => Assert.Equal(CompressorPhase.Off, c.Phase));
        Assert.Equal(2, run.TotalStarts);
        // Besides the power cap, the water must end cooler than the 9 °C it started at.
        Assert.True(run.Samples.Max(s => s.PowerKw) <= 200 && run.Temperature < Settings.InitialTemperature);

        var export = new ChillerCsvExport(run);
        Assert.StartsWith("elapsed,time_s,scan,events,test_phase", export.TimelineLines().First());
        Assert.Contains(",Complete,", export.TimelineLines().Last());
        Assert.Contains(export.EventLines(), l => l.Contains(",Compressor,C2,Starting,"));
        Assert.Contains("Test finished; final recorded sample", export.EventLines().Last());

        // Replays the captured case over the recorded samples. The projection must finish, produce
        // the same number of samples and reach a smaller integrated absolute error than the run
        // itself.
        var projected = ChillerProjection.Replay(run.CaptureCase(), run.Samples, 60, 0.8, 0);
        Assert.True(projected.Finished);
        Assert.Equal(run.Samples.Count, projected.Samples.Count);
        Assert.True(projected.Iae < run.Iae);
    }

    [Fact]
    public void Saved_test_restores_its_run_and_refuses_a_recording_that_disagrees_with_its_samples()
    {
        var run = Run();
        // A GUID file name keeps parallel runs from colliding, and the finally block deletes the
        // file even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        try
        {
            new ChillerTestArchive(1, "Tests", "1", DateTimeOffset.UnixEpoch, ChillerRecording.Capture(run), null, null, JsonDocument.Parse("{}").RootElement).Save(path);
            var recording = ChillerTestArchive.Load(path).Main;
            var restored = recording.Restore();
            Assert.Equal((true, run.Time, run.Temperature, run.Samples.Count), (restored.Finished, restored.Time, restored.Temperature, restored.Samples.Count));
            // Shortening Elapsed by one 0.05 s step, or dropping the first sample, makes the
            // recording disagree with its own samples. Restore must reject both cases with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => (recording with { Elapsed = recording.Elapsed - 0.05 }).Restore());
            Assert.Throws<InvalidDataException>(() => (recording with { Samples = recording.Samples[1..] }).Restore());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Recommender_and_legacy_enhanced_comparison_measure_real_runs()
    {
        var recommendation = ChillerRecommender.Recommend(Machine, Settings, Program, 7, 200);
        Assert.NotNull(recommendation);
        recommendation.Program.Validate();
        // Startup must settle within the starting phase. Running must settle only after the
        // starting and increasing phases have both elapsed.
        Assert.InRange(recommendation.StartupSettledAt, 0, recommendation.Program.Starting.Seconds);
        Assert.True(recommendation.RunningSettledAt > recommendation.Program.Starting.Seconds + recommendation.Program.Increasing.Seconds);

        var comparison = KiltechComparison.Run(KiltechComparison.DortedexRecoveryCase());
        Assert.Equal(["legacy", "enhanced", "enhanced-tuned"], comparison.Runs.Select(r => r.Id));
        var (legacy, enhanced) = (comparison.Runs[0].Metrics, comparison.Runs[1].Metrics);
        // The comparison is scored over a fixed window from 1200 s to 3900 s, which is 2700 s
        // long.
        Assert.Equal((1200.0, 3900.0), (legacy.EvaluationStartSeconds, legacy.EvaluationEndSeconds));
        // The legacy temperature gate keeps HAND after the demand limit releases; enhanced returns to AUTO at once.
        Assert.True(legacy.HandAfterLimitSeconds > 0);
        Assert.Equal((0.0, 0.0), (enhanced.HandAfterLimitSeconds, enhanced.AutoAfterLimitSeconds));
        Assert.True(enhanced.MeanAbsoluteErrorCelsius < legacy.MeanAbsoluteErrorCelsius);
    }
}
