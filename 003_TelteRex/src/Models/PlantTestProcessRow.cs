namespace TelteRex.Models;

/// <summary>
/// Explains one inspected operating hold inside a common physical action.
/// The action remains the rig-action interval; these rows are the supervised
/// process/operating-state details belonging to it.
/// </summary>
public sealed record PlantTestProcessRow(
    string Id,
    string Name,
    double Start,
    double End,
    PlantTestProcessState State,
    string Detail,
    bool IsInjection = false,
    double? Deadline = null,
    double? ActualStart = null,
    double? ActualRelease = null,
    double? ActualObserved = null);
