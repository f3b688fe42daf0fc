/*
 * Maps VT compressor access codes to access levels, checks register writes against those levels,
 * and converts interlock and refrigerant values to and from their raw 16-bit register form. The
 * Sync methods copy access, fault and warning values into a CompressorRegisterRuntime at offsets
 * the caller supplies. ApplyExternalDelayRegisters copies selected delay registers from an
 * incoming register map and reports which ones it took. The class holds no state, so its methods
 * can be called in any order. The levels ResolveAccess returns are on the same scale that
 * CanApplyRegisterWrite and SyncAccessRegisters take.
 */
using TelteRex.Models;
using System.Collections.Generic;

namespace TelteRex.Services;

public sealed class VTCompressorRuntimeService
{
    /// <summary>
    /// Levels are ordered so a higher number grants everything a lower one does;
    /// CanApplyRegisterWrite relies on this with a &gt;= comparison.
    /// </summary>
    private const int ReadOnlyAccess = 0;
    private const int UserAccess = 1;
    private const int TechnicianAccess = 2;
    private const int OemAccess = 3;

    public VtAccessResolution ResolveAccess(
        ushort userId,
        ushort accessCode,
        int oemUserId,
        int oemAccessCode,
        ushort userEntryCode,
        ushort oemEntryCode)
    {
        // True only for one of four fixed id/code pairs, matched as a tuple so both halves must
        // agree.
        var technicianCode = (userId, accessCode) is (0xF92A, 0xC58B) or (0xC0C5, 0x7D95) or (0x2EE9, 0x4748) or (0x45E9, 0x3EFC);
        // A userId of 0 matches any OEM user id, so then only the code has to agree.
        var oemCode = accessCode == oemAccessCode && (userId == oemUserId || userId == 0);

        // Arms are tried top to bottom and the first match wins. A code of 0 is always read-only,
        // even if an entry code is also 0. A code equal to userEntryCode gives UserAccess even if
        // it also matches a technician or OEM pair. If nothing matches, the level is null, meaning
        // no access.
        int? accessLevel = accessCode switch
        {
            0 => ReadOnlyAccess,
            _ when accessCode == userEntryCode => UserAccess,
            _ when technicianCode => TechnicianAccess,
            _ when oemCode => OemAccess,
            _ when accessCode == oemEntryCode => OemAccess,
            _ => null
        };

        return new VtAccessResolution(userId, accessCode, accessLevel);
    }

    public bool CanApplyRegisterWrite(int registerOffset, int accessLevelValue)
    {
        // Offsets not listed need only UserAccess, so ReadOnlyAccess (0) can write nothing. For
        // example, level 2 writing offset 8436 needs level 3, and 2 >= 3 fails.
        var requiredAccessLevel = registerOffset switch
        {
            8436 or 8438 or 8439 => OemAccess,
            8402 or 8493 => TechnicianAccess,
            _ => UserAccess
        };

        return accessLevelValue >= requiredAccessLevel;
    }

    /// <summary>
    /// Closed maps to 0 and open maps to 1.
    /// </summary>
    public ushort EncodeInterlock(bool interlockClosed) => (ushort)(interlockClosed ? 0 : 1);

    /// <summary>
    /// Inverse of EncodeInterlock; any nonzero raw value reads as open.
    /// </summary>
    public bool DecodeInterlock(ushort rawValue) => rawValue == 0;

    public bool CanAcceptExternalVaneFeedback(
        bool isVanePositionOverride,
        bool isRunning,
        SimulationModeType activeSimulationMode)
    {
        // An override blocks feedback outright. Otherwise feedback is refused only while running
        // in StateBased mode, and it is always accepted when stopped.
        return !isVanePositionOverride &&
               (!isRunning || activeSimulationMode != SimulationModeType.StateBased);
    }

    public bool TryDecodeRefrigerant(ushort rawValue, out RefrigerantProperties.RefrigerantType refrigerant)
    {
        // Unknown raw values still set R134a so the out value is usable, but the return below
        // reports false.
        refrigerant = rawValue switch
        {
            1 => RefrigerantProperties.RefrigerantType.R134a,
            2 => RefrigerantProperties.RefrigerantType.R1234ze,
            3 => RefrigerantProperties.RefrigerantType.R1234yf,
            4 => RefrigerantProperties.RefrigerantType.R513A,
            5 => RefrigerantProperties.RefrigerantType.R515B,
            _ => RefrigerantProperties.RefrigerantType.R134a
        };

        return rawValue is >= 1 and <= 5;
    }

    public ushort EncodeRefrigerant(RefrigerantProperties.RefrigerantType refrigerant)
    {
        // Inverse of TryDecodeRefrigerant for codes 1 to 5; any other enum value gives 0, which
        // TryDecodeRefrigerant rejects.
        return refrigerant switch
        {
            RefrigerantProperties.RefrigerantType.R134a => 1,
            RefrigerantProperties.RefrigerantType.R1234ze => 2,
            RefrigerantProperties.RefrigerantType.R1234yf => 3,
            RefrigerantProperties.RefrigerantType.R513A => 4,
            RefrigerantProperties.RefrigerantType.R515B => 5,
            _ => 0
        };
    }

