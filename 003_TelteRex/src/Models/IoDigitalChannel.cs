/*
 * Observable model of one digital I/O channel. It is identified by channel, register and bit
 * indexes, all fixed at construction. Name, on/off state, read-only flag and function text raise
 * change notifications through CommunityToolkit-generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.Models;

public partial class IoDigitalChannel : ObservableObject
{
    public IoDigitalChannel(string name, int channelIndex, int registerIndex, int bitIndex, bool isReadOnly = false)
    {
        Name = name;
        ChannelIndex = channelIndex;
        RegisterIndex = registerIndex;
        BitIndex = bitIndex;
        IsReadOnly = isReadOnly;
    }

    public int ChannelIndex { get; }

    public int RegisterIndex { get; }

    public int BitIndex { get; }


    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _state;

    [ObservableProperty]
    private bool _isReadOnly;

    /// <summary>
    /// Starts empty rather than null because the constructor never sets it.
    /// </summary>
    [ObservableProperty]
    private string _function = string.Empty;
}
