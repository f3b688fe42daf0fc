/*
 * Holds the bindable state for score trend charts, plant response inputs and controller
 * diagnostics as private fields. The CommunityToolkit.Mvvm source generator turns each
 * [ObservableProperty] field into a public property that raises change notification, so assigning
 * a new value refreshes any bound view. Trend and controller fields start empty or as text
 * placeholders until other code assigns them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Constants;
using TelteRex.Models;
using TelteRex.Services.FeedSystem;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class PlantTestAnalysisViewModel : ObservableObject
    {
        /// <summary>
        /// Nullable, so bindings must handle the case where no tuning job state is held.
        /// </summary>
        [ObservableProperty]
        private PlantTestTuningJobState? currentTuningJobState;
        /// <summary>
        /// PointCollection is the WPF type that Polyline and Polygon draw from, so an empty
        /// collection renders no line.
        /// </summary>
        [ObservableProperty] private PointCollection scheduledLoadTrendPoints = [];
        [ObservableProperty] private PointCollection recordedCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection candidateCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection candidateErrorTrendPoints = [];
        /// <summary>
        /// Placeholder text shown before any trend data exists.
        /// </summary>
        [ObservableProperty] private string trendStatus = "Run a tuning test to view score trends.";
        /// <summary>
        /// The "--" placeholder stands in for a range until one is set.
        /// </summary>
        [ObservableProperty] private string trendCapacityRange = "--";
        [ObservableProperty] private string trendErrorRange = "--";
        [ObservableProperty] private string trendTimeRange = "--";
        [ObservableProperty] private bool hasCandidateTrend;
        /// <summary>
        /// Response inputs start at 2.5 cubic meters of loop volume, 830 kg per cubic meter of
        /// density and a 10 kelvin allowable temperature deviation.
        /// </summary>
        [ObservableProperty] private double responseLoopVolumeCubicMeters = 2.5;
        [ObservableProperty] private double responseLiquidDensityKgPerCubicMeter = 830.0;
        [ObservableProperty] private double responseAllowableTemperatureDeviationKelvin = 10.0;
        [ObservableProperty] private string responseEventStatus = "No plant events captured yet.";
        [ObservableProperty] private bool hasResponseEvents;
        [ObservableProperty] private PointCollection controllerScheduledPercentTrendPoints = [];
        [ObservableProperty] private PointCollection controllerCommandPercentTrendPoints = [];
        [ObservableProperty] private PointCollection controllerScheduledCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection controllerCommandCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection controllerRecordedCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection controllerCandidateCapacityTrendPoints = [];
        [ObservableProperty] private PointCollection controllerQualityTrendPoints = [];
        /// <summary>
        /// Geometry.Empty draws nothing, so each marker path stays blank until a real geometry is
        /// assigned.
        /// </summary>
        [ObservableProperty] private Geometry controllerEventMarkerGeometry = Geometry.Empty;
        [ObservableProperty] private Geometry controllerStaleMarkerGeometry = Geometry.Empty;
        [ObservableProperty] private Geometry controllerConflictMarkerGeometry = Geometry.Empty;
        [ObservableProperty] private Geometry controllerOwnershipChangeMarkerGeometry = Geometry.Empty;
        [ObservableProperty] private Geometry controllerSupersededClaimMarkerGeometry = Geometry.Empty;
        [ObservableProperty] private string controllerStatus = "Controller diagnostics recording inactive.";
        [ObservableProperty] private string controllerCommandRange = "--";
        [ObservableProperty] private string controllerCapacityRange = "--";
    }
}
