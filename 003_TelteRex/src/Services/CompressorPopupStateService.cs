/*
 * Keeps the open or closed flags for the compressor screen's popup panels on a caller-supplied
 * host and holds no state of its own, so every call reads or writes the host's properties
 * directly. Each public operation goes through the private Get and Set pair, which map a panel key
 * onto one host property. CloseAll walks a fixed key list instead of the enum, so the access popup
 * is closed only when asked. A new panel key has to be added to AllPanels, Get and Set, or it is
 * silently skipped by whichever one lacks it.
 */
namespace TelteRex.Services;

public sealed class CompressorPopupStateService
{
    /// <summary>
    /// The 25 keys CloseAll resets. Access is deliberately absent so that closing the data panels
    /// leaves the access popup alone unless the caller opts in; a key missing here stays open after
    /// CloseAll even if Get and Set handle it.
    /// </summary>
    private static readonly CompressorPopupPanelKey[] AllPanels =
    {
        CompressorPopupPanelKey.FaultWord1,
        CompressorPopupPanelKey.BearingFaults,
        CompressorPopupPanelKey.MotorFaults,
        CompressorPopupPanelKey.SensorFaults,
        CompressorPopupPanelKey.CcAlarms,
        CompressorPopupPanelKey.SensorAlarms,
        CompressorPopupPanelKey.CompressorStatus,
        CompressorPopupPanelKey.VtControlStatus,
        CompressorPopupPanelKey.VtCapacityStatus,
        CompressorPopupPanelKey.VtTFault1,
        CompressorPopupPanelKey.VtTFault2,
        CompressorPopupPanelKey.VtTFault3,
        CompressorPopupPanelKey.VtTWarning1,
        CompressorPopupPanelKey.VtTWarning2,
        CompressorPopupPanelKey.VtTWarning3,
        CompressorPopupPanelKey.VtVfdFault1Low,
        CompressorPopupPanelKey.VtVfdFault1High,
        CompressorPopupPanelKey.VtVfdFault2Low,
        CompressorPopupPanelKey.VtVfdFault2High,
        CompressorPopupPanelKey.VtVfdWarning1Low,
        CompressorPopupPanelKey.VtVfdWarning1High,
        CompressorPopupPanelKey.VtVfdWarning2Low,
        CompressorPopupPanelKey.VtVfdWarning2High,
        CompressorPopupPanelKey.VtBearingFault,
        CompressorPopupPanelKey.FaultWarningLimits
    };

    /// <summary>
    /// Reads the current flag and writes its inverse, so an open panel closes and a closed one
    /// opens. Other panels are left as they are, so several can be open at once. For a key that Get
    /// and Set do not map, Get returns false and Set ignores the write, so the toggle does nothing.
    /// </summary>
    public void Toggle(ICompressorPopupStateHost host, CompressorPopupPanelKey panel)
    {
        Set(host, panel, !Get(host, panel));
    }

    /// <summary>
    /// Writes false directly rather than toggling, so calling it on an already closed panel leaves
    /// it closed.
    /// </summary>
    public void Close(ICompressorPopupStateHost host, CompressorPopupPanelKey panel)
    {
        Set(host, panel, false);
    }

    /// <summary>
    /// Walks AllPanels in order and closes each one through Set. With the default argument the
    /// access popup keeps its current state, so a caller that must also dismiss it passes true.
    /// </summary>
    public void CloseAll(ICompressorPopupStateHost host, bool includeAccessPopup = false)
    {
        foreach (var panel in AllPanels)
            Set(host, panel, false);

        // Written straight to the host because Access is not in AllPanels.
        if (includeAccessPopup)
            host.IsAccessPopupOpen = false;
    }

