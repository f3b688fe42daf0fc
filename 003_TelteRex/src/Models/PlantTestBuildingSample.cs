/*
 * Immutable sample of building-loop temperatures, machine and other cooling, net heat and
 * energy-balance values; heat rejection defaults to 0.
 */
namespace TelteRex.Models;

public sealed record PlantTestBuildingSample(
    double SupplyCelsius,
    double ReturnCelsius,
    double MachineEnteringCelsius,
    double MachineCoolingKw,
    double OtherCoolingKw,
    double NetHeatKw,
    double StoredEnergyChangeKj,
    double EnergyBalanceResidualKj,
    double MachineHeatRejectionKw = 0d)
{
    /// <summary>
    /// Computed on each read, e.g. 4000 + 2300 = 6300 kW.
    /// </summary>
    public double TotalCoolingKw => this.MachineCoolingKw + this.OtherCoolingKw;
}
