/*
 * Types the home overview uses to show a test process timeline and its plots.
 * OverviewPhaseItem.Build walks the process phases in order and gives each one a start offset, a
 * progress fraction and a current flag measured against the elapsed seconds. Each item keeps its
 * phase's planned load percentages, and its text properties build from these: the range, the
 * change in percentage points and, when a kilowatt basis is known, the same load as power in the
 * chosen units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed record OverviewPhaseItem(
    string Name,
    double Start,
    double Duration,
    double Progress,
    bool Current)
{
    public int Number { get; init; }
    public double? LoadStartPercent { get; init; }
    public double? LoadEndPercent { get; init; }
    public double? LoadBasisKw { get; init; }
    public SystemPointDisplayUnitSystem Units { get; init; }

    /// <summary>
    /// Both percentages must be present and finite; otherwise every load text shows "—" and
    /// LoadChange is 0.
    /// </summary>
    public bool HasLoad =>
        LoadStartPercent is { } start && LoadEndPercent is { } end &&
        double.IsFinite(start) && double.IsFinite(end);

    /// <summary>
    /// A null, zero, negative or non-finite basis fails, so power quantities are left out.
    /// </summary>
    public bool HasLoadBasis =>
        LoadBasisKw is > 0 && double.IsFinite(LoadBasisKw.Value);

    public double LoadChange => HasLoad ? LoadEndPercent!.Value - LoadStartPercent!.Value : 0;

    /// <summary>
    /// The 0.000001 tolerance keeps floating-point noise from showing as a rise or fall.
    /// </summary>
    private string Direction => LoadChange > .000001
        ? "↑"
        : LoadChange < -.000001 ? "↓" : "→";

    private static string Resource(string key, string fallback) =>
        LocalizationResourceHelper.GetString(key, fallback);

    public string Detail =>
        $"{(Number > 0 ? Number + ". " : "")}{Name} · {HomeSystemOverviewViewModel.FormatTime(Duration)}";

    /// <summary>
    /// For example, start 20 and end 50 give "20 → 50%" here and "↑ +30 pp" in ChangeText.
    /// </summary>
    public string LoadRange => HasLoad
        ? Math.Abs(LoadChange) < .000001
            ? $"{LoadStartPercent:0.#}%"
            : $"{LoadStartPercent:0.#} → {LoadEndPercent:0.#}%"
        : "—";

    public string ChangeText => HasLoad
        ? $"{Direction} {LoadChange:+0.#;-0.#;0} {Resource("HomeOverview_PercentagePoints", "pp")}"
        : "—";

    public string LoadDetail =>
        $"{Resource("HomeOverview_PhaseLoad", "Planned load")} {LoadRange} · {ChangeText}";

    /// <summary>
    /// Scales the basis by a percentage, so a 200 kW basis at 25% gives 50 kW before unit
    /// formatting. Callers check HasLoadBasis first.
    /// </summary>
    private string Quantity(double percent) => $"{SystemPointDisplayFormatter.PowerFromKilowatts(LoadBasisKw!.Value * percent / 100d, Units):N1}";

    public string QuantityDetail => HasLoad && HasLoadBasis
        ? (Math.Abs(LoadChange) < .000001
            ? Quantity(LoadStartPercent!.Value)
            : Quantity(LoadStartPercent!.Value) + " → " + Quantity(LoadEndPercent!.Value))
          + " " + SystemPointDisplayFormatter.PowerSymbol(Units)
        : "—";

    public string Summary => Detail + "\n" + LoadDetail +
        (HasLoadBasis ? " · " + QuantityDetail : "");

    public string Tooltip =>
        $"{Detail}\n{HomeSystemOverviewViewModel.FormatTime(Start)} – {HomeSystemOverviewViewModel.FormatTime(Start + Duration)}\n{LoadDetail}\n" +
        (HasLoad && HasLoadBasis
            ? $"{QuantityDetail} · Δ {SystemPointDisplayFormatter.PowerFromKilowatts(LoadBasisKw!.Value * LoadChange / 100d, Units):+0.0;-0.0;0.0} {SystemPointDisplayFormatter.PowerSymbol(Units)}"
            : Resource("HomeOverview_PhaseBasisUnavailable", "Load capacity basis unavailable"));

    public static IReadOnlyList<OverviewPhaseItem> Build(IReadOnlyList<PlantTestProcessPhase> phases, double elapsed, double? loadBasisKw, SystemPointDisplayUnitSystem units)
    {
        double cursor = 0;
        // The lambda captures cursor and changes it, so start offsets depend on Select running
        // once, in order. ToArray runs it right away. With durations 60 and 120 and elapsed 90,
        // the second phase starts at 60, has progress 0.25 and is current.
        return phases.Select((phase, index) =>
        {
            var item = new OverviewPhaseItem(
                phase.Name,
                cursor,
                phase.DurationSeconds,
                Math.Clamp((elapsed - cursor) / Math.Max(.1, phase.DurationSeconds), 0, 1),
                elapsed >= cursor && elapsed < cursor + phase.DurationSeconds)
            {
                Number = index + 1,
                LoadStartPercent = phase.LoadStartPercent,
                LoadEndPercent = phase.LoadEndPercent,
                LoadBasisKw = loadBasisKw,
                Units = units
            };
            cursor += phase.DurationSeconds;
            return item;
        }).ToArray();
    }
}

public sealed record OverviewSavedRun(
    string Name,
    string Path);
    /// <summary>
    /// If no secondary axis values are given, SecondaryMaximum is 100 and SecondaryUnit is null.
    /// </summary>
    public sealed record OverviewPlotFrame(
    double Start,
    double End,
    double Minimum,
    double Maximum,
    string Unit,
    IReadOnlyList<OverviewTrendSeries> Series,
    IReadOnlyList<OverviewEvent> Events,
    double SecondaryMaximum = 100,
    string? SecondaryUnit = null);
