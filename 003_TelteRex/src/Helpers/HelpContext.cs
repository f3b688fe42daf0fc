/*
 * Chooses the user-manual topic for a page or for an element inside it. A string Topic attached
 * property inherits down the element tree. Resolve uses an element's own or inherited topic only
 * when the element is visible and really inside the page. Otherwise it uses the page's topic, or
 * one chosen from the page's class name.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Helpers;

/// <summary>Maps pages and the elements inside them to user-manual topics.</summary>
public static class HelpContext
{
    /// <summary>
    /// Registered under the name "Topic". Inherits lets a value set on a container apply to each
    /// descendant that has none of its own.
    /// </summary>
    public static readonly DependencyProperty TopicProperty =
        DependencyProperty.RegisterAttached(nameof(TopicProperty).Replace("Property", ""), typeof(string),
            typeof(HelpContext), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static string? GetTopic(DependencyObject element) => (string?)element.GetValue(TopicProperty);
    public static void SetTopic(DependencyObject element, string? value) => element.SetValue(TopicProperty, value);

    /// <summary>True when an element is inside a scope, following logical parents where the visual tree ends.</summary>
    public static bool IsWithin(DependencyObject? element, DependencyObject scope)
    {
        for (var node = element; node is not null; node = Parent(node))
            if (ReferenceEquals(node, scope)) return true;
        return false;
    }

    /// <summary>
    /// Content elements such as text runs have no visual parent, so their Parent is used. For
    /// visuals, the logical parent covers a node whose visual parent is null.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node) =>
        node is FrameworkContentElement content ? content.Parent
        : node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? (System.Windows.Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node))
            : LogicalTreeHelper.GetParent(node);

    public static string Resolve(Page? page, DependencyObject? element) =>
        page is not null && element is UIElement { IsVisible: true } && IsWithin(element, page)
            ? GetTopic(element) ?? ForPage(page)
            : ForPage(page);

    /// <summary>
    /// A Topic set on the page itself wins. A null page makes the switch see null, which falls to
    /// "navigation".
    /// </summary>
    public static string ForPage(Page? page) => GetTopicOrNull(page) ?? page?.GetType().Name switch
    {
        "IoPage" => "io_setup",
        "CompressorsPage" => "compressors",
        "SystemPage" => "connections",
        "SystemMonitorPage" => "monitor",
        "TrainedModelPage" => "model_review",
        "TrainingDataVisualizerPage" => "curves",
        "PersonalizationPage" => "appearance",
        "ReportsPage" => "export",
        "LicensePage" => "license",
        "MathModelPage" => "modes",
        "CsvPlaybackPage" => "replay",
        "AboutApplicationPage" => "support",
        _ => "navigation"
    };

    private static string? GetTopicOrNull(DependencyObject? element) => element is null ? null : GetTopic(element);
}
