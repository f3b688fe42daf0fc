using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>Message, available choices and the current selection for one
/// mapping prompt. Every non-null selection is reported to the callback
/// passed in at construction.</summary>
public sealed partial class EngineeringMappingChoice : ObservableObject
{
    /// <summary>
    /// Invoked once per non-null selection change, with the chosen Id.
    /// </summary>
    private readonly Action<string> _changed;

    /// <summary>Title shown in the prompt card.</summary>
    public string Message { get; }

    /// <summary>Available choices, in display order.</summary>
    public IReadOnlyList<EngineeringChannelChoice> Choices { get; }

    /// <summary>Current selection; null until a choice is made.</summary>
    [ObservableProperty]
    private EngineeringChannelChoice? _selected;

    public EngineeringMappingChoice(
        string message,
        IReadOnlyList<EngineeringChannelChoice> choices,
        Action<string> changed)
    {
        Message = message;
        Choices = choices;
        _changed = changed;
    }

    /// <summary>
    /// Generated setter calls this only when the value actually changes, so reselecting the same
    /// choice reports nothing.
    /// </summary>
    partial void OnSelectedChanged(EngineeringChannelChoice? value)
    {
        // Clearing the selection to null is not reported; the owner keeps the last Id it received.
        if (value != null)
        {
            _changed(value.Id);
        }
    }
}
