/*
 * Editable, observable draft of one device definition. FromDefinition copies a
 * ProjectDeviceDefinition into bindable properties. It splits the capability list into five flags
 * and joins the profile id and revision into one selection string. ToDefinition builds a new
 * definition back from them, trimming text and rebuilding the capabilities. The template id,
 * template revision and map overrides sit in private fields with no editing surface and are only
 * carried through that round trip.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class EquipmentDeviceDraftItem : ObservableObject
{
    [ObservableProperty]
    private string _stableId = string.Empty;

    [ObservableProperty]
    private string _connectionId = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _deviceKind = "Fan";

    [ObservableProperty]
    private string _model = "Generic";

    /// <summary>
    /// Nullable; ToDefinition copies it unchanged, null included, with no range check.
    /// </summary>
    [ObservableProperty]
    private byte? _unitId = 1;

    /// <summary>
    /// Holds "id@revision" as built by EquipmentProfileOption.ValueOf; empty means no profile.
    /// </summary>
    [ObservableProperty]
    private string _profileSelection = string.Empty;

    [ObservableProperty]
    private string _aggregateId = string.Empty;

    /// <summary>
    /// The five Has* flags each mirror one capability; ToDefinition re-adds them in this field
    /// order.
    /// </summary>
    [ObservableProperty]
    private bool _hasBehavior;

    [ObservableProperty]
    private bool _hasCommand;

    [ObservableProperty]
    private bool _hasMeasurement;

    [ObservableProperty]
    private bool _hasBridge;

    [ObservableProperty]
    private bool _hasProtocolServer;

    [ObservableProperty]
    private string _hostedEndpoints = "—";

    [ObservableProperty]
    private string _validationStatus = "Not validated";

    [ObservableProperty]
    private string _validationDetail = string.Empty;

    [ObservableProperty]
    private string _validationBrush = "#607D8B";

    /// <summary>
    /// Keys compare case-insensitively, so source keys differing only in case collapse to one entry
    /// and the last one copied wins.
    /// </summary>
    private readonly Dictionary<string, string> _deviceMapOverrides = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When empty, ToDefinition derives a template id from kind and model instead.
    /// </summary>
    private string _builtInTemplateId = string.Empty;
    private int _builtInTemplateRevision = 1;

    /// <summary>
    /// DisplayName "Pump A" with StableId "p1" gives "Pump A · p1"; a blank or whitespace name
    /// gives just "p1".
    /// </summary>
    public string Label =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? StableId
            : DisplayName + " · " + StableId;

    /// <summary>
    /// Null Capabilities counts as empty, so every flag stays false. The profile selection is
    /// filled only when the id is non-blank and a revision exists, so an id without a revision is
    /// dropped.
    /// </summary>
    public static EquipmentDeviceDraftItem FromDefinition(ProjectDeviceDefinition definition, string aggregateId)
    {
        var item = new EquipmentDeviceDraftItem
        {
            StableId = definition.StableId,
            ConnectionId = definition.ConnectionId,
            DisplayName = definition.DisplayName,
            DeviceKind = definition.DeviceKind,
            Model = definition.Model,
            UnitId = definition.UnitId,
            ProfileSelection = !string.IsNullOrWhiteSpace(definition.EquipmentProfileId) && definition.EquipmentProfileRevision.HasValue
                ? EquipmentProfileOption.ValueOf(definition.EquipmentProfileId, definition.EquipmentProfileRevision.Value)
                : string.Empty,
            AggregateId = aggregateId,
            HasBehavior = (definition.Capabilities ?? []).Contains(EquipmentDeviceCapability.Behavior),
            HasCommand = (definition.Capabilities ?? []).Contains(EquipmentDeviceCapability.Command),
            HasMeasurement = (definition.Capabilities ?? []).Contains(EquipmentDeviceCapability.Measurement),
            HasBridge = (definition.Capabilities ?? []).Contains(EquipmentDeviceCapability.Bridge),
            HasProtocolServer = (definition.Capabilities ?? []).Contains(EquipmentDeviceCapability.ProtocolServer),
            _builtInTemplateId = definition.BuiltInTemplateId,
            _builtInTemplateRevision = definition.BuiltInTemplateRevision,
        };
        // Entries are copied into this item's own dictionary, so the definition's map is not kept
        // and a null map adds nothing.
        foreach (var mapOverride in definition.DeviceMapOverrides ?? new Dictionary<string, string>())
        {
            item._deviceMapOverrides[mapOverride.Key] = mapOverride.Value;
        }

        return item;
    }

    /// <summary>
    /// Text fields are trimmed, and null ones become empty strings.
    /// </summary>
    public ProjectDeviceDefinition ToDefinition()
    {
        // A blank selection yields an empty id and null revision; text with no valid "@number"
        // suffix yields the trimmed text and null revision.
        var (profileId, profileRevision) = EquipmentProfileOption.Parse(ProfileSelection);
        var deviceKind = DeviceKind?.Trim() ?? string.Empty;
        var model = Model?.Trim() ?? string.Empty;
        var caps = new List<EquipmentDeviceCapability>();
        if (HasBehavior) caps.Add(EquipmentDeviceCapability.Behavior);
        if (HasCommand) caps.Add(EquipmentDeviceCapability.Command);
        if (HasMeasurement) caps.Add(EquipmentDeviceCapability.Measurement);
        if (HasBridge) caps.Add(EquipmentDeviceCapability.Bridge);
        if (HasProtocolServer) caps.Add(EquipmentDeviceCapability.ProtocolServer);
        // With no carried template id, kind "Fan" and model "Generic" give "builtin:fan/Generic":
        // only the kind is lowercased. The overrides go into a fresh dictionary, so the result
        // shares no state with this item.
        return new ProjectDeviceDefinition
        {
            StableId = StableId?.Trim() ?? string.Empty,
            ConnectionId = ConnectionId?.Trim() ?? string.Empty,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            DeviceKind = deviceKind,
            Model = model,
            UnitId = UnitId,
            EquipmentProfileId = profileId,
            EquipmentProfileRevision = profileRevision,
            Capabilities = caps,
            BuiltInTemplateId = string.IsNullOrWhiteSpace(_builtInTemplateId) ? $"builtin:{deviceKind.ToLowerInvariant()}/{model}" : _builtInTemplateId,
            BuiltInTemplateRevision = _builtInTemplateRevision,
            DeviceMapOverrides = new Dictionary<string, string>(_deviceMapOverrides, System.StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Label depends on both properties, so each change also raises its notification for bindings.
    /// </summary>
    partial void OnStableIdChanged(string value) => OnPropertyChanged(nameof(Label));
    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Label));
}
