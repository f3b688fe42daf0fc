namespace TelteRex.Models;

/// <summary>
/// Interpolation modes for behavior tables.
/// </summary>
public enum LookupMode
{
    /// <summary>
    /// Older lookup-mode vocabulary; the same names also appear in InterpolationMethod.
    /// </summary>
    TimeBasedInterpolation,
    DemandBasedInterpolation
}
