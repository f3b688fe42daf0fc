/*
 * Describes a selectable language and derives display text from its code and names.
 */
namespace TelteRex.Models;

public class LanguageOption
{
    public string Code { get; init; } = string.Empty;
    public string EnglishName { get; init; } = string.Empty;
    public string NativeName { get; init; } = string.Empty;

    /// <summary>
    /// For example, "de" with "German" gives "de - German", and a blank English name gives "de".
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(EnglishName) ? Code : $"{Code} - {EnglishName}";

    /// <summary>
    /// True only when a native name exists and differs from the English name, ignoring case.
    /// </summary>
    public bool HasNativeName =>
        !string.IsNullOrWhiteSpace(NativeName)
        && !string.Equals(NativeName, EnglishName, StringComparison.OrdinalIgnoreCase);
}
