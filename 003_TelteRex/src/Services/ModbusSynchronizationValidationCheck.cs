namespace TelteRex.Services;

/// <summary>
/// One named check of the Modbus synchronization validation.
/// </summary>
public sealed record ModbusSynchronizationValidationCheck(string Name, bool Passed, string Details);
