/*
 * Holds one editable protocol map entry as observable properties and copies it to and from
 * ProjectProtocolMapEntryDefinition. Change hooks keep the fields consistent. Signal id, signal
 * role and equipment point role exclude one another and select the Target source, while other
 * sources clear them and reset flow and access. Flow decides access, and a coil table forces
 * boolean encoding. The generated setters call these hooks only when a value changes, so hooks
 * cascade, and the assignment order decides which values survive.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class ProtocolMapEntryDraftItem : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _signalId = string.Empty;

    [ObservableProperty]
    private string _signalRole = string.Empty;

    [ObservableProperty]
    private string _equipmentPointRole = string.Empty;

    [ObservableProperty]
    private ProtocolMapEntryValueSource _valueSource;

    [ObservableProperty]
    private double? _constantValue;

    [ObservableProperty]
    private ProtocolProjectionFlow _flow;

    [ObservableProperty]
    private RawModbusTable _table;

    [ObservableProperty]
    private int _registerOffset;

    [ObservableProperty]
    private RawRegisterValueType _valueType;

    [ObservableProperty]
    private RawByteOrder _byteOrder;

    [ObservableProperty]
    private RawWordOrder _wordOrder;

    [ObservableProperty]
    private RawCodecKind _codecKind = RawCodecKind.Linear;

    [ObservableProperty]
    private double _scale = 1.0;

    [ObservableProperty]
    private double _offset;

    [ObservableProperty]
    private double _precision = 0.01;

    [ObservableProperty]
    private string _unitId = "unitless";

    [ObservableProperty]
    private string _unitSymbol = string.Empty;

    [ObservableProperty]
    private string _dimension = "None";

    [ObservableProperty]
    private ProtocolProjectionAccess _access;

    [ObservableProperty]
    private int _priority;

    [ObservableProperty]
    private bool _enabled = true;

    [ObservableProperty]
    private string _description = string.Empty;

    /// <summary>
    /// The initializer goes through the property setters, so hooks fire while loading and later
    /// assignments overwrite what earlier hooks set. For example, a Coil table forces Unsigned16
    /// and boolean units, but ValueType, CodecKind, Scale and the unit fields are assigned
    /// afterwards from the definition. Access also comes after Flow, so the stored values win. Keep
    /// this order when adding properties.
    /// </summary>
    public static ProtocolMapEntryDraftItem FromDefinition(ProjectProtocolMapEntryDefinition definition) =>
        new()
        {
            Id = definition.Id,
            SignalId = definition.SignalId,
            SignalRole = definition.SignalRole,
            EquipmentPointRole = definition.EquipmentPointRole,
            ValueSource = definition.ValueSource,
            ConstantValue = definition.ConstantValue,
            Flow = definition.Flow,
            Table = definition.Table,
            RegisterOffset = definition.RegisterOffset,
            ValueType = definition.ValueType,
            ByteOrder = definition.ByteOrder,
            WordOrder = definition.WordOrder,
            CodecKind = definition.CodecKind,
            Scale = definition.Scale,
            Offset = definition.Offset,
            Precision = definition.Precision,
            UnitId = definition.UnitId,
            UnitSymbol = definition.UnitSymbol,
            Dimension = definition.Dimension,
            Access = definition.Access,
            Priority = definition.Priority,
            Enabled = definition.Enabled,
            Description = definition.Description ?? string.Empty
        };

    /// <summary>
    /// Null strings become empty and are trimmed. A blank Description is saved as null, the reverse
    /// of FromDefinition turning null into empty. Nothing is validated here.
    /// </summary>
    public ProjectProtocolMapEntryDefinition ToDefinition() =>
        new()
        {
            Id = (Id ?? string.Empty).Trim(),
            SignalId = (SignalId ?? string.Empty).Trim(),
            SignalRole = (SignalRole ?? string.Empty).Trim(),
            EquipmentPointRole = (EquipmentPointRole ?? string.Empty).Trim(),
            ValueSource = ValueSource,
            ConstantValue = ConstantValue,
            Flow = Flow,
            Table = Table,
            RegisterOffset = RegisterOffset,
            ValueType = ValueType,
            ByteOrder = ByteOrder,
            WordOrder = WordOrder,
            CodecKind = CodecKind,
            Scale = Scale,
            Offset = Offset,
            Precision = Precision,
            UnitId = (UnitId ?? string.Empty).Trim(),
            UnitSymbol = (UnitSymbol ?? string.Empty).Trim(),
            Dimension = (Dimension ?? string.Empty).Trim(),
            Access = Access,
            Priority = Priority,
            Enabled = Enabled,
            Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim()
        };

    partial void OnSignalIdChanged(string value)
    {
        // Only clearing SignalId falls back to RegisterOnly, and only when the source is Target
        // and neither role is set; OnValueSourceChanged then resets flow and access. Clearing a
        // role never changes the source.
        if (string.IsNullOrWhiteSpace(value))
        {
            if (ValueSource == ProtocolMapEntryValueSource.Target &&
                string.IsNullOrWhiteSpace(SignalRole) &&
                string.IsNullOrWhiteSpace(EquipmentPointRole))
                ValueSource = ProtocolMapEntryValueSource.RegisterOnly;
            return;
        }

        // Setting Target calls OnValueSourceChanged, which returns at once for Target and so keeps
        // the new id. Clearing the roles calls their hooks with empty values, which exit early, so
        // no loop occurs.
        if (ValueSource != ProtocolMapEntryValueSource.Target)
            ValueSource = ProtocolMapEntryValueSource.Target;
        if (!string.IsNullOrWhiteSpace(SignalRole))
            SignalRole = string.Empty;
        if (!string.IsNullOrWhiteSpace(EquipmentPointRole))
            EquipmentPointRole = string.Empty;
    }

    /// <summary>
    /// A role gets the same exclusivity as SignalId: it selects Target and clears the other two
    /// references.
    /// </summary>
    partial void OnSignalRoleChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        if (ValueSource != ProtocolMapEntryValueSource.Target)
            ValueSource = ProtocolMapEntryValueSource.Target;
        if (!string.IsNullOrWhiteSpace(SignalId))
            SignalId = string.Empty;
        if (!string.IsNullOrWhiteSpace(EquipmentPointRole))
            EquipmentPointRole = string.Empty;
    }

    partial void OnEquipmentPointRoleChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        if (ValueSource != ProtocolMapEntryValueSource.Target)
            ValueSource = ProtocolMapEntryValueSource.Target;
        if (!string.IsNullOrWhiteSpace(SignalId))
            SignalId = string.Empty;
        if (!string.IsNullOrWhiteSpace(SignalRole))
            SignalRole = string.Empty;
    }

    /// <summary>
    /// Any non-target source wipes all three target fields, so switching away and back to Target
    /// loses them. Flow and Access are reset to defaults: RegisterOnly gets Ingress and Write
    /// (write/readback storage), every other source gets Egress and Read.
    /// </summary>
    partial void OnValueSourceChanged(ProtocolMapEntryValueSource value)
    {
        if (value == ProtocolMapEntryValueSource.Target)
            return;
        // These assignments re-enter OnSignalIdChanged with an empty value. ValueSource already
        // holds the new non-target value, so that hook does nothing.
        SignalId = string.Empty;
        SignalRole = string.Empty;
        EquipmentPointRole = string.Empty;
        Flow = value == ProtocolMapEntryValueSource.RegisterOnly
            ? ProtocolProjectionFlow.Ingress : ProtocolProjectionFlow.Egress;
        // Access is set here because OnFlowChanged runs only when Flow actually changes. If Flow
        // already matched, the old Access would otherwise remain.
        Access = value == ProtocolMapEntryValueSource.RegisterOnly
            ? ProtocolProjectionAccess.Write : ProtocolProjectionAccess.Read;
        // Table is unchanged, so its generated hook would not run. Calling it directly reapplies
        // the coil defaults.
        if (value == ProtocolMapEntryValueSource.RegisterOnly && Table == RawModbusTable.Coil)
            OnTableChanged(Table);
        if (value == ProtocolMapEntryValueSource.EndpointUnitId)
            ConstantValue = null;
    }

    /// <summary>
    /// Ingress gives Write and any other flow gives Read, so an edited Access lasts only until Flow
    /// next changes.
    /// </summary>
    partial void OnFlowChanged(ProtocolProjectionFlow value) =>
        Access = value == ProtocolProjectionFlow.Ingress
            ? ProtocolProjectionAccess.Write : ProtocolProjectionAccess.Read;

    partial void OnTableChanged(RawModbusTable value)
    {
        if (value != RawModbusTable.Coil)
            return;
        // Choosing Coil sets the Boolean unit and a linear codec with scale 1, offset 0 and
        // precision 1. Switching away from Coil restores none of the previous values.
        ValueType = RawRegisterValueType.Unsigned16;
        UnitId = EngineeringUnits.Boolean.Id;
        UnitSymbol = EngineeringUnits.Boolean.Symbol;
        Dimension = EngineeringUnits.Boolean.Dimension;
        CodecKind = RawCodecKind.Linear;
        Scale = 1.0;
        Offset = 0;
        Precision = 1;
    }
}
