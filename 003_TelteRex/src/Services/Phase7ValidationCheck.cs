namespace TelteRex.Services;

/// <summary>
/// Describes an individual functional check of the technical validation harness.
/// </summary>
/// <param name="Name">Displayed name of the check.</param>
/// <param name="Passed">Result of the business assertion.</param>
/// <param name="Details">Business detail of the result.</param>
public sealed record Phase7ValidationCheck(string Name, bool Passed, string Details);
