/*
 * Supplies a fixed set of values for a process workspace layout that needs no live plant, with run
 * controls shut off, condition text and trend lines set as constants, and no recent samples. Only
 * PlanName, ProgressPercent and SelectedUnitSystem can be set.
 */
using System.Windows.Media;
using TelteRex.ViewModels;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    private sealed partial class ProcessWorkspaceFixture
    {
        public string ValidationStateDisplay => "Validated";
        public string ValidationStatusBrush => "#00A8B5";
        public string StatusDisplay => "Offline layout fixture";
        public string PlanName { get; set; } = "";
        public string PlanPath => "Fixture only";
        public bool HasEngineeringAccess => true;
        /// <summary>
        /// All four run commands report false, so none of start, pause, resume or stop is
        /// available.
        /// </summary>
        public bool CanStart => false;
        public bool CanPause => false;
        public bool CanResume => false;
        public bool CanStop => false;
        public double ProgressPercent { get; set; }
        public string CurrentLoad => "50 % · 1000 kW cooling";
        public string CurrentEvaporatorDisplay => "EWT 15 °C · LWT 7 °C";
        public string CurrentCondenserDisplay => "29 / 35 °C";
        public string CurrentFlowDisplay => "100 % · 60 kg/s";
        public double TrendContentWidth => 1800;
        /// <summary>
        /// Every trend spans x from 0 to 1800, matching TrendContentWidth, and each read builds a
        /// new PointCollection.
        /// </summary>
        public PointCollection EnteringTrendPoints => [new(0, 20), new(900, 70), new(1800, 40)];
        public PointCollection LeavingTrendPoints => [new(0, 50), new(900, 130), new(1800, 80)];
        /// <summary>
        /// Two points at the same y of 140 draw the setpoint as a flat line.
        /// </summary>
        public PointCollection SetpointTrendPoints => [new(0, 140), new(1800, 140)];
        public PointCollection LoadTrendPoints => [new(0, 70), new(1800, 20)];
        public string TemperatureAxis => "6–16 °C";
        public IReadOnlyList<PlantTestLiveSampleItem> RecentSamples { get; } = [];
        /// <summary>
        /// Offers every declared value of the enum, and SelectedUnitSystem starts at the enum's
        /// default value.
        /// </summary>
        public IReadOnlyList<SystemPointDisplayUnitSystem> UnitSystems => Enum.GetValues<SystemPointDisplayUnitSystem>();
        public SystemPointDisplayUnitSystem SelectedUnitSystem { get; set; }
    }
}
