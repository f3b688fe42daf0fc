/*
 * Checks the system design editor under imperial display units: entries in tons and Fahrenheit are
 * captured in kilowatts and Celsius, the capacity is split across circuits, and calculation plans
 * demand condenser inputs by plant type.
 */
using TelteRex.Models;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class SystemDesignEditorViewModelTests
{
    /// <summary>
    /// Each compressor is on its own circuit with a different model, so the capacity split is
    /// uneven; imperial units make editor properties read in TR and °F.
    /// </summary>
    private static SystemDesignEditorViewModel Editor(PlantCondenserType condenser)
    {
        var editor = new SystemDesignEditorViewModel();
        editor.Load(new ProjectDesignBasis(), new ProjectPlantTopologyDefinition
        {
            CondenserType = condenser,
            Compressors = [new() { Number = 1, CircuitNumber = 1, Model = "TT300" }, new() { Number = 2, CircuitNumber = 2, Model = "TT400" }],
            Circuits = [new() { Number = 1 }, new() { Number = 2 }]
        }, SystemPointDisplayUnitSystem.Imperial);
        return editor;
    }

    [Fact]
    public void Imperial_entries_are_kept_in_si_and_the_capacity_splits_by_rated_compressor_capacity()
    {
        var editor = Editor(PlantCondenserType.AirCooled);
        editor.Capacity = 100;
        editor.EvaporatorEntering = 54;
        editor.EvaporatorLeaving = 44.6;

        editor.DistributeCapacityCommand.Execute(null);

        var basis = editor.Capture();
        // 100 TR × 3.51685 = 351.685 kW; (54 − 32) × 5/9 = 12.222 °C and 44.6 °F = 7 °C.
        Assert.Equal(351.685, basis.CoolingCapacityKw!.Value, 3);
        Assert.Equal((12.222, 7.0), (Math.Round(basis.EvaporatorEnteringCelsius!.Value, 3), Math.Round(basis.EvaporatorLeavingCelsius!.Value, 3)));
        // The expected duties split 3:4: 351.685 × 3/7 = 150.722 and × 4/7 = 200.963.
        Assert.Equal([150.722, 200.963], basis.Circuits.Select(c => Math.Round(c.CoolingDutyKw, 3)));
        // Capacity still reads 100 TR after the trip through kilowatts.
        Assert.Equal(100, editor.Capacity!.Value, 6);
    }

    [Fact]
    public void A_calculation_needs_the_condenser_temperatures_only_on_a_water_cooled_plant()
    {
        var airCooled = Editor(PlantCondenserType.AirCooled);
        var waterCooled = Editor(PlantCondenserType.WaterCooled);
        foreach (var editor in new[] { airCooled, waterCooled })
        {
            editor.Capacity = 100;
            editor.EvaporatorEntering = 54;
            editor.EvaporatorLeaving = 44;
        }

        Assert.NotNull(airCooled.ToCalculationPlan());
        Assert.Contains("condenser", Assert.Throws<InvalidOperationException>(waterCooled.ToCalculationPlan).Message);
        // Once an input error is recorded, the plan reports the numeric entries instead of the
        // condenser temperatures.
        waterCooled.SetInputErrorCount(1);
        Assert.True(waterCooled.HasCalculationError);
        Assert.Contains("numeric entries", Assert.Throws<InvalidOperationException>(waterCooled.ToCalculationPlan).Message);
    }
}
