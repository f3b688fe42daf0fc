using System.Collections;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TelteRex.Services;

namespace Tests.Views;

/// <summary>
/// WPF does not run here, so the resources are checked without it: the URIs the services load
/// against the BAML entries the build embeds, and the language dictionaries as XML.
/// </summary>
public class ResourceTests
{
    private static readonly Assembly TelteRex = typeof(LocalizationService).Assembly;
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    [Fact]
    public void EveryLanguageAndThemeUriNamesAnEmbeddedDictionary()
    {
        // The map ApplyLanguage merges from; ThemeService's URIs are constants, read from metadata
        // because loading ThemeService needs WPF's Color type.
        var languageUris = ((Dictionary<string, Uri>)typeof(LocalizationService)
            .GetField("_resourceMap", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(new LocalizationService())!).Values.Select(uri => uri.OriginalString);
        var uris = languageUris.Concat(ThemeServiceConstants("LightThemeUri", "DarkThemeUri")).ToArray();
        Assert.Equal(7, uris.Length);

        using var stream = TelteRex.GetManifestResourceStream("TelteRex.g.resources")!;
        using var reader = new ResourceReader(stream);
        var embedded = new HashSet<string>();
        foreach (DictionaryEntry entry in reader)
            embedded.Add((string)entry.Key);

        // A relative URI resolves against the application root, and "/TelteRex;component/" names
        // the same root in this assembly; the build stores each page as lower-case BAML.
        foreach (var uri in uris)
        {
            var part = uri.Replace("/TelteRex;component/", "").TrimStart('/');
            Assert.Contains(Path.ChangeExtension(part, ".baml").ToLowerInvariant(), embedded);
        }
    }

    [Fact]
    public void EveryLanguageHoldsTheEnglishKeysWithTheSamePlaceholders()
    {
        var resources = SourceDirectory("Resources");
        var english = Strings(Path.Combine(resources, "Strings.en.xaml"));
        Assert.Contains("License_Header", english.Keys);
        Assert.Contains("Portable_UnsavedBehavior", english.Keys);
        foreach (var code in new[] { "fr", "de", "es", "zh" })
        {
            var language = Strings(Path.Combine(resources, $"Strings.{code}.xaml"));
            Assert.Equal(english.Keys.Order(), language.Keys.Order());
            foreach (var (key, text) in english)
            {
                Assert.False(string.IsNullOrWhiteSpace(language[key]), $"{code}: {key} is blank");
                Assert.True(Placeholders(text).SetEquals(Placeholders(language[key])),
                    $"{code}: {key} has other format placeholders than English");
            }
        }

        // The theme swap replaces one dictionary with the other, so both hold the same keys.
        var styles = SourceDirectory("Styles");
        Assert.Equal(Keys(Path.Combine(styles, "Windows11Theme.xaml")),
            Keys(Path.Combine(styles, "Windows11DarkTheme.xaml")));
    }

    private static Dictionary<string, string> Strings(string path) =>
        XDocument.Load(path).Root!.Elements()
            .ToDictionary(element => (string)element.Attribute(Xaml + "Key")!, element => element.Value);

    private static IEnumerable<string> Keys(string path) =>
        XDocument.Load(path).Root!.Elements().Select(element => (string)element.Attribute(Xaml + "Key")!).Order();

    private static HashSet<string> Placeholders(string text) =>
        Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{\d+[^}]*\}").Select(match => match.Value).ToHashSet();

    private static List<string> ThemeServiceConstants(params string[] names)
    {
        using var pe = new PEReader(File.OpenRead(TelteRex.Location));
        var metadata = pe.GetMetadataReader();
        var type = metadata.TypeDefinitions.Select(metadata.GetTypeDefinition)
            .Single(definition => metadata.GetString(definition.Name) == nameof(ThemeService));
        var values = new List<string>();
        foreach (var field in type.GetFields().Select(metadata.GetFieldDefinition))
        {
            if (!names.Contains(metadata.GetString(field.Name)))
                continue;
            var blob = metadata.GetBlobReader(metadata.GetConstant(field.GetDefaultValue()).Value);
            values.Add(blob.ReadUTF16(blob.Length));
        }
        return values;
    }

    private static string SourceDirectory(string name)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "003_TelteRex", "src", name)))
            directory = directory.Parent!;
        return Path.Combine(directory.FullName, "003_TelteRex", "src", name);
    }
}
