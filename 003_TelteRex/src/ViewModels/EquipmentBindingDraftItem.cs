/*
 * Holds an editable, change-notifying copy of one equipment binding definition. FromDefinition
 * copies every field and turns a null description into an empty string for editing. ToDefinition
 * trims the three identifiers and the description, and saves a blank description as null. A blank
 * description therefore shows as empty text in the editor and is stored as null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class EquipmentBindingDraftItem : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _signalId = string.Empty;

    [ObservableProperty]
    private string _equipmentPointId = string.Empty;

    [ObservableProperty]
    private EquipmentBindingDirection _direction = EquipmentBindingDirection.FromSystem;

    [ObservableProperty]
    private double _scale = 1;

    [ObservableProperty]
    private double _offset;

    [ObservableProperty]
    private int _priority;

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _description = string.Empty;

    /// <summary>
    /// 从持久化定义构建编辑状态。
    /// </summary>
    public static EquipmentBindingDraftItem FromDefinition(ProjectEquipmentBindingDefinition definition)
    {
        // Values are copied without trimming, so any whitespace stored in the definition shows in
        // the editor as it was saved.
        return new EquipmentBindingDraftItem
        {
            Id = definition.Id,
            SignalId = definition.SignalId,
            EquipmentPointId = definition.EquipmentPointId,
            Direction = definition.Direction,
            Scale = definition.Scale,
            Offset = definition.Offset,
            Priority = definition.Priority,
            Enabled = definition.Enabled,
            Description = definition.Description ?? string.Empty
        };
    }

    /// <summary>
    /// 从编辑状态生成持久化定义。
    /// </summary>
    public ProjectEquipmentBindingDefinition ToDefinition()
    {
        // Trimming happens only here, on save, while the editable properties keep whatever
        // whitespace the user typed. For example, a description of "   " is saved as null.
        return new ProjectEquipmentBindingDefinition
        {
            Id = Id.Trim(),
            SignalId = SignalId.Trim(),
            EquipmentPointId = EquipmentPointId.Trim(),
            Direction = Direction,
            Scale = Scale,
            Offset = Offset,
            Priority = Priority,
            Enabled = Enabled,
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim()
        };
    }
}
