using System.Collections.Frozen;

namespace TelteRex.Services;

/// <summary>
/// Register map for the Thermal Transfer VT / VT+ software LTLV fault and warning tables.
/// The matching LTLV labels live in <see cref="DeviceDefinitionCatalog"/>'s VT fault/warning
/// visibility tables, whose additions and removals follow the per-model Excel sheet.
/// </summary>
/// <param name="Common">Fault/alarm words shared with the TT definition.</param>
/// <param name="CompressorStatusOffset"><c>Compressor_Status</c> — 16-bit operating-status word.</param>
/// <param name="VtFault1Offset"><c>VT_Fault_1</c> — 16-bit fault word ending at ESD (bit 14).</param>
/// <param name="VtFault2Offset"><c>VT_Fault_2</c> — 16-bit fault word (DigitalFaults .. SafetyRelay).</param>
/// <param name="VtFault3Offset"><c>VT_Fault_3</c> — 16-bit fault word ending at Communication (bit 14).</param>
/// <param name="VfdFault1LowOffset"><c>VFD_Fault_Word_1_Low</c> — low half of the 32-bit VFD fault word.</param>
/// <param name="VfdFault1HighOffset"><c>VFD_Fault_Word_1_High</c> — high half of the 32-bit VFD fault word.</param>
/// <param name="VfdFault2LowOffset"><c>VFD_Fault_2_Low</c> — low half of the second VFD fault word.</param>
/// <param name="VfdFault2HighOffset"><c>VFD_Fault_2_High</c> — high half of the second VFD fault word.</param>
/// <param name="VtBearingFaultOffset"><c>VT_Bearing_Fault</c> — 16-bit bearing fault word (VT only).</param>
/// <param name="VtWarning1Offset"><c>VT_Warning_1</c> — 16-bit warning word ending at AmbientTemp.</param>
/// <param name="VtWarning2Offset"><c>VT_Warning_2</c> — 16-bit warning word (DigitalWarnings .. OilTempLow).</param>
/// <param name="VtWarning3Offset"><c>VT_Warning_3</c> — 16-bit warning word (AnalogWarnings .. ElectricalWarning).</param>
/// <param name="VfdWarning1LowOffset"><c>VFD_Warning_Word_LO</c> — low half of the 32-bit VFD warning word.</param>
/// <param name="VfdWarning1HighOffset"><c>VFD_Warning_Word_HI</c> — high half of the 32-bit VFD warning word.</param>
/// <param name="VfdWarning2LowOffset"><c>VFD_Warning_Word_LO_2</c> — low half of the second VFD warning word.</param>
/// <param name="VfdWarning2HighOffset"><c>VFD_Warning_Word_HI_2</c> — high half of the second VFD warning word.</param>
public readonly record struct VtFaultRegisterMap(
    TtFaultRegisterMap Common,
    int CompressorStatusOffset,
    int VtFault1Offset,
    int VtFault2Offset,
    int VtFault3Offset,
    int VfdFault1LowOffset,
    int VfdFault1HighOffset,
    int VfdFault2LowOffset,
    int VfdFault2HighOffset,
    int VtBearingFaultOffset,
    int VtWarning1Offset,
    int VtWarning2Offset,
    int VtWarning3Offset,
    int VfdWarning1LowOffset,
    int VfdWarning1HighOffset,
    int VfdWarning2LowOffset,
    int VfdWarning2HighOffset);

/// <summary>One snapshot of the VT fault and warning words.</summary>
/// <param name="Common">The shared TT fault words.</param>
/// <param name="ExtendedFaults">The VT-only fault words.</param>
/// <param name="ExtendedWarnings">The VT-only warning words.</param>
public readonly record struct VtFaultRegisterSnapshot(
    TtFaultRegisterSnapshot Common,
    VtExtendedFaultRegisterValues ExtendedFaults,
    VtExtendedWarningRegisterValues ExtendedWarnings);
