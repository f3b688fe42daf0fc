using System.Text.Json;

namespace PidLab.Core;

/// <summary>
/// Lumped chiller commissioning model on a fixed 0.05 s step: one water inventory cooled by staged
/// compressors under the parallel PID or the native Kiltech PID, with startup, ramp, power,
/// pull-down, low-temperature and demand-limit supervision.
/// </summary>
/// <remarks>
/// A sample describes the state at the start of its step. The control scan runs every
/// ScanSeconds. The terminal sample sits exactly at RunDuration, stops every compressor and does not
/// advance time, so a finished run ends with a Complete sample and Time equal to RunDuration.
/// Cooling is each running unit's rating times its command; electrical draw is 15% fixed plus 85%
/// proportional to command. The water warms by (load - cooling) / heat capacity.
/// </remarks>
public sealed class ChillerSimulation
{
    public const double StepSeconds = 0.05;
    /// <summary>Water at 1 kg/L and 4.186 kJ/(kg·K).</summary>
    private const double WaterKjPerLitreKelvin = 4.186;
    private const int CaseVersion = 5;

    private sealed class Unit
    {
        public CompressorPhase Phase;
        public double Command, Target, Since = double.NegativeInfinity;
        public int Starts;
    }

    private readonly ProjectSimulationModel? model;
    private IChillerInputSchedule? schedule;
    private readonly ChillerUnit[] units;
    private readonly double[] electrical;
    private readonly Unit[] state;
    private readonly double heatCapacity, installedKw;
    private readonly int scanTicks;
    private readonly IChillerController controller;
    private readonly KiltechChillerController? kiltech;
    private readonly List<ChillerSample> samples = [];
    private long ticks;
    private double temperature, measured, requested, selected, allowedKw, lastStageChange = double.NegativeInfinity;
    private double? stageUpSince, stageDownSince;
    private bool tripped, rateLimited;
    private ChillerConstraint constraint;
    private KiltechDemandEventMode? demandMode;
    private ChillerSample? last;

    public ChillerSimulation(ChillerSettings settings) : this(settings, null) { }

    internal ChillerSimulation(ChillerSettings settings, ProjectSimulationModel? model)
    {
        if (model is null) settings.Validate(); else settings.ValidateProject();
        Settings = settings;
        this.model = model;
        schedule = model?.Schedule;
        var count = settings.Compressors;
        // Without explicit units every compressor is an identical TT unit; the last started stops first.
        units = settings.Units?.ToArray() ?? Enumerable.Range(1, count)
            .Select(i => new ChillerUnit { Model = CompressorModel.TT, CapacityKw = settings.CapacityKw, StartOrder = i, StopOrder = count + 1 - i }).ToArray();
        electrical = model?.ElectricalRatingsKw ?? units.Select(u => settings.ElectricalKw * u.CapacityKw / settings.CapacityKw).ToArray();
        if (electrical.Length != units.Length) throw new ArgumentException("Each compressor needs one electrical rating.");
        state = units.Select(_ => new Unit()).ToArray();
        installedKw = units.Sum(u => u.CapacityKw);
        heatCapacity = model?.HeatCapacityKjPerKelvin ?? settings.WaterLitres * WaterKjPerLitreKelvin;
        scanTicks = (int)Math.Round(settings.ScanSeconds / StepSeconds);
        controller = settings.Kiltech is { } native
            ? kiltech = new KiltechChillerController(native, settings.ScanSeconds)
            : new PidController { Kp = settings.Kp, Ki = settings.Ki, Kd = settings.Kd, FilterSeconds = settings.FilterSeconds, Direction = -1 };
        temperature = measured = settings.InitialTemperature;
        PowerLimitKw = (model?.AuxiliaryPowerKw ?? 0) + electrical.Sum();
    }

    public ChillerSettings Settings { get; }
    public ChillerMachine? Machine { get; private set; }
    public ChillerLoadProgram Program { get; private set; } = new();
    public bool ProgramEnabled { get; private set; }

    public double Setpoint { get; set; } = 7;
    public double LoadKw { get; set; }
    public double PowerLimitKw { get; set; }
    public bool Manual { get; set; }
    public double ManualCommand { get; set; } = 35;

