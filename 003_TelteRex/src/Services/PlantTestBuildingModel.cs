/*
 * Simulates the building water loop as two nodes, supply and return, each holding half of the
 * water's heat capacity. The constructor validates the capacity and records the starting stored
 * energy. Each Advance adds net heat times elapsed time to the stored energy. It also moves the
 * return-supply difference toward a value set by the total duty and the pumped flow.
 * MachineEntering mixes supply water into the return stream when the chillers draw more than the
 * building pump moves.
 */
using System;
using TelteRex.Models;
namespace TelteRex.Services;
public sealed class PlantTestBuildingModel
{
    readonly PlantTestBuildingEnvironment _definition;
    readonly double _cp;
    /// <summary>
    /// Half the loop's heat capacity in kJ/K. For example, 3.6 m³ * 1000 kg/m³ * 4.18 / 2 = 7524
    /// kJ/K.
    /// </summary>
    readonly double _halfCapacity;
    readonly double _initialEnergy;
    double _supply;
    double _return;
    /// <summary>
    /// Running sum of net heat, which is compared with the change in stored energy.
    /// </summary>
    double _integratedNetHeat;
    public PlantTestBuildingModel(PlantTestPlan plan)
    {
        _definition = plan.BuildingEnvironment;
        _cp = plan.Fluid.HeatCapacityKjPerKgK;
        _halfCapacity = _definition.WaterVolumeM3 * plan.Design.Sizing.WaterDensityKgPerM3 * _cp / 2;
        if (!double.IsFinite(_halfCapacity) || _halfCapacity <= 0 || !double.IsFinite(_cp) || _cp <= 0)
            throw new ArgumentOutOfRangeException(nameof(plan), "Building water volume, density and heat capacity must be positive.");
        _supply = _definition.InitialSupplyCelsius; _return = _definition.InitialReturnCelsius;
        _initialEnergy = _halfCapacity * (_supply + _return);
    }
    public double MachineEntering(double machineFlow, double otherOutputPercent)
    {
        double total = Math.Max(0, machineFlow) + OtherFlow(otherOutputPercent), pumped = _definition.FlowKgPerSecond;
        // When chiller flow exceeds pumped flow, the excess is supply water. With pumped 6, total
        // 8, return 12 and supply 7, the result is (72 + 14) / 8 = 10.75 °C. A NaN total returns
        // the plain return temperature.
        return !(total > pumped) ? _return : (pumped * _return + (total - pumped) * _supply) / total;
    }
    public PlantTestBuildingSample Advance(double seconds, double buildingLoadKw, double machineFlowKgPerSecond,
        double measuredEnteringCelsius, double measuredLeavingCelsius, double otherOutputPercent)
    {
        if (!double.IsFinite(seconds) || seconds < 0 || !double.IsFinite(buildingLoadKw) || buildingLoadKw < 0
            || !double.IsFinite(machineFlowKgPerSecond) || machineFlowKgPerSecond < 0
            || !double.IsFinite(measuredEnteringCelsius) || !double.IsFinite(measuredLeavingCelsius)
            || !double.IsFinite(otherOutputPercent))
            throw new ArgumentOutOfRangeException(nameof(seconds), "Building inputs must be finite; time, demand and flow cannot be negative.");
        double machineHeat = machineFlowKgPerSecond * _cp * (measuredEnteringCelsius - measuredLeavingCelsius);
        double entering = MachineEntering(machineFlowKgPerSecond, otherOutputPercent);
        // Other chillers deliver the lesser of their rated share and what their flow can remove
        // cooling the entering water down to the setpoint.
        double otherHeat = Math.Min(_definition.OtherChillersCapacityKw * Math.Clamp(otherOutputPercent, 0, 100) / 100,
            OtherFlow(otherOutputPercent) * _cp * Math.Max(0, entering - _definition.SupplySetpointCelsius));
        double extraction = buildingLoadKw + _definition.PumpHeatKw;
        double coolingDuty = machineHeat + otherHeat;
        double netHeat = extraction - coolingDuty;
        double flowCp = _definition.FlowKgPerSecond * _cp;
        double mean = _halfCapacity * (_supply + _return) + netHeat * seconds;
        double differential = _return - _supply;
        if (flowCp > 0)
        {
            double forced = (extraction + coolingDuty) / (2 * flowCp);
            // This is the exact solution of a linear relaxation with time constant _halfCapacity /
            // (2 * flowCp). Long steps therefore settle at the forced difference instead of
            // overshooting it.
            differential = forced + (differential - forced) * Math.Exp(-2 * flowCp * seconds / _halfCapacity);
        }
        else differential += (extraction + coolingDuty) * seconds / _halfCapacity;
        // Supply and return are recovered from the node sum and the node difference.
        _supply = (mean / _halfCapacity - differential) / 2;
        _return = (mean / _halfCapacity + differential) / 2;
        _integratedNetHeat += netHeat * seconds;
        double energy = _halfCapacity * (_supply + _return) - _initialEnergy;
        return new(_supply, _return, MachineEntering(machineFlowKgPerSecond, otherOutputPercent), machineHeat,
            otherHeat, netHeat, energy, energy - _integratedNetHeat, 0);
    }
    /// <summary>
    /// NaN or non-positive output, or no other-chiller capacity, gives zero flow.
    /// </summary>
    double OtherFlow(double outputPercent) => !(outputPercent > 0) || !(_definition.OtherChillersCapacityKw > 0)
        ? 0 : _definition.OtherChillersFlowKgPerSecond;
}
