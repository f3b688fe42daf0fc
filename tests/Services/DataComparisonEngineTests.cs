/*
 * Checks the comparison engine on two single-point tables whose only columns differ. It also
 * checks the CSV metrics export under a German culture, where the comma is the decimal separator.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class DataComparisonEngineTests
{
    private static SystemDataTable Table(string column)
    {
        var point = new SystemDataPoint { TimeSeconds = 0 };
        point.SetValue(column, 1);
        return new SystemDataTable { Columns = [column], DataPoints = [point] };
    }

    [Fact]
    public void Tables_without_a_common_column_give_a_result_with_zero_overall_scores()
    {
        // The tables share no column, so no parameter metrics are produced and the overall MAE is
        // zero instead of an exception.
        var result = new DataComparisonEngine().CompareData(Table("Suction Pressure"), Table("Discharge Pressure"));

        Assert.Empty(result.ParameterMetrics);
        Assert.Equal(0, result.OverallMAE);
    }

    [Fact]
    public void The_csv_metrics_keep_one_field_per_column_under_a_comma_decimal_culture()
    {
        var result = new ComparisonResult();
        result.ParameterMetrics["Suction Pressure"] = new ParameterMetrics { ParameterName = "Suction Pressure", SampleCount = 3, MeanAbsoluteError = 0.5 };
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "metrics.csv");
        // The culture scope applies only during the export. The test requires 0.5 to be written as
        // "0.500000", not "0,500000", so the header and the row split into the same number of
        // fields.
        using (new CultureScope("de-DE")) new ValidationReportGenerator().ExportMetricsToCsv(result, path);

        var lines = File.ReadAllLines(path);
        Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
        Assert.StartsWith("Suction Pressure,3,0.500000,", lines[1]);
    }
}
