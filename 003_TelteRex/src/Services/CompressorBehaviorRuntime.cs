/*
 * Holds per-compressor simulation state and steps it once per cycle. Advance feeds the command and
 * the previous frame's values into the state engine. It then optionally passes the new frame
 * through discharge superheat protection, the cooling response and the Tt hooks, and stores it
 * with Good quality. Frame, Quality, EngineTime and LastCycle carry state between calls. DshWrite
 * can change protection settings between cycles.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class CompressorBehaviorRuntime
{
    private readonly AggregateCompressorCoolingResponse _cooling = new();
    public required string DeviceId { get; init; } public required string ModuleId { get; init; } public required string DisplayPath { get; init; } public required string Hash { get; init; }
    public required StateSimulationTableSet Tables { get; init; } public required StateBasedSimulationEngine Engine { get; set; }
    public AssemblyTtCompressorRuntime? Tt { get; set; }
    public AggregateCompressorCoolingSettings? CoolingSettings { get; set; }
    public Func<DateTime, double>? CoolingSpeedPercent { get; set; }
    public DischargeSuperheatProtection DischargeProtection { get; } = new();
    /// <summary>
    /// Protection applies when either the compressor type or the model starts with VT, compared
    /// case-insensitively.
    /// </summary>
    public bool HasDshProtection => Tables.Metadata.CompressorType.StartsWith("VT", StringComparison.OrdinalIgnoreCase) || Tables.Metadata.Model.StartsWith("VT", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only these three addresses have an effect. The reset fires only for value 1 and passes the
    /// last published DischargeSuperheat, or NaN when no frame exists yet.
    /// </summary>
    public void DshWrite(int address, ushort value) { if (address == 46574) DischargeProtection.StartupDelaySeconds = value; if (address == 46577) DischargeProtection.PersistenceSeconds = value; if (address == 47901 && value == 1) DischargeProtection.Reset(Frame?.Values.GetValueOrDefault("DischargeSuperheat", double.NaN) ?? double.NaN); }
    public bool Initialized { get; set; }
    public DateTime? CommandTime { get; set; }
    public ModularCompressorTestInput Command { get; set; } = new(0, false, true, 480, false);
    public SimulationFrame? Frame { get; set; }
    public SystemPointQuality Quality { get; set; } = SystemPointQuality.Disabled;
    public DateTime? EngineTime { get; set; }
    public DateTime? LastCycle { get; set; }
    public DateTime? SampleTime { get; set; }
    public ModularCompressorTestInput? EffectiveCommand { get; set; }
    public Guid? NativeSession { get; set; }
    public string? NativeChannel { get; set; }
    public bool NativeConnected { get; set; }
    public bool NativeDemandReceived { get; set; }
    public bool NativeInterlockReceived { get; set; }

    public void Advance(ModularCompressorTestInput command, bool available, DateTime timestampUtc)
    {
        // When unavailable, the cooling state still advances with no values and its output is
        // discarded. Quality drops to Invalid and the engine is not stepped.
        if (!available) { if (CoolingSettings is { } off) _cooling.Apply(new Dictionary<string, double>(), off, false, timestampUtc); Quality = SystemPointQuality.Invalid; EffectiveCommand = null; LastCycle = timestampUtc; return; }
        if (!Initialized) { EngineTime = timestampUtc; Engine.Reset(timestampUtc); Initialized = true; }
        else if (Quality == SystemPointQuality.Good && LastCycle.HasValue) { var dt = timestampUtc - LastCycle.Value; EngineTime = EngineTime?.Add(dt); }
        var values = Frame?.Values ?? Engine.GetIdleDefaults();
        Tt?.BeforeStep(command, values, timestampUtc);
        // An open interlock forces zero demand for both the frame request and the protection step.
        var demand = command.InterlockClosed ? command.DemandPercent : 0;
        var frame = Engine.GetSimulationFrame(demand, new StateConditions { Demand = demand, RPM = values.GetValueOrDefault("ActualSpeedRPM"), PowerKW = values.GetValueOrDefault("ActualPowerKW"), VAC = command.OperatingPowerAvailable ? command.SupplyVoltage : 0, OperatingPowerAvailable = command.OperatingPowerAvailable, AnyFault = command.FaultActive || DischargeProtection.Fault || Tt?.Faults.HasAnyActiveFault() == true }, EngineTime!.Value);
        // On a throw, Frame, Quality, LastCycle and SampleTime keep their previous values, though
        // EngineTime and Tt's pre-step may already have changed.
        if (frame.State is null || frame.TimeInStateSeconds is not { } age || !double.IsFinite(age) || !frame.Values.ContainsKey("ActualSpeedRPM") || !frame.Values.ContainsKey("ActualPowerKW") || frame.Values.Values.Any(value => !double.IsFinite(value))) throw new InvalidOperationException($"Compressor '{DeviceId}' produced an incomplete or non-finite behavior frame.");
        if (HasDshProtection && frame.Values.TryGetValue("DischargePressure", out var pressure) && frame.Values.TryGetValue("DischargeTemperature", out var temperature))
        {
            if (!Enum.TryParse<RefrigerantProperties.RefrigerantType>(Tables.Metadata.Refrigerant, true, out var refrigerant)) throw new InvalidOperationException("DSH protection requires a known refrigerant.");
            var superheat = temperature - RefrigerantProperties.GetSaturatedTemperature(refrigerant, pressure * 6.894757, 101.325);
            // Protection treats the compressor as running only with positive demand while the new
            // state is STARTING or RUNNING.
            DischargeProtection.Step(EngineTime!.Value, demand > 0 && frame.State is CompressorState.STARTING or CompressorState.RUNNING, superheat);
            frame.Values["DischargeSuperheat"] = superheat;
            // Each flag is published as 2 while active and 0 otherwise.
            frame.Values["VtTFault3"] = DischargeProtection.Fault ? 2 : 0;
            frame.Values["VTWarning3"] = DischargeProtection.Warning ? 2 : 0;
            frame.Values["LowDischargeSuperheatFaultDelayRemaining"] = DischargeProtection.RemainingSeconds;
            frame.Values["LowDischargeSuperheatFaultLimit"] = DischargeProtection.LimitKelvin;
        }
        if (CoolingSettings is { } cooling)
            foreach (var (pointId, pointValue) in _cooling.Apply(frame.Values, cooling, CoolingSpeedPercent?.Invoke(timestampUtc) ?? 0, timestampUtc))
                frame.Values[pointId] = pointValue;
        // Tt may return a different frame, and that frame is the one stored.
        if (Tt is not null) frame = Tt.AfterStep(frame, command, timestampUtc);
        Frame = frame; EffectiveCommand = command; Quality = SystemPointQuality.Good; LastCycle = timestampUtc; SampleTime = timestampUtc;
    }
}
