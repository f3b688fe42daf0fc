/*
 * Builds the bound presentation state of the Home overview: summary texts, paged and compact
 * compressor card lists, meter readings, a sparkline trend and a filtered event list. Refresh is
 * the entry point. While an assembly run is active, it copies texts from the plant composition and
 * only follows the run's history. Otherwise it rebuilds plant-derived texts from the active or
 * draft plant and reads live values through SignalText. Lane, PowerSamples and the meter helpers
 * turn monitor lanes into values, which UpdateTrend, BuildGeometry and BuildTrendPoints scale into
 * window-relative sparkline coordinates, while FilterEvents narrows recorded events by the user's
 * kind filters.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using TelteRex.Models;
using TelteRex.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>Presents current plant state while reusing identical Home compressor cards.</summary>
public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    /// <summary>Refreshes the complete plant presentation from authoritative active observations.</summary>
    public void Refresh()
    {
        // Setting these presentation properties can lead back into Refresh through bindings or
        // handlers, so the flag stops reentrant refreshes; the finally block clears it on both the
        // early return and an exception.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // The assembly monitor owns presentation while executable state remains active
            var composition = _integration.PlantComposition;
            if (composition != null && composition.IsAssemblyActive && composition.ApplicationOverview is { } liveRun)
            {
                // The composition is given the overview's unit system so that its status and
                // channel texts follow the same units.
                _integration.PlantComposition!.MonitoringUnits = Units;
                RuntimeText = _integration.PlantComposition.ApplicationRunStatus;
                EquipmentText = string.Join(" · ", _integration.PlantComposition.ApplicationChannels
                    .Select(c => $"{c.Label}: {c.State}"));
                var evap = _integration.PlantComposition.AssemblyRun.Water.Where(w => w.Loop == "Evaporator").ToArray();
                // Machine labels are 1-based positions in the composition's machine list; a water
                // entry whose MachineId matches no machine gets FindIndex -1 and shows as "M0".
                FlowText = string.Join(" · ", evap.Select(w => $"M{_integration.PlantComposition.Machines.ToList().FindIndex(m => m.Id == w.MachineId) + 1}: {w.FlowKgPerSecond:0.##} kg/s"));
                _currentEquipmentSample = liveRun.Samples.LastOrDefault();
                // A history run loaded by the user takes precedence over the live run for display,
                // while elapsed time still comes from the live run's last sample, or 0 when it has
                // none.
                _displayRun = _loadedRun ?? liveRun;
                _executionElapsed = liveRun.Samples.LastOrDefault()?.Seconds ?? 0;
                FollowMonitoringModule();
                RefreshHistoryPresentation();
                return;
            }

            // The signature joins the active graph signature, or "draft", with the localized
            // AllCircuits text, so a plant change or a language change forces a reload of the
            // topology and document snapshot.
            string signature = (HasActivePlant ? _graph.ActiveSignature : "draft") + "|" + Text("AllCircuits");
            if (_signature != signature)
            {
                _signature = signature;
                // Topology from the context is preferred; without a context, the active or current
                // topology is used, depending on whether a plant is active.
                _plant = _context?.GetOverviewTopology(HasActivePlant) ?? (HasActivePlant ? _topology.Active : _topology.Current);
                _document = HasActivePlant ? _graph.GetActiveDocumentSnapshot() : _graph.GetDraftSnapshot();
            }

            // The draft project name is used only when no plant is active and the name is
            // non-empty; otherwise the document name, or NoPlant when there is no document.
            PlantName = !HasActivePlant && _context?.DraftProjectName is { Length: > 0 } name ? name : _document?.Name ?? Text("NoPlant");
            RuntimeText = !HasActivePlant ? Text("DraftOnly") : HasLivePlant ? Text("ActiveRunning") : Text("ActiveStopped");
            // The running count reads, for example, "3/4" when three of four compressor cards
            // report IsRunning.
            PlantDescription = $"{Text(_plant.CondenserType == PlantCondenserType.WaterCooled ? "WaterCooled" : "AirCooled")} · {_plant.CircuitCount} {Text("Circuits")} · {_panels.Count(panel => panel.Compressor.IsRunning)}/{_panels.Count} {Text("Running")}";
            foreach (var panel in _panels)
            {
                int circuit = CircuitOf(panel);
                // Circuit 0 means the compressor belongs to no circuit.
                panel.CircuitLabel = circuit == 0 ? Text("Unassigned") : $"{Text("Circuit")} {circuit}";
                panel.CoolingContributionDisplay = SignalText(PlantSystemSignalIds.CompressorCoolingContribution(panel.Compressor.CompressorNumber), Capacity);
            }

            // Searching, paging and circuit visibility form one framework-independent presentation
            var filtered = FilteredPanels().ToArray();
            // Clamps the current page to the last page that exists. With 13 filtered cards and 6
            // per page, (13 - 1) / 6 = 2 is the highest page index. With no cards, integer
            // division of -1 truncates to 0, so page 0 is kept.
            _page = Math.Min(_page, Math.Max(0, (filtered.Length - 1) / _cardsPerPage));
            Sync(VisiblePanels, filtered.Skip(_page * _cardsPerPage).Take(_cardsPerPage));
            UpdateCardWidth();
            // Cards not shown on the current page still appear in the compact list, ordered by
            // circuit and then compressor number.
            Sync(CompactPanels, _panels.OrderBy(CircuitOf).ThenBy(panel => panel.Compressor.CompressorNumber)
                .Where(panel => !VisiblePanels.Contains(panel)));
            HasNextPage = (_page + 1) * _cardsPerPage < filtered.Length;
            // The page count rounds up: 13 cards at 6 per page give (13 + 5) / 6 = 3, so the last
            // page reads "3 / 3".
            PageText = filtered.Length == 0 ? Text("NoRunning") : $"{_page + 1} / {Math.Max(1, (filtered.Length + _cardsPerPage - 1) / _cardsPerPage)}";
            // Design capacity is the sum of RatedCapacityKw over all CoolingContribution nodes; a
            // node without that parameter adds the default value, and a missing document gives 0,
            // shown as "—".
            double capacity = _document?.Nodes.Where(node => node.BlockType == "CoolingContribution").Sum(node => node.Parameters.GetValueOrDefault("RatedCapacityKw")) ?? 0;
            DesignCapacityText = capacity > 0 ? Capacity(capacity) : "—";
            // A proven-flow signal above 0.5 counts as proven.
            FlowText = SignalText(PlantSystemSignalIds.EvaporatorWaterFlowPercent(), value => $"{value:N1}%") + " · " + SignalText(PlantSystemSignalIds.EvaporatorWaterProven(), value => Text(value > 0.5 ? "Proven" : "NotProven"));

            // The evaporator and condenser loops get localized pump names, and other loops use
            // their display name; a run-proof value above 0.5 reads as Running.
            var equipment = _plant.WaterSystems.Select(water => (water.Id == "Evaporator" ? Text("EvaporatorPump") : water.Id == "Condenser" ? Text("CondenserPump") : water.DisplayName) + ": " + SignalText(PlantSystemSignalIds.WaterPumpRunProof(water.Id), value => Text(value > 0.5 ? "Running" : "Stopped"))).ToList();
            // Air-cooled plants list fan bank speeds, and other plants list cooling tower speeds.
            equipment.AddRange(_plant.CondenserType == PlantCondenserType.AirCooled
                ? _plant.FanBanks.Select(bank => $"{Text("FanBank")} {bank.Number}: " + SignalText(PlantSystemSignalIds.FanBankSpeed(bank.Number), value => $"{value:N0}%"))
                : _plant.CoolingTowers.Select(tower => $"{Text("Tower")} {tower.Number}: " + SignalText(PlantSystemSignalIds.CoolingTowerSpeed(tower.Number), value => $"{value:N0}%")));
            EquipmentText = equipment.Count > 0 ? string.Join(" · ", equipment) : Text("NoPlant");

            FollowMonitoringModule();
            RefreshHistory();
            NotifyOverviewPresentationChanged();
        }
        finally { _refreshing = false; }
    }

    private static void Sync<T>(ObservableCollection<T> destination, IEnumerable<T> source)
    {
        var items = source.ToArray();
        // When the sequence is unchanged, the collection is left as is, so bound lists see no
        // Clear or Add notifications.
        if (destination.SequenceEqual(items)) return;
        destination.Clear();
        foreach (var item in items) destination.Add(item);
    }

    /// <summary>
    /// Only an enabled lane with a matching point id counts; otherwise the result is an empty list.
    /// </summary>
    private static IReadOnlyList<PlantMonitorSample> Lane(PlantControlQualitySnapshot snapshot, string id) =>
        snapshot.Lanes.FirstOrDefault(lane => lane.PointId == id && lane.Enabled)?.Samples ?? [];

    private IReadOnlyList<PlantMonitorSample> PowerSamples(PlantControlQualitySnapshot snapshot)
    {
        var lanes = _plant.Compressors.Select(compressor => Lane(snapshot, $"compressor-measured:{compressor.StableDeviceId}/points/ActualPower")).ToArray();
        // Without compressors, or when any compressor lane is missing or empty, no total power
        // series is produced.
        if (lanes.Length == 0 || lanes.Any(lane => lane.Count == 0)) return [];
        // Samples from all compressor lanes are grouped by timestamp and summed into one total per
        // instant. With three compressors, a timestamp present in only two lanes is marked
        // Invalid, as is any group that holds a sample which fails Good.
        return lanes.SelectMany(lane => lane).GroupBy(sample => sample.SimulationTimestampUtc).OrderBy(group => group.Key)
            .Select(group =>
            {
                var timestamp = group.Key;
                double value = group.Sum(sample => sample.Value);
                const double capacity = 0;
                return new PlantMonitorSample(timestamp, value, capacity, group.Count() != lanes.Length || !group.All(Good) ? SystemPointQuality.Invalid : SystemPointQuality.Good);
            }).ToArray();
    }
    /// <summary>
    /// A sample is usable only when its quality is Good and its value is finite (not NaN or
    /// infinity).
    /// </summary>
    private static bool Good(PlantMonitorSample sample) => sample.Quality == SystemPointQuality.Good && double.IsFinite(sample.Value);
    private double LastMeterValue(IReadOnlyList<PlantMonitorSample> samples, Func<double, double> convert)
        => HasLivePlant && samples.Count > 0 && Good(samples[^1]) ? convert(samples[^1].Value) : double.NaN;
    internal static double AutoMeterMaximum(double peak)
    {
        // Non-finite or non-positive peaks fall back to a scale of 100.
        if (!double.IsFinite(peak) || peak <= 0) return 100;
        var exponent = Math.Pow(10, Math.Floor(Math.Log10(peak)));
        var mantissa = peak / exponent;
        // Rounds the peak up to 1, 2, 5 or 10 times its power of ten. For example, 340 gives
        // exponent 100 and mantissa 3.4, so the maximum is 500; 0.07 gives exponent 0.01 and
        // mantissa 7, so the maximum is 0.1.
        return (mantissa <= 1 ? 1 : mantissa <= 2 ? 2 : mantissa <= 5 ? 5 : 10) * exponent;
    }
    private string LastText(IReadOnlyList<PlantMonitorSample> samples, Func<double, string> format)
        => HasLivePlant && samples.Count > 0 ? (Good(samples[^1]) ? format(samples[^1].Value) : Text("Unavailable")) : "—";
    private string SignalText(SystemSignalId id, Func<double, string> format)
    {
        // "—" means no live plant or an unknown signal, whereas Unavailable means the signal
        // exists but its value cannot be shown.
        if (!HasLivePlant || !_signals.TryGetState(id, out var state)) return "—";
        if (state.Quality != SystemPointQuality.Good || state.Value is null) return Text("Unavailable");
        try
        {
            // Signal values are untyped, so conversion failures of the three listed kinds are
            // turned into Unavailable rather than thrown.
            var value = Convert.ToDouble(state.Value);
            return double.IsFinite(value) ? format(value) : Text("Unavailable");
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return Text("Unavailable"); }
    }
    private string Capacity(double value) => $"{SystemPointDisplayFormatter.PowerFromKilowatts(value, Units):N1} {SystemPointDisplayFormatter.PowerSymbol(Units)}";
    private string Temperature(double value) => $"{SystemPointDisplayFormatter.TemperatureFromCelsius(value, Units):N2} {SystemPointDisplayFormatter.TemperatureSymbol(Units)}";

    // Converts a recent simulation-time window into sparkline geometry
    private void UpdateTrend(PlantControlQualitySnapshot snapshot, IReadOnlyList<PlantMonitorSample> samples, IReadOnlyList<PlantMonitorSample> target)
    {
        // Trend 0 converts temperatures from Celsius and trend 1 converts power from kilowatts,
        // both into the selected units; any other trend keeps raw values, labelled kW.
        Func<double, double> convert = SelectedTrend == 0 ? value => SystemPointDisplayFormatter.TemperatureFromCelsius(value, Units)
            : SelectedTrend == 1 ? value => SystemPointDisplayFormatter.PowerFromKilowatts(value, Units) : value => value;
        string unit = SelectedTrend == 0 ? SystemPointDisplayFormatter.TemperatureSymbol(Units) : SelectedTrend == 1 ? SystemPointDisplayFormatter.PowerSymbol(Units) : "kW";
        // Target samples take part in the value range so that the target line stays inside the
        // same vertical scale.
        var values = samples.Concat(target).Where(Good).Select(sample => convert(sample.Value)).ToArray();
        TrendValue = LastText(samples, value => $"{convert(value):N2} {unit}");
        double span = samples.Count > 1 ? (samples[^1].SimulationTimestampUtc - samples[0].SimulationTimestampUtc).TotalSeconds : 0;
        TrendStatus = HasActivePlant ? (values.Length > 0 ? $"{Text(HasLivePlant ? "SimulationTime" : "LastRun")} · {Text("AvailableHistory")} {span / 60d:0.#} {Text("Minutes")}" : Text("WaitingForTrend")) : Text("ActivateForTrend");
        // Outputs are cleared before the early return, so no stale curve stays visible when there
        // is no active plant, no usable value or no snapshot time.
        TrendGeometry = TargetGeometry = Geometry.Empty;
        TrendAreaPoints = [];
        TrendMaximum = TrendMinimum = TrendStart = TrendEnd = string.Empty;
        if (!HasActivePlant || values.Length == 0 || snapshot.SimulationTimestampUtc is not { } end) return;
        double minimum = values.Min(), maximum = values.Max();
        // Padding is 10% of the range, but at least 0.5 for temperature or 1 otherwise. Values
        // from 6.0 to 7.0 °C get a padding of 0.5, giving a scale of 5.5 to 7.5; the padding also
        // keeps the range non-zero for BuildTrendPoints.
        double padding = Math.Max(SelectedTrend == 0 ? 0.5 : 1, (maximum - minimum) * 0.1);
        minimum -= padding; maximum += padding;
        TrendMinimum = $"{minimum:N1} {unit}"; TrendMaximum = $"{maximum:N1} {unit}";
        // The time axis spans WindowSeconds ending at the snapshot's simulation time.
        TrendStart = end.AddSeconds(-WindowSeconds).ToString("HH:mm:ss"); TrendEnd = end.ToString("HH:mm:ss");
        TrendGeometry = BuildGeometry(samples, end, WindowSeconds, minimum, maximum, convert, _trendWidth);
        TrendAreaPoints = BuildTrendPoints(samples, end, WindowSeconds, minimum, maximum, convert, _trendWidth);
        TargetGeometry = BuildGeometry(target, end, WindowSeconds, minimum, maximum, convert, _trendWidth);
    }
    internal static Geometry BuildGeometry(IReadOnlyList<PlantMonitorSample> samples, DateTime end, double seconds, double minimum, double maximum, Func<double, double> convert, double width = 520d)
    {
        var stream = new StreamGeometry();
        using (var context = stream.Open())
        {
            bool open = false;
            foreach (var point in BuildTrendPoints(samples, end, seconds, minimum, maximum, convert, width))
            {
                // An invalid point ends the current figure, so unusable samples leave a gap
                // instead of a line drawn across them.
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) open = false;
                else if (!open) { context.BeginFigure(point, false, false); open = true; }
                else context.LineTo(point, true, false);
            }
        }
        // Freezing makes the geometry read-only before it is handed to the bound properties.
        stream.Freeze();
        return stream;
    }
    private static PointCollection BuildTrendPoints(IReadOnlyList<PlantMonitorSample> samples, DateTime end, double seconds, double minimum, double maximum, Func<double, double> convert, double width)
    {
        var points = new PointCollection();
        foreach (var sample in samples)
        {
            // Maps a sample's age to x: a sample at the end time lands at width, and one
            // WindowSeconds old lands at 0. With width 520 and a window of 600 s, a sample 150 s
            // old sits at 520 × 0.75 = 390.
            double x = width * (1d - (end - sample.SimulationTimestampUtc).TotalSeconds / seconds);
            // Samples outside the window are dropped rather than clipped.
            if (x < 0 || x > width) continue;
            // Y runs over a 110-unit height, with the maximum at 0 (top) and the minimum at 110;
            // unusable samples become NaN markers that BuildGeometry treats as breaks.
            points.Add(Good(sample)
                ? new Point(x, 110d * (1d - (convert(sample.Value) - minimum) / (maximum - minimum)))
                : new Point(double.NaN, double.NaN));
        }
        points.Freeze();
        return points;
    }
    public bool HasVisibleEvents => VisibleEvents.Count > 0;
    public bool HasSelectedEvent => SelectedEventDetail.Length > 0;

    private IReadOnlyList<OverviewEvent> FilterEvents(IReadOnlyList<OverviewEvent> events, OverviewRunHeader? header, double start, double end)
    {
        // Filter handlers are attached only once; showing or hiding a kind presents the history
        // again, which filters the events of the displayed window anew.
        if (!_eventFiltersInitialized) { _eventFiltersInitialized = true; foreach (var f in EventFilters) f.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(OverviewEventFilter.IsVisible)) RefreshHistoryPresentation(); }; }
        // Labels are refreshed on every call, so they follow language changes.
        foreach (var filter in EventFilters) filter.RefreshLabel();
        // A different run clears the selected event detail, which belonged to the previous run.
        if (_eventRunId != header?.RunId) { _eventRunId = header?.RunId; SelectedEventDetail = ""; }
        // Counts omitted writes in the samples whose time falls within the displayed window,
        // bounds included.
        long omitted = _displayRun?.Samples.Where(s => s.Seconds >= start && s.Seconds <= end).Sum(s => s.OmittedWrites) ?? 0;
        // The note for a run that does not record external writes takes priority over the
        // omitted-write count.
        EventRecordingNote = header is not null && !header.RecordsExternalWrites ? Text("LegacyEvents") : omitted > 0 ? string.Format(Text("OmittedWrites"), omitted) : "";
        var enabled = EventFilters.Where(f => f.IsVisible).Select(f => f.Kind).ToHashSet();
        var filtered = events.Where(e => enabled.Contains(e.Kind)).ToArray();
        // At most 300 events are shown, newest first.
        var visible = filtered.OrderByDescending(e => e.Seconds).Take(300).Select(e => new OverviewEventItem(e)).ToArray();
        if (!VisibleEvents.SequenceEqual(visible)) VisibleEvents = visible;
        // The count text compares the number shown, which is capped, with all events that match
        // the filter.
        EventCountText = string.Format(System.Globalization.CultureInfo.CurrentCulture, Text("EventCount"), visible.Length, filtered.Length);
        // The full filtered list is returned, not the capped visible one.
        return filtered;
    }
    /// <summary>
    /// Selecting an event opens the history panel and passes the event's time to InspectHistory.
    /// </summary>
    public void SelectEvent(OverviewEvent item) { SelectedEventDetail = $"{FormatTime(item.Seconds)} · {item.Label}"; IsEventHistoryOpen = true; InspectHistory(item.Seconds, true); }
}