    public IReadOnlyList<ChillerSample> Samples => samples;
    public double Time => ticks * StepSeconds;
    public double Temperature => temperature;
    /// <summary>Integral of |water temperature - setpoint| over elapsed time, in K·s.</summary>
    public double Iae { get; private set; }
    public bool Finished { get; private set; }
    public int TotalStarts => state.Sum(u => u.Starts);
    /// <summary>Length of the project schedule or enabled load program, else the longest allowed test.</summary>
    public double RunDuration => schedule?.DurationSeconds ?? ChillerLoadProgram.MaximumDuration;
    /// <summary>Scheduled capacity action in force at the last control scan (project runs).</summary>
    public string? AppliedActionId { get; private set; }
    public double CoolingFactor { get; private set; } = 1;
    public double ElectricalFactor { get; private set; } = 1;

    public static ChillerSimulation FromCase(ChillerCase inputs)
    {
        if (!double.IsFinite(inputs.Setpoint) || !double.IsFinite(inputs.LoadKw) || inputs.LoadKw < 0 ||
            !double.IsFinite(inputs.PowerLimitKw) || inputs.PowerLimitKw < 0 || !double.IsFinite(inputs.ManualCommand) || inputs.ManualCommand is < 0 or > 100)
            throw new ArgumentException("Invalid chiller test inputs.");
        var simulation = new ChillerSimulation(inputs.Settings)
        {
            Setpoint = inputs.Setpoint, LoadKw = inputs.LoadKw, PowerLimitKw = inputs.PowerLimitKw,
            Manual = inputs.Manual, ManualCommand = inputs.ManualCommand,
        };
        if (inputs.Machine is not null && inputs.Program is not null)
            simulation.ConfigurePlantTest(inputs.Machine, inputs.Program, inputs.ProgramEnabled);
        return simulation;
    }

    /// <summary>Attaches the machine and load program; with verify the program drives the load and phases.</summary>
    public void ConfigurePlantTest(ChillerMachine machine, ChillerLoadProgram program, bool verify)
    {
        var legacy = new LegacyChillerSchedule(machine, program);
        Machine = machine; Program = program; ProgramEnabled = verify;
        schedule = verify ? legacy : model?.Schedule;
    }

    public ChillerCase CaptureCase() =>
        new(CaseVersion, Settings, Setpoint, LoadKw, PowerLimitKw, Manual, ManualCommand, Machine, Program, ProgramEnabled);

    public string CaseJson() => JsonSerializer.Serialize(CaptureCase(), KiltechComparison.JsonOptions);

    /// <summary>Replays the recorded inputs step by step, then keeps the recorded history and readings.</summary>
    internal void RestoreRecording(ChillerRecording recording)
    {
        foreach (var s in recording.Samples)
        {
            Setpoint = s.Setpoint; PowerLimitKw = s.PowerLimitKw; Manual = s.Manual; ManualCommand = s.ManualCommand;
            if (schedule is null) LoadKw = s.LoadKw;
            Step(false);
        }
        samples.Clear();
        samples.AddRange(recording.Samples);
        temperature = recording.Temperature;
        Iae = recording.Iae;
    }

    /// <summary>Advances one 0.05 s step; recordDownsampled keeps the sample in Samples.</summary>
    public ChillerSample Step(bool recordDownsampled)
    {
        if (Finished) return last!;
        var time = Time;
        var terminal = time >= RunDuration - 1e-9;
        var enable = true; var phase = ChillerTestPhase.Manual; var campus = 0.0;
        KiltechScheduledDemand? action = null;
        if (schedule is not null)
        {
            var input = schedule.At(time);
            LoadKw = input.LoadKw; enable = input.Enable; action = input.CapacityAction;
            if (model is not null) (CoolingFactor, ElectricalFactor) = model.Factors(input);
        }
        if (ProgramEnabled) (phase, campus) = Program.At(time);
        if (terminal) { enable = false; phase = ChillerTestPhase.Complete; }

        var scan = terminal || ticks % scanTicks == 0;
        if (scan) Control(time, enable, action);
        Actuate(time);
        if (scan && constraint == ChillerConstraint.None && rateLimited) constraint = ChillerConstraint.Ramp;

        double cooling = 0, power = model?.AuxiliaryPowerKw ?? 0;
        for (var i = 0; i < units.Length; i++)
        {
            if (state[i].Phase == CompressorPhase.Off) continue;
            cooling += units[i].CapacityKw * state[i].Command / 100 * CoolingFactor;
            power += electrical[i] * (0.15 + 0.85 * state[i].Command / 100) * ElectricalFactor;
        }
        var net = LoadKw - cooling;
        var sample = Sample(time, scan, phase, campus, cooling, power, -net / heatCapacity * 60);

        if (!terminal)
        {
            Iae += Math.Abs(temperature - Setpoint) * StepSeconds;
            temperature += net * StepSeconds / heatCapacity;
            measured = Settings.SensorSeconds > 0 ? measured + (temperature - measured) * (1 - Math.Exp(-StepSeconds / Settings.SensorSeconds)) : temperature;
            ticks++;
        }
        Finished = terminal;
        if (recordDownsampled) samples.Add(sample);
        return last = sample;
    }

