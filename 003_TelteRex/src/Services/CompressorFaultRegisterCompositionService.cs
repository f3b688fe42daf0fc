/*
 * Turns fault manager state into fixed register snapshots and writes those snapshots into the
 * compressor register runtime. ComposeTt builds the six-register common snapshot from the TT fault
 * and alarm getters. ComposeVt reuses ComposeTt for its common part and adds eight VT fault words
 * and seven VT warning words. PublishTt and PublishVt then write each snapshot field to the offset
 * its map gives. The TT path writes with structured tracking on and the VT path with it off, so
 * compose first and publish after, using the map of the same variant.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Presentation-neutral composition service for fault/alarm register snapshots.
/// </summary>
public sealed class CompressorFaultRegisterCompositionService
{
    /// <summary>
    /// Reads the four TT fault words and then the two TT alarm words from the fault manager and
    /// packs them, in that order, into one snapshot.
    /// </summary>
    public TtFaultRegisterSnapshot ComposeTt(FaultManager faultManager)
    {
        // A missing fault manager yields default instead of an exception, so callers must handle
        // an empty snapshot.
        if (faultManager == null)
        {
            return default;
        }

        var (faultWord1, bearingFaults, motorFaults, sensorFaults) = faultManager.GetTTFaultRegisters();
        var (ccAlarms, sensorAlarms) = faultManager.GetTTAlarmRegisters();
        return new TtFaultRegisterSnapshot(faultWord1, bearingFaults, motorFaults, sensorFaults, ccAlarms, sensorAlarms);
    }

    /// <summary>
    /// Builds the VT snapshot as the TT common block plus the extended VT fault and warning groups.
    /// </summary>
    public VtFaultRegisterSnapshot ComposeVt(FaultManager faultManager)
    {
        if (faultManager == null)
        {
            return default;
        }

        // The common block comes from ComposeTt, so the fault manager's TT getters are queried
        // here as well, and the VT common registers hold exactly what a TT compose would return.
        TtFaultRegisterSnapshot common = ComposeTt(faultManager);
        // Tuple order must match GetVTFaultRegisters; swapping names here would silently write
        // values to the wrong registers.
        var (
            vtTFault1, vtTFault2, vtTFault3,
            vtVfdFault1Low, vtVfdFault1High, vtVfdFault2Low, vtVfdFault2High, vtBearingFault) = faultManager.GetVTFaultRegisters();
        var (
            vtTWarning1, vtTWarning2, vtTWarning3,
            vtVfdWarning1Low, vtVfdWarning1High, vtVfdWarning2Low, vtVfdWarning2High) = faultManager.GetVTAlarmRegisters();

        return new VtFaultRegisterSnapshot(
            common,
            new VtExtendedFaultRegisterValues(
                vtTFault1, vtTFault2, vtTFault3,
                vtVfdFault1Low, vtVfdFault1High, vtVfdFault2Low, vtVfdFault2High, vtBearingFault),
            new VtExtendedWarningRegisterValues(
                vtTWarning1, vtTWarning2, vtTWarning3,
                vtVfdWarning1Low, vtVfdWarning1High, vtVfdWarning2Low, vtVfdWarning2High));
    }

    /// <summary>
    /// Writes all six common registers with structured tracking enabled; source and writer are
    /// stamped on every write.
    /// </summary>
    public void PublishTt(
        CompressorRegisterRuntime registerRuntime,
        TtFaultRegisterMap map,
        TtFaultRegisterSnapshot snapshot,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        // When no writer name is given, the class name is recorded as the last writer.
        var writer = lastWriter ?? nameof(CompressorFaultRegisterCompositionService);
        registerRuntime.SetValue(map.FaultWord1Offset, snapshot.FaultWord1, useStructuredTracking: true, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.BearingFaultsOffset, snapshot.BearingFaults, useStructuredTracking: true, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.MotorFaultsOffset, snapshot.MotorFaults, useStructuredTracking: true, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.SensorFaultsOffset, snapshot.SensorFaults, useStructuredTracking: true, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.CcAlarmsOffset, snapshot.CcAlarms, useStructuredTracking: true, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.SensorAlarmsOffset, snapshot.SensorAlarms, useStructuredTracking: true, source: source, lastWriter: writer);
    }

    /// <summary>
    /// Writes the common block, the compressor status word and the fifteen extended VT registers,
    /// all with structured tracking disabled.
    /// </summary>
    public void PublishVt(
        CompressorRegisterRuntime registerRuntime,
        VtFaultRegisterMap map,
        VtFaultRegisterSnapshot snapshot,
        ushort compressorStatus,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
        string? lastWriter = null)
    {
        var writer = lastWriter ?? nameof(CompressorFaultRegisterCompositionService);
        registerRuntime.SetValue(map.Common.FaultWord1Offset, snapshot.Common.FaultWord1, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.Common.BearingFaultsOffset, snapshot.Common.BearingFaults, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.Common.MotorFaultsOffset, snapshot.Common.MotorFaults, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.Common.SensorFaultsOffset, snapshot.Common.SensorFaults, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.Common.CcAlarmsOffset, snapshot.Common.CcAlarms, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.Common.SensorAlarmsOffset, snapshot.Common.SensorAlarms, useStructuredTracking: false, source: source, lastWriter: writer);

        // The compressor status is not part of the snapshot; it comes from the caller's separate
        // argument.
        registerRuntime.SetValue(map.CompressorStatusOffset, compressorStatus, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtFault1Offset, snapshot.ExtendedFaults.VtTFault1, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtFault2Offset, snapshot.ExtendedFaults.VtTFault2, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtFault3Offset, snapshot.ExtendedFaults.VtTFault3, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdFault1LowOffset, snapshot.ExtendedFaults.VtVfdFault1Low, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdFault1HighOffset, snapshot.ExtendedFaults.VtVfdFault1High, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdFault2LowOffset, snapshot.ExtendedFaults.VtVfdFault2Low, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdFault2HighOffset, snapshot.ExtendedFaults.VtVfdFault2High, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtBearingFaultOffset, snapshot.ExtendedFaults.VtBearingFault, useStructuredTracking: false, source: source, lastWriter: writer);

        registerRuntime.SetValue(map.VtWarning1Offset, snapshot.ExtendedWarnings.VtTWarning1, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtWarning2Offset, snapshot.ExtendedWarnings.VtTWarning2, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VtWarning3Offset, snapshot.ExtendedWarnings.VtTWarning3, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdWarning1LowOffset, snapshot.ExtendedWarnings.VtVfdWarning1Low, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdWarning1HighOffset, snapshot.ExtendedWarnings.VtVfdWarning1High, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdWarning2LowOffset, snapshot.ExtendedWarnings.VtVfdWarning2Low, useStructuredTracking: false, source: source, lastWriter: writer);
        registerRuntime.SetValue(map.VfdWarning2HighOffset, snapshot.ExtendedWarnings.VtVfdWarning2High, useStructuredTracking: false, source: source, lastWriter: writer);
    }
}
