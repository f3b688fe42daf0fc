using System;
using System.Globalization;
using System.Windows;

namespace TelteRex.Helpers;

/// <summary>
/// Resolves localized resources from the application's active dictionary stack.
/// Missing or blank values retain the supplied fallback.
/// </summary>
internal static class LocalizationResourceHelper
{
    /// <summary>Returns a non-blank string resource or the supplied fallback.</summary>
    public static string GetString(string key, string fallback)
    {
        // TryFindResource walks the merged dictionaries, so a language dictionary added later wins
        // over earlier ones; a non-string resource also falls back.
        var value = Application.Current?.TryFindResource(key) as string;
        return !string.IsNullOrWhiteSpace(value) ? value : fallback;
    }

    /// <summary>
    /// Formats a localized string resource using the current culture. A malformed localized
    /// resource is tolerated by formatting the invariant fallback instead.
    /// </summary>
    public static string Format(
        string key,
        string fallbackFormat,
        params object[] args)
    {
        var format = GetString(key, fallbackFormat);

        try
        {
            // A translation with a bad placeholder, such as "{2}" when only two arguments are
            // passed, throws here.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // The fallback format is assumed valid; a FormatException from it propagates to the
            // caller.
            return string.Format(CultureInfo.CurrentCulture, fallbackFormat, args);
        }
    }
}
