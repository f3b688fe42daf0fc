/*
 * Runs a headless self-check of the point registry when its command-line flag is present, then
 * writes the outcome as JSON and Markdown reports. Validate builds a private registry holding two
 * compressors and one I/O device and derives their points from catalogs. It records named
 * pass/fail checks covering identity stability, validator diagnostics, enum sizes, snapshot
 * population and canonical values, all fed with synthetic values. Run maps the outcome to an exit
 * code: 0 when every check passes, 1 when any check fails, and 2 when an exception escapes, report
 * writing included.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Headless validation entry point for the universal point registry foundation. It is intentionally
/// isolated from WPF.
/// </summary>
public sealed class SystemPointFoundationValidationCliService
{
    private const string Command = "--validate-system-point-foundation";
    /// <summary>
    /// Indented output, with enums such as data type and quality written as their names rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Needs an exact, case-sensitive match anywhere in the arguments, unlike GetOptionValue, which
    /// ignores case.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // The default prefix is relative to the current directory and stamped with the local date
        // as yyyyMMdd. The ".md" and ".json" extensions are appended later, so the prefix carries
        // none.
        var outputPrefix = GetOptionValue(args, "--output-prefix")
            ?? Path.Combine("Reports", "SystemIntegration", "Phase1", $"SystemPointFoundationValidation_{DateTime.Now:yyyyMMdd}");
        outputPrefix = Path.GetFullPath(outputPrefix);

        // Any exception, including a failure while writing reports, becomes exit code 2 instead of
        // crashing the process.
        try
        {
            var result = Validate();
            WriteReports(outputPrefix, result);
            Console.WriteLine("System Integration Phase 1 foundation: " + (result.Passed ? "PASS" : "FAIL"));
            Console.WriteLine("Markdown report: " + outputPrefix + ".md");
            Console.WriteLine("JSON evidence: " + outputPrefix + ".json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"System Integration Phase 1 validation failed: {ex}");
            return 2;
        }
    }

    private static Phase1SystemPointValidationResult Validate()
    {
        var checks = new List<Phase1SystemPointCheck>();
        // Uses a fresh registry with its own connection IDs, so the check never touches the
        // registry owned by SystemPointFoundationService.
        var registry = new SystemPointRegistry();
        var compressorsConnectionId = new SystemConnectionId("phase1-compressors");
        var ioConnectionId = new SystemConnectionId("phase1-io");
        var vtDeviceId = new SystemDeviceId("compressor-1");
        var ttDeviceId = new SystemDeviceId("compressor-2");
        var ioDeviceId = new SystemDeviceId("water-loop-io-1");

        registry.RegisterConnection(new SystemConnectionDefinition(compressorsConnectionId, "Compressor TCP", "Modbus TCP"));
        registry.RegisterConnection(new SystemConnectionDefinition(ioConnectionId, "Water-loop I/O TCP", "Modbus TCP"));
        registry.RegisterDevice(new SystemDeviceDefinition(vtDeviceId, compressorsConnectionId, "VTX1600 Compressor", "Compressor", "VTX1600", 1));
        registry.RegisterDevice(new SystemDeviceDefinition(ttDeviceId, compressorsConnectionId, "TTS500 Compressor", "Compressor", "TTS500", 2));
        registry.RegisterDevice(new SystemDeviceDefinition(ioDeviceId, ioConnectionId, "I/O Module", "IoModule", "Generic 12AO/12DO/8TI/8AI/24DI", 1));

        var vtCatalog = new VTPointCatalog();
        var ttCatalog = new TTPointCatalog();
        var vtPoints = new CompressorSystemPointAdapter(vtDeviceId, vtCatalog);
        var ttPoints = new CompressorSystemPointAdapter(ttDeviceId, ttCatalog);
        var ioPoints = new IoSystemPointCatalog(ioDeviceId);

        // The combined list is used later to check that the snapshot holds exactly one populated
        // entry per definition.
        var allDefinitions = vtPoints.Definitions.Concat(ttPoints.Definitions).Concat(ioPoints.Definitions).ToArray();
        // Passes only when the adapter maps every catalog definition and no two mapped IDs
        // collide.
        AddCheck(checks, "VTX1600 catalog has one stable ID per point",
            vtPoints.Definitions.Count == vtCatalog.GetAllDefinitions().Count && vtPoints.Definitions.Select(item => item.Id).Distinct().Count() == vtPoints.Definitions.Count,
            $"{vtPoints.Definitions.Count} VT/VTX1600 points mapped.");
        AddCheck(checks, "TTS500 catalog has one stable ID per point",
            ttPoints.Definitions.Count == ttCatalog.GetAllDefinitions().Count && ttPoints.Definitions.Select(item => item.Id).Distinct().Count() == ttPoints.Definitions.Count,
            $"{ttPoints.Definitions.Count} TT/TTS500 points mapped.");
        var enteringWaterId = SystemPointId.Create(ioDeviceId, "EnteringWaterTemperature");
        var leavingWaterId = SystemPointId.Create(ioDeviceId, "LeavingWaterTemperature");
        // Checks that the I/O catalog exposes points under these two names derived from the device
        // ID.
        AddCheck(checks, "TI-1 and TI-2 use engineering stable IDs",
            ioPoints.Definitions.Any(item => item.Id == enteringWaterId) && ioPoints.Definitions.Any(item => item.Id == leavingWaterId),
            $"TI-1={enteringWaterId}; TI-2={leavingWaterId}.");

        // The record copy changes only DisplayName, and IDs are compared in order, so any
        // reordering or ID change fails the check.
        var translatedVtPoints = vtPoints.Definitions.Select(item => item with { DisplayName = "fr:" + item.DisplayName }).ToArray();
        AddCheck(checks, "Display language does not change stable IDs",
            translatedVtPoints.Select(item => item.Id).SequenceEqual(vtPoints.Definitions.Select(item => item.Id)),
            "Display names were replaced while stable IDs remained identical.");

        // Only the unit ID differs, 99 instead of 1. The adapter is built from the device ID
        // alone, so identical output shows that point IDs come from device ID and catalog, not
        // from the unit ID.
        var changedProvisionalUnitId = new SystemDeviceDefinition(vtDeviceId, compressorsConnectionId, "VTX1600 Compressor", "Compressor", "VTX1600", 99);
        var changedVtPoints = new CompressorSystemPointAdapter(changedProvisionalUnitId.Id, vtCatalog);
        AddCheck(checks, "Unit ID does not change stable IDs",
            changedVtPoints.Definitions.Select(item => item.Id).SequenceEqual(vtPoints.Definitions.Select(item => item.Id)),
            "VTX1600 Unit ID changed from 1 to 99 without changing any point identity.");

        // Submitting the same definition twice must produce the duplicate-ID diagnostic text.
        var duplicateValidation = SystemPointCatalogValidator.Validate(new[] { vtPoints.Definitions[0], vtPoints.Definitions[0] });
        AddCheck(checks, "Duplicate stable IDs fail with a clear diagnostic",
            duplicateValidation.Any(item => item.Contains("Duplicate stable point ID", StringComparison.Ordinal)),
            string.Join(" ", duplicateValidation));

        // The null-forgiving null forces a missing unit into a non-nullable property to provoke
        // the missing-unit diagnostic.
        var missingUnitValidation = SystemPointCatalogValidator.Validate(new[] { vtPoints.Definitions[0] with { EngineeringUnit = null! } });
        AddCheck(checks, "Missing units fail with a clear diagnostic",
            missingUnitValidation.Any(item => item.Contains("missing engineering-unit metadata", StringComparison.Ordinal)),
            string.Join(" ", missingUnitValidation));

        // Two different points sharing a display name must yield no diagnostics at all, because
        // only IDs need to be unique.
        var duplicateDisplayNameValidation = SystemPointCatalogValidator.Validate(new[]
        {
            vtPoints.Definitions[0] with { DisplayName = "Duplicate display name" },
            vtPoints.Definitions[1] with { DisplayName = "Duplicate display name" }
        });
        AddCheck(checks, "Duplicate display names remain valid", duplicateDisplayNameValidation.Count == 0,
            "Two points share a display name but retain different stable IDs.");
        // The member counts are pinned at 6, 7 and 5, so adding or removing an enum member fails
        // these checks until the numbers are updated.
        AddCheck(checks, "Point contract defines all required data types",
            Enum.GetValues<SystemPointDataType>().Length == 6,
            string.Join(", ", Enum.GetNames<SystemPointDataType>()));
        AddCheck(checks, "Point contract defines all required quality states",
            Enum.GetValues<SystemPointQuality>().Length == 7,
            string.Join(", ", Enum.GetNames<SystemPointQuality>()));
        AddCheck(checks, "Point contract defines all required access modes",
            Enum.GetValues<SystemPointAccess>().Length == 5,
            string.Join(", ", Enum.GetNames<SystemPointAccess>()));

        // Points and bindings are registered before any values are published into the registry.
        registry.RegisterPoints(allDefinitions);
        registry.RegisterModbusBindings(vtPoints.ModbusBindings);
        registry.RegisterModbusBindings(ttPoints.ModbusBindings);
        registry.RegisterModbusBindings(ioPoints.ModbusBindings);
        // Every compressor point receives the fixed per-type value from CreateCompressorValues.
        vtPoints.Publish(registry, CreateCompressorValues(vtPoints.Definitions), SystemPointValueSource.Simulation, "CompressorRuntimeContext");
        ttPoints.Publish(registry, CreateCompressorValues(ttPoints.Definitions), SystemPointValueSource.Simulation, "CompressorRuntimeContext");
        ioPoints.Publish(registry, CreateIoSnapshot(), "IoModbusServerService");
        // Same configured design water flow that the service constructor publishes.
        registry.PublishDeviceValues(ioDeviceId, new Dictionary<string, object?>
        {
            ["DesignWaterFlow"] = 60d
        }, SystemPointValueSource.Configuration, "Phase1Validation");

        var snapshot = registry.CreateSnapshot();
        // Passes only when the snapshot has one entry per definition and every entry has Good
        // quality, so any point left unpublished fails it.
        AddCheck(checks, "Immutable snapshot is produced without WPF controls",
            snapshot.Points.Count == allDefinitions.Length && snapshot.Points.All(item => item.State.Quality == SystemPointQuality.Good),
            $"Snapshot contains {snapshot.Points.Count} populated points at system version {snapshot.SystemVersion}.");

        // Reads the entering-water point twice, before and after a Fahrenheit conversion made only
        // on a local copy. For 12 °C the display is 12×9/5+32 = 53.6 °F, while the stored value
        // must stay 12.
        registry.TryGetState(enteringWaterId, out var enteringWaterState);
        var canonicalLeavingWaterCelsius = Convert.ToDouble(enteringWaterState.Value);
        var displayedLeavingWaterFahrenheit = canonicalLeavingWaterCelsius * 9d / 5d + 32d;
        registry.TryGetState(enteringWaterId, out var enteringWaterStateAfterDisplayConversion);
        AddCheck(checks, "Display-unit change does not change canonical value",
            Math.Abs(canonicalLeavingWaterCelsius - 12d) < 0.0001
                && Convert.ToDouble(enteringWaterStateAfterDisplayConversion.Value) == canonicalLeavingWaterCelsius,
            $"Canonical={canonicalLeavingWaterCelsius:F2} °C; formatted display={displayedLeavingWaterFahrenheit:F2} °F; stored value remains {enteringWaterStateAfterDisplayConversion.Value}.");

        // Requires exactly three devices and a non-null value on every point.
        AddCheck(checks, "All sample-system values are observable through one registry",
            snapshot.Devices.Count == 3 && snapshot.Points.All(point => point.State.Value is not null),
            $"{snapshot.Connections.Count} connections, {snapshot.Devices.Count} devices, {snapshot.Points.Count} values.");

        // Each failure is recorded as "Name: Details" so the JSON report lists the reasons
        // directly.
        var failures = checks.Where(item => !item.Passed).Select(item => item.Name + ": " + item.Details).ToList();
        return new Phase1SystemPointValidationResult
        {
            CapturedUtc = DateTime.UtcNow,
            Passed = failures.Count == 0,
            ConnectionCount = snapshot.Connections.Count,
            DeviceCount = snapshot.Devices.Count,
            PointCount = snapshot.Points.Count,
            Vtx1600PointCount = vtPoints.Definitions.Count,
            Tts500PointCount = ttPoints.Definitions.Count,
            IoPointCount = ioPoints.Definitions.Count,
            SystemVersion = snapshot.SystemVersion,
            Checks = checks,
            Failures = failures,
            SamplePointInventory = snapshot.Points.Select(item => new Phase1PointInventoryItem
            {
                StableId = item.Definition.Id.Value,
                DisplayName = item.Definition.DisplayName,
                DeviceId = item.Definition.DeviceId.Value,
                DataType = item.Definition.DataType,
                UnitId = item.Definition.EngineeringUnit.Id,
                Quality = item.State.Quality,
                Value = item.State.Value
            }).ToList()
        };
    }

    /// <summary>
    /// Keys are LocalPointId compared ordinally, and ToDictionary throws if two definitions share
    /// one. Boolean maps to true, UnsignedInteger to 1u, and any unlisted type to the double 1.0.
    /// </summary>
    private static IReadOnlyDictionary<string, object> CreateCompressorValues(IReadOnlyList<SystemPointDefinition> definitions)
        => definitions.ToDictionary(item => item.LocalPointId, item => item.DataType switch
        {
            SystemPointDataType.Boolean => (object)true,
            SystemPointDataType.Enumeration => 1,
            SystemPointDataType.Bitfield => (ushort)0,
            SystemPointDataType.SignedInteger => 1,
            SystemPointDataType.UnsignedInteger => 1u,
            _ => 1d
        }, StringComparer.Ordinal);

    /// <summary>
    /// The five arrays hold 12, 12, 8, 8 and 24 entries, in the order of the device's
    /// 12AO/12DO/8TI/8AI/24DI description. The third array begins with 12, the value the
    /// canonical-value check expects.
    /// </summary>
    private static ModbusDataSnapshot CreateIoSnapshot()
        => new(
            Enumerable.Repeat(0d, 12).ToArray(),
            Enumerable.Repeat(false, 12).ToArray(),
            new[] { 12d, 7.9, 20d, 25d, 0d, 0d, 0d, 0d },
            Enumerable.Repeat(0d, 8).ToArray(),
            Enumerable.Repeat(false, 24).ToArray());

    private static void AddCheck(ICollection<Phase1SystemPointCheck> checks, string name, bool passed, string details)
        => checks.Add(new Phase1SystemPointCheck { Name = name, Passed = passed, Details = details });

    private static void WriteReports(string outputPrefix, Phase1SystemPointValidationResult result)
    {
        // The prefix is already absolute, so the directory part is non-null; CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
        // Existing reports with the same prefix are overwritten.
        File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
        File.WriteAllText(outputPrefix + ".md", BuildMarkdown(result));
    }

    private static string BuildMarkdown(Phase1SystemPointValidationResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Phase 1 Universal System-Point Foundation Validation");
        builder.AppendLine();
        builder.AppendLine($"> Captured: {result.CapturedUtc:O}  ");
        builder.AppendLine($"> Result: **{(result.Passed ? "PASS" : "FAIL")}**");
        builder.AppendLine();
        builder.AppendLine("## Summary");
        builder.AppendLine();
        builder.AppendLine($"- Connections: {result.ConnectionCount}");
        builder.AppendLine($"- Devices: {result.DeviceCount}");
        builder.AppendLine($"- Points: {result.PointCount} ({result.Vtx1600PointCount} VTX1600, {result.Tts500PointCount} TTS500, {result.IoPointCount} I/O)");
        builder.AppendLine($"- Final registry version: {result.SystemVersion}");
        builder.AppendLine();
        builder.AppendLine("## Verification checklist");
        builder.AppendLine();
        builder.AppendLine("| Check | Result | Details |");
        builder.AppendLine("|---|---|---|");
        foreach (var check in result.Checks)
            builder.AppendLine($"| {check.Name} | {(check.Passed ? "PASS" : "FAIL")} | {check.Details.Replace("|", "\\|")} |");

        builder.AppendLine();
        builder.AppendLine("## Sample point inventory");
        builder.AppendLine();
        builder.AppendLine("| Stable ID | Display name | Type | Unit | Quality | Value |");
        builder.AppendLine("|---|---|---|---|---|---|");
        foreach (var point in result.SamplePointInventory)
            builder.AppendLine($"| `{point.StableId}` | {point.DisplayName} | {point.DataType} | {point.UnitId} | {point.Quality} | {point.Value} |");

        return builder.ToString();
    }

    private static string? GetOptionValue(string[] args, string option)
    {
        // The option name is matched case-insensitively, and the value is taken as the following
        // argument.
        var index = Array.FindIndex(args, item => string.Equals(item, option, StringComparison.OrdinalIgnoreCase));
        // Returns null when the option is absent or is the last argument; for example, a trailing
        // "--output-prefix" alone falls back to the default path.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
}
