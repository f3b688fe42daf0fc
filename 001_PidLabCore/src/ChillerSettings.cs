/*
 * Holds the parameters of a simulated chiller plant and checks them before use. Validate applies
 * tight ranges for an ordinary run, passes the Kiltech settings and the unit list to their own
 * validators, and requires the average unit capacity to equal CapacityKw. ValidateProject applies
 * wider project limits, but demands a Kiltech block and exactly one explicit unit per compressor,
 * with each start and stop rank used once. Both validators use StartupFor to get each model's
 * startup command and throw ArgumentOutOfRangeException naming the setting that fails.
 */
namespace PidLab.Core;

public sealed record ChillerSettings
{
    public KiltechSettings? Kiltech { get; init; }
    public int Compressors { get; init; } = 1;
    public int InitialCompressors { get; init; } = 1;
    /// <summary>
    /// When null, StartupCommand may range from MinimumCommand to 100; when set, it must lie
    /// between 20 and 50.
    /// </summary>
    public ChillerUnit[]? Units { get; init; }
    public double ScanSeconds { get; init; } = 1.0;
    public double WaterLitres { get; init; } = 2000.0;
    public double InitialTemperature { get; init; } = 14.0;
    public double CapacityKw { get; init; } = 180.0;
    public double ElectricalKw { get; init; } = 45.0;
    public double StartupCommand { get; init; } = 35.0;
    public double VtxStartupCommand { get; init; } = 50.0;
    public double MinimumCommand { get; init; } = 25.0;
    public double StartupSeconds { get; init; } = 15.0;
    public double RiseRate { get; init; } = 1.0;
    public double FallRate { get; init; } = 5.0;
    public double StageSeconds { get; init; } = 30.0;
    /// <summary>
    /// When null, ValidateProject checks StageSeconds in its place.
    /// </summary>
    public double? StageDownSeconds { get; init; }
    public double StageUpCommandPercent { get; init; } = 90.0;
    public double StageDownRemainingPercent { get; init; } = 75.0;
    public double StageStabilitySeconds { get; init; }
    public double MinimumOnSeconds { get; init; } = 60.0;
    public double MinimumOffSeconds { get; init; } = 60.0;
    public double MinimumTemperature { get; init; } = 4.0;
    public double TemperatureMargin { get; init; } = 1.0;
    public double MaximumPullDown { get; init; } = 0.8;
    public double SensorSeconds { get; init; } = 1.0;
    public double ActuatorSeconds { get; init; } = 2.0;
    public double Kp { get; init; } = 40;
    public double Ki { get; init; } = 0.12;
    public double Kd { get; init; }
    public double FilterSeconds { get; init; } = 1.0;

    public void Validate()
    {
        Kiltech?.Validate();
        Check(Compressors, 1, 8, nameof(Compressors));
        Check(InitialCompressors, 1, Compressors, nameof(InitialCompressors));
        ChillerMachine.ValidateUnits(Units, Compressors);
        // A tolerance of 1e-6 absorbs rounding in the average; for example, units of 100 and 200
        // kW need CapacityKw of 150.
        if (Units is not null && Math.Abs(Units.Average(u => u.CapacityKw) - CapacityKw) > .000001)
            throw new ArgumentException("Average capacity must match selected units.");
        Check(ScanSeconds, .1, 5, nameof(ScanSeconds));
        // The scan must be a whole number of 0.05 s steps: 0.25 gives 5 and passes, while 0.12
        // gives 2.4 and fails. The 1e-8 margin absorbs floating error such as 0.15 / 0.05
        // evaluating to 2.9999999999999996.
        if (Math.Abs(ScanSeconds / .05 - Math.Round(ScanSeconds / .05)) > 1e-8) throw new ArgumentException("Scan interval must be a multiple of 0.05 s.");
        Check(WaterLitres, 100, 20000, nameof(WaterLitres));
        Check(InitialTemperature, 4, 30, nameof(InitialTemperature));
        Check(CapacityKw, 10, 1600, nameof(CapacityKw));
        Check(ElectricalKw, 1, 600, nameof(ElectricalKw));
        Check(MinimumCommand, 5, 60, nameof(MinimumCommand));
        Check(StartupCommand, Units is null ? MinimumCommand : 20, Units is null ? 100 : 50, nameof(StartupCommand));
        Check(VtxStartupCommand, 40, 60, nameof(VtxStartupCommand));
        // Every unit's model startup command must reach the running floor; with MinimumCommand at
        // 25 and StartupCommand at 20, any non-VTX unit fails.
        if (Units is not null && Units.Any(u => StartupFor(u.Model) < MinimumCommand)) throw new ArgumentException("Minimum running demand must not exceed the selected model's startup demand.");
        Check(StartupSeconds, 0, 120, nameof(StartupSeconds));
        Check(RiseRate, .1, 20, nameof(RiseRate));
        Check(FallRate, .1, 100, nameof(FallRate));
        Check(StageSeconds, 1, 600, nameof(StageSeconds));
        Check(MinimumOnSeconds, 0, 600, nameof(MinimumOnSeconds));
        Check(MinimumOffSeconds, 0, 600, nameof(MinimumOffSeconds));
        if (StageDownSeconds is { } stageDown) Check(stageDown, 1, 600, nameof(StageDownSeconds));
        Check(StageUpCommandPercent, 50, 100, nameof(StageUpCommandPercent));
        Check(StageDownRemainingPercent, 10, 95, nameof(StageDownRemainingPercent));
        // The thresholds must leave a gap between them, so the defaults of 75 and 90 pass, but
        // equal values throw.
        if (StageDownRemainingPercent >= StageUpCommandPercent) throw new ArgumentException("Stage-down remaining capacity threshold must be below stage-up demand threshold.");
        Check(StageStabilitySeconds, 0, 600, nameof(StageStabilitySeconds));
        Check(MinimumTemperature, 1, 10, nameof(MinimumTemperature));
        Check(TemperatureMargin, .1, 5, nameof(TemperatureMargin));
        Check(MaximumPullDown, .05, 5, nameof(MaximumPullDown));
        Check(SensorSeconds, 0, 10, nameof(SensorSeconds));
        Check(ActuatorSeconds, .05, 20, nameof(ActuatorSeconds));
        Check(Kp, 0, 100, nameof(Kp)); Check(Ki, 0, 5, nameof(Ki)); Check(Kd, 0, 100, nameof(Kd)); Check(FilterSeconds, .05, 10, nameof(FilterSeconds));
    }

