/*
 * Holds one bit's index, label, style and set state for binding, and passes itself to a
 * caller-supplied callback whenever the set state changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public partial class BitItemViewModel : ObservableObject
{
    [ObservableProperty] private int _index;
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _style = "info";
    [ObservableProperty] private bool _isSet;

    public Action<BitItemViewModel>? OnToggle { get; set; }

    /// <summary>
    /// Runs only when the generated setter stores a different value.
    /// </summary>
    partial void OnIsSetChanged(bool value) => OnToggle?.Invoke(this);
}
