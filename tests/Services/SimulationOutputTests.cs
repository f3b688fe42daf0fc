/*
 * Tests formula simulation frames, which keep actual and requested power apart, and the metadata
 * CSV logger, which keeps columns aligned when a key is missing.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class SimulationOutputTests
{
    [Fact]
    public void Formula_frames_put_actual_and_requested_power_in_their_own_values()
    {
        var equations = new EquationEngine();
        var frames = new FormulaSimulationFrameService(new SimulationEngine(equations), equations);
        // Evaluates one frame at zero demand with no fault and returns actual, then requested
        // power.
        double[] Power(PowerCalculationSettings power)
        {
            var values = frames.Evaluate(new FormulaSimulationFrameContext
            {
                Demand = 0, CompressorId = "c1", CurrentValues = new(), HasFault = false,
                SimulationSettings = new CompressorSimulationModel { SpeedCalculation = new SpeedCalculationSettings(), PowerCalculation = power }
            }).Values;
            return [values["ActualPowerKW"], values["RequestedPower"]];
        }

        // A table with a single point at 5000 rpm gives that point's 50 kW actual and 48 kW
        // requested, even at zero demand.
        Assert.Equal(new[] { 50.0, 48.0 }, Power(new PowerCalculationSettings
        {
            Method = "LookupTable", LookupTable = [new PowerLookupPoint { SpeedRPM = 5000, ActualKW = 50, RequestedKW = 48 }]
        }));
        // The heuristic gives 0 kW requested and 2 kW actual at standstill.
        Assert.Equal(new[] { 2.0, 0.0 }, Power(new PowerCalculationSettings()));
    }

    [Fact]
    public void Metadata_rows_keep_each_value_under_its_header_column_when_a_key_is_missing()
    {
        // A unique file name, with timestamped names turned off, so the test knows the exact path.
        var path = Path.Combine(Path.GetTempPath(), "sim-log-" + Guid.NewGuid().ToString("N") + ".csv");
        var logger = new SimulationDataLogger(path, includeMetadata: true, timestampFilenames: false);
        logger.StartLogging();
        logger.LogDataPointWithMetadata(DateTime.Now, new() { ["A"] = new SimulatedValue(1), ["B"] = new SimulatedValue(2) });
        // The second row has only B, so a row written by position would put B's value under A's
        // column.
        logger.LogDataPointWithMetadata(DateTime.Now, new() { ["B"] = new SimulatedValue(3) });
        logger.StopLogging();
        try
        {
            var lines = File.ReadAllLines(path);
            // The header row decides where B's column is.
            var column = Array.IndexOf(lines[0].Split(','), "B");
            // Row 2 is the second data row, and values are written with six decimals.
            Assert.Equal("3.000000", lines[2].Split(',')[column]);
        }
        finally { File.Delete(path); }
    }
}
