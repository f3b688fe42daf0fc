/*
 * Reads a point-configuration XML, keeps a read-only map from channel type and index to function
 * text, and answers lookups by channel, by function text or by system point id. The map can come
 * from a file through Load, from a project's embedded XML through RestoreProjectConfiguration, or
 * at construction from the file path last saved in settings. Every route goes through
 * ReadPointMap, which rejects malformed or duplicate channels, and then keeps only the five
 * supported types. Load, Clear and the restore methods replace the map, the paths and the raw XML
 * together, save settings, call PreparedSystemRevision.Changed and raise FunctionsChanged. The raw
 * XML is kept so CaptureProjectConfiguration can embed it in a project for a later restore.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// One channel as exposed by Functions: normalized type, index from 1 upward, and trimmed function
/// text.
/// </summary>
public sealed record PointConfigFunctionDefinition(string Type, int Id, string Function);

public sealed class PointConfigFunctionService
{
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Fixed point ids resolved to TI channels before any prefix parsing; keys compare ordinally,
    /// so case must match exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Type, int Id)> NamedTemperaturePoints =
        new Dictionary<string, (string Type, int Id)>(StringComparer.Ordinal)
        {
            ["EnteringWaterTemperature"] = ("TI", 1), ["LeavingWaterTemperature"] = ("TI", 2),
            ["EnteringCondenserWaterTemperature"] = ("TI", 3), ["LeavingCondenserWaterTemperature"] = ("TI", 4),
            ["AmbientTemperature"] = ("TI", 5)
        };
    /// <summary>
    /// Replaced as a whole on each load, clear or restore rather than edited in place.
    /// </summary>
    private IReadOnlyDictionary<(string Type, int Id), string> _functions =
        new ReadOnlyDictionary<(string, int), string>(new Dictionary<(string, int), string>());
    public string LoadedFilePath { get; private set; } = string.Empty;
    public string LoadedProjectPath { get; private set; } = string.Empty;
    /// <summary>
    /// Raw XML with formatting disabled; whether it is blank decides IsLoaded, and it is what a
    /// captured project configuration carries.
    /// </summary>
    private string _loadedXmlContent = string.Empty;

    public PointConfigFunctionService(ISettingsService settingsService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        // This restore neither saves settings nor raises FunctionsChanged, and no handler can be
        // attached yet.
        RestoreLastConfiguration();
    }
    public event EventHandler? FunctionsChanged;
    public PointConfigSourceKind SourceKind { get; private set; }
    public bool IsLoaded => !string.IsNullOrWhiteSpace(_loadedXmlContent);
    public int FunctionCount => _functions.Count;
    /// <summary>
    /// Builds a new sorted array on each access: AO, DO, TI, AI, DI, then by index, so (TI,2),
    /// (AO,3), (TI,1) comes out as AO3, TI1, TI2.
    /// </summary>
    public IReadOnlyList<PointConfigFunctionDefinition> Functions => _functions
        .OrderBy(item => TypeOrder(item.Key.Type)).ThenBy(item => item.Key.Id)
        .Select(item => new PointConfigFunctionDefinition(item.Key.Type, item.Key.Id, item.Value)).ToArray();

    public string InitialDirectory
    {
        get
        {
            // Falls back to the saved file's folder, then ConfigPaths.Dir; Directory.Exists is
            // false for a null folder, so a blank saved path falls through.
            if (Directory.Exists(_settingsService.LastPointConfigDirectory)) return _settingsService.LastPointConfigDirectory;
            string directory = Path.GetDirectoryName(_settingsService.LastPointConfigFilePath);
            return Directory.Exists(directory) ? directory : ConfigPaths.Dir;
        }
    }

    public int Load(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        string fullPath = Path.GetFullPath(filePath);
        // Parsing runs before any field is assigned, so a bad file throws and leaves the current
        // configuration in place.
        var document = XDocument.Load(fullPath, LoadOptions.PreserveWhitespace);
        string xmlContent = document.ToString(SaveOptions.DisableFormatting);
        var parsed = ParseDocument(document);
        _functions = new ReadOnlyDictionary<(string, int), string>(parsed);
        LoadedFilePath = fullPath;
        LoadedProjectPath = string.Empty;
        SourceKind = PointConfigSourceKind.File;
        _loadedXmlContent = xmlContent;
        _settingsService.LastPointConfigFilePath = fullPath;
        _settingsService.LastPointConfigDirectory = Path.GetDirectoryName(fullPath) ?? string.Empty;
        _settingsService.SaveSettings();
        PreparedSystemRevision.Changed();
        FunctionsChanged?.Invoke(this, EventArgs.Empty);
        // Returns the count of supported channels kept, which can be lower than the number of
        // records in the file.
        return _functions.Count;
    }

    public void Clear()
    {
        _functions = new ReadOnlyDictionary<(string, int), string>(new Dictionary<(string, int), string>());
        LoadedFilePath = string.Empty;
        LoadedProjectPath = string.Empty;
        SourceKind = PointConfigSourceKind.None;
        _loadedXmlContent = string.Empty;
        // LastPointConfigDirectory is left as it is, so InitialDirectory still points at the last
        // folder used.
        _settingsService.LastPointConfigFilePath = string.Empty;
        _settingsService.SaveSettings();
        PreparedSystemRevision.Changed();
        FunctionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public ProjectPointConfiguration CaptureProjectConfiguration() => new()
    { SourceFilePath = LoadedFilePath, XmlContent = _loadedXmlContent };

    /// <summary>
    /// Empty content is valid only when no source path is set; otherwise the XML is fully parsed so
    /// that bad or duplicate channels throw before any state changes.
    /// </summary>
    public static void ValidateProjectConfiguration(ProjectPointConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (string.IsNullOrWhiteSpace(configuration.XmlContent))
        {
            if (!string.IsNullOrWhiteSpace(configuration.SourceFilePath))
                throw new InvalidDataException("The saved I/O XML path has no embedded XML content.");
            return;
        }
        ParseDocument(XDocument.Parse(configuration.XmlContent));
    }

    public void RestoreProjectConfiguration(ProjectPointConfiguration configuration, string projectPath = null)
        => RestoreConfiguration(configuration, PointConfigSourceKind.Project, projectPath);

    internal void RestoreConfiguration(
        ProjectPointConfiguration configuration, PointConfigSourceKind sourceKind, string projectPath)
    {
        ValidateProjectConfiguration(configuration);
        // The XML is parsed a second time here; the result of the validation parse is discarded.
        Dictionary<(string, int), string> parsed = string.IsNullOrWhiteSpace(configuration.XmlContent)
            ? new Dictionary<(string, int), string>()
            : ParseDocument(XDocument.Parse(configuration.XmlContent));
        _functions = new ReadOnlyDictionary<(string, int), string>(parsed);
        LoadedFilePath = configuration.SourceFilePath ?? string.Empty;
        _loadedXmlContent = configuration.XmlContent ?? string.Empty;
        // Empty XML always yields None whatever kind was requested, and the project path is kept
        // only for the Project kind.
        SourceKind = IsLoaded ? sourceKind : PointConfigSourceKind.None;
        LoadedProjectPath = SourceKind == PointConfigSourceKind.Project ? projectPath ?? string.Empty : string.Empty;
        // Only a File restore is remembered, so after a project restore the next construction
        // loads no file.
        _settingsService.LastPointConfigFilePath = SourceKind == PointConfigSourceKind.File
            ? LoadedFilePath : string.Empty;
        _settingsService.SaveSettings();
        PreparedSystemRevision.Changed();
        FunctionsChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetFunction(string type, int id)
        => _functions.TryGetValue((NormalizeType(type), id), out var value) ? value : string.Empty;

    public string GetFunction(SystemPointDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (!TryResolveChannel(definition.LocalPointId, out string type, out int id)) return string.Empty;
        return GetFunction(type, id);
    }

    /// <summary>
    /// Compares trimmed function text ignoring case, and the lowest index wins when several
    /// channels share it. Success is judged on a non-blank value, so the default pair from an empty
    /// match, or a channel whose function is blank, reports false with id 0.
    /// </summary>
    public bool TryFindFunctionChannel(string type, string function, out int id)
    {
        string normalizedType = NormalizeType(type);
        var match = _functions.Where(item => string.Equals(item.Key.Type, normalizedType, StringComparison.Ordinal)
            && string.Equals(item.Value.Trim(), function.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Key.Id).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(match.Value)) { id = match.Key.Id; return true; }
        id = 0;
        return false;
    }

    internal static Dictionary<(string Type, int Id), string> Parse(string filePath)
        => ParseDocument(XDocument.Load(filePath));

    /// <summary>
    /// Unsupported types are dropped only after ReadPointMap validates them, so a duplicate
    /// unsupported channel still throws.
    /// </summary>
    private static Dictionary<(string, int), string> ParseDocument(XDocument document)
        => ReadPointMap(document).Where(entry => IsSupportedType(entry.Type))
            .ToDictionary(entry => (entry.Type, entry.Index), entry => entry.RawFunction.Trim());

    /// <summary>
    /// Applies the same empty-content rule as ValidateProjectConfiguration but returns every entry,
    /// including unsupported types.
    /// </summary>
    public static IReadOnlyList<PointConfigMapEntry> ReadPointMap(ProjectPointConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (string.IsNullOrWhiteSpace(configuration.XmlContent))
        {
            if (!string.IsNullOrWhiteSpace(configuration.SourceFilePath))
                throw new InvalidDataException("The saved I/O XML path has no embedded XML content.");
            return Array.Empty<PointConfigMapEntry>();
        }
        return ReadPointMap(XDocument.Parse(configuration.XmlContent));
    }

    public static ProjectIoInstanceDefinition CreateIoInstanceFromPointMap(
        string id, string ownerModuleId, string displayName, ProjectPointConfiguration configuration)
    {
        // Throws for invalid XML before the instance is built; points are then created only for
        // supported types, with DI and DO given the unit "boolean".
        IReadOnlyList<PointConfigMapEntry> pointMap = ReadPointMap(configuration);
        return new ProjectIoInstanceDefinition
        {
            Id = id, OwnerModuleId = ownerModuleId, DisplayName = displayName,
            InterfaceKind = ProjectIoInterfaceKind.PhysicalProfile,
            PointConfiguration = new ProjectPointConfiguration
            { SourceFilePath = configuration.SourceFilePath, XmlContent = configuration.XmlContent },
            Points = pointMap.Where(entry => IsSupportedType(entry.Type)).Select(entry => new ProjectIoPointDefinition
            {
                Type = entry.Type, Index = entry.Index,
                UnitId = entry.Type is "DI" or "DO" ? "boolean" : string.Empty
            }).ToList()
        };
    }

    /// <summary>
    /// Takes HdConfigParam elements at any depth, matching local names while ignoring case and
    /// namespace; a record with type "ai" and ID "0" throws because indexes start at 1.
    /// </summary>
    private static IReadOnlyList<PointConfigMapEntry> ReadPointMap(XDocument document)
    {
        var entries = new List<PointConfigMapEntry>();
        var channels = new HashSet<(string, int)>();
        foreach (XElement record in document.Descendants().Where(element =>
            string.Equals(element.Name.LocalName, "HdConfigParam", StringComparison.OrdinalIgnoreCase)))
        {
            string type = NormalizeType(ChildValue(record, "Type"));
            string idText = ChildValue(record, "ID");
            if (string.IsNullOrWhiteSpace(type) || !int.TryParse(idText, out int id) || id < 1)
                throw new InvalidDataException($"Invalid PointConfig channel '{type}/{idText}'.");
            // Checked on the normalized type, so "ai"/3 and "AI"/3 count as the same channel.
            if (!channels.Add((type, id))) throw new InvalidDataException($"Duplicate PointConfig channel '{type}/{id}'.");
            XElement name = record.Elements().FirstOrDefault(element =>
                string.Equals(element.Name.LocalName, "Name", StringComparison.OrdinalIgnoreCase));
            // The Name child is optional and becomes null when absent.
            entries.Add(new PointConfigMapEntry(type, id, ChildValue(record, "Function"), name?.Value));
        }
        return entries.AsReadOnly();
    }

    private void RestoreLastConfiguration()
    {
        string filePath = _settingsService.LastPointConfigFilePath;
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
        // The raw XML is stored only after parsing and path resolution succeed, so on any failure
        // IsLoaded stays false and SourceKind keeps its default.
        try
        {
            var document = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
            string xmlContent = document.ToString(SaveOptions.DisableFormatting);
            _functions = new ReadOnlyDictionary<(string, int), string>(ParseDocument(document));
            LoadedFilePath = Path.GetFullPath(filePath);
            _loadedXmlContent = xmlContent;
            SourceKind = PointConfigSourceKind.File;
        }
        catch (Exception)
        {
            _functions = new ReadOnlyDictionary<(string, int), string>(new Dictionary<(string, int), string>());
            LoadedFilePath = string.Empty;
        }
    }

    /// <summary>
    /// Named temperature points come first; otherwise an ordinal prefix plus a positive integer, so
    /// "AnalogInput12" gives (AI,12) while "AnalogInput0" or "AnalogInputX" gives no channel.
    /// </summary>
    private static bool TryResolveChannel(string localPointId, out string type, out int id)
    {
        if (NamedTemperaturePoints.TryGetValue(localPointId, out var namedPoint))
        {
            type = namedPoint.Type; id = namedPoint.Id; return true;
        }
        var prefixes = new[] { ("AnalogOutput", "AO"), ("DigitalOutput", "DO"), ("AnalogInput", "AI"),
            ("DigitalInput", "DI"), ("TemperatureInput", "TI") };
        foreach (var prefix in prefixes)
        {
            if (!localPointId.StartsWith(prefix.Item1, StringComparison.Ordinal)) continue;
            // A failed or non-positive parse moves on to the next prefix rather than returning.
            if (!int.TryParse(localPointId[prefix.Item1.Length..], out id) || id <= 0) continue;
            type = prefix.Item2; return true;
        }
        type = string.Empty; id = 0; return false;
    }

    /// <summary>
    /// Returns the first child whose local name matches ignoring case, or an empty string when
    /// there is none.
    /// </summary>
    private static string ChildValue(XElement parent, string localName) => parent.Elements()
        .FirstOrDefault(element => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value
        ?? string.Empty;

    private static string NormalizeType(string type) => type?.Trim().ToUpperInvariant() ?? string.Empty;

    private static bool IsSupportedType(string type) => type is "AO" or "DO" or "AI" or "DI" or "TI";

    private static int TypeOrder(string type) => type switch
    { "AO" => 0, "DO" => 1, "TI" => 2, "AI" => 3, "DI" => 4, _ => 5 };
}
