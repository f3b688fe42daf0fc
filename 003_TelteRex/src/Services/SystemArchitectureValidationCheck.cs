namespace TelteRex.Services;

/// <summary>
/// One named check of the System / Equipment / Protocol architecture validation.
/// </summary>
public sealed record SystemArchitectureValidationCheck(string Name, bool Passed, string Details);
