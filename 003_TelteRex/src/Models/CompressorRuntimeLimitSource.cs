/*
 * Holds one limit found in runtime configuration, deriving a lookup key from compressor type,
 * alert id and alarm flag, and a display string from source kind, value and path.
 */
namespace TelteRex.Models;

/// <summary>
/// Represents a live alert, fault, or derived limit discovered from runtime configuration.
/// </summary>
public sealed record CompressorRuntimeLimitSource(
    string CompressorType,
    string AlertId,
    bool IsAlarmLimit,
    double Value,
    CompressorRuntimeLimitSourceKind SourceKind,
    string? SourcePath = null,
    string? Description = null,
    DateTime? UpdatedAtUtc = null)
{
    public string Key
    {
        get { return CreateKey(CompressorType, AlertId, IsAlarmLimit); }
    }

    public string DisplayText
    {
        get
        {
            // A blank or whitespace-only path is left out rather than shown as empty parentheses.
            if (!string.IsNullOrWhiteSpace(SourcePath))
            {
                return $"{SourceKind}: {Value:F2} ({SourcePath})";
            }

            return $"{SourceKind}: {Value:F2}";
        }
    }

    /// <summary>
    /// For example, type "A", alert "X" and true give "A|X|True"; value and source kind are not
    /// part of the key.
    /// </summary>
    public static string CreateKey(string compressorType, string alertId, bool isAlarmLimit)
    {
        return $"{compressorType}|{alertId}|{isAlarmLimit}";
    }
}
