namespace TelteRex.Models;

/// <summary>
/// Immutable cooling contribution calculated for one cooling unit.
/// </summary>
public sealed record CoolingContributionSnapshot(
    string DeviceId,
    string DisplayName,
    string Model,
    bool Online,
    double DemandPercent,
    double RatedCapacityKw,
    double ContributionKw,
    SystemPointQuality Quality,
    string Explanation);
