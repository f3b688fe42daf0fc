/*
 * Wraps connection, device, object and point identities as value types whose equality compares the
 * stored string. Connection, device and object ids pass through StableIdentity.Validate, which
 * trims the input and admits only letters, digits, '.', '_' and '-'. SystemPointId's constructor
 * only rejects null or whitespace and keeps the text as given, while Create builds a point id from
 * a device id and a local id, both validated.
 */
namespace TelteRex.Models;

using System.Text.RegularExpressions;

public readonly record struct SystemConnectionId :
    System.IEquatable<SystemConnectionId>
{
    public SystemConnectionId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;
}

public readonly record struct SystemDeviceId :
    System.IEquatable<SystemDeviceId>
{
    public SystemDeviceId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;
}

public readonly record struct SystemPointId :
    System.IEquatable<SystemPointId>
{
    private const string Separator = "/points/";

    public SystemPointId(string value)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(value);

        Value = value;
    }

    public string Value { get; }

    public static SystemPointId Create(
        SystemDeviceId deviceId,
        string localPointId)
    {
        // A default SystemDeviceId skips its constructor and has a null Value, so validating again
        // here throws instead of composing an id from it.
        var owner = StableIdentity.Validate(deviceId.Value, nameof(deviceId));
        var localId = StableIdentity.Validate(localPointId, nameof(localPointId));

        // Neither part can contain '/', so the separator splits the result unambiguously, e.g.
        // device "pump-1" with local "temp" gives "pump-1/points/temp".
        return new SystemPointId($"{owner}{Separator}{localId}");
    }

    public override string ToString() => Value;
}

public readonly record struct SystemObjectId :
    System.IEquatable<SystemObjectId>
{
    public SystemObjectId(string value)
    {
        Value = StableIdentity.Validate(value, nameof(value));
    }

    public string Value { get; }

    public override string ToString() => Value;
}

internal static partial class StableIdentity
{
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidIdRegex();

    public static string Validate(string value, string parameterName)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);

        // The trimmed text is both checked and returned, so " a " and "a" yield equal ids.
        var normalized = value.Trim();
        if (!ValidIdRegex().IsMatch(normalized))
        {
            throw new System.ArgumentException(
                "Stable identities may contain only letters, numbers, '.', '_' and '-', and must start with a letter or number.",
                parameterName);
        }

        return normalized;
    }
}
