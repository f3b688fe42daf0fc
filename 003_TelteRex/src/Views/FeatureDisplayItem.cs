using System.Windows.Media;

namespace TelteRex.Views;

/// <summary>
/// Display data for a single feature entry with its status badge.
/// </summary>
public class FeatureDisplayItem
{
    /// <summary>
    /// Plain settable properties with no change notification; values must be set before binding.
    /// </summary>
    public bool IsEnabled { get; set; }

    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    public string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Gray on white is the badge look when no status colors are assigned.
    /// </summary>
    public Brush StatusBackground { get; set; } = Brushes.Gray;

    public Brush StatusForeground { get; set; } = Brushes.White;
}
