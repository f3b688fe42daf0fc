namespace TelteRex.Services;

/// <summary>
/// Describes an individual functional check of the Phase 8 technical validation.
/// </summary>
/// <param name="Name">Displayed name of the check.</param>
/// <param name="Passed">Result of the assertion.</param>
/// <param name="Evidence">Technical evidence.</param>
public sealed record Phase8ValidationCheck(string Name, bool Passed, string Evidence);
