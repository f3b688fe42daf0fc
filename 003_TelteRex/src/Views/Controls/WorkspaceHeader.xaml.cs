using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Views.Controls;

/// <summary>
/// Standardized workspace page header with a title, a description and optional status content.
/// Set <see cref="Title"/>, <see cref="Description"/>, and <see cref="StatusContent"/>.
/// </summary>
public partial class WorkspaceHeader : UserControl
{
    /// <summary>Page title.</summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(WorkspaceHeader),
            new PropertyMetadata(string.Empty));

    /// <summary>Secondary lead line.</summary>
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(WorkspaceHeader),
            new PropertyMetadata(string.Empty));

    /// <summary>Optional status content.</summary>
    public static readonly DependencyProperty StatusContentProperty =
        DependencyProperty.Register(nameof(StatusContent), typeof(object), typeof(WorkspaceHeader),
            new PropertyMetadata(null));

    /// <summary>
    /// Title and Description default to an empty string and StatusContent to null, so an unset
    /// header shows empty text and no status.
    /// </summary>
    public WorkspaceHeader()
    {
        InitializeComponent();
    }

    /// <summary>Page title.</summary>
    public string? Title
    {
        // The cast never throws, since the property is registered as string and binding writes are
        // type-checked against that.
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Secondary lead line.</summary>
    public string? Description
    {
        get => (string?)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    /// <summary>Optional status content.</summary>
    public object? StatusContent
    {
        get => GetValue(StatusContentProperty);
        set => SetValue(StatusContentProperty, value);
    }
}
