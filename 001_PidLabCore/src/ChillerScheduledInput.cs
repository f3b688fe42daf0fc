namespace PidLab.Core;

/// <summary>One co-simulation scan's deterministic timeline action: calculated operating point plus an atomic enabled/cooling state.</summary>
/// <remarks>
/// Optional ambient and condenser temperatures and the capacity action are null when a schedule
/// leaves them unspecified.
/// </remarks>
public sealed record ChillerScheduledInput(string PhaseId, double LoadKw, bool Enable,
    double? AmbientCelsius = null, double? CondenserEnteringCelsius = null,
    KiltechScheduledDemand? CapacityAction = null);
