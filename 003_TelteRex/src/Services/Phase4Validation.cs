/*
 * Plain data holders for one validation run: capture time, overall pass flag, checks, numerical
 * cases and failure messages, with each list starting empty rather than null.
 */
namespace TelteRex.Services;

public sealed class Phase4ValidationResult
{
    public DateTime CapturedUtc { get; init; }
    public bool Passed { get; init; }
    public List<Phase4ValidationCheck> Checks { get; init; } = new();
    public List<Phase4NumericalCase> NumericalCases { get; init; } = new();
    public List<string> Failures { get; init; } = new();
}

/// <summary>
/// One case holds an entering temperature and cooling load alongside expected and actual leaving
/// temperatures.
/// </summary>
public sealed class Phase4NumericalCase
{
    public string Name { get; init; } = string.Empty;
    public double EnteringTemperatureCelsius { get; init; }
    public double TotalCoolingKw { get; init; }
    public double ExpectedLeavingTemperatureCelsius { get; init; }
    public double ActualLeavingTemperatureCelsius { get; init; }
    public double AbsoluteErrorCelsius { get; init; }
    public bool Passed { get; init; }
}
