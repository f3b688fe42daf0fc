/*
 * Runs one simulation tick for a compressor through a context object that bundles mode flags,
 * runtime services and callbacks into the owning compressor. Execute derives demand and handles
 * fault clearing and fault evaluation against a system-data snapshot. It then dispatches to at
 * most one simulation model, updates assist shutdown and either the TT stepper or the VT staging
 * position, and finally refreshes status and alarms from a freshly built snapshot. The service
 * keeps no state between calls; everything it reads or changes goes through the context.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Built for each cycle with object-initializer syntax; every property except SimulationTimestamp
/// is required, and a null timestamp makes fault evaluation use DateTime.Now.
/// </summary>
public sealed class CompressorSimulationCycleContext
{
    public DateTime? SimulationTimestamp { get; init; }
    public required bool IsRunning { get; init; }
    public required bool IsTtMode { get; init; }
    public required int CompressorNumber { get; init; }
    public required SimulationModeType ActiveSimulationMode { get; init; }
    public required bool StateBasedSimulationEnabled { get; init; }
    public required bool IsTableDrivenLoaded { get; init; }
    public required bool HasFormulaSimulation { get; init; }
    public required bool SupportsClearFaultRegister { get; init; }
    public required bool SupportsTtLegacyFaultReset { get; init; }
    public required FaultManager? FaultManager { get; init; }
    public required CompressorRegisterRuntime RegisterRuntime { get; init; }
    public required CompressorExternalModbusRuntimeService ExternalModbusRuntimeService { get; init; }
    public required TtLegacyFaultResetRuntimeService TtLegacyFaultResetRuntimeService { get; init; }
    public required Func<double> GetDemand { get; init; }
    public required Func<double, double> GetEffectiveDemand { get; init; }
    public required Action<double> ApplyInterlockDemandStop { get; init; }
    public required Func<double, CompressorSystemData> BuildCurrentSystemData { get; init; }
    public required Func<string> GetCurrentStateName { get; init; }
    public required Action ApplyFaultManagerRegisterSnapshot { get; init; }
    public required Action<int, ushort, RuntimePointSource, string?> SetRegisterCacheValue { get; init; }
    public required Action<double, double> RunStateBasedSimulationCycle { get; init; }
    public required Action<double, double> RunTableDrivenSimulationCycle { get; init; }
    public required Action<double> RunFormulaSimulationCycle { get; init; }
    public required Action<double> UpdateControlledAssistShutdown { get; init; }
    public required Action StopControlledAssistShutdown { get; init; }
    public required Action UpdateTtStepperPositions { get; init; }
    public required Action UpdateVtStagingPosition { get; init; }
    public required Action<double, CompressorSystemData> RefreshComputedCompressorStatus { get; init; }
    public required Action UpdateAlarmStatus { get; init; }
}

public sealed class CompressorSimulationCycleService
{
    /// <summary>
    /// Register offsets watched for a clear-faults command; IsTtMode picks one of them in
    /// ProcessFaultRuntime.
    /// </summary>
    private const int TtClearFaultsRegisterOffset = 1894;
    private const int VtClearFaultsRegisterOffset = 7900;

    public void Execute(CompressorSimulationCycleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A stopped compressor gets no update at all: no faults, simulation, positions, status or
        // alarms.
        if (!context.IsRunning)
        {
            return;
        }

        // Commanded demand is what was asked for; the effective value derived from it drives the
        // simulation, while the interlock stop and assist shutdown act on the commanded value.
        double commandedDemand = context.GetDemand();
        double effectiveDemand = context.GetEffectiveDemand(commandedDemand);
        context.ApplyInterlockDemandStop(commandedDemand);

        // Built before the simulation step runs, so fault handling works on pre-step values.
        var systemData = context.BuildCurrentSystemData(effectiveDemand);
        ProcessFaultRuntime(context, systemData);
        DispatchSimulationMode(context, effectiveDemand, commandedDemand);

        // Only TT in Formula or StateBased mode keeps controlled assist shutdown updated; every
        // other combination, including all VT cases, stops it each cycle.
        if (UsesControlledAssistShutdown(context))
        {
            context.UpdateControlledAssistShutdown(commandedDemand);
        }
        else
        {
            context.StopControlledAssistShutdown();
        }

        if (context.IsTtMode)
        {
            context.UpdateTtStepperPositions();
        }
        else
        {
            context.UpdateVtStagingPosition();
        }

        // BuildCurrentSystemData is called again rather than reusing systemData, so status
        // reflects whatever the simulation and position updates changed.
        context.RefreshComputedCompressorStatus(commandedDemand, context.BuildCurrentSystemData(effectiveDemand));
        context.UpdateAlarmStatus();
    }

    /// <summary>
    /// Does nothing without a FaultManager, so clear commands are not observed in that case. Order
    /// matters: clear commands are handled first, then IDLE short-circuits, otherwise faults are
    /// re-evaluated; the register snapshot is applied on both the IDLE and evaluation paths.
    /// </summary>
    private static void ProcessFaultRuntime(CompressorSimulationCycleContext context, CompressorSystemData systemData)
    {
        if (context.FaultManager == null)
        {
            return;
        }

        var clearFaultsOffset = context.IsTtMode ? TtClearFaultsRegisterOffset : VtClearFaultsRegisterOffset;
        // The register path asks ProcessFaultClearCommand to reset the register afterwards; the
        // legacy demand-toggle path below does not, and both can fire in the same cycle.
        if (context.SupportsClearFaultRegister &&
            context.ExternalModbusRuntimeService.TryObserveClearFaultCommand(
                context.RegisterRuntime,
                clearFaultsOffset,
                context.CompressorNumber))
        {
            context.ExternalModbusRuntimeService.ProcessFaultClearCommand(
                context.FaultManager,
                systemData,
                "Clear Faults register",
                resetRegisterAfterCommand: true,
                isTtMode: context.IsTtMode,
                context.RegisterRuntime,
                context.SetRegisterCacheValue,
                context.CompressorNumber);
        }

        if (context.SupportsTtLegacyFaultReset &&
            context.TtLegacyFaultResetRuntimeService.TryConsumePendingResetRequest())
        {
            context.ExternalModbusRuntimeService.ProcessFaultClearCommand(
                context.FaultManager,
                systemData,
                "TT legacy demand-toggle reset",
                resetRegisterAfterCommand: false,
                isTtMode: context.IsTtMode,
                context.RegisterRuntime,
                context.SetRegisterCacheValue,
                context.CompressorNumber);
        }

        // In IDLE, condition timers are reset and UpdateFaults is skipped, so no faults are
        // evaluated; the current fault state is still written to the registers.
        if (context.GetCurrentStateName() == "IDLE")
        {
            context.FaultManager.ResetConditionTimers();
            context.ApplyFaultManagerRegisterSnapshot();
            return;
        }

        // Fault presence is sampled before and after UpdateFaults so the console line is written
        // only on a transition, such as false to true, not every cycle.
        var previousHasAnyFault = context.FaultManager.HasAnyActiveFault();
        context.FaultManager.UpdateFaults(systemData, context.SimulationTimestamp ?? DateTime.Now);
        var newHasAnyFault = context.FaultManager.HasAnyActiveFault();

        if (previousHasAnyFault != newHasAnyFault)
        {
            Console.WriteLine($"[Compressor {context.CompressorNumber}] FaultManager: HasAnyFault changed from {previousHasAnyFault} to {newHasAnyFault}");
        }

        context.ApplyFaultManagerRegisterSnapshot();
    }

    /// <summary>
    /// Picks at most one model. StateBased needs StateBasedSimulationEnabled and TableDriven needs
    /// IsTableDrivenLoaded; if either is unmet, any non-Off mode falls back to the formula model
    /// when one exists. Example: TableDriven with no table loaded and HasFormulaSimulation true
    /// runs RunFormulaSimulationCycle.
    /// </summary>
    private static void DispatchSimulationMode(CompressorSimulationCycleContext context, double effectiveDemand, double commandedDemand)
    {
        if (context.ActiveSimulationMode == SimulationModeType.StateBased && context.StateBasedSimulationEnabled)
        {
            context.RunStateBasedSimulationCycle(effectiveDemand, commandedDemand);
            return;
        }

        if (context.ActiveSimulationMode == SimulationModeType.TableDriven && context.IsTableDrivenLoaded)
        {
            context.RunTableDrivenSimulationCycle(effectiveDemand, commandedDemand);
            return;
        }

        if (context.ActiveSimulationMode != SimulationModeType.Off && context.HasFormulaSimulation)
        {
            context.RunFormulaSimulationCycle(effectiveDemand);
        }
    }

    private static bool UsesControlledAssistShutdown(CompressorSimulationCycleContext context)
    {
        return context.IsTtMode &&
               context.ActiveSimulationMode is SimulationModeType.Formula or SimulationModeType.StateBased;
    }
}
