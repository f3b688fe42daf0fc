/*
 * Bundles an id and name with one simulation and its comparison metrics.
 */
namespace PidLab.Core;

public sealed record KiltechComparisonRun(
    string Id,
    string Name,
    ChillerSimulation Simulation,
    KiltechComparisonMetrics Metrics);
