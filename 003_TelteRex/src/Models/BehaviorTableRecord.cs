namespace TelteRex.Models;

/// <summary>
/// Specifies how array values should be interpolated.
/// </summary>
public enum InterpolationMethod
{
    /// <summary>
    /// Interpolates as a function of evaporator demand (0-100%).
    /// </summary>
    DemandBased,

    /// <summary>
    /// Interpolates as a function of time (seconds).
    /// </summary>
    TimeBased,

    /// <summary>
    /// Direct lookup using the selected time/demand co-ordinator, no interpolation.
    /// </summary>
    DirectLookup
}

/// <summary>
/// Provenance of a compact table record. CSV domains are trained behavior tables; synthetic
/// domains are isolated screening curves that must never fall back into full-load modeling.
/// </summary>
public enum TableOrigin
{
    /// <summary>
    /// Unknown origin should not be treated as trained data.
    /// </summary>
    Unknown,
    CsvTrained,
    Synthetic
}
