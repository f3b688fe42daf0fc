/*
 * Presents one system signal as an observable row. Fixed fields come from the required Definition,
 * and live values sit in observable properties that raise change notifications when Update assigns
 * them. Update takes a snapshot entry, its owner object, a unit system, and pre-formatted
 * producer, binding and projection texts. Until the first call, the row shows its initial dash,
 * empty or grey values.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class SystemSignalExplorerItem : ObservableObject
{
    public required SystemSignalDefinition Definition { get; init; }

    public string StableId => Definition.Id.Value;

    public string Category => Definition.Category.ToString();

    public string Kind => SystemPointDisplayFormatter.Humanize(Definition.Kind.ToString());

    public string Access => SystemPointDisplayFormatter.Humanize(Definition.Access.ToString());

    public string LogicalRole => Definition.LogicalRole ?? "—";

    public string Description => Definition.Description ?? string.Empty;

    /// <summary>
    /// The CommunityToolkit generator turns each field into a public property, such as OwnerName,
    /// that raises PropertyChanged when its value changes; the initializers are what a row shows
    /// before the first Update.
    /// </summary>
    [ObservableProperty] private string _ownerName = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _path = string.Empty;
    [ObservableProperty] private string _displayValue = "—";
    [ObservableProperty] private string _displayUnit = string.Empty;
    [ObservableProperty] private string _quality = string.Empty;
    [ObservableProperty] private string _qualityBrush = "#9E9E9E";
    [ObservableProperty] private string _source = string.Empty;
    [ObservableProperty] private string _updatedAt = string.Empty;
    [ObservableProperty] private string _lastWriter = string.Empty;
    [ObservableProperty] private string _activeProducer = "—";
    [ObservableProperty] private string _equipmentBindings = "—";
    [ObservableProperty] private string _protocolProjections = "—";

    /// <summary>
    /// Overwrites every live property from one snapshot entry; the display name comes from the
    /// entry's definition rather than from the Definition property.
    /// </summary>
    public void Update(
        SystemSignalSnapshotEntry entry,
        SystemObjectDefinition owner,
        SystemPointDisplayUnitSystem unitSystem,
        string activeProducer,
        string equipmentBindings,
        string protocolProjections)
    {
        OwnerName = owner.DisplayName;
        DisplayName = entry.Definition.DisplayName;
        // Path reads the properties just set, so OwnerName and DisplayName must be assigned before
        // it.
        Path = OwnerName + " / " + DisplayName;
        (DisplayValue, DisplayUnit) = SystemPointDisplayFormatter.Format(
            entry.Definition.DataType,
            entry.Definition.EngineeringUnit,
            entry.State.Value,
            unitSystem);
        Quality = entry.State.Quality.ToString();
        QualityBrush = SystemPointDisplayFormatter.GetQualityBrush(entry.State.Quality);
        Source = SystemPointDisplayFormatter.Humanize(entry.State.Source.ToString());
        // Stamps are converted from UTC to local time and shown to the millisecond.
        UpdatedAt = entry.State.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture);
        LastWriter = entry.State.LastWriter;
        // A null, empty or whitespace text collapses to the dash, which matches the initial value,
        // so a signal with no producer, binding or projection never shows a blank cell.
        ActiveProducer = string.IsNullOrWhiteSpace(activeProducer) ? "—" : activeProducer;
        EquipmentBindings = string.IsNullOrWhiteSpace(equipmentBindings) ? "—" : equipmentBindings;
        ProtocolProjections = string.IsNullOrWhiteSpace(protocolProjections) ? "—" : protocolProjections;
    }
}
