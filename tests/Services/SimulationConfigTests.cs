/*
 * Loads the shipped simulation file and checks that the TT and VT default models evaluate to a
 * speed within their limits.
 */
using TelteRex.Services;

namespace Tests.Services;

public class SimulationConfigTests
{
    [Fact]
    public void The_shipped_file_gives_each_compressor_type_a_valid_model_whose_speed_formula_evaluates()
    {
        var loader = new SimulationSettingsLoader();
        Assert.True(loader.ValidateConfiguration(loader.LoadSimulationConfiguration()));

        foreach (var compressorType in new[] { "TT", "VT" })
        {
            var model = loader.GetDefaultModelSettings(compressorType);
            // At 50 % demand, the formula's result must fall inside the model's rpm limits.
            var speed = new EquationEngine().Evaluate(model.SpeedCalculation!.Formula!.GetEquationString()!, new() { ["demand"] = 50.0 });

            Assert.Equal(compressorType, model.CompressorType);
            Assert.InRange(speed, model.SpeedCalculation.MinSpeedRPM, model.SpeedCalculation.MaxSpeedRPM);
        }
    }
}
