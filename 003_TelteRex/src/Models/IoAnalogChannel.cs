/*
 * Observable model of one analog I/O channel. Its channel and register indexes are fixed at
 * construction. Name, value, read-only flag and function text raise change notifications through
 * CommunityToolkit-generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

public partial class IoAnalogChannel : ObservableObject
{
    public IoAnalogChannel(string name, int channelIndex, int registerIndex, bool isReadOnly = false)
    {
        Name = name;
        ChannelIndex = channelIndex;
        RegisterIndex = registerIndex;
        IsReadOnly = isReadOnly;
    }

    public int ChannelIndex { get; }

    public int RegisterIndex { get; }


    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private double _value;

    [ObservableProperty]
    private bool _isReadOnly;

    /// <summary>
    /// Starts empty rather than null because the constructor never sets it.
    /// </summary>
    [ObservableProperty]
    private string _function = string.Empty;
}