    /// <summary>
    /// Maps a key to the matching host property. Any key without an arm, including values outside
    /// the named members, reads as closed through the discard arm. That is what makes Toggle on
    /// such a key try to open it.
    /// </summary>
    private static bool Get(ICompressorPopupStateHost host, CompressorPopupPanelKey panel)
    {
        return panel switch
        {
            CompressorPopupPanelKey.Access => host.IsAccessPopupOpen,
            CompressorPopupPanelKey.FaultWord1 => host.IsFaultPanelOpen,
            CompressorPopupPanelKey.BearingFaults => host.IsBearingPanelOpen,
            CompressorPopupPanelKey.MotorFaults => host.IsMotorPanelOpen,
            CompressorPopupPanelKey.SensorFaults => host.IsSensorPanelOpen,
            CompressorPopupPanelKey.CcAlarms => host.IsCcAlarmsPanelOpen,
            CompressorPopupPanelKey.SensorAlarms => host.IsSensorAlarmsPanelOpen,
            CompressorPopupPanelKey.CompressorStatus => host.IsCompressorStatusPanelOpen,
            CompressorPopupPanelKey.VtControlStatus => host.IsVtControlStatusPanelOpen,
            CompressorPopupPanelKey.VtCapacityStatus => host.IsVtCapacityStatusPanelOpen,
            CompressorPopupPanelKey.VtTFault1 => host.IsVtTFault1PanelOpen,
            CompressorPopupPanelKey.VtTFault2 => host.IsVtTFault2PanelOpen,
            CompressorPopupPanelKey.VtTFault3 => host.IsVtTFault3PanelOpen,
            CompressorPopupPanelKey.VtTWarning1 => host.IsVtTWarning1PanelOpen,
            CompressorPopupPanelKey.VtTWarning2 => host.IsVtTWarning2PanelOpen,
            CompressorPopupPanelKey.VtTWarning3 => host.IsVtTWarning3PanelOpen,
            CompressorPopupPanelKey.VtVfdFault1Low => host.IsVtVfdFault1LowPanelOpen,
            CompressorPopupPanelKey.VtVfdFault1High => host.IsVtVfdFault1HighPanelOpen,
            CompressorPopupPanelKey.VtVfdFault2Low => host.IsVtVfdFault2LowPanelOpen,
            CompressorPopupPanelKey.VtVfdFault2High => host.IsVtVfdFault2HighPanelOpen,
            CompressorPopupPanelKey.VtVfdWarning1Low => host.IsVtVfdWarning1LowPanelOpen,
            CompressorPopupPanelKey.VtVfdWarning1High => host.IsVtVfdWarning1HighPanelOpen,
            CompressorPopupPanelKey.VtVfdWarning2Low => host.IsVtVfdWarning2LowPanelOpen,
            CompressorPopupPanelKey.VtVfdWarning2High => host.IsVtVfdWarning2HighPanelOpen,
            CompressorPopupPanelKey.VtBearingFault => host.IsVtBearingFaultPanelOpen,
            CompressorPopupPanelKey.FaultWarningLimits => host.IsFaultWarningLimitsPanelOpen,
            _ => false
        };
    }

    /// <summary>
    /// Mirrors Get key for key, but an unmatched key falls through the switch with no default and
    /// the write is dropped without an error. A Get arm with no matching case here would make
    /// Toggle keep reporting the same state.
    /// </summary>
    private static void Set(ICompressorPopupStateHost host, CompressorPopupPanelKey panel, bool isOpen)
    {
        switch (panel)
        {
            case CompressorPopupPanelKey.Access:
                host.IsAccessPopupOpen = isOpen;
                break;
            case CompressorPopupPanelKey.FaultWord1:
                host.IsFaultPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.BearingFaults:
                host.IsBearingPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.MotorFaults:
                host.IsMotorPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.SensorFaults:
                host.IsSensorPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.CcAlarms:
                host.IsCcAlarmsPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.SensorAlarms:
                host.IsSensorAlarmsPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.CompressorStatus:
                host.IsCompressorStatusPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtControlStatus:
                host.IsVtControlStatusPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtCapacityStatus:
                host.IsVtCapacityStatusPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTFault1:
                host.IsVtTFault1PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTFault2:
                host.IsVtTFault2PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTFault3:
                host.IsVtTFault3PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTWarning1:
                host.IsVtTWarning1PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTWarning2:
                host.IsVtTWarning2PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtTWarning3:
                host.IsVtTWarning3PanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdFault1Low:
                host.IsVtVfdFault1LowPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdFault1High:
                host.IsVtVfdFault1HighPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdFault2Low:
                host.IsVtVfdFault2LowPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdFault2High:
                host.IsVtVfdFault2HighPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdWarning1Low:
                host.IsVtVfdWarning1LowPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdWarning1High:
                host.IsVtVfdWarning1HighPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdWarning2Low:
                host.IsVtVfdWarning2LowPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtVfdWarning2High:
                host.IsVtVfdWarning2HighPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.VtBearingFault:
                host.IsVtBearingFaultPanelOpen = isOpen;
                break;
            case CompressorPopupPanelKey.FaultWarningLimits:
                host.IsFaultWarningLimitsPanelOpen = isOpen;
                break;
        }
    }
}
