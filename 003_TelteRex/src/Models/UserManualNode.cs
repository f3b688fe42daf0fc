/*
 * Tree node for the user manual with a fixed id, title and child list, plus a selection flag whose
 * toolkit-generated property raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace TelteRex.Models;

public sealed partial class UserManualNode(string id, string title, IReadOnlyList<UserManualNode> children) : ObservableObject
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public IReadOnlyList<UserManualNode> Children { get; } = children;
    [ObservableProperty] private bool isSelected;
}
