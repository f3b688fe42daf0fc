/*
 * Channel, endpoint and map-profile ids each wrap one string, passed through
 * StableIdentity.Validate when constructed, and Value keeps what that call returns. The converter
 * writes EquipmentProfileId as a bare JSON string and reads it back through its constructor.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public readonly record struct ProtocolChannelId :
    System.IEquatable<ProtocolChannelId>
{
    public ProtocolChannelId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    /// <summary>
    /// default(ProtocolChannelId) skips the constructor, so Value is null and ToString returns
    /// null.
    /// </summary>
    public string Value { get; }

    public override string ToString() => Value;
}

public readonly record struct ProtocolEndpointId :
    System.IEquatable<ProtocolEndpointId>
{
    public ProtocolEndpointId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;
}

public readonly record struct ProtocolMapProfileId :
    System.IEquatable<ProtocolMapProfileId>
{
    public ProtocolMapProfileId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;
}

/// <summary>
/// Writes an EquipmentProfileId as its plain string value and reads it back through the validating
/// constructor, so an invalid id in a file fails the read.
/// </summary>
public sealed class EquipmentProfileIdJsonConverter : JsonConverter<EquipmentProfileId>
{
    public override EquipmentProfileId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        try
        {
            // A JSON null becomes an empty string, so it still goes through the constructor.
            return new EquipmentProfileId(reader.GetString() ?? string.Empty);
        }
        catch (ArgumentException exception)
        {
            // The serializer reports a JsonException as a malformed document; the original
            // exception is kept as the inner exception.
            throw new JsonException(exception.Message, exception);
        }
    }

    public override void Write(Utf8JsonWriter writer, EquipmentProfileId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.Value);
}
