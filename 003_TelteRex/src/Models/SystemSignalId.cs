/*
 * Validates signal identities as slash-separated paths that start with "system" and have at least
 * three segments.
 */
namespace TelteRex.Models;

using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Stable identity for a System Signal.
/// </summary>
public readonly record struct SystemSignalId :
    System.IEquatable<SystemSignalId>
{
    public SystemSignalId(string value)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Empty segments are dropped and each segment is trimmed, so " system//a / b/ " becomes
        // "system/a/b" at the join below.
        var segments = value.Trim().Split(
            '/',
            System.StringSplitOptions.RemoveEmptyEntries |
            System.StringSplitOptions.TrimEntries);
        // Each segment, "system" included, must match the lowercase pattern, so "System/a/b" or
        // "system/A/b" throws.
        if (segments.Length < 3
            || !string.Equals(
                segments[0],
                "system",
                System.StringComparison.Ordinal)
            || segments.Any(segment => !SegmentRegex.IsMatch(segment)))
        {
            throw new System.ArgumentException(
                "System Signal identities must start with 'system/' and contain at least three lowercase path segments using letters, numbers, '.' or '-'.",
                nameof(value));
        }

        Value = string.Join('/', segments);
    }

    /// <summary>Normalized stable Signal identity.</summary>
    public string Value { get; }

    /// <inheritdoc/>
    public override string ToString() => Value;

    private static readonly Regex SegmentRegex = new(
        "^[a-z0-9][a-z0-9.-]*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
