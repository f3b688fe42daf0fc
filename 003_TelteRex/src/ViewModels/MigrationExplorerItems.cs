/*
 * Wraps migration analysis results in read-only display rows, one type for compatibility-alias
 * entries and one for legacy-route entries. Each row exposes its entry's fields as strings and
 * maps the entry's state to a localized status label and a hex colour brush. Every property is
 * computed from the required Analysis on each read, so a row has no state of its own and changes
 * only when a new row is built.
 */
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Row for one compatibility-alias entry; Analysis has to be set in the object initializer because
/// it is required.
/// </summary>
public sealed class CompatibilityAliasMigrationItem
{
    public required CompatibilityAliasMigrationEntry Analysis { get; init; }

    public string LegacyPointId => Analysis.Alias.LegacyPointId.Value;
    public string SignalId => Analysis.Alias.SignalId.Value;
    public string Direction => Analysis.Alias.Direction.ToString();
    /// <summary>
    /// Each label is looked up by resource key with the English text as fallback; any state not
    /// listed reaches the default arm and reads "Unsupported".
    /// </summary>
    public string Status => Analysis.State switch
    {
        CompatibilityAliasMigrationState.Ready => Text("Integration_AliasStateReady", "Ready to add"),
        CompatibilityAliasMigrationState.Covered => Text("Integration_AliasStateCovered", "Covered"),
        CompatibilityAliasMigrationState.ReviewRequired => Text("Integration_AliasStateReview", "Review required"),
        CompatibilityAliasMigrationState.Conflict => Text("Integration_AliasStateConflict", "Conflict"),
        CompatibilityAliasMigrationState.Unavailable => Text("Integration_AliasStateUnavailable", "Unavailable"),
        _ => Text("Integration_AliasStateUnsupported", "Unsupported")
    };

    /// <summary>
    /// Conflict and Unavailable share the red brush, and any state not listed gets the grey one.
    /// </summary>
    public string StatusBrush => Analysis.State switch
    {
        CompatibilityAliasMigrationState.Ready => "#1565C0",
        CompatibilityAliasMigrationState.Covered => "#2E7D32",
        CompatibilityAliasMigrationState.ReviewRequired => "#ED6C02",
        CompatibilityAliasMigrationState.Conflict
            or CompatibilityAliasMigrationState.Unavailable => "#C62828",
        _ => "#607D8B"
    };

    public string Message => Analysis.Message;

    /// <summary>
    /// Passes the English text to the localization helper as the fallback for the key.
    /// </summary>
    private static string Text(string key, string fallback)
        => LocalizationResourceHelper.GetString(key, fallback);
}

/// <summary>
/// Row for one legacy-route entry; like the alias row, it derives every value from the required
/// Analysis.
/// </summary>
public sealed class LegacyRouteMigrationItem
{
    public required LegacyRouteMigrationEntry Analysis { get; init; }

    public string Kind => SystemPointDisplayFormatter.Humanize(Analysis.RouteKind.ToString());
    public string SourceId => Analysis.SourceId;
    public string LegacyTarget => Analysis.LegacyTarget;
    /// <summary>
    /// A null, empty or whitespace signal id shows an em dash instead of an empty cell.
    /// </summary>
    public string CanonicalSignal => string.IsNullOrWhiteSpace(Analysis.CanonicalSignalId)
        ? "—"
        : Analysis.CanonicalSignalId;
    /// <summary>
    /// A null suggested disposition shows the dash; otherwise the enum name is passed through
    /// Humanize.
    /// </summary>
    public string Disposition => Analysis.SuggestedDisposition is null
        ? "—"
        : SystemPointDisplayFormatter.Humanize(Analysis.SuggestedDisposition.Value.ToString());
    /// <summary>
    /// ReviewRequired has no arm of its own, so it and any other unlisted state reach the default,
    /// which reuses the alias resource key Integration_AliasStateReview.
    /// </summary>
    public string Status => Analysis.State switch
    {
        LegacyRouteMigrationState.Ready => Text("Integration_LegacyRouteStateReady", "Ready to convert"),
        LegacyRouteMigrationState.Converted => Text("Integration_LegacyRouteStateConverted", "Converted"),
        LegacyRouteMigrationState.Retained => Text("Integration_LegacyRouteStateRetained", "Reviewed retained"),
        LegacyRouteMigrationState.StaleReview => Text("Integration_LegacyRouteStateStale", "Review stale"),
        _ => Text("Integration_AliasStateReview", "Review required")
    };

    /// <summary>
    /// Only Converted, Retained, Ready and ReviewRequired are listed; every other state,
    /// StaleReview included, gets red.
    /// </summary>
    public string StatusBrush => Analysis.State switch
    {
        LegacyRouteMigrationState.Converted or LegacyRouteMigrationState.Retained => "#2E7D32",
        LegacyRouteMigrationState.Ready => "#1565C0",
        LegacyRouteMigrationState.ReviewRequired => "#ED6C02",
        _ => "#C62828"
    };

    public string Message => Analysis.Message;

    private static string Text(string key, string fallback)
        => LocalizationResourceHelper.GetString(key, fallback);
}
