namespace TelteRex.Models;

/// <summary>
/// Represents a state transition event
/// </summary>
public class StateTransition
{
    /// <summary>
    /// Timestamp of transition
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Previous state
    /// </summary>
    public CompressorState FromState { get; set; }

    /// <summary>
    /// New state
    /// </summary>
    public CompressorState ToState { get; set; }

    /// <summary>
    /// Reason for transition (human-readable)
    /// </summary>
    public string Reason { get; set; } = "";

    /// <summary>
    /// Conditions that triggered the transition
    /// </summary>
    public StateConditions Conditions { get; set; } = new();

    /// <summary>
    /// Duration in previous state (seconds)
    /// </summary>
    public double TimeInPreviousState { get; set; }
}

/// <summary>
/// Conditions that trigger state transitions
/// </summary>
public class StateConditions
{
    /// <summary>Current demand percentage (0-100)</summary>
    public double Demand { get; set; }

    /// <summary>Current RPM</summary>
    public double RPM { get; set; }

    /// <summary>Current power in kW</summary>
    public double PowerKW { get; set; }

    /// <summary>Current VAC</summary>
    public double VAC { get; set; }

    /// <summary>RPM predicted by the active trained transition window at the current elapsed time.</summary>
    public double? ExpectedRunningRPM { get; set; }

    /// <summary>Duration this train-derived state has been active in seconds.</summary>
    public double? TrainedStateDurationSeconds { get; set; }

    /// <summary>Whether power is available for operating states. Defaults to true.</summary>
    public bool OperatingPowerAvailable { get; set; } = true;

    /// <summary>Whether any fault condition exists</summary>
    public bool AnyFault { get; set; }
}
