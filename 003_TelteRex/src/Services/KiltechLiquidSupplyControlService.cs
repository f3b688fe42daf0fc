namespace TelteRex.Services;

/// <summary>
/// Typed input to the Kiltech supply-water temperature control. Temperatures are degrees
/// Celsius; demand is a 0–100 percentage.
/// </summary>
public sealed record KiltechCapacityControlInput(
    double MeasurementCelsius,
    double TargetCelsius,
    double SelectedDemandPercent,
    bool Startup,
    bool Stopped,
    bool Manual = false,
    double ManualPercent = 0);

/// <summary>Selected capacity and the reason that limited it.</summary>
public sealed record KiltechCapacityAppliedOutput(double SelectedPercent, string LimitingReason);
