/*
 * A tree node for a system object, with bindable selection and expansion state. The caller sets
 * the parent, children and numbering. Name and Kind are localized again on each read and raise no
 * change events.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class SystemContextItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Required at creation, so every node has a definition behind Id, Name and Kind.
    /// </summary>
    public required SystemObjectDefinition Definition { get; init; }

    public string Id => Definition.Id.Value;

    public string Name => Helpers.IntegrationDisplayText.Localize(Definition.DisplayName);

    public string Kind => Helpers.IntegrationDisplayText.Localize(SystemPointDisplayFormatter.Humanize(Definition.Kind.ToString()));

    public SystemContextItem? Parent { get; set; }

    public int CircuitNumber { get; set; }

    public int CompressorNumber { get; set; }

    /// <summary>
    /// The collection itself cannot be replaced, only its contents changed, so bindings to it stay
    /// valid.
    /// </summary>
    public ObservableCollection<SystemContextItem> Children { get; } = [];
}
