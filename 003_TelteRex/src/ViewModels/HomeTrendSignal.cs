/*
 * Holds the display state of one trended signal: a fixed id, a frozen brush parsed from a colour
 * string, a localized label, the latest value text and a visibility flag. Changing visibility
 * raises property change and then calls the owner's callback. RefreshLabel re-raises Label so
 * bindings read the localized string again.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;

namespace TelteRex.ViewModels;

/// <summary>
/// Snímek tréndovaného signálu pro <see cref="HomeViewModel"/>. Drží si svoji viditelnost
/// a při její změně dá vědět vlastníkovi.
/// </summary>
public sealed class HomeTrendSignal : ObservableObject
{
    private readonly Action _changed;
    private bool _isVisible;
    private string _valueText = "—";

    internal HomeTrendSignal(string id, string resourceKey, string fallback, string color, bool visible, Action changed)
    {
        Id = id;
        ResourceKey = resourceKey;
        Fallback = fallback;
        _isVisible = visible;
        _changed = changed;
        // The cast throws if the string does not convert to a SolidColorBrush.
        Color = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        // A frozen brush is immutable and can be used from any thread.
        Color.Freeze();
    }

    public string Id { get; }
    private string ResourceKey { get; }
    private string Fallback { get; }

    /// <summary>
    /// The label is looked up on every read and is not cached.
    /// </summary>
    public string Label => LocalizationResourceHelper.GetString(ResourceKey, Fallback);
    public System.Windows.Media.Brush Color { get; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            // The callback runs only when the value actually changes, so setting the same value
            // does not call it.
            if (SetProperty(ref _isVisible, value))
            {
                _changed();
            }
        }
    }

    /// <summary>Poslední odečtená hodnota jako text; „—" dokud nepřišla žádná hodnota.</summary>
    public string ValueText
    {
        get => _valueText;
        internal set => SetProperty(ref _valueText, value);
    }

    internal void RefreshLabel() => OnPropertyChanged(nameof(Label));
}
