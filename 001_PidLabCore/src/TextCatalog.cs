/*
 * Loads the translation table once from an embedded JSON resource, keyed first by text key and
 * then by language, and resolves texts with an English fallback.
 */
using System.Text.Json;
namespace PidLab.Core;

public static class TextCatalog
{
    private static readonly Dictionary<string, Dictionary<string, string>> Strings = Load();
    public static IReadOnlyDictionary<string, Dictionary<string, string>> Entries => Strings;

    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        // A missing resource makes the type's static initialization fail.
        using var stream = typeof(TextCatalog).Assembly.GetManifestResourceStream("PidLab.Localization.catalog.json")
            ?? throw new InvalidOperationException("Missing embedded language catalog.");
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }

    public static string Get(string key, string language)
    {
        // Unknown keys throw instead of showing a placeholder, and a key with no entry for the
        // language uses en.
        if (!Strings.TryGetValue(key, out var values)) throw new ArgumentException("Missing translation: " + key);
        return values.TryGetValue(language, out var text) ? text : values["en"];
    }
}
