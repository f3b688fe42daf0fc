/*
 * Holds one fan bank's editable settings as a bindable item; the toolkit generates notifying
 * properties from the private fields, and the summary text is derived from the equipment ID text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class PlantFanBankConfigurationItem : ObservableObject
{
    public required int Number { get; init; }

    /// <summary>
    /// Derived from Number alone, so Number 3 gives "fan-bank-3".
    /// </summary>
    public string StableId => $"fan-bank-{Number}";

    /// <summary>
    /// Whitespace-only ID text counts as empty and yields the abstract-aggregate message.
    /// </summary>
    public string MembershipSummary =>
        !string.IsNullOrWhiteSpace(EquipmentDeviceIdsText)
            ? "Native equipment: " + EquipmentDeviceIdsText
            : "Abstract aggregate; attach native fan devices later.";

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private int _circuitNumber = 1;

    [ObservableProperty]
    private int _fanCount = 1;

    [ObservableProperty]
    private string _speedReferencePointId = string.Empty;

    [ObservableProperty]
    private double _responseSeconds = 5.0;

    [ObservableProperty]
    private double _ratedBankPowerKw;

    [ObservableProperty]
    private string _equipmentDeviceIdsText = string.Empty;

    /// <summary>
    /// MembershipSummary has no field of its own, so it must be re-announced here or bound views
    /// would show stale summary text.
    /// </summary>
    partial void OnEquipmentDeviceIdsTextChanged(string value)
    {
        OnPropertyChanged(nameof(MembershipSummary));
    }
}
