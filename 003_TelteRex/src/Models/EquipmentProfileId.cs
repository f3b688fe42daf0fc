/*
 * Defines a string-backed equipment profile identifier and records describing profile references
 * and point-role contracts for JSON exchange. The identifier carries its own converter attribute,
 * so it serializes through EquipmentProfileIdJsonConverter wherever it appears, including inside
 * the reference record. Equality and hashing compare the wrapped string ordinally, so IDs that
 * differ only in case are distinct.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

[JsonConverter(typeof(EquipmentProfileIdJsonConverter))]
public readonly struct EquipmentProfileId : IEquatable<EquipmentProfileId>
{
    public EquipmentProfileId(string value)
    {
        // Stores whatever StableIdentity.Validate returns for the input, not the raw argument.
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;

    public bool Equals(EquipmentProfileId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is EquipmentProfileId o && Equals(o);
    /// <summary>
    /// A default(EquipmentProfileId) bypasses the constructor and holds a null Value; the null
    /// check makes it hash to 0, and two defaults compare equal.
    /// </summary>
    public override int GetHashCode() => Value?.GetHashCode(StringComparison.Ordinal) ?? 0;
    public static bool operator ==(EquipmentProfileId left, EquipmentProfileId right) => left.Equals(right);
    public static bool operator !=(EquipmentProfileId left, EquipmentProfileId right) => !left.Equals(right);

}

public sealed record EquipmentProfileReference(
    [property: JsonPropertyName("id")] EquipmentProfileId Id,
    [property: JsonPropertyName("revision")] int Revision)
{
    /// <summary>
    /// For example, Id pump-a with Revision 3 formats as "pump-a r3".
    /// </summary>
    public override string ToString() => $"{Id} r{Revision}";
}

public sealed record EquipmentNativeRegisterMetadata(
    [property: JsonPropertyName("table")] RawModbusTable Table,
    [property: JsonPropertyName("address")] int Address,
    [property: JsonPropertyName("encoding")] string Encoding,
    [property: JsonPropertyName("bitIndex")] int? BitIndex = null);

public sealed record EquipmentPointRoleContract(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("category")] SystemPointCategory Category,
    [property: JsonPropertyName("dataType")] SystemPointDataType DataType,
    [property: JsonPropertyName("engineeringUnit")] EngineeringUnitDefinition EngineeringUnit,
    [property: JsonPropertyName("access")] SystemPointAccess Access,
    [property: JsonPropertyName("nativeRegister")] EquipmentNativeRegisterMetadata? NativeRegister = null,
    [property: JsonPropertyName("description")] string? Description = null);
