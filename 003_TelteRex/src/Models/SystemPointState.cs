namespace TelteRex.Models;

/// <summary>
/// The explicit numbers fix each member's integer value, so adding members in the middle does not
/// renumber the existing ones.
/// </summary>
public enum SystemPointQuality
{
    Good = 0,

    Uncertain = 1,

    Bad = 2,

    Manual = 3
}

public enum SystemPointValueSource
{
    None = 0,

    Scenario = 1,

    VirtualProcess = 2,

    UserInput = 3,

    Fieldbus = 4,

    Plugin = 5,

    System = 6
}

public sealed record SystemPointValueObservation(
    object? Value,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string? LastWriter,
    System.DateTime TimestampUtc);

/// <summary>
/// Unlike the observation record, a state is tied to a point and carries the SystemVersion it was
/// recorded at.
/// </summary>
public sealed record SystemPointState(
    SystemPointId PointId,
    object? Value,
    SystemPointQuality Quality,
    SystemPointValueSource Source,
    string? LastWriter,
    long SystemVersion,
    System.DateTime TimestampUtc);
