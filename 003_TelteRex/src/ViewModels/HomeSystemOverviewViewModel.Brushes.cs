/*
 * Holds the fixed colors and the property-name list for the read-only operating picture, plus a
 * small temperature helper, as one part of a partial view model. The brushes and the name array
 * are static, so every instance shares them, and they are built once when the type is first used.
 * DisplayTemperature is where stored Celsius readings meet the current Units setting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Helpers;
namespace TelteRex.ViewModels;

/// <summary>Read-only operating picture for the selected simulation project.</summary>
public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    /// <summary>
    /// Series colors are created once from RGB components through FreezeBrush and shared by every
    /// overview instance, so changing a value here changes that color everywhere the overview draws
    /// it.
    /// </summary>
    private static readonly Brush MainBrush = FreezeBrush(0, 120, 212);
    private static readonly Brush CoolingBrush = FreezeBrush(25, 185, 176);
    private static readonly Brush LeavingBrush = FreezeBrush(193, 138, 238);
    private static readonly Brush PowerBrush = FreezeBrush(227, 121, 135);
    private static readonly Brush LoadBrush = FreezeBrush(224, 146, 71);
    private static readonly Brush TargetBrush = FreezeBrush(193, 167, 52);
    private static readonly Brush EnteringBrush = FreezeBrush(75, 148, 222);
    /// <summary>
    /// Modeled leaving and entering water get their own colors, separate from LeavingBrush and
    /// EnteringBrush, so both kinds of series stay distinguishable on the same plot.
    /// </summary>
    private static readonly Brush ModeledLeavingBrush = FreezeBrush(67, 201, 160);
    private static readonly Brush ModeledEnteringBrush = FreezeBrush(118, 204, 239);
    /// <summary>
    /// Names of the presentation properties, written with nameof so that a renamed or removed
    /// property breaks the build instead of leaving a stale string. A new display property must be
    /// added here by hand to be grouped with the rest.
    /// </summary>
    private static readonly string[] PresentationProperties =
    {
        nameof(Columns), nameof(HasVisiblePanels), nameof(HasCompactPanels),
        nameof(HasPreviousPage), nameof(HasNextPage), nameof(PageText),
        nameof(PlantName), nameof(PlantDescription), nameof(RuntimeText), nameof(CoolingText),
        nameof(DesignCapacityText), nameof(PowerText), nameof(WaterText), nameof(TargetText),
        nameof(FlowText), nameof(EquipmentText), nameof(TestText), nameof(TrendStatus),
        nameof(TrendValue), nameof(TrendMaximum), nameof(TrendMinimum), nameof(TrendStart),
        nameof(TrendEnd), nameof(TrendGeometry), nameof(TrendAreaPoints),
        nameof(CoolingMeterValue), nameof(CoolingMeterMaximum), nameof(CoolingMeterUnit),
        nameof(PowerMeterValue), nameof(PowerMeterMaximum), nameof(TargetGeometry),
        nameof(ShowTarget), nameof(HasActivePlant), nameof(SystemTrendWindowText), nameof(WriteTiming),
        nameof(UpperPlot), nameof(LowerPlot), nameof(NavigatorPlot),
        nameof(PowerPlot), nameof(PidPlot), nameof(HasModeledWater),
        nameof(PhaseItems), nameof(PhaseStatus),
        nameof(TestProgressText), nameof(RunCaption), nameof(ValuesAtText), nameof(UpperReadout),
        nameof(LowerReadout), nameof(UpperSeriesReadouts), nameof(LowerSeriesReadouts),
        nameof(PowerSeriesReadouts), nameof(PidSeriesReadouts),
        nameof(CursorTimeText), nameof(WindowRangeText), nameof(CanLoadHistory),
        nameof(CanSaveHistory), nameof(HasHistory), nameof(CanFollowLive),
        nameof(IsCurrentSystemContext), nameof(IsRecordedContext), nameof(RecordingContextText),
        nameof(CompressorContextTitle), nameof(CurrentEquipmentText),
        nameof(HistoryDuration), nameof(HistoryWindowSeconds), nameof(HistoryPositionMaximum),
        nameof(HistoryVisibleEnd), nameof(VisiblePeriodText), nameof(ChartCursor),
        nameof(HasPhases), nameof(HasHistoryMessage), nameof(CapacityBasisText),
        nameof(AppliedLoadLabel), nameof(CampusBalanceText), nameof(HasCampusBalance),
        nameof(DeliveredCoolingSummary), nameof(AppliedLoadSummary),
        nameof(AppliedLoadMeterValue), nameof(AppliedLoadText),
        nameof(DeliveredCoolingPercent), nameof(AppliedLoadPercent), nameof(ElectricalPowerPercent),
        nameof(CoolingScaleText), nameof(ElectricalPowerScaleText),
        nameof(CanOpenSavedRun), nameof(HistoryFolder), nameof(HasSavedRuns),
        nameof(VisibleEvents), nameof(HasVisibleEvents), nameof(EventCountText),
        nameof(EventRecordingNote), nameof(HasSelectedEvent),
        nameof(OperatingPlant), nameof(HasModuleSelection), nameof(ShowRecordedModuleSelection),
        nameof(CoolingQuantityLabel), nameof(CoolingQuantityHelp), nameof(CanEstimatePid),
        nameof(EstimateDifferenceUnit), nameof(EstimateTemperatureUnit), nameof(PidEstimateStatus)
    };

    /// <summary>
    /// A missing reading passes through as null instead of being converted, so callers can show a
    /// blank rather than a converted zero. A present value is converted from Celsius using the
    /// current Units.
    /// </summary>
    private double? DisplayTemperature(double? celsius)
    {
        if (!celsius.HasValue) return null;
        return SystemPointDisplayFormatter.TemperatureFromCelsius(celsius.Value, Units);
    }
}
