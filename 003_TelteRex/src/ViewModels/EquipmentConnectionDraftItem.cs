/*
 * Holds an editable, change-notifying draft of one equipment connection. FromDefinition copies a
 * ProjectConnectionDefinition into the draft's observable properties, and ToDefinition builds a
 * new definition from them, trimming strings and turning nulls into empty strings. Label is
 * derived from StableId and DisplayName, and their change hooks re-raise its notification.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class EquipmentConnectionDraftItem : CommunicationDraftItem
{
    /// <summary>
    /// A blank name falls back to the bare id: name "" with id "plc-1" gives "plc-1", while name
    /// "Press" gives "Press · plc-1".
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(DisplayName)
        ? StableId
        : $"{DisplayName} · {StableId}";

    /// <summary>
    /// Fields are copied as they are, without trimming, so stray whitespace stays in the draft
    /// until ToDefinition.
    /// </summary>
    public static EquipmentConnectionDraftItem FromDefinition(ProjectConnectionDefinition definition)
        => new()
        {
            StableId = definition.StableId,
            DisplayName = definition.DisplayName,
            Transport = definition.Transport,
            ConnectionType = definition.ConnectionType,
            IpAddress = definition.IpAddress,
            TcpPort = definition.TcpPort,
            SerialPortName = definition.SerialPortName,
            BaudRate = definition.BaudRate,
            DataBits = definition.DataBits,
            Parity = definition.Parity,
            StopBits = definition.StopBits
        };

    /// <summary>
    /// Numeric fields such as TcpPort and BaudRate pass through without range checks.
    /// </summary>
    public ProjectConnectionDefinition ToDefinition()
        => new()
        {
            StableId = StableId?.Trim() ?? string.Empty,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            Transport = Transport?.Trim() ?? string.Empty,
            ConnectionType = ConnectionType?.Trim() ?? string.Empty,
            IpAddress = IpAddress?.Trim() ?? string.Empty,
            TcpPort = TcpPort,
            SerialPortName = SerialPortName?.Trim() ?? string.Empty,
            BaudRate = BaudRate,
            DataBits = DataBits,
            Parity = Parity?.Trim() ?? string.Empty,
            StopBits = StopBits?.Trim() ?? string.Empty
        };

    [ObservableProperty]
    private string _stableId = string.Empty;

    /// <summary>
    /// Label is computed rather than generated, so its change must be raised here or bound labels
    /// go stale.
    /// </summary>
    partial void OnStableIdChanged(string value) => OnPropertyChanged(nameof(Label));

    [ObservableProperty]
    private string _displayName = string.Empty;

    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Label));

    /// <summary>
    /// These defaults apply only to drafts created directly; FromDefinition overwrites every field.
    /// </summary>
    [ObservableProperty]
    private string _transport = "Modbus";

    [ObservableProperty]
    private string _connectionType = "Tcp";

    [ObservableProperty]
    private string _ipAddress = "127.0.0.1";

    [ObservableProperty]
    private int _tcpPort = 1502;

    [ObservableProperty]
    private string _serialPortName = "COM1";

    [ObservableProperty]
    private int _baudRate = 19200;

    [ObservableProperty]
    private int _dataBits = 8;

    [ObservableProperty]
    private string _parity = "None";

    [ObservableProperty]
    private string _stopBits = "One";
}
