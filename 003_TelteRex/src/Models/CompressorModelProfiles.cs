/*
 * Builds a normalized compressor identity from loosely formatted type, model and refrigerant
 * input, then derives a lookup key and display text from it. It also holds the result types for
 * behavior-table lookup. Create must normalize the model first, because the series comes from the
 * model's leading letters. When the type is unknown, it is then inferred from that series.
 * StatusText picks its message from whichever resolution fields are set, checked in a fixed order.
 */
namespace TelteRex.Models;

public sealed record CompressorBehaviorIdentity(
    string CompressorType,
    string Series,
    string Model,
    string Refrigerant,
    CompressorLiftMode LiftMode,
    double? ConfiguredVoltage = null,
    int? FrequencyHz = null)
{

    /// <summary>
    /// The "UNKNOWN" placeholders match what the normalizers produce for blank input. Create(null,
    /// null, null) therefore gives a record equal to Unknown: type, series, model and refrigerant
    /// are all "UNKNOWN", the lift mode is Unknown, and voltage and frequency are null.
    /// </summary>
    public static CompressorBehaviorIdentity Unknown { get; } = new(
        "UNKNOWN",
        "UNKNOWN",
        "UNKNOWN",
        "UNKNOWN",
        CompressorLiftMode.Unknown,
        null,
        null);

    /// <summary>
    /// Applies the same VT-to-Standard rule as NormalizeLiftMode, so identities built with the
    /// constructor instead of Create display the same way.
    /// </summary>
    public CompressorLiftMode DisplayLiftMode =>
        string.Equals(CompressorType, "VT", StringComparison.OrdinalIgnoreCase)
        && LiftMode == CompressorLiftMode.Unknown
            ? CompressorLiftMode.Standard
            : LiftMode;

    /// <summary>
    /// Voltage and frequency are left out, so identities that differ only in those values share a
    /// key. For example, Create("vt", "vtx123", "R717") gives "VT/VTX/VTX123_R717_Standard".
    /// </summary>
    public string BehaviorKey
    {
        get
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(CompressorType);
            builder.Append('/');
            builder.Append(Series);
            builder.Append('/');
            builder.Append(Model);

            // The comparison ignores case because NormalizeRefrigerant only trims and keeps the
            // caller's casing.
            if (!string.IsNullOrWhiteSpace(Refrigerant)
                && !string.Equals(Refrigerant, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                builder.Append('_');
                builder.Append(Refrigerant);
            }

            if (LiftMode != CompressorLiftMode.Unknown)
            {
                builder.Append('_');
                // Appending the enum writes its name, such as "Standard".
                builder.Append(LiftMode);
            }

            return builder.ToString();
        }
    }

    public string DisplayName =>
        $"{Model} {Refrigerant} ({Series}, {CompressorType}, {DisplayLiftMode})";

    public static CompressorBehaviorIdentity Create(
        string? compressorType,
        string? model,
        string? refrigerant,
        CompressorLiftMode liftMode = CompressorLiftMode.Unknown,
        double? configuredVoltage = null,
        int? frequencyHz = null)
    {
        // Order matters here: the series needs the normalized model, and the type may be inferred
        // from the series.
        var normalizedModel = NormalizeModel(model);
        var series = ResolveSeries(normalizedModel, compressorType);
        var normalizedType = ResolveCompressorType(compressorType, series);

        return new CompressorBehaviorIdentity(
            normalizedType,
            series,
            normalizedModel,
            NormalizeRefrigerant(refrigerant),
            NormalizeLiftMode(normalizedType, liftMode),
            NormalizeVoltage(configuredVoltage),
            NormalizeFrequency(frequencyHz));
    }

    /// <summary>
    /// Takes the model's leading letters up to the first non-letter, so "TTS120" gives "TTS". A
    /// model that starts with a digit or space gives no letters, and the normalized type is used
    /// instead.
    /// </summary>
    public static string ResolveSeries(string? model, string? compressorType = null)
    {
        var normalizedModel = NormalizeModel(model);
        if (!string.Equals(normalizedModel, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            var series = new System.Text.StringBuilder();
            foreach (var ch in normalizedModel)
            {
                if (!char.IsLetter(ch))
                {
                    break;
                }

                series.Append(ch);
            }

            if (series.Length > 0)
            {
                return series.ToString();
            }
        }

        var normalizedType = NormalizeCompressorType(compressorType);
        return string.Equals(normalizedType, "UNKNOWN", StringComparison.OrdinalIgnoreCase)
            ? "UNKNOWN"
            : normalizedType;
    }

    private static string ResolveCompressorType(string? compressorType, string series)
    {
        var normalized = NormalizeCompressorType(compressorType);
        if (!string.Equals(normalized, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        // These series are only matched when the given type is blank. Matching is exact, which
        // works because the series comes from the uppercased model.
        return series switch
        {
            "TTS" or "TTH" or "TGS" or "TGH" => "TT",
            "VTX" or "VTT" => "VT",
            _ => "UNKNOWN"
        };
    }
    private static string NormalizeCompressorType(string? value) =>
        NormalizeToken(value);

    private static string NormalizeModel(string? value) =>
        NormalizeToken(value);

    private static string NormalizeToken(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim().ToUpperInvariant();

    private static string NormalizeRefrigerant(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim();

    private static CompressorLiftMode NormalizeLiftMode(string compressorType, CompressorLiftMode liftMode)
    {
        return string.Equals(compressorType, "VT", StringComparison.OrdinalIgnoreCase)
               && liftMode == CompressorLiftMode.Unknown
            ? CompressorLiftMode.Standard
            : liftMode;
    }

    /// <summary>
    /// Zero or negative values count as not configured and become null, as does frequency below.
    /// </summary>
    private static double? NormalizeVoltage(double? voltage) =>
        voltage is > 0d ? voltage : null;

    private static int? NormalizeFrequency(int? frequencyHz) =>
        frequencyHz is > 0 ? frequencyHz : null;
}

public sealed class CompressorBehaviorTableDescriptor
{
    public CompressorBehaviorTableResolutionLevel Level { get; init; }

    public string TablePath { get; init; } = string.Empty;

    public string RelativePath { get; init; } = string.Empty;
}

public sealed class CompressorBehaviorTableResolution
{
    public CompressorBehaviorIdentity Identity { get; init; } = CompressorBehaviorIdentity.Unknown;

    public string? TablePath { get; init; }

    public CompressorBehaviorTableResolutionLevel Level { get; init; }

    /// <summary>
    /// Defaults to true, so a resolution that never sets this flag reports itself as a fallback.
    /// </summary>
    public bool IsFallback { get; init; } = true;

    public bool IsEmbeddedProject { get; init; }

    public CompressorBehaviorTableSourceMode SourceMode { get; init; }

    public string ProjectFileName { get; init; } = string.Empty;

    public string ContentSha256 { get; init; } = string.Empty;

    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// Depends only on TablePath being non-blank. Nothing here checks the file on disk.
    /// </summary>
    public bool Exists => !string.IsNullOrWhiteSpace(TablePath);

    /// <summary>
    /// Checks run in priority order: no path, then embedded project, then global-fallback source
    /// mode, then a non-fallback selection. Only after those does the level choose between the
    /// "global" and "shared" fallback wording.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (!Exists)
            {
                return "No behavior table resolved";
            }

            if (IsEmbeddedProject)
            {
                return $"Loaded from project: {ProjectFileName}";
            }

            if (SourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
            {
                return $"Using selected global fallback table ({Level})";
            }

            if (!IsFallback)
            {
                return $"Using selected model behavior table ({Level})";
            }

            return Level is CompressorBehaviorTableResolutionLevel.LegacyType
                or CompressorBehaviorTableResolutionLevel.ConfiguredFallback
                    ? $"Using global fallback behavior table ({Level})"
                    : $"Using shared fallback behavior table ({Level})";
        }
    }
}
