/*
 * Holds one immutable sample of a plant test run, covering timing, test phase, load, chiller
 * readiness, evaporator and condenser flows and temperatures, refrigerant level, ambient and
 * monitored power, alarm, stale-point and conflict counts, and design-flow fallback flags.
 * Trailing parameters have defaults, so callers may omit the capture time, Modbus server
 * statistics, grid and backup input power, and building data.
 */
using System;

namespace TelteRex.Models
{
    /// <summary>
    /// Optional numeric readings default to NaN, not zero, so "not supplied" stays distinct from a
    /// real zero; record equality still treats two NaN fields as equal. CapturedUtc defaults to
    /// DateTime.MinValue and Building to null.
    /// </summary>
    public sealed record PlantTestSample(
        DateTime TimestampUtc,
        double ElapsedSeconds,
        string PhaseId,
        string PhaseName,
        double PhaseElapsedSeconds,
        double LoadPercent,
        double LoadKw,
        bool EnableRequested,
        bool ChillerReady,
        double EvaporatorFlowPercent,
        double EvaporatorFlowKgPerSecond,
        double RefrigerantLevelPercent,
        double EvaporatorEnteringCelsius,
        double EvaporatorLeavingCelsius,
        double LeavingSetpointCelsius,
        double CondenserFlowPercent,
        double CondenserEnteringCelsius,
        double CondenserLeavingCelsius,
        double AmbientCelsius,
        double MonitoredPowerKw,
        int ActiveAlarmCount,
        int StalePointCount,
        int ConflictCount,
        long RuntimeFailedCycles,
        bool UsedEvaporatorDesignFlowFallback,
        bool UsedCondenserDesignFlowFallback,
        DateTime CapturedUtc = default,
        bool IoModbusServerRunning = false,
        long IoModbusRequestCount = 0,
        long IoModbusRejectedRequestCount = 0,
        double IoModbusRequestAgeSeconds = double.NaN,
        bool CompressorModbusServerRunning = false,
        long CompressorModbusRequestCount = 0,
        long CompressorModbusRejectedRequestCount = 0,
        double CompressorModbusRequestAgeSeconds = double.NaN,
        double GridInputKw = double.NaN,
        double BackupInputKw = double.NaN,
        PlantTestBuildingSample? Building = null);
}