    /// <summary>
    /// VTX units get VtxStartupCommand; every other model shares StartupCommand.
    /// </summary>
    public double StartupFor(CompressorModel model) => model == CompressorModel.VTX ? VtxStartupCommand : StartupCommand;

    internal void ValidateProject()
    {
        Kiltech?.Validate();
        // All four conditions must hold, or control falls through to the throw below. The
        // compressor limit here is 32 instead of Validate's 8.
        if (Kiltech is not null && Compressors is >= 1 and <= 32 && !(Units is null) && Units.Length == Compressors)
        {
            CheckProject(InitialCompressors, 1, Compressors, nameof(InitialCompressors));
            foreach (ChillerUnit u in Units)
                if (u is null || !Enum.IsDefined(u.Model) || !double.IsFinite(u.CapacityKw) || u.CapacityKw <= 0 || u.CapacityKw > 100000)
                    throw new ArgumentException("Invalid project compressor rating.");
            IEnumerable<int> ranks = Enumerable.Range(1, Compressors);
            // Sorting each rank list and comparing it with 1..N proves it is a permutation: for N
            // = 3, start orders 2, 3, 1 sort to 1, 2, 3 and pass, while 1, 1, 3 fail.
            if (!Units.Select(u => u.StartOrder).Order().SequenceEqual(ranks) || !Units.Select(u => u.StopOrder).Order().SequenceEqual(ranks)) throw new ArgumentException("Each project start/stop rank must occur once.");
            CheckProject(ScanSeconds, .05, 60, nameof(ScanSeconds));
            if (Math.Abs(ScanSeconds / .05 - Math.Round(ScanSeconds / .05)) > 1e-8) throw new ArgumentException("Control scan must be an exact multiple of the 0.05-second model step.");
            CheckProject(WaterLitres, .001, 1000000000, nameof(WaterLitres));
            CheckProject(InitialTemperature, -50, 150, nameof(InitialTemperature));
            CheckProject(CapacityKw, .001, 100000, nameof(CapacityKw));
            CheckProject(ElectricalKw, .001, 100000, nameof(ElectricalKw));
            CheckProject(MinimumCommand, 0, 100, nameof(MinimumCommand));
            foreach (ChillerUnit u in Units) CheckProject(StartupFor(u.Model), MinimumCommand, 100, "Family startup command");
            // Every timing value is limited to one day (86400 s).
            foreach (double s in new[] { StartupSeconds, StageSeconds, StageDownSeconds ?? StageSeconds, StageStabilitySeconds, MinimumOnSeconds, MinimumOffSeconds })
                CheckProject(s, 0, 86400, "Project timing");
            CheckProject(RiseRate, 1e-6, 1000, nameof(RiseRate)); CheckProject(FallRate, 1e-6, 1000, nameof(FallRate)); CheckProject(StageUpCommandPercent, 0, 100, nameof(StageUpCommandPercent));
            CheckProject(StageDownRemainingPercent, 0, 100, nameof(StageDownRemainingPercent)); if (StageDownRemainingPercent >= StageUpCommandPercent) throw new ArgumentException("Stage-down threshold must be below stage-up threshold.");
            CheckProject(MinimumTemperature, -50, 150, nameof(MinimumTemperature)); CheckProject(TemperatureMargin, 1e-6, 100, nameof(TemperatureMargin)); CheckProject(MaximumPullDown, 1e-6, 100, nameof(MaximumPullDown)); CheckProject(SensorSeconds, 0, 3600, nameof(SensorSeconds)); CheckProject(ActuatorSeconds, 1e-6, 3600, nameof(ActuatorSeconds));
            return;
        }
        throw new ArgumentException("Project simulation requires native PID and 1–32 explicit units.");
    }

    /// <summary>
    /// The IsFinite test is needed because NaN fails both comparisons and would otherwise pass. The
    /// exception carries only the setting name as its parameter name.
    /// </summary>
    internal static void Check(double x, double min, double max, string name)
    {
        if (!double.IsFinite(x) || x < min || x > max) throw new ArgumentOutOfRangeException(name);
    }
    /// <summary>
    /// Applies the same test as Check and is called only from ValidateProject.
    /// </summary>
    internal static void CheckProject(double value, double min, double max, string name)
    {
        if (!double.IsFinite(value) || value < min || value > max) throw new ArgumentOutOfRangeException(name);
    }
}
