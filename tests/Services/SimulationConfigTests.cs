using TelteRex.Services;

namespace Tests.Services;

public class SimulationConfigTests
{
    [Theory]
    [InlineData("TT")]
    [InlineData("VT")]
    public void The_shipped_file_gives_each_compressor_type_a_valid_model_whose_speed_formula_evaluates(string compressorType)
    {
        var loader = new SimulationSettingsLoader();

        var model = loader.GetDefaultModelSettings(compressorType);
        var speed = new EquationEngine().Evaluate(model.SpeedCalculation!.Formula!.GetEquationString()!, new() { ["demand"] = 50.0 });

        Assert.True(loader.ValidateConfiguration(loader.LoadSimulationConfiguration()));
        Assert.Equal(compressorType, model.CompressorType);
        Assert.InRange(speed, model.SpeedCalculation.MinSpeedRPM, model.SpeedCalculation.MaxSpeedRPM);
    }
}
