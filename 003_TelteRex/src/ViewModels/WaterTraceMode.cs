namespace TelteRex.ViewModels;

/// <summary>
/// Which water temperature traces the Home overview draws: both, only the measured ones, or only
/// the modeled ones where a model exists.
/// </summary>
public enum WaterTraceMode
{
    Both,
    Measured,
    Model
}
