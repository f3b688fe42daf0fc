/*
 * Wraps supervisory and point snapshots as view-ready text, brushes and child lists for the system
 * integration screen. Each supervisory item holds one snapshot set at creation and computes every
 * property when it is read, localizing text through IntegrationDisplayText and turning health into
 * a brush through SystemIntegrationViewModel.HealthBrush. Connection items build device items, and
 * device items build point items, so reading those lists walks the snapshot graph into a fresh
 * tree of rows. SystemPointExplorerItem instead keeps observable fields that Update overwrites
 * from a live snapshot entry, and each assignment raises its own change notification.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
}

/// <summary>
/// Tree node whose connection, device and category fields stay null unless set at construction;
/// Children is a live collection, so nodes can be added after creation and a bound tree sees the
/// change.
/// </summary>
public sealed class SystemPointTreeItem
{
    public required string DisplayName { get; init; }
    public required SystemPointTreeItemKind Kind { get; init; }
    public SystemConnectionId? ConnectionId { get; init; }
    public SystemDeviceId? DeviceId { get; init; }
    public SystemPointCategory? Category { get; init; }
    public ObservableCollection<SystemPointTreeItem> Children { get; } = new();
}

public sealed class SupervisoryPointItem
{
    public required SupervisoryPointSnapshot Snapshot { get; init; }
    public string DisplayName => IntegrationDisplayText.Localize(Snapshot.DisplayName);
    /// <summary>
    /// The unit is appended after a space only when it has visible text, so Value "21.5" with Unit
    /// "°C" gives "21.5 °C", while a null or blank unit gives just "21.5".
    /// </summary>
    public string DisplayValue => !string.IsNullOrWhiteSpace(Snapshot.Unit) ? $"{Snapshot.Value} {Snapshot.Unit}" : Snapshot.Value;
    public string Quality => IntegrationDisplayText.Localize(Snapshot.Quality.ToString());
    /// <summary>
    /// Good maps to Online, Stale to Stale, and both Invalid and ConfigurationError to Fault; any
    /// other quality falls through to Disabled before being turned into a brush.
    /// </summary>
    public string QualityBrush => SystemIntegrationViewModel.HealthBrush(Snapshot.Quality switch
    {
        SystemPointQuality.Good => SupervisoryHealth.Online,
        SystemPointQuality.Stale => SupervisoryHealth.Stale,
        SystemPointQuality.Invalid or SystemPointQuality.ConfigurationError => SupervisoryHealth.Fault,
        _ => SupervisoryHealth.Disabled
    });
    public string Source => IntegrationDisplayText.Localize(SystemPointDisplayFormatter.Humanize(Snapshot.Source.ToString()));
    public string Writer => Snapshot.LastWriter;
    public bool IsManualOverride => Snapshot.IsManualOverride;
    public bool IsActiveAlarmOrFault => Snapshot.IsActiveAlarmOrFault;
}

public sealed class SupervisoryDeviceItem
{
    public required SupervisoryDeviceSnapshot Snapshot { get; init; }
    public string DisplayName => IntegrationDisplayText.Localize(Snapshot.DisplayName);
    /// <summary>
    /// UnitId is formatted with the invariant culture so its digits don't vary by locale, and a
    /// null id shows as an em dash; the model, separator and unit text are joined first and
    /// localized as one string.
    /// </summary>
    public string Detail => IntegrationDisplayText.Localize(Snapshot.Model + " · Unit " + (Snapshot.UnitId?.ToString(CultureInfo.InvariantCulture) ?? "—"));
    public string Health => IntegrationDisplayText.Localize(Snapshot.Health.ToString());
    public string HealthDetail => IntegrationDisplayText.Localize(Snapshot.HealthDetail);
    public string HealthBrush => SystemIntegrationViewModel.HealthBrush(Snapshot.Health);
    /// <summary>
    /// Builds a new array of new wrappers on every read, so item instances are not stable between
    /// reads of this property.
    /// </summary>
    public IReadOnlyList<SupervisoryPointItem> Points => Snapshot.Points.Select(item => new SupervisoryPointItem { Snapshot = item }).ToArray();
}

public sealed class SupervisoryConnectionItem
{
    public required SupervisoryConnectionSnapshot Snapshot { get; init; }
    public string DisplayName => IntegrationDisplayText.Localize(Snapshot.DisplayName);
    /// <summary>
    /// The transport name is joined to a fixed suffix before localization, so the lookup sees the
    /// whole phrase.
    /// </summary>
    public string Boundary => IntegrationDisplayText.Localize(Snapshot.Transport + " connection boundary");
    public string Health => IntegrationDisplayText.Localize(Snapshot.Health.ToString());
    public string HealthDetail => IntegrationDisplayText.Localize(Snapshot.HealthDetail);
    public string HealthBrush => SystemIntegrationViewModel.HealthBrush(Snapshot.Health);
    public IReadOnlyList<SupervisoryDeviceItem> Devices => Snapshot.Devices.Select(item => new SupervisoryDeviceItem { Snapshot = item }).ToArray();
}

public sealed class SupervisoryContributionItem
{
    public required SupervisoryContributionSnapshot Snapshot { get; init; }
    /// <summary>
    /// Left at the enum's default value when not set at initialization, and that value then governs
    /// how Demand and Contribution are formatted.
    /// </summary>
    public SystemPointDisplayUnitSystem UnitSystem { get; init; }
    public string Equipment => IntegrationDisplayText.Localize(Snapshot.Equipment);
    public string State => IntegrationDisplayText.Localize(Snapshot.State);
    public string Demand => SystemPointDisplayFormatter.FormatKnownEngineeringText(Snapshot.Demand, UnitSystem);
    public string Contribution => SystemPointDisplayFormatter.FormatKnownEngineeringText(Snapshot.Contribution, UnitSystem);
    public string HealthBrush => SystemIntegrationViewModel.HealthBrush(Snapshot.Health);
    /// <summary>
    /// Inactive contributions render at 55 percent opacity, so they stay visible but dimmed.
    /// </summary>
    public double ActivityOpacity => Snapshot.IsActive ? 1.0 : 0.55;
}

public sealed class SupervisoryDiagnosticItem
{
    public required SupervisoryDiagnosticSnapshot Snapshot { get; init; }
    public string Code => Snapshot.Code;
    public string Source => IntegrationDisplayText.Localize(Snapshot.Source);
    public string Message => IntegrationDisplayText.Localize(Snapshot.Message);
    /// <summary>
    /// The UTC timestamp is shifted to local time and shown to whole seconds.
    /// </summary>
    public string Timestamp => Snapshot.TimestampUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
    /// <summary>
    /// Critical is red and Warning is orange; every other severity falls through to blue.
    /// </summary>
    public string SeverityBrush => Snapshot.Severity switch
    {
        SupervisoryDiagnosticSeverity.Critical => "#C62828",
        SupervisoryDiagnosticSeverity.Warning => "#ED6C02",
        _ => "#1565C0"
    };
}

public sealed class SupervisorySearchResultItem
{
    public required SupervisorySearchEntry Entry { get; init; }
    public string Kind => IntegrationDisplayText.Localize(SystemPointDisplayFormatter.Humanize(Entry.Kind));
    public string DisplayName => IntegrationDisplayText.Localize(Entry.DisplayName);
    public string Path => Entry.Path;
}

public sealed partial class SystemPointExplorerItem : ObservableObject
{
    public required SystemPointDefinition Definition { get; init; }
    public string StableId => Definition.Id.Value;
    public string LocalPointId => Definition.LocalPointId;
    public string Category => Definition.Category.ToString();
    public string DataType => Definition.DataType.ToString();
    public string Access => Definition.Access.ToString();
    public string Description => Definition.Description ?? string.Empty;
    /// <summary>
    /// Set only inside Update, so it holds its default value until the first Update call.
    /// </summary>
    public SystemConnectionId ConnectionId { get; private set; }

    [ObservableProperty] private string _connectionName = string.Empty;
    [ObservableProperty] private string _deviceName = string.Empty;
    [ObservableProperty] private string _displayName = string.Empty;
    [ObservableProperty] private string _path = string.Empty;
    /// <summary>
    /// These initial values are what the view shows before Update has run.
    /// </summary>
    [ObservableProperty] private string _displayValue = "—";
    [ObservableProperty] private string _displayUnit = string.Empty;
    [ObservableProperty] private string _quality = string.Empty;
    [ObservableProperty] private string _qualityBrush = "#9E9E9E";
    [ObservableProperty] private string _source = string.Empty;
    [ObservableProperty] private string _updatedAt = string.Empty;
    [ObservableProperty] private bool _isManualOverride;
    [ObservableProperty] private SystemPointAdvancedDetails _advanced = new();

    public void Update(
        SystemPointSnapshotEntry entry,
        SystemConnectionDefinition connection,
        SystemDeviceDefinition device,
        SystemPointDisplayUnitSystem unitSystem,
        SystemPointRegistry registry)
    {
        ConnectionName = connection.DisplayName;
        ConnectionId = connection.Id;
        DeviceName = device.DisplayName;
        DisplayName = SystemPointDisplayFormatter.GetEngineeringDisplayName(entry.Definition);
        // Must follow the two assignments above, because it reads the freshly set DeviceName and
        // DisplayName; for example, device "AHU-1" and name "Supply Temp" give "AHU-1 / Supply
        // Temp".
        Path = $"{DeviceName} / {DisplayName}";

        // Format returns a pair, with Item1 holding the value text and Item2 the unit text in the
        // chosen unit system.
        var formattedValue = SystemPointDisplayFormatter.Format(entry.Definition, entry.State.Value, unitSystem);
        DisplayValue = formattedValue.Item1;
        DisplayUnit = formattedValue.Item2;
        Quality = entry.State.Quality.ToString();
        QualityBrush = SystemPointDisplayFormatter.GetQualityBrush(entry.State.Quality);
        Source = SystemPointDisplayFormatter.Humanize(entry.State.Source.ToString());
        // Derived from the value source rather than stored separately, so it switches off as soon
        // as the source is no longer ManualOverride.
        IsManualOverride = entry.State.Source == SystemPointValueSource.ManualOverride;
        // Shown to the millisecond, finer than diagnostic timestamps, in the current culture's
        // local time.
        UpdatedAt = entry.State.TimestampUtc.ToLocalTime().ToString("HH:mm:ss.fff", CultureInfo.CurrentCulture);
        // A new details object replaces the old one on each update, which raises a change
        // notification for Advanced.
        Advanced = SystemPointDisplayFormatter.CreateAdvancedDetails(entry, registry);
    }
}