    public void SyncAccessRegisters(
        CompressorRegisterRuntime registerRuntime,
        int userIdentificationRegisterOffset,
        int accessCodeRegisterOffset,
        ushort userId,
        int accessLevelValue)
    {
        registerRuntime[userIdentificationRegisterOffset] = userId;
        // The access-code register receives the resolved level number, not the code that was
        // entered.
        registerRuntime[accessCodeRegisterOffset] = (ushort)accessLevelValue;
    }

    public void SyncExtendedFaultRegisters(
        CompressorRegisterRuntime registerRuntime,
        int fault1RegisterOffset,
        int fault2RegisterOffset,
        int fault3RegisterOffset,
        int vfdFault1LowRegisterOffset,
        int vfdFault1HighRegisterOffset,
        int vfdFault2LowRegisterOffset,
        int vfdFault2HighRegisterOffset,
        int bearingFaultRegisterOffset,
        VtExtendedFaultRegisterValues values)
    {
        // Each value is written through the indexer to its matching offset; each VFD fault is
        // split across a low and a high register.
        registerRuntime[fault1RegisterOffset] = values.VtTFault1;
        registerRuntime[fault2RegisterOffset] = values.VtTFault2;
        registerRuntime[fault3RegisterOffset] = values.VtTFault3;
        registerRuntime[vfdFault1LowRegisterOffset] = values.VtVfdFault1Low;
        registerRuntime[vfdFault1HighRegisterOffset] = values.VtVfdFault1High;
        registerRuntime[vfdFault2LowRegisterOffset] = values.VtVfdFault2Low;
        registerRuntime[vfdFault2HighRegisterOffset] = values.VtVfdFault2High;
        registerRuntime[bearingFaultRegisterOffset] = values.VtBearingFault;
    }

    public void SyncExtendedWarningRegisters(
        CompressorRegisterRuntime registerRuntime,
        int warning1RegisterOffset,
        int warning2RegisterOffset,
        int warning3RegisterOffset,
        int vfdWarning1LowRegisterOffset,
        int vfdWarning1HighRegisterOffset,
        int vfdWarning2LowRegisterOffset,
        int vfdWarning2HighRegisterOffset,
        VtExtendedWarningRegisterValues values)
    {
        registerRuntime[warning1RegisterOffset] = values.VtTWarning1;
        registerRuntime[warning2RegisterOffset] = values.VtTWarning2;
        registerRuntime[warning3RegisterOffset] = values.VtTWarning3;
        registerRuntime[vfdWarning1LowRegisterOffset] = values.VtVfdWarning1Low;
        registerRuntime[vfdWarning1HighRegisterOffset] = values.VtVfdWarning1High;
        registerRuntime[vfdWarning2LowRegisterOffset] = values.VtVfdWarning2Low;
        registerRuntime[vfdWarning2HighRegisterOffset] = values.VtVfdWarning2High;
    }

    public VtDelayRegisterUpdates ApplyExternalDelayRegisters(
        IReadOnlyDictionary<int, ushort> registers,
        CompressorRegisterRuntime registerRuntime,
        int suctionPressureFaultDelayRegisterOffset,
        int suctionSuperheatStartupDelayRegisterOffset,
        int lowDischargeSuperheatFaultDelayRegisterOffset,
        bool useStructuredTracking)
    {
        // A null result means the register was not applied, so the caller should keep its current
        // delay.
        double? suctionPressureDelaySec = null;
        double? suctionSuperheatStartupDelaySec = null;
        double? lowDischargeSuperheatFaultDelaySec = null;

        // For this delay and the next, zero counts as no value, so it is neither written nor
        // reported.
        if (registers.TryGetValue(suctionPressureFaultDelayRegisterOffset, out var suctionPressureDelay) && suctionPressureDelay != 0)
        {
            // SetValue tags the write with ExternalModbusWrite and this method's name, unlike the
            // plain indexer writes in the Sync methods.
            registerRuntime.SetValue(suctionPressureFaultDelayRegisterOffset, suctionPressureDelay, useStructuredTracking, RuntimePointSource.ExternalModbusWrite, nameof(ApplyExternalDelayRegisters));
            suctionPressureDelaySec = suctionPressureDelay;
        }

        if (registers.TryGetValue(suctionSuperheatStartupDelayRegisterOffset, out var suctionSuperheatStartupDelay) && suctionSuperheatStartupDelay != 0)
        {
            registerRuntime.SetValue(suctionSuperheatStartupDelayRegisterOffset, suctionSuperheatStartupDelay, useStructuredTracking, RuntimePointSource.ExternalModbusWrite, nameof(ApplyExternalDelayRegisters));
            suctionSuperheatStartupDelaySec = suctionSuperheatStartupDelay;
        }

        // There is no zero check here, so a zero delay is written and reported as 0 seconds.
        if (registers.TryGetValue(lowDischargeSuperheatFaultDelayRegisterOffset, out var lowDischargeSuperheatFaultDelay))
        {
            registerRuntime.SetValue(lowDischargeSuperheatFaultDelayRegisterOffset, lowDischargeSuperheatFaultDelay, useStructuredTracking, RuntimePointSource.ExternalModbusWrite, nameof(ApplyExternalDelayRegisters));
            // The raw register value is used directly as seconds, so 30 becomes 30.0.
            lowDischargeSuperheatFaultDelaySec = lowDischargeSuperheatFaultDelay;
        }

        return new VtDelayRegisterUpdates(
            suctionPressureDelaySec,
            suctionSuperheatStartupDelaySec,
            lowDischargeSuperheatFaultDelaySec);
    }
}
