namespace TelteRex.Services;

/// <summary>
/// Represents a functional check of a Phase 9 validation.
/// </summary>
/// <param name="Name">Technical check identifier.</param>
/// <param name="Passed">Test result.</param>
/// <param name="Evidence">Evidence or reason for failure.</param>
public sealed record Phase9ValidationCheck(string Name, bool Passed, string Evidence);
