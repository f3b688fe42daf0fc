using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SystemPointFormatter = TelteRex.ViewModels.SystemPointDisplayFormatter;

namespace TelteRex.ViewModels;

public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    private void BuildAdditionalTrends(
        IReadOnlyList<OverviewSample> frames,
        OverviewSample[] range,
        OverviewRunHeader? header,
        IReadOnlyList<OverviewEvent> events,
        double start,
        double end)
    {
        // With no header the estimate interval falls back to 1 second.
        double interval = header?.SampleIntervalSeconds ?? 1;
        // One series per header compressor; index 0 uses MainBrush and index 5 onward share one
        // color. ElementAtOrDefault gives null for samples holding fewer compressors.
        List<OverviewTrendSeries> demands = (header?.Compressors ?? [])
            .Select((definition, index) => new OverviewTrendSeries(
                $"{Text("Compressor")} {index + 1} {Text("Demand")}",
                index switch
                {
                    0 => MainBrush,
                    1 => new SolidColorBrush(Color.FromRgb(49, 130, 189)),
                    2 => new SolidColorBrush(Color.FromRgb(28, 162, 130)),
                    3 => new SolidColorBrush(Color.FromRgb(244, 122, 32)),
                    4 => new SolidColorBrush(Color.FromRgb(216, 45, 112)),
                    _ => new SolidColorBrush(Color.FromRgb(97, 81, 190))
                },
                false,
                Points(sample => sample.Compressors.ElementAtOrDefault(index)?.Demand)))
            .ToList();
        // Two points, at start and at end, both 100, drawing a flat line across the plot.
        demands.Add(new OverviewTrendSeries(
            Text("CommandBounds"),
            TargetBrush,
            true,
            [new(start, 100),
             new(end, 100)]));
        LowerPlot = CreatePlot(start, end, demands, events, "%", false, 100);

        string powerUnit = SystemPointFormatter.PowerSymbol(Units);
        OverviewTrendSeries demand = new(CoolingQuantityLabel, CoolingBrush, false,
            Points(sample => Power(sample.CoolingKw)), powerUnit);
        // Load comes from the header, so without a header every load point is null.
        OverviewTrendSeries power = new(AppliedLoadLabel, LoadBrush, true,
            Points(sample => Power(header?.MachineLoadKw(sample))), powerUnit);
        // Measured power stays in kW and is not converted to the selected unit.
        OverviewTrendSeries measuredPower = new(Text("CompressorPower"), PowerBrush, false,
            Points(sample => sample.PowerKw), "kW", true);
        // Largest measured power in the range, or 0 when no sample has one, sets the secondary
        // axis.
        double powerAxisMaximum = AutoMeterMaximum(range.Where(sample => sample.PowerKw.HasValue)
            .Select(sample => sample.PowerKw!.Value).DefaultIfEmpty(0).Max());
        // CreatePlot receives only the converted series; the with expression then adds measured
        // power and its kW axis.
        PowerPlot = CreatePlot(start, end, [demand, power], events, powerUnit, false, 0) with
        {
            Series = [demand, power, measuredPower],
            SecondaryMaximum = powerAxisMaximum,
            SecondaryUnit = "kW"
        };

        IReadOnlyDictionary<double, OverviewPidTerms> estimates = ShowPidEstimate && CanEstimatePid
            ? OverviewPidEstimate.Calculate(frames, EstimateSettings, interval).ToDictionary(p => p.Seconds)
            : new Dictionary<double, OverviewPidTerms>();
        PidPlot = CreatePlot(start, end, [
            new OverviewTrendSeries("P", LeavingBrush, false,
                Points(sample => estimates.GetValueOrDefault(sample.Seconds)?.P)),
            new OverviewTrendSeries("I", CoolingBrush, false,
                Points(sample => estimates.GetValueOrDefault(sample.Seconds)?.I)),
            new OverviewTrendSeries("D", LoadBrush, false,
                Points(sample => estimates.GetValueOrDefault(sample.Seconds)?.D))
        ], events, Text("PercentagePoints"), false, 0);

        // Cooling and load are stored in kW and drawn in the selected power unit.
        double? Power(double? kilowatts) => kilowatts is { } value ? SystemPointFormatter.PowerFromKilowatts(value, Units) : null;
        IReadOnlyList<OverviewTrendPoint> Points(Func<OverviewSample, double?> value) =>
            range.Select(sample => new OverviewTrendPoint(sample.Seconds, value(sample))).ToArray();
    }
}
