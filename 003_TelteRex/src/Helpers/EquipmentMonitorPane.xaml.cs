/*
 * Turns simulator display text and chart colours into what the monitor pane shows. A WPF
 * multi-value converter either localizes a string or adjusts a signal brush, and hands both jobs
 * to MonitorPresentation. Localization runs one precompiled regex over the text and swaps each
 * known English phrase for a MonitorWorkspace_ resource. Brush adjustment darkens a solid colour
 * only under dark ink, and caches each result by source colour. MonitorSignalColors converts
 * separately between six-digit hex text and frozen solid brushes.
 */
namespace TelteRex.Helpers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.RegularExpressions;

/// <summary>Localizes stable, equipment-independent simulator phrases at display time.</summary>
public sealed class MonitorPresentationConverter : System.Windows.Data.IMultiValueConverter
{
    /// <summary>
    /// With the "Color" parameter, values[0] is the signal brush, or Gray when it is not a Brush.
    /// values[1] is the ink brush; ElementAtOrDefault yields null when only one value is bound, and
    /// SignalBrush treats null as not dark. Otherwise values[0] is text, and a non-string becomes
    /// an empty string.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is "Color")
        {
            var brush = values[0] as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
            return MonitorPresentation.SignalBrush(brush, values.ElementAtOrDefault(1) as System.Windows.Media.Brush);
        }
        return MonitorPresentation.Localize(values[0] as string ?? "");
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Darkens chart strokes for legibility when text uses dark monitor ink.</summary>
internal static class MonitorPresentation
{
    /// <summary>
    /// Every key gets the MonitorWorkspace_ prefix, so the entry "Live" is looked up as
    /// MonitorWorkspace_Live.
    /// </summary>
    public static string Get(string key, string fallback) => LocalizationResourceHelper.GetString($"MonitorWorkspace_{key}", fallback);

    private static readonly (string Phrase, string Key)[] Phrases =
    {
        ("Evaporator leaving water", "EvapLeavingShort"), ("Evaporator entering water", "EvapEntering"),
        ("Leaving-water target", "LeavingTarget"), ("Leaving-water response", "LeavingResponse"),
        ("External demand", "ExternalDemand"), ("Suction pressure", "SuctionPressure"),
        ("Discharge pressure", "DischargePressure"), ("Suction superheat", "SuctionSuperheat"),
        ("High pressure alarm", "HighPressureAlarm"), ("High pressure fault", "HighPressureFault"),
        ("Recovery observation", "RecoveryObservation"),
        ("Could not update session information:", "SessionUpdateError"), ("Report saved:", "ReportSaved"),
        ("Report could not be opened:", "ReportOpenError"), ("Live", "Live"),
        ("Separate overlapping lines vertically. Each Y-axis moves with its signal; values and time stay unchanged. Zero restores the overlay.", "SeparationHelp"),
        ("Recording monitored signals and events. Hidden signals already selected keep recording.", "RecordingNow"),
        ("Wheel: time zoom · drag: history · click: pin cursor · Esc: clear cursor · Home: live", "ChartHelp"),
        ("Enter finite minimum and maximum values, with maximum greater than minimum.", "InvalidRange"),
        ("Six signals fit in each plot. Hide a signal or use the other plot.", "SignalLimit"),
        ("Printable report of the displayed window. Requires Report Export.", "ReportHelp"),
        ("Wheel: zoom this axis · click: limits and scale controls", "AxisHelp"),
        ("Calculated from demand and compressor speed envelope", "SpeedSource"),
        ("Search name, unit, circuit, point ID or type", "SearchHelp"),
        ("Recording saved. Live monitoring continues.", "RecordSaved"),
        ("Continuous time zoom: 5 seconds to 1 hour", "ZoomHelp"),
        ("Recording stopped after a storage error:", "RecordStopped"),
        ("Shutting Down the chiller from high load", "ShutdownLoad"),
        ("Frozen window · acquisition continues", "FrozenHint"),
        ("Evaporator leaving water temperature", "EvapLeaving"),
        ("Custom window in seconds (5–3600)", "WindowHelp"),
        ("Could not restore monitor layout:", "RestoreError"), ("Could not save monitor layout:", "SaveError"),
        ("Speed reference (from demand)", "SpeedReference"), ("Test leaving-water response", "TestLeaving"),
        ("No active manual injection", "NoInjection"), ("Recording could not start:", "RecordStartError"),
        ("Test leaving-water target", "TestTarget"), ("Recording storage error:", "RecordError"),
        ("Waiting for observations", "WaitingObservation"), ("Maximize / restore plot", "MaximizeHelp"),
        ("No active equipment", "NoEquipment"), ("Show / hide signal", "VisibilityHelp"),
        ("Phase not observed", "PhaseUnknown"), ("real elapsed time", "RealTime"),
        ("Running full load", "FullLoad"), ("Local observation", "LocalObservation"),
        ("Plant observation", "PlantObservation"), ("Cooling Capacity", "CoolingCapacity"),
        ("Monitoring view", "ViewHelp"), ("Equipment scope", "EquipmentHelp"),
        ("Line separation", "Separation"), ("Increasing load", "IncreasingLoad"),
        ("Assign to plot", "AssignHelp"), ("All equipment", "AllEquipment"),
        ("scale locked", "ScaleLocked"), ("Live values", "LiveValues"),
        ("Speed error", "SpeedError"), ("Unavailable", "Unavailable"),
        ("simulation", "Simulation"), ("Y minimum", "MinimumHelp"), ("Y maximum", "MaximumHelp"),
        ("At cursor", "AtCursor"), ("Completed", "Completed"), ("Reference", "ReferenceValue"),
        ("effective", "Effective"), ("alarm(s)", "AlarmCount"), ("fault(s)", "FaultCount"),
        ("Starting", "Starting"), ("Stopping", "Stopping"), ("Response", "ResponseValue"),
        ("Running", "Running"), ("Circuit", "Circuit"), ("Command", "Command"),
        ("pinned", "Pinned"), ("Cursor", "Cursor"), ("Paused", "Paused"),
        ("Target", "TargetValue"), ("Phase", "PhaseValue"), ("Alarm", "AlarmValue"),
        ("Fault", "FaultValue"), ("model", "Model"), ("Good", "Good"),
    };
    /// <summary>
    /// The alternation is sorted longest first, so the longer of two overlapping phrases wins:
    /// "Evaporator leaving water temperature" is tried before "Evaporator leaving water". The
    /// letter lookarounds block matches inside words, so "live" in "Delivered" is left alone.
    /// Digits or punctuation next to a phrase still allow a match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PhrasePattern = new(
        string.Join("|", Phrases.OrderByDescending(static phrase => phrase.Phrase.Length)
            .Select(static phrase => @"(?<![\p{L}])" + Regex.Escape(phrase.Phrase) + @"(?![\p{L}])")),
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // Matching is case-insensitive so resource keys remain stable without
    // preserving arbitrary letter cases.
    public static string Localize(string value)
    {
        // If the AllEquipment resource resolves to its own English fallback, the text comes back
        // unchanged without running the pattern.
        if (Get("AllEquipment", "All equipment") == "All equipment") return value;
        // A match can differ in case from its table entry, so the key is found with a
        // case-insensitive comparison. If that key has no non-blank resource, the matched text is
        // kept exactly as it appeared.
        return PhrasePattern.Replace(value, match =>
            Get(Phrases.First(phrase => string.Equals(phrase.Phrase, match.Value, StringComparison.OrdinalIgnoreCase)).Key,
                match.Value));
    }

