/*
 * Keeps a Settings edit buffer for one protocol endpoint and a display-only summary line for a
 * connected device. FromDefinition loads a stored definition into observable fields, the editor
 * changes them, and ToDefinition builds a new definition with trimmed text. UpdateMapCompatibility
 * can be called at any time to refresh four map-compatibility fields that neither conversion reads
 * or writes. The inventory item holds only init-set strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Mutable Settings-editor bridge for one first-class protocol endpoint. This item performs no domain validation;
/// it only owns WPF edit-buffer values.
/// </summary>
public sealed partial class ProtocolEndpointDraftItem : ObservableObject
{
    /// <summary>Updates the user-facing, non-persisted map-compatibility badge from endpoint-local analysis.</summary>
    public void UpdateMapCompatibility(ProtocolEndpointMapCompatibilityAnalysis analysis)
    {
        // The raw state is stored next to its label, so bindings can use either one.
        MapCompatibilityState = analysis.State;
        // States with no arm here, including Unavailable itself, fall through to the "Unavailable"
        // label.
        MapCompatibility = analysis.State switch
        {
            ProtocolEndpointMapCompatibilityState.AbsoluteMap => "Absolute map",
            ProtocolEndpointMapCompatibilityState.Compatible => "Compatible",
            ProtocolEndpointMapCompatibilityState.MissingSystemObject => "Select scope",
            ProtocolEndpointMapCompatibilityState.UnknownSystemObject => "Unknown scope",
            ProtocolEndpointMapCompatibilityState.TargetKindMismatch => "Wrong aggregate",
            ProtocolEndpointMapCompatibilityState.UnresolvedRole => "Missing role",
            ProtocolEndpointMapCompatibilityState.MissingEquipmentDevice => "Select equipment",
            ProtocolEndpointMapCompatibilityState.UnknownEquipmentDevice => "Unknown equipment",
            ProtocolEndpointMapCompatibilityState.UnresolvedEquipmentRole => "Missing equipment role",
            _ => "Unavailable"
        };
        // Three brush groups: AbsoluteMap and Compatible get the first; Unavailable,
        // MissingSystemObject and MissingEquipmentDevice get the second; every other state, such
        // as UnknownEquipmentDevice or TargetKindMismatch, gets the third.
        MapCompatibilityBrush = analysis.State is ProtocolEndpointMapCompatibilityState.AbsoluteMap
            or ProtocolEndpointMapCompatibilityState.Compatible ? "#2E7D32"
            : analysis.State is ProtocolEndpointMapCompatibilityState.Unavailable
                or ProtocolEndpointMapCompatibilityState.MissingSystemObject
                or ProtocolEndpointMapCompatibilityState.MissingEquipmentDevice ? "#ED6C02" : "#C62828";
        // The analysis message is shown exactly as given, with no formatting.
        MapCompatibilityDetail = analysis.Message;
    }

    /// <summary>
    /// A null equipment device id becomes an empty string, so the editor never binds to null; the
    /// compatibility fields keep their defaults until UpdateMapCompatibility runs.
    /// </summary>
    public static ProtocolEndpointDraftItem FromDefinition(ProjectProtocolEndpointDefinition definition)
    {
        return new ProtocolEndpointDraftItem
        {
            Id = definition.Id,
            DisplayName = definition.DisplayName,
            ChannelId = definition.ChannelId,
            UnitId = definition.UnitId,
            MapProfileId = definition.MapProfileId,
            SystemObjectId = definition.SystemObjectId,
            EquipmentDeviceId = definition.EquipmentDeviceId ?? string.Empty,
            HoldingRegisterCount = definition.HoldingRegisterCount,
            InputRegisterCount = definition.InputRegisterCount,
            CoilCount = definition.CoilCount,
            Enabled = definition.Enabled
        };
    }

    /// <summary>
    /// Null text fields become empty strings and the rest are trimmed; a blank equipment id becomes
    /// null, so a null id survives a FromDefinition and ToDefinition round trip. Counts and unit id
    /// are copied without range checks.
    /// </summary>
    public ProjectProtocolEndpointDefinition ToDefinition()
    {
        return new ProjectProtocolEndpointDefinition
        {
            Id = Id?.Trim() ?? string.Empty,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            ChannelId = ChannelId?.Trim() ?? string.Empty,
            UnitId = UnitId,
            MapProfileId = MapProfileId?.Trim() ?? string.Empty,
            SystemObjectId = SystemObjectId?.Trim() ?? string.Empty,
            EquipmentDeviceId = string.IsNullOrWhiteSpace(EquipmentDeviceId) ? null : EquipmentDeviceId.Trim(),
            HoldingRegisterCount = HoldingRegisterCount,
            InputRegisterCount = InputRegisterCount,
            CoilCount = CoilCount,
            Enabled = Enabled
        };
    }

    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _channelId = string.Empty;

    /// <summary>
    /// A byte, so the editor can only hold unit ids 0 to 255; new items start at 1.
    /// </summary>
    [ObservableProperty]
    private byte _unitId = 1;

    [ObservableProperty]
    private string _mapProfileId = string.Empty;

    [ObservableProperty]
    private string _systemObjectId = string.Empty;

    [ObservableProperty]
    private string _equipmentDeviceId = string.Empty;

    /// <summary>
    /// A new item starts with 32 holding registers and zero input registers and coils.
    /// </summary>
    [ObservableProperty]
    private int _holdingRegisterCount = 32;

    [ObservableProperty]
    private int _inputRegisterCount;

    [ObservableProperty]
    private int _coilCount;

    [ObservableProperty]
    private bool _enabled = true;

    /// <summary>
    /// Holds the enum's default value until the first UpdateMapCompatibility call.
    /// </summary>
    [ObservableProperty]
    private ProtocolEndpointMapCompatibilityState _mapCompatibilityState;

    [ObservableProperty]
    private string _mapCompatibility = "Not evaluated";

    [ObservableProperty]
    private string _mapCompatibilityDetail = "Map compatibility has not been evaluated.";

    /// <summary>
    /// Brush held as a hex color string; this value is used only before the first evaluation.
    /// </summary>
    [ObservableProperty]
    private string _mapCompatibilityBrush = "#607D8B";
}
/// <summary>Display-only line summary for an endpoint-hosted connected device.</summary>
public sealed class EquipmentDeviceInventoryItem
{
    /// <summary>
    /// All properties are init-only and default to empty strings, so an item cannot change after it
    /// is built.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string DeviceKind { get; init; } = string.Empty;
    public string EquipmentProfile { get; init; } = string.Empty;
    public string ProfileStatus { get; init; } = string.Empty;
    public string Capabilities { get; init; } = string.Empty;
    public string AggregateMembership { get; init; } = string.Empty;
    public string NativeConnection { get; init; } = string.Empty;
    public string HostedEndpoints { get; init; } = string.Empty;
}
