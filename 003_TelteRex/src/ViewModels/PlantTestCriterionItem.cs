/*
 * Wraps a plant test criterion definition as an editable copy that raises change notifications.
 * The constructor copies every field from the source model, edits go through the generated
 * properties, and ToModel builds a new definition from the current values. Temperature-kind
 * tolerances are held in kelvin and shown in the chosen unit system through ToleranceDisplay. The
 * partial change hooks and SetUnitSystem therefore raise notifications for the derived localized
 * and display properties whenever their inputs change.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public partial class PlantTestCriterionItem : ObservableObject
{
    /// <summary>
    /// Used only to convert the tolerance for display; changing it through SetUnitSystem tells
    /// bound views to refresh.
    /// </summary>
    private SystemPointDisplayUnitSystem _unitSystem;

    [ObservableProperty]
    private string _id;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private PlantTestCriterionKind _kind;

    [ObservableProperty]
    private PlantTestCriterionSeverity _severity;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private string _signalId;

    [ObservableProperty]
    private bool _requireGoodQuality;

    [ObservableProperty]
    private double? _minimum;

    [ObservableProperty]
    private double? _maximum;

    [ObservableProperty]
    private double? _tolerance;

    [ObservableProperty]
    private double _requiredPassPercent;

    [ObservableProperty]
    private double _settlingSeconds;

    [ObservableProperty]
    private double _minimumLoadPercent;

    /// <summary>
    /// Phase identifiers are edited as one comma-separated string rather than as a list.
    /// </summary>
    [ObservableProperty]
    private string _phaseIds;

    public PlantTestCriterionItem(PlantTestCriterionDefinition source,
        SystemPointDisplayUnitSystem unitSystem = SystemPointDisplayUnitSystem.Engineering)
    {
        _unitSystem = unitSystem;
        _id = source.Id;
        _name = source.Name;
        _kind = source.Kind;
        _severity = source.Severity;
        _enabled = source.Enabled;
        _signalId = source.SignalId;
        _requireGoodQuality = source.RequireGoodQuality;
        _minimum = source.Minimum;
        _maximum = source.Maximum;
        _tolerance = source.Tolerance;
        _requiredPassPercent = source.RequiredPassPercent;
        _settlingSeconds = source.SettlingSeconds;
        _minimumLoadPercent = source.MinimumLoadPercent;
        // Joined with a comma and a space, so a source list of A and B becomes "A, B"; an empty
        // list gives an empty string.
        _phaseIds = string.Join(", ", source.PhaseIds);
    }

    public string LocalizedName => IntegrationDisplayText.Localize(Name);

    public string LocalizedKind => IntegrationDisplayText.Localize(Kind.ToString());

    public string LocalizedSeverity => IntegrationDisplayText.Localize(Severity.ToString());

    /// <summary>
    /// Reads and writes the kelvin Tolerance in the current unit system for temperature kinds only;
    /// other kinds and a null tolerance pass through unchanged.
    /// </summary>
    public double? ToleranceDisplay
    {
        get => IsTemperatureTolerance(Kind) && Tolerance.HasValue
            ? SystemPointDisplayFormatter.TemperatureDifferenceFromKelvin(Tolerance.Value, _unitSystem)
            : Tolerance;
        set => Tolerance = IsTemperatureTolerance(Kind) && value.HasValue
            ? SystemPointDisplayFormatter.TemperatureDifferenceToKelvin(value.Value, _unitSystem)
            : value;
    }

    partial void OnNameChanged(string value) => OnPropertyChanged(nameof(LocalizedName));

    /// <summary>
    /// A kind change can move the criterion into or out of the temperature group, so the displayed
    /// tolerance must be re-read as well as the localized kind.
    /// </summary>
    partial void OnKindChanged(PlantTestCriterionKind value)
    {
        OnPropertyChanged(nameof(LocalizedKind));
        OnPropertyChanged(nameof(ToleranceDisplay));
    }

    partial void OnSeverityChanged(PlantTestCriterionSeverity value) => OnPropertyChanged(nameof(LocalizedSeverity));

    partial void OnToleranceChanged(double? value) => OnPropertyChanged(nameof(ToleranceDisplay));

    /// <summary>
    /// Skips the notification when the unit system is unchanged; the stored Tolerance is never
    /// touched, only the way it is shown.
    /// </summary>
    public void SetUnitSystem(SystemPointDisplayUnitSystem unitSystem)
    {
        if (_unitSystem == unitSystem) return;

        _unitSystem = unitSystem;
        OnPropertyChanged(nameof(ToleranceDisplay));
    }

    /// <summary>
    /// Trims the identifier, name and signal text and splits the phase string on commas, dropping
    /// blanks, so "A, ,B " yields the list A, B.
    /// </summary>
    public PlantTestCriterionDefinition ToModel() => new()
    {
        Id = Id.Trim(),
        Name = Name.Trim(),
        Kind = Kind,
        Severity = Severity,
        Enabled = Enabled,
        SignalId = SignalId.Trim(),
        RequireGoodQuality = RequireGoodQuality,
        Minimum = Minimum,
        Maximum = Maximum,
        Tolerance = Tolerance,
        RequiredPassPercent = RequiredPassPercent,
        SettlingSeconds = SettlingSeconds,
        MinimumLoadPercent = MinimumLoadPercent,
        PhaseIds = PhaseIds.Split(',', System.StringSplitOptions.TrimEntries
                   | System.StringSplitOptions.RemoveEmptyEntries).ToList()
    };

    /// <summary>
    /// Kinds whose tolerance is a temperature difference stored in kelvin and converted for
    /// display.
    /// </summary>
    private static bool IsTemperatureTolerance(PlantTestCriterionKind kind) =>
        kind is PlantTestCriterionKind.EwtSetpointTracking
            or PlantTestCriterionKind.LeavingTemperatureWithinBand
            or PlantTestCriterionKind.CondenserDeltaWithinBand
            or PlantTestCriterionKind.BuildingSupplyTemperatureWithinBand;
}
