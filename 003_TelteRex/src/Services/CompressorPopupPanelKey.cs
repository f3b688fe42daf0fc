/*
 * One key per compressor popup panel: 26 members matching, in the same order, the 26 panel flags
 * of ICompressorPopupStateHost, with FaultWord1 paired to IsFaultPanelOpen.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public enum CompressorPopupPanelKey
{
    Access,
    FaultWord1,
    BearingFaults,
    MotorFaults,
    SensorFaults,
    CcAlarms,
    SensorAlarms,
    CompressorStatus,
    VtControlStatus,
    VtCapacityStatus,
    VtTFault1,
    VtTFault2,
    VtTFault3,
    VtTWarning1,
    VtTWarning2,
    VtTWarning3,
    VtVfdFault1Low,
    VtVfdFault1High,
    VtVfdFault2Low,
    VtVfdFault2High,
    VtVfdWarning1Low,
    VtVfdWarning1High,
    VtVfdWarning2Low,
    VtVfdWarning2High,
    VtBearingFault,
    FaultWarningLimits
}