    /// <summary>One control scan: protection, staging, controller, supervisory limits and tracking.</summary>
    private void Control(double time, bool enable, KiltechScheduledDemand? action)
    {
        var s = Settings;
        if (enable && measured <= s.MinimumTemperature) tripped = true;
        else if (tripped && measured >= s.MinimumTemperature + s.TemperatureMargin) tripped = false;
        var run = enable && !tripped;
        ChillerConstraint? blocked = null;
        if (!run)
        {
            foreach (var unit in state.Where(u => u.Phase != CompressorPhase.Off)) Stop(unit, time);
            stageUpSince = stageDownSince = null;
        }
        else blocked = Stage(time);

        var on = state.Any(u => u.Phase != CompressorPhase.Off);
        var starting = state.Any(u => u.Phase == CompressorPhase.Starting);
        var recovery = s.Kiltech?.RecoveryTest;
        demandMode = model is not null ? action?.Mode : recovery?.Active(time) == true ? recovery.Mode : null;
        kiltech?.SelectRecoveryMode(time, measured, Setpoint, selected, run && (starting || !on), Manual, ManualCommand, !on, action, model is not null);
        var output = controller.Update(Setpoint, measured, s.ScanSeconds);
        requested = kiltech is null && Manual ? ManualCommand : output;
        if (model is not null) AppliedActionId = action?.Id;

        // Rated kW: units starting hold their startup command; running units share one command.
        double fixedKw = 0, runningKw = 0, fixedElectrical = 0, runningElectrical = 0;
        for (var i = 0; i < units.Length; i++)
        {
            if (state[i].Phase == CompressorPhase.Starting)
            {
                fixedKw += units[i].CapacityKw * state[i].Command / 100;
                fixedElectrical += electrical[i] * (0.15 + 0.85 * state[i].Command / 100);
            }
            else if (state[i].Phase == CompressorPhase.Running) { runningKw += units[i].CapacityKw; runningElectrical += electrical[i]; }
        }
        var powerCommand = PowerCommand(fixedElectrical, runningElectrical);
        allowedKw = (fixedKw + runningKw * Math.Clamp(powerCommand, 0, 100) / 100) * CoolingFactor;
        constraint = !enable ? ChillerConstraint.ScheduledStop : tripped ? ChillerConstraint.LowTemperatureStop : ChillerConstraint.None;
        if (runningKw <= 0)
        {
            selected = fixedKw / installedKw * 100;
            if (constraint == ChillerConstraint.None) constraint = starting ? ChillerConstraint.Startup : blocked ?? ChillerConstraint.None;
        }
        else
        {
            double Command(double ratedKw) => (ratedKw - fixedKw) / runningKw * 100;
            var limits = new List<(ChillerConstraint Kind, double Command)>
            {
                (blocked ?? ChillerConstraint.Capacity, 100),
                (ChillerConstraint.Power, powerCommand),
                (ChillerConstraint.PullDown, Command((LoadKw + s.MaximumPullDown / 60 * heatCapacity) / CoolingFactor)),
            };
            if (measured < s.MinimumTemperature + s.TemperatureMargin) limits.Add((ChillerConstraint.Temperature, Command(LoadKw / CoolingFactor)));
            if (kiltech?.DemandLimitPercent is { } limit) limits.Add((ChillerConstraint.DemandLimit, Command(limit / 100 * installedKw)));
            var wanted = Command(requested / 100 * installedKw);
            var binding = limits.MinBy(l => l.Command);
            var command = Math.Min(wanted, binding.Command);
            if (wanted > binding.Command + 1e-9) constraint = binding.Kind;
            if (command < s.MinimumCommand) { if (constraint == ChillerConstraint.None) constraint = ChillerConstraint.MinimumRun; command = s.MinimumCommand; }
            foreach (var unit in state.Where(u => u.Phase == CompressorPhase.Running)) unit.Target = command;
            selected = Math.Clamp((fixedKw + runningKw * command / 100) / installedKw * 100, 0, 100);
            if (constraint == ChillerConstraint.None && starting) constraint = ChillerConstraint.Startup;
        }
        if (constraint == ChillerConstraint.None && Manual) constraint = ChillerConstraint.Manual;
        controller.Track(selected, s.ScanSeconds, 1.0, Manual || !on);
    }

