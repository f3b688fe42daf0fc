/*
 * Bundles a plant topology definition with a summary string in one immutable record.
 */
using TelteRex.Models;

namespace TelteRex.Services
{
    internal sealed record PlantTestDesignCalculation(
        ProjectPlantTopologyDefinition Topology,
        string Summary);
}
