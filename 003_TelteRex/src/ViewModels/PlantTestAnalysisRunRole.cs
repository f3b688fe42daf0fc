namespace TelteRex.ViewModels;

/// <summary>
/// User-selected role for an otherwise eligible run in Plant Test Analysis editing.
/// </summary>
public enum PlantTestAnalysisRunRole
{
    /// <summary>
    /// Omit the run from all built-in analyses.
    /// </summary>
    Excluded,

    /// <summary>
    /// Use the run for a named editable calibration.
    /// </summary>
    Calibration,

    /// <summary>
    /// Reserve the run for independent restored-simulation validation.
    /// </summary>
    Validation
}