    /// <summary>Per-unit command of the running units at which total draw meets the power limit.</summary>
    private double PowerCommand(double fixedElectrical, double runningElectrical) => runningElectrical <= 0 ? 100 :
        ((PowerLimitKw - (model?.AuxiliaryPowerKw ?? 0)) / ElectricalFactor - fixedElectrical - 0.15 * runningElectrical) / (0.85 * runningElectrical) * 100;

    /// <summary>Starts or stops one unit when its timer, settling, minimum on/off and power allow; returns what blocks a wanted start.</summary>
    private ChillerConstraint? Stage(double time)
    {
        var s = Settings;
        var on = state.Count(u => u.Phase != CompressorPhase.Off);
        var settling = on > 0 && time - lastStageChange < s.StageStabilitySeconds - 1e-9;
        var next = NextStart();
        ChillerConstraint? blocked = null;
        var runningKw = Enumerable.Range(0, units.Length).Where(i => state[i].Phase == CompressorPhase.Running).Sum(i => units[i].CapacityKw);
        var startingAny = state.Any(u => u.Phase == CompressorPhase.Starting);
        // From standstill the initial group starts at once; later stages wait for high per-unit demand.
        var wantUp = next is not null && (on == 0 || !startingAny && runningKw > 0 && requested / 100 * installedKw / runningKw * 100 >= s.StageUpCommandPercent);
        stageUpSince = wantUp && on > 0 ? stageUpSince ?? time : null;
        if (wantUp)
        {
            var due = on == 0 || time - stageUpSince >= s.StageSeconds - 1e-9;
            for (var starts = on == 0 ? s.InitialCompressors : 1; starts > 0 && next is { } i; starts--, next = NextStart())
            {
                blocked = !due ? ChillerConstraint.StageDelay : settling ? ChillerConstraint.StageStability
                    : time - state[i].Since < s.MinimumOffSeconds - 1e-9 ? ChillerConstraint.RestartDelay
                    : PowerNow() + StartupPower(i) > PowerLimitKw + 1e-9 ? ChillerConstraint.NoFeasibleStart : null;
                if (blocked is not null) break;
                state[i].Phase = CompressorPhase.Starting;
                state[i].Command = state[i].Target = s.StartupFor(units[i].Model);
                state[i].Since = lastStageChange = time;
                state[i].Starts++;
                stageUpSince = null;
            }
            return blocked;
        }

        var stop = NextStop();
        var remainingKw = stop is { } k ? runningKw - units[k].CapacityKw : 0;
        var wantDown = stop is not null && !startingAny && remainingKw > 0 && requested / 100 * installedKw <= s.StageDownRemainingPercent / 100 * remainingKw;
        stageDownSince = wantDown ? stageDownSince ?? time : null;
        if (wantDown && time - stageDownSince >= (s.StageDownSeconds ?? s.StageSeconds) - 1e-9 && !settling &&
            time - state[stop!.Value].Since >= s.MinimumOnSeconds - 1e-9)
        {
            Stop(state[stop.Value], time);
            stageDownSince = null;
        }
        return null;
    }

    private void Stop(Unit unit, double time)
    {
        unit.Phase = CompressorPhase.Off;
        unit.Command = unit.Target = 0;
        unit.Since = lastStageChange = time;
    }

    private int? NextStart() => Order(CompressorPhase.Off, u => u.StartOrder);
    private int? NextStop() => Order(CompressorPhase.Running, u => u.StopOrder);
    private int? Order(CompressorPhase phase, Func<ChillerUnit, int> rank)
    {
        int? best = null;
        for (var i = 0; i < units.Length; i++)
            if (state[i].Phase == phase && (best is null || rank(units[i]) < rank(units[best.Value]))) best = i;
        return best;
    }

