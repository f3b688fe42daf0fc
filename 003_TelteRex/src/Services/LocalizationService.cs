/*
 * Switches the WPF application's UI strings and thread culture among five fixed languages. The
 * constructor builds the language list and two lookup tables keyed case-insensitively by language
 * code: one maps to a XAML string-resource URI, the other to a culture name. ApplyLanguage(string)
 * turns a code into an option and passes it to ApplyLanguage(LanguageOption). That method swaps
 * the merged strings dictionary in Application.Current.Resources, sets the culture, raises
 * LanguageChanged and then refreshes IntegrationLanguageRevision. No strings dictionary is merged
 * until ApplyLanguage is first called.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using TelteRex.Helpers;
using TelteRex.Models;

namespace TelteRex.Services;

public class LocalizationService : ILocalizationService
{
    private readonly Dictionary<string, Uri> _resourceMap;
    private readonly Dictionary<string, string> _cultureMap;
    private ResourceDictionary? _currentResourceDictionary;

    public LocalizationService()
    {
        Languages = new List<LanguageOption>
        {
            new LanguageOption { Code = "EN", EnglishName = "English", NativeName = "English" },
            new LanguageOption { Code = "FR", EnglishName = "French", NativeName = "Français" },
            new LanguageOption { Code = "DE", EnglishName = "German", NativeName = "Deutsch" },
            new LanguageOption { Code = "ES", EnglishName = "Spanish", NativeName = "Español" },
            new LanguageOption { Code = "ZH", EnglishName = "Chinese", NativeName = "中文" }
        };

        // Languages[0] is English, so English is both the fallback for unknown codes and the
        // starting CurrentLanguage.
        DefaultLanguage = Languages[0];
        CurrentLanguage = DefaultLanguage;

        // Each entry resolves to a relative pack path; for example "FR" gives
        // "/TelteRex;component/Resources/Strings.fr.xaml".
        _resourceMap = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase)
        {
            ["EN"] = BuildResourceUri("en"),
            ["FR"] = BuildResourceUri("fr"),
            ["DE"] = BuildResourceUri("de"),
            ["ES"] = BuildResourceUri("es"),
            ["ZH"] = BuildResourceUri("zh")
        };

        _cultureMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EN"] = "en-US",
            ["FR"] = "fr-FR",
            ["DE"] = "de-DE",
            ["ES"] = "es-ES",
            ["ZH"] = "zh-CN"
        };
    }

    public IReadOnlyList<LanguageOption> Languages { get; }

    public LanguageOption DefaultLanguage { get; }

    public LanguageOption CurrentLanguage { get; private set; }

    public event EventHandler? LanguageChanged;

    public void ApplyLanguage(string code)
    {
        // A code with no matching option, such as "xx" or null, falls back to English rather than
        // throwing.
        var language = Languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
                       ?? DefaultLanguage;

        ApplyLanguage(language);
    }

    public void ApplyLanguage(LanguageOption language)
    {
        if (language == null)
        {
            language = DefaultLanguage;
        }

        // Skips the work only when the language is unchanged and its dictionary is still merged,
        // so a dictionary removed elsewhere is reloaded.
        if (string.Equals(CurrentLanguage.Code, language.Code, StringComparison.OrdinalIgnoreCase) &&
            _currentResourceDictionary != null &&
            System.Windows.Application.Current.Resources.MergedDictionaries.Contains(_currentResourceDictionary))
        {
            return;
        }

        // Handles an option passed in directly whose Code is not in the map; such a caller gets
        // English strings while CurrentLanguage still takes the passed option.
        if (!_resourceMap.TryGetValue(language.Code, out var resourceUri))
        {
            resourceUri = _resourceMap[DefaultLanguage.Code];
        }

        var newDictionary = new ResourceDictionary
        {
            Source = resourceUri
        };

        var mergedDictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;

        // The ToArray snapshot lets the loop remove items without changing the collection it
        // enumerates. Every dictionary whose source contains "Resources/Strings." is removed,
        // including ones merged elsewhere, so only one string set stays loaded.
        foreach (var dictionary in mergedDictionaries
                     .Where(d => d.Source?.OriginalString.Contains("Resources/Strings.", StringComparison.OrdinalIgnoreCase) == true)
                     .ToArray())
        {
            mergedDictionaries.Remove(dictionary);
        }

        // Adding the new dictionary last gives its keys precedence over earlier merged
        // dictionaries with the same keys.
        mergedDictionaries.Add(newDictionary);
        _currentResourceDictionary = newDictionary;

        CurrentLanguage = language;

        var culture = new CultureInfo(_cultureMap.TryGetValue(language.Code, out var mapped)
            ? mapped
            : _cultureMap[DefaultLanguage.Code]);
        // Only the calling thread's culture changes; other threads keep their own culture.
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;

        // Raised after resources and culture are both in place, so handlers read the new strings
        // and formatting.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        IntegrationLanguageRevision.Instance.Refresh();
    }

    private static Uri BuildResourceUri(string code) =>
        new($"/TelteRex;component/Resources/Strings.{code.ToLowerInvariant()}.xaml", UriKind.Relative);
}
