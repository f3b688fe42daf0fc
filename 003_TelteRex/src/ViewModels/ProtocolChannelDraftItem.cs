/*
 * Edits one protocol channel whose transport configuration lives in a string-to-string settings
 * map. FromDefinition first copies every stored setting into _preservedSettings, then reads the
 * known keys case-insensitively into the string properties, falling back to defaults when a key is
 * absent. ToDefinition starts from a copy of that preserved map, writes back the active
 * transport's fields under canonical key names and removes the other transport's keys. Settings
 * the editor does not expose therefore survive a load-and-save round trip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelteRex.ViewModels;

public sealed partial class ProtocolChannelDraftItem : CommunicationDraftItem
{
    /// <summary>
    /// Keys are stored with ordinal, case-sensitive comparison, while Read, Set and Remove match
    /// keys ignoring case, so "Port" and "port" can both sit here.
    /// </summary>
    private readonly Dictionary<string, string> _preservedSettings =
        new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private ProtocolKind _protocol = ProtocolKind.ModbusTcp;

    [ObservableProperty]
    private ProtocolChannelMode _mode;

    [ObservableProperty]
    private bool _autoStart;

    [ObservableProperty]
    private string _listenAddress = "127.0.0.1";

    [ObservableProperty]
    private string _tcpPort = "1502";

    [ObservableProperty]
    private string _serialPort = "COM1";

    [ObservableProperty]
    private string _baudRate = "19200";

    [ObservableProperty]
    private string _dataBits = "8";

    [ObservableProperty]
    private string _parity = "None";

    [ObservableProperty]
    private string _stopBits = "One";

    public static ProtocolChannelDraftItem FromDefinition(
        ProjectProtocolChannelDefinition definition)
    {
        var draft = new ProtocolChannelDraftItem
        {
            Id = definition.Id,
            DisplayName = definition.DisplayName,
            Protocol = definition.Protocol,
            Mode = definition.Mode
        };

        // Reads from _preservedSettings, so it gives useful results only after the loop below has
        // filled it. A missing key yields a default pair whose null Value selects the fallback,
        // and a stored null value does the same.
        string Read(string key, string fallback)
            => draft._preservedSettings.FirstOrDefault(
                pair => string.Equals(
                    pair.Key,
                    key,
                    StringComparison.OrdinalIgnoreCase)).Value ?? fallback;

        foreach (var pair in definition.TransportSettings
            ?? new Dictionary<string, string>())
        {
            draft._preservedSettings[pair.Key] = pair.Value;
        }

        // A missing key gives "true", so AutoStart defaults on. Any stored text other than "true"
        // in some casing, such as "yes" or "1", gives false.
        draft.AutoStart = Read("autoStart", "true")
            .Equals("true", StringComparison.OrdinalIgnoreCase);
        draft.ListenAddress = Read("listenAddress", "127.0.0.1");
        draft.TcpPort = Read("port", "1502");
        draft.SerialPort = Read("serialPort", "COM1");
        draft.BaudRate = Read("baudRate", "19200");
        draft.DataBits = Read("dataBits", "8");
        draft.Parity = Read("parity", "None");
        draft.StopBits = Read("stopBits", "One");
        return draft;
    }

    public ProjectProtocolChannelDefinition ToDefinition()
    {
        var settings = new Dictionary<string, string>(
            _preservedSettings,
            StringComparer.Ordinal);

        // Drops a key that differs only in case before writing, so a loaded "Port" is replaced by
        // "port" instead of sitting beside it.
        void Set(string key, string value)
        {
            var existing = settings.Keys.FirstOrDefault(
                item => string.Equals(
                    item,
                    key,
                    StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
                settings.Remove(existing);
            settings[key] = value;
        }

        void Remove(params string[] keys)
        {
            foreach (var key in keys)
            {
                var existing = settings.Keys.FirstOrDefault(
                    item => string.Equals(
                        item,
                        key,
                        StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                    settings.Remove(existing);
            }
        }

        // bool.ToString gives "True" or "False", and lowering it yields the form the AutoStart
        // parse in FromDefinition compares against.
        Set("autoStart", AutoStart.ToString().ToLowerInvariant());
        // Every protocol other than ModbusTcp takes the serial branch.
        if (Protocol == ProtocolKind.ModbusTcp)
        {
            Set("listenAddress", ListenAddress?.Trim() ?? string.Empty);
            Set("port", TcpPort?.Trim() ?? string.Empty);
            Remove(
                "serialPort",
                "baudRate",
                "dataBits",
                "parity",
                "stopBits");
        }
        else
        {
            Set("serialPort", SerialPort?.Trim() ?? string.Empty);
            Set("baudRate", BaudRate?.Trim() ?? string.Empty);
            Set("dataBits", DataBits?.Trim() ?? string.Empty);
            Set("parity", Parity?.Trim() ?? string.Empty);
            Set("stopBits", StopBits?.Trim() ?? string.Empty);
            Remove("listenAddress", "port");
        }

        return new ProjectProtocolChannelDefinition
        {
            Id = Id?.Trim() ?? string.Empty,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            Protocol = Protocol,
            Mode = Mode,
            TransportSettings = settings
        };
    }
}