    private double PowerNow() => (model?.AuxiliaryPowerKw ?? 0) + Enumerable.Range(0, units.Length)
        .Where(i => state[i].Phase != CompressorPhase.Off).Sum(i => electrical[i] * (0.15 + 0.85 * state[i].Command / 100) * ElectricalFactor);
    private double StartupPower(int i) => electrical[i] * (0.15 + 0.85 * Settings.StartupFor(units[i].Model) / 100) * ElectricalFactor;

    /// <summary>Startup hold, then actuator lag and rise/fall rate limits toward the target, never above the power limit.</summary>
    private void Actuate(double time)
    {
        var s = Settings;
        rateLimited = false;
        double fixedElectrical = 0, runningElectrical = 0;
        for (var i = 0; i < units.Length; i++)
        {
            var unit = state[i];
            if (unit.Phase == CompressorPhase.Starting && time - unit.Since >= s.StartupSeconds - 1e-9) { unit.Phase = CompressorPhase.Running; unit.Target = unit.Command; }
            if (unit.Phase == CompressorPhase.Starting) fixedElectrical += electrical[i] * (0.15 + 0.85 * unit.Command / 100);
            else if (unit.Phase == CompressorPhase.Running) runningElectrical += electrical[i];
        }
        var ceiling = Math.Max(s.MinimumCommand, PowerCommand(fixedElectrical, runningElectrical));
        foreach (var unit in state.Where(u => u.Phase == CompressorPhase.Running))
        {
            var lagged = unit.Command + (unit.Target - unit.Command) * (1 - Math.Exp(-StepSeconds / s.ActuatorSeconds));
            var rise = s.RiseRate * StepSeconds;
            if (lagged - unit.Command > rise) rateLimited = true;
            unit.Command = Math.Min(Math.Clamp(lagged, unit.Command - s.FallRate * StepSeconds, unit.Command + rise), ceiling);
        }
    }

    private ChillerSample Sample(double time, bool scan, ChillerTestPhase phase, double campus, double cooling, double power, double pullDown)
    {
        var s = Settings;
        var start = NextStart(); var stop = NextStop();
        var starting = state.Where(u => u.Phase == CompressorPhase.Starting).ToArray();
        ChillerTimerReading Timer(bool active, double elapsed, double duration) => new(active, active ? elapsed : 0, duration);
        var staging = new ChillerStagingReading(
            state.Count(u => u.Phase == CompressorPhase.Running), starting.Length, units.Length, start + 1, stop + 1,
            Timer(stageUpSince is not null, time - (stageUpSince ?? time), s.StageSeconds),
            Timer(stageDownSince is not null, time - (stageDownSince ?? time), s.StageDownSeconds ?? s.StageSeconds),
            Timer(time - lastStageChange < s.StageStabilitySeconds, time - lastStageChange, s.StageStabilitySeconds),
            Timer(starting.Length > 0, starting.Length > 0 ? time - starting.Min(u => u.Since) : 0, s.StartupSeconds),
            Timer(stop is { } k && time - state[k].Since < s.MinimumOnSeconds, stop is { } on ? time - state[on].Since : 0, s.MinimumOnSeconds),
            Timer(start is { } j && time - state[j].Since < s.MinimumOffSeconds, start is { } off ? time - state[off].Since : 0, s.MinimumOffSeconds));
        var compressors = new CompressorReading[units.Length];
        for (var i = 0; i < units.Length; i++) compressors[i] = new(i + 1, state[i].Phase, state[i].Command, state[i].Starts);
        return new ChillerSample(time, scan, temperature, measured, Setpoint, LoadKw, PowerLimitKw, Manual, ManualCommand,
            requested, selected, cooling, power, allowedKw, controller.P, controller.I, controller.D, controller.Offset, pullDown,
            constraint, compressors, phase, campus, staging, kiltech?.State.ToString(), kiltech?.RawRequest, kiltech?.HoldReason,
            kiltech?.DemandLimitRemainingSeconds ?? 0, kiltech?.LwtSlopeCelsiusPerMinute, kiltech?.HandIncrementPerScan,
            kiltech?.DemandLimitPercent, demandMode);
    }
}