    /// <summary>
    /// Holds one darkened brush per source colour for the life of the process, so repeated
    /// conversions reuse the same frozen instance instead of re-running the loop.
    /// </summary>
    private static readonly Dictionary<Color, System.Windows.Media.Brush> LightBrushes = new();

    public static System.Windows.Media.Brush SignalBrush(System.Windows.Media.Brush brush, System.Windows.Media.Brush ink)
    {
        // Use the relative luminance formula W3C specifies for colour-contrast calculations.
        static double Linear(byte component)
        {
            // Converts an sRGB channel to linear light. Values up to 0.04045 of full scale use the
            // straight segment, and brighter ones use the 2.4 power curve.
            var value = component / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        static double Luminance(System.Windows.Media.Color color) =>
            0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        // Darkening happens only when the ink is a solid brush whose red channel alone is below
        // 100. A null ink, a non-solid ink or a lighter ink leaves the signal brush unchanged, and
        // so does a non-solid signal brush.
        if (ink is not System.Windows.Media.SolidColorBrush { Color.R: < 100 }) return brush;
        var source = brush as System.Windows.Media.SolidColorBrush;
        if (source == null) return brush;
        if (LightBrushes.TryGetValue(source.Color, out var remembered)) return remembered;
        var color = source.Color;
        // Each pass scales R, G and B by 0.94, truncates to bytes and keeps alpha, until relative
        // luminance is at most 0.18. White passes through 239, 224 and so on to 125 (about 0.21),
        // then stops at 117 (about 0.18) after twelve passes. Colours already at or below the
        // threshold keep their RGB.
        while (Luminance(color) > 0.18)
            color = System.Windows.Media.Color.FromArgb(color.A, (byte)(color.R * .94),
                (byte)(color.G * .94), (byte)(color.B * .94));
        // Freezing makes the cached brush immutable, so one instance can be handed to every
        // binding.
        var derived = new SolidColorBrush(color); derived.Freeze();
        LightBrushes[source.Color] = derived;
        return derived;
    }
}

/// <summary>Parses and formats hexadecimal signal colours.</summary>
internal static class MonitorSignalColors
{
    /// <summary>
    /// Accepts surrounding whitespace and an optional leading '#' before exactly six hex digits in
    /// either case. Anything else returns false with a null brush and an empty hex. For " #1e90ff"
    /// the brush is RGB 30,144,255 and hex is normalised to "#1E90FF".
    /// </summary>
    public static bool TryParse(string text, out System.Windows.Media.SolidColorBrush brush, out string hex)
    {
        brush = null!; hex = string.Empty;
        var value = text?.Trim() ?? string.Empty;
        if (value.StartsWith('#')) value = value[1..];
        if (value.Length != 6 || !uint.TryParse(value, NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out var number)) return false;
        // Each byte cast keeps the low eight bits of its shift, which splits the 24-bit number
        // into red, green and blue.
        brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
            (byte)(number >> 16), (byte)(number >> 8), (byte)number)); brush.Freeze();
        hex = $"#{number:X6}"; return true;
    }

    /// <summary>
    /// Writes a solid brush as "#RRGGBB" and drops alpha; any other brush, or null, yields
    /// "#00BFFF".
    /// </summary>
    public static string Hex(System.Windows.Media.Brush brush) =>
        brush is System.Windows.Media.SolidColorBrush { Color: var c }
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}" : "#00BFFF";
}
