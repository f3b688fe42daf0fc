namespace TelteRex.Models;

public enum AlarmFaultInjectionKind
{
    /// <summary>Numeric override authored by the engineer.</summary>
    PointOverride,

    /// <summary>Digital override for live compressor alarm/status bits.</summary>
    AlarmBit,

    /// <summary>Staged water-flow loss that flows through existing evaporator physics.</summary>
    FlowLoss,

    /// <summary>Compressor electrical/control power loss with hardware-specific recovery phases.</summary>
    PowerInterruption,

    /// <summary>Holding-register read path declines service or times out in representative Modbus terms.</summary>
    CommunicationLoss,

    /// <summary>One write request behaves as ignored or is accepted without a response end-to-end.</summary>
    CommunicationDisturbance
}

/// <summary>
/// Entering, Holding and Returning run in order; ObservingRecovery comes after the return ends.
/// </summary>
public enum AlarmFaultInjectionPhase
{
    Entering,
    Holding,
    Returning,
    Completed,
    ObservingRecovery
}

/// <summary>
/// Linear ramps at a constant rate, while Smooth eases in and out.
/// </summary>
public enum AlarmFaultTransitionShape
{
    Linear,
    Smooth
}

public enum AlarmFaultTargetKind
{
    Plant,
    Compressor,
    IoModule,
    WaterSystem,
    Adapter,
    Equipment,
    SupplyGroup
}

public enum InjectionWriteLossMode
{
    /// <summary>
    /// Discard drops the write entirely, while ExecuteWithoutAcknowledgement applies it but sends
    /// no reply.
    /// </summary>
    DiscardRequest,
    ExecuteWithoutAcknowledgement
}

/// <summary>Graph-only milestone. It is deliberately disjoint from lifecycle timing evidence.</summary>
public enum InjectionGraphMarker { Start, TargetReached, HoldEnd, End, Deadline }
