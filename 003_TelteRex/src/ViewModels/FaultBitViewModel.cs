/*
 * Holds one fault bit's display state and forwards activity changes and override-clear requests to
 * callbacks set by its owner, passing itself so one handler can serve many bits.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TelteRex.ViewModels;

public partial class FaultBitViewModel : ObservableObject
{
    [ObservableProperty]
    private int _bitNumber;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isOverridden;

    [ObservableProperty]
    private bool _isLockoutRelated;

    [ObservableProperty]
    private bool _isLockoutFault;

    [ObservableProperty]
    private string _lockoutDescription = string.Empty;

    public Action<FaultBitViewModel>? OnToggle { get; set; }
    public Action<FaultBitViewModel>? OnClearOverride { get; set; }

    /// <summary>
    /// The generated setter runs this only when IsActive actually changes value.
    /// </summary>
    partial void OnIsActiveChanged(bool value) => OnToggle?.Invoke(this);

    /// <summary>
    /// Exposed as ClearOverrideCommand, which does nothing while no callback is assigned.
    /// </summary>
    [RelayCommand]
    private void ClearOverride() => OnClearOverride?.Invoke(this);
}
