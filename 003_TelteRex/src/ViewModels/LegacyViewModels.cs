/*
 * View-model items for a visual integration graph. The link and block-family items keep
 * untranslated text and raise change notifications so bindings can localize it again. The
 * trace-entry wrapper formats and localizes its text on every read.
 */
namespace TelteRex.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

public sealed partial class VisualGraphLinkItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates public notifying properties from these fields, such as X1 from _x1.
    /// </summary>
    [ObservableProperty]
    private double _x1;

    [ObservableProperty]
    private double _y1;

    [ObservableProperty]
    private double _x2;

    [ObservableProperty]
    private double _y2;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string _stroke = "#7A7A7A";

    [ObservableProperty]
    private double _strokeThickness = 1.5;

    [ObservableProperty]
    private bool _isHighlightedPath;

    public required VisualGraphLink Link { get; init; }

    public string Id => Link.Id;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// Localized on each read; bindings pick up a new language only after RefreshLocalization.
    /// </summary>
    public string LocalizedDisplayName => IntegrationDisplayText.Localize(DisplayName);

    /// <summary>
    /// Raises a change for the computed name so bindings re-read it after the display language
    /// changes.
    /// </summary>
    public void RefreshLocalization() => OnPropertyChanged(nameof(LocalizedDisplayName));
}

public sealed class VisualEquipmentGroup
{
    public required VisualGraphNodeItem Equipment { get; init; }

    /// <summary>
    /// Point nodes shown under the equipment node; the collection starts empty.
    /// </summary>
    public ObservableCollection<VisualGraphNodeItem> Points { get; } = [];
}

public sealed record VisualIntegrationProjectOption(string Id, string DisplayName, string Description);

public sealed partial class VisualBlockFamilyItem : ObservableObject
{
    /// <summary>
    /// Untranslated source texts: Family and HvacExample localize them on each read, whereas Blocks
    /// is shown as given.
    /// </summary>
    private readonly string _family;
    private readonly string _hvacExample;

    public VisualBlockFamilyItem(string family, string blocks, string hvacExample)
    {
        _family = family;
        Blocks = blocks;
        _hvacExample = hvacExample;
    }

    public string Family => IntegrationDisplayText.Localize(_family);

    public string Blocks { get; }

    public string HvacExample => IntegrationDisplayText.Localize(_hvacExample);

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Family));
        OnPropertyChanged(nameof(HvacExample));
    }
}

/// <summary>
/// Holds no copies: each property re-reads the source entry, formats engineering text for the unit
/// system, then localizes it, and no change notifications are raised.
/// </summary>
public sealed class LocalizedVisualGraphTraceEntry(VisualGraphTraceEntry source, SystemPointDisplayUnitSystem unitSystem)
{
    public int Order => source.Order;

    public string Element => IntegrationDisplayText.Localize(SystemPointDisplayFormatter.FormatKnownEngineeringText(source.Element, unitSystem));

    public string Value => IntegrationDisplayText.Localize(SystemPointDisplayFormatter.FormatKnownEngineeringText(source.Value, unitSystem));

    public string Explanation => IntegrationDisplayText.Localize(SystemPointDisplayFormatter.FormatKnownEngineeringText(source.Explanation, unitSystem));
}
