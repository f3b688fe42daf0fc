/*
 * Holds the view-model state for monitored signals and for the plots that group them. Each signal
 * converts stored values to the chosen display unit system when read, keeps a rolling sample
 * history trimmed to about an hour, and tracks a vertical range that can be fitted or widened.
 * Plot selection goes out through the SelectionRequested callback, and the owner pushes the
 * current target plot back in through RefreshSelection. Display units change only through
 * SetDisplayUnits, which raises change notices for the text that depends on units.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels
{
    public partial class MonitorWorkspaceSignal : ObservableObject
    {
        public required string Id { get; init; }
        public required string Name { get; set; }
        public required string Group { get; set; }
        public required string Unit { get; set; }
        public SystemPointDisplayUnitSystem DisplayUnits { get; private set; }

        /// <summary>
        /// Computed on every read from Unit, Category, Id and DisplayUnits, so it follows any
        /// change to them. Engineering (stored) units and discrete signals pass through unchanged.
        /// </summary>
        private (double Scale, double Offset, string Unit) DisplayConversion
        {
            get
            {
                if (Discrete || DisplayUnits == SystemPointDisplayUnitSystem.Engineering) return (1, 0, Unit);
                bool imperial = DisplayUnits == SystemPointDisplayUnitSystem.Imperial;
                // Differences get a scale but no offset: a 10 °C value in an SSH category becomes
                // 18 Δ°F in imperial, not 50 °F.
                bool delta = Category is "SSH" or "DSH" || Unit is "K" or "Δ°C" or "Δ°F";
                return Unit switch
                {
                    "°C" when imperial => (1.8, delta ? 0d : 32d, delta ? "Δ°F" : "°F"),
                    "°F" when !imperial => (0.5555555555555556, delta ? 0d : -17.77777777777778, delta ? "K" : "°C"),
                    "K" or "Δ°C" when imperial => (1.8, 0d, "Δ°F"),
                    "Δ°F" when !imperial => (0.5555555555555556, 0d, "K"),
                    "R" => imperial ? (1d, 0d, "Δ°F") : (0.5555555555555556, 0d, "K"),
                    "kg/s" when imperial => (SystemPointDisplayFormatter.MassFlowFromKilogramsPerSecond(1, DisplayUnits), 0d, "lb/s"),
                    "lb/s" when !imperial => (SystemPointDisplayFormatter.MassFlowToKilogramsPerSecond(1, SystemPointDisplayUnitSystem.Imperial), 0d, "kg/s"),
                    "PSIG" or "psig" when !imperial => (6.89476, 0d, "kPa(g)"),
                    "kPag" or "kPa(g)" when imperial => (0.1450376807894691, 0d, "PSIG"),
                    "kW" when imperial &&
                        (Category.Equals("Capacity", StringComparison.OrdinalIgnoreCase) || Id.Contains("cooling-capacity", StringComparison.OrdinalIgnoreCase) || Id.Contains("cooling-contribution", StringComparison.OrdinalIgnoreCase)) =>
                        (SystemPointDisplayFormatter.PowerFromKilowatts(1, DisplayUnits), 0d, "TR"),
                    _ => (1d, 0d, Unit)
                };
            }
        }
        public string DisplayUnit => DisplayConversion.Unit;
        /// <summary>
        /// Worked example: 20 °C shown in imperial gives 20 × 1.8 + 32 = 68 °F.
        /// </summary>
        public double ToDisplay(double value) { var (scale, offset, _) = DisplayConversion; return value * scale + offset; }
        /// <summary>
        /// Inverse of ToDisplay: (68 − 32) / 1.8 gives back 20.
        /// </summary>
        public double FromDisplay(double value) { var (scale, offset, _) = DisplayConversion; return (value - offset) / scale; }
        /// <summary>
        /// DisplayUnits has a private setter, so this is the only way to change it, and the notices
        /// refresh DisplayUnit, Label and Description, which bindings cannot see change on their
        /// own.
        /// </summary>
        public void SetDisplayUnits(SystemPointDisplayUnitSystem units) { DisplayUnits = units; RefreshMetadata(); }

        public string Role { get; set; } = "";
        public string Category { get; set; } = "";
        public bool Discrete { get; set; }
        [ObservableProperty] private Brush _color = Brushes.DeepSkyBlue;
        public Brush DefaultColor { get; set; } = Brushes.DeepSkyBlue;
        public string? CustomColorHex { get; set; }
        public Func<double> Read { get; set; }
        public Func<IReadOnlyList<TrendLimitMarker>> ReadLimits { get; set; }
        [ObservableProperty] private string _source = "";
        [ObservableProperty] private bool _isVisible;
        public bool Logging { get; set; }
        [ObservableProperty] private int _plot = 1;
        [ObservableProperty] private bool _isLocked;
        public bool HasRange { get; set; }
        [ObservableProperty] private double _minimum;
        [ObservableProperty] private double _maximum = 1d;
        [ObservableProperty] private string _readout = "—";
        [ObservableProperty] private string _quality = "";
        /// <summary>
        /// IsSelectedForPlot is computed from IsVisible and Plot, so changes to either must
        /// re-announce it.
        /// </summary>
        partial void OnIsVisibleChanged(bool value) => OnPropertyChanged(nameof(IsSelectedForPlot));
        partial void OnPlotChanged(int value) { OnPropertyChanged(nameof(IsSelectedForPlot)); OnPropertyChanged(nameof(PlotLabel)); }
        public void RefreshMetadata()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Group));
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(DisplayUnit));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Description));
        }

        private int _selectionPlot = 1;
        internal Action<MonitorWorkspaceSignal, bool>? SelectionRequested { get; set; }
        public bool IsSelectedForPlot
        {
            // True only when the signal is visible and sits on the plot most recently passed to
            // RefreshSelection.
            get => IsVisible && Plot == _selectionPlot;
            // The setter stores nothing; the callback decides what changes, and the notice makes
            // bindings re-read the getter.
            set { SelectionRequested?.Invoke(this, value); OnPropertyChanged(); }
        }
        public string PlotLabel => MonitorPresentation.Get(Plot == 1 ? "TopPlot" : "BottomPlot", Plot == 1 ? "Top plot (1)" : "Bottom plot (2)");
        internal void RefreshSelection(int plot) { _selectionPlot = plot; OnPropertyChanged(nameof(IsSelectedForPlot)); OnPropertyChanged(nameof(PlotLabel)); }
        public string Description => $"{Group} · {Role} · {DisplayUnit} · {Id}";
        public string Label => string.IsNullOrEmpty(DisplayUnit) ? Name : $"{Name} ({DisplayUnit})";
        public List<MonitorTrendSample> Samples { get; } = [];
        public double Latest { get; set; } = double.NaN;
        public IReadOnlyList<TrendLimitMarker> Limits { get; set; } = [];

        public void Add(double time, double value)
        {
            Latest = value;
            // A gap of more than 1.5 inserts a NaN point 0.25 after the previous sample so the
            // trace breaks: a previous sample at 10 and a new one at 13 adds NaN at 10.25.
            if (Samples.Count > 0 && time - Samples[^1].Time > 1.5)
                Samples.Add(new MonitorTrendSample(Samples[^1].Time + .25, double.NaN));
            Samples.Add(new(time, value));
            // Trimming runs only past 14420 samples or a 3610 span. It removes everything before
            // the index LowerBound returns for time − 3600, so it happens in batches rather than
            // on every add.
            if (Samples.Count > 14420 || Samples.Count > 0 && time - Samples[0].Time > 3610)
            {
                int first = MonitorTrendData.LowerBound(Samples, time - 3600);
                if (first > 0) Samples.RemoveRange(0, first);
            }
        }
        public void Fit(double start, double end, bool includeLimits)
        {
            IEnumerable<double> values = Samples.Where(s => s.Time >= start && s.Time <= end).Select(s => s.Value);
            if (includeLimits) values = values.Concat(Limits.Select(l => l.Value));
            (Minimum, Maximum) = MonitorTrendData.Fit(values, Discrete);
            HasRange = true;
        }
        public void ExpandRange(double value)
        {
            if (!double.IsFinite(value) || !HasRange || IsLocked) return;
            // Example: for a range of 0..10 and a value of 12, margin = max(2.5, max(0.12, 0.1)) =
            // 2.5, so Maximum becomes 14.5.
            double margin = Math.Max((Maximum - Minimum) * .25, Math.Max(Math.Abs(value) * .01, .1));
            if (value < Minimum) Minimum = value - margin;
            if (value > Maximum) Maximum = value + margin;
        }
        /// <summary>
        /// The value is converted first, and a non-finite result shows as "—". Discrete signals
        /// print as whole numbers. A magnitude of 1000 or more uses N0 with culture grouping,
        /// giving 1,235 for 1234.5 in English. Smaller values print up to three decimals.
        /// </summary>
        public string Format(double value) => (value = ToDisplay(value)) is var display && double.IsFinite(display) ? (Discrete ? display.ToString("0") : display.ToString(Math.Abs(display) >= 1000 ? "N0" : "0.###")) : "—";
    }

    public partial class MonitorWorkspacePlot : ObservableObject
    {
        [ObservableProperty] private string _title = "";
        public required SystemMonitorViewModel Owner { get; init; }
        public int Number { get; init; }
        public string SelectionLabel => MonitorPresentation.Get(Number == 1 ? "TopPlot" : "BottomPlot", Number == 1 ? "Top plot (1)" : "Bottom plot (2)");
        /// <summary>
        /// Reads Owner state without any notice of its own, so the owner must call RefreshSelection
        /// whenever the drawer or target plot changes.
        /// </summary>
        public bool IsSelectionTarget => Owner.WorkspaceDrawerOpen && Owner.WorkspaceTargetPlot == Number;
        internal void RefreshSelection() { OnPropertyChanged(nameof(SelectionLabel)); OnPropertyChanged(nameof(IsSelectionTarget)); }
        public ObservableCollection<MonitorWorkspaceSignal> Signals { get; } = [];
        /// <summary>
        /// Filtered again on each enumeration, so it always reflects the current IsVisible flags.
        /// </summary>
        public IEnumerable<MonitorWorkspaceSignal> Visible => Signals.Where(s => s.IsVisible);
    }
}
