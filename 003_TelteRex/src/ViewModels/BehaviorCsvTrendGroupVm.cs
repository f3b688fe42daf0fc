/*
 * View models for choosing CSV trend channels: each group holds channel view models and works out
 * its selection counts and summary each time they are read, and a fixed palette of named colours
 * carries ready-made frozen brushes. Neither type listens to changes itself. Callers must call
 * NotifySelectionChanged after a channel's IsSelected changes, and NotifyLocalizedTextChanged
 * after the UI language changes, so bindings read the computed properties again. Display names map
 * known keys to localized resources and show the raw name for anything else.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public partial class BehaviorCsvTrendGroupVm : ObservableObject
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Each known name maps to a resource key, with the English text passed as the fallback. The
    /// value is computed on every read, so bound text only refreshes when
    /// NotifyLocalizedTextChanged raises it.
    /// </summary>
    public string DisplayName => Name switch
    {
        "System" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupSystem", "System"),
        "Electrical" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupElectrical", "Electrical"),
        "Pressures" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupPressures", "Pressures"),
        "Temperatures" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupTemperatures", "Temperatures"),
        "Positions" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupPositions", "Positions"),
        "Statuses" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupStatuses", "Statuses"),
        "Other" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendGroupOther", "Other"),
        _ => Name
    };
    /// <summary>
    /// These counts are not stored. Adding or removing channels raises no notification for
    /// ChannelCount, SelectedCount or SelectionSummary from this class.
    /// </summary>
    public int ChannelCount => Channels.Count;
    /// <summary>
    /// Walks all channels on every read, so the cost grows with the number of channels.
    /// </summary>
    public int SelectedCount => Channels.Count(static channel => channel.IsSelected);
    /// <summary>
    /// With 3 of 8 channels selected this reads "3/8".
    /// </summary>
    public string SelectionSummary => $"{SelectedCount}/{ChannelCount}";
    public ObservableCollection<BehaviorCsvTrendChannelVm> Channels { get; } = new();

    /// <summary>
    /// The toolkit generates a notifying IsExpanded property from this field, and groups start
    /// expanded.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    /// <summary>
    /// ChannelCount is not raised here because selecting a channel leaves the count unchanged.
    /// </summary>
    public void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    public void NotifyLocalizedTextChanged()
    {
        // SelectionSummary is raised too, so its text is read again along with the new language.
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(SelectionSummary));
    }
}

public sealed class BehaviorCsvTrendColorOption : ObservableObject
{
    /// <summary>
    /// The list is built once and its 23 option instances are shared by every user. Each Name
    /// matches one case in DisplayName below, so new entries need a matching case there to be
    /// localized.
    /// </summary>
    public static IReadOnlyList<BehaviorCsvTrendColorOption> DefaultOptions { get; } =
    [
        new BehaviorCsvTrendColorOption("Blue", "#0078D4"),
        new BehaviorCsvTrendColorOption("Sky", "#4A89DC"),
        new BehaviorCsvTrendColorOption("Light Blue", "#64B5F6"),
        new BehaviorCsvTrendColorOption("Orange", "#F7630C"),
        new BehaviorCsvTrendColorOption("Amber", "#FD990F"),
        new BehaviorCsvTrendColorOption("Dark Amber", "#C96F00"),
        new BehaviorCsvTrendColorOption("Light Amber", "#F8B95E"),
        new BehaviorCsvTrendColorOption("Teal", "#00A8B5"),
        new BehaviorCsvTrendColorOption("Dark Teal", "#367C91"),
        new BehaviorCsvTrendColorOption("Cyan", "#4CC7D1"),
        new BehaviorCsvTrendColorOption("Navy", "#2B579A"),
        new BehaviorCsvTrendColorOption("Pressure Light", "#87A9F7"),
        new BehaviorCsvTrendColorOption("Purple", "#8764B8"),
        new BehaviorCsvTrendColorOption("Green", "#107C10"),
        new BehaviorCsvTrendColorOption("Mint", "#2EA059"),
        new BehaviorCsvTrendColorOption("Light Green", "#69B578"),
        new BehaviorCsvTrendColorOption("Red", "#D13438"),
        new BehaviorCsvTrendColorOption("Dark Red", "#A4262C"),
        new BehaviorCsvTrendColorOption("Rust", "#D83B01"),
        new BehaviorCsvTrendColorOption("Light Rust", "#FF8C42"),
        new BehaviorCsvTrendColorOption("Gray", "#605E5C"),
        new BehaviorCsvTrendColorOption("Light Gray", "#8A8886"),
        new BehaviorCsvTrendColorOption("Silver", "#A19F9D")
    ];

    public BehaviorCsvTrendColorOption(string name, string colorHex)
    {
        Name = name;
        ColorHex = colorHex;
        // The brush is made once, here. A string that cannot be parsed yields gray, while ColorHex
        // still keeps the original text.
        Brush = CreateBrush(colorHex);
    }

    public string Name { get; }
    public string ColorHex { get; }
    public Brush Brush { get; }
    public string DisplayName => Name switch
    {
        "Blue" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorBlue", "Blue"),
        "Sky" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorSky", "Sky"),
        "Light Blue" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorLightBlue", "Light Blue"),
        "Orange" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorOrange", "Orange"),
        "Amber" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorAmber", "Amber"),
        "Dark Amber" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorDarkAmber", "Dark Amber"),
        "Light Amber" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorLightAmber", "Light Amber"),
        "Teal" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorTeal", "Teal"),
        "Dark Teal" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorDarkTeal", "Dark Teal"),
        "Cyan" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorCyan", "Cyan"),
        "Navy" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorNavy", "Navy"),
        "Pressure Light" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorPressureLight", "Pressure Light"),
        "Purple" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorPurple", "Purple"),
        "Green" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorGreen", "Green"),
        "Mint" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorMint", "Mint"),
        "Light Green" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorLightGreen", "Light Green"),
        "Red" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorRed", "Red"),
        "Dark Red" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorDarkRed", "Dark Red"),
        "Rust" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorRust", "Rust"),
        "Light Rust" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorLightRust", "Light Rust"),
        "Gray" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorGray", "Gray"),
        "Light Gray" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorLightGray", "Light Gray"),
        "Silver" => LocalizationResourceHelper.GetString("TrainedPage_CsvTrendColorSilver", "Silver"),
        _ => Name
    };

    /// <summary>
    /// Name, ColorHex and Brush never change, so DisplayName is the only property to raise.
    /// </summary>
    public void NotifyLocalizedTextChanged()
    {
        OnPropertyChanged(nameof(DisplayName));
    }

    private static Brush CreateBrush(string colorHex)
    {
        try
        {
            // BrushConverter turns a string such as "#0078D4" into a SolidColorBrush. Freezing
            // makes it read-only, so the shared static instances can be used from any thread.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(colorHex)!;
            brush.Freeze();
            return brush;
        }
        catch
        {
            // Any failure falls back to the built-in gray brush, whether a bad format, a cast to
            // another brush type, or a null result hitting Freeze.
            return Brushes.Gray;
        }
    }
}
