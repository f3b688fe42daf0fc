/*
 * Reads and writes JSON map-profile documents that wrap a profile with a schema version and export
 * time. Both directions run the public static ValidateProfile, and Error-severity diagnostics
 * block the operation. Expected failures come back as result objects carrying diagnostics instead
 * of exceptions. Load goes path, then deserialize, then schema major-version check, then
 * validation, then a cloned profile. Save goes validation, then extension fix-up, then document
 * wrapping, then a temp-file write swapped into place by AtomicWrite. Clone round-trips through
 * JSON, so callers never get the same object instance they passed in or that was just read.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Loads and exports dialect-neutral versioned protocol map-profile documents.</summary>
public sealed class ProtocolMapProfileFileService
{
    /// <summary>
    /// The check in Save ignores case, so "map.MODBUSMAP" keeps its name and is not given a second
    /// extension.
    /// </summary>
    public const string FileExtension = ".modbusmap";
    /// <summary>
    /// Save always stamps this value, while Load accepts any parsable version with major 1. For
    /// example, "1.7" loads, while "2.0" fails. "1" also fails because Version.TryParse needs at
    /// least two components.
    /// </summary>
    public const string CurrentSchemaVersion = "1.0";
    /// <summary>
    /// One set of options is shared by Load, Save and Clone. The enum converter writes names but
    /// also reads integers, which can yield undefined enum values, so ValidateProfile checks every
    /// enum with Enum.IsDefined.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, Converters = { new JsonStringEnumConverter() } };
    private const int MaximumRegisterOffset = 0xFFFF;

    /// <summary>
    /// Only the four exception types in the filter become failure results. Any other exception
    /// propagates to the caller.
    /// </summary>
    public ProtocolMapProfileFileOperationResult Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return Failure("A protocol map-profile path is required.", "MissingMapProfilePath");
        try
        {
            // A relative path resolves against the process's current directory. An invalid path
            // raises ArgumentException, which the filter below turns into MapProfileLoadFailed.
            string fullPath = Path.GetFullPath(path);
            // A file holding the JSON literal null deserializes to null, handled next. An empty or
            // malformed file throws JsonException instead.
            ProtocolMapProfileFileDocument? document = JsonSerializer.Deserialize<ProtocolMapProfileFileDocument>(File.ReadAllText(fullPath), JsonOptions);
            if (document is null) return Failure("The protocol map-profile document is empty.", "EmptyMapProfileDocument");
            // A missing SchemaVersion makes TryParse return false, so it is reported as
            // unsupported rather than throwing.
            if (!Version.TryParse(document.SchemaVersion, out Version? schema) || schema.Major != 1) return Failure($"Protocol map-profile schema '{document.SchemaVersion}' is not supported. This build accepts schema 1.x.", "UnsupportedMapProfileSchema");
            var diagnostics = ValidateProfile(document.Profile);
            // Warnings do not block loading; only Error severity does. The diagnostics are still
            // returned alongside a null profile.
            if (diagnostics.Any(item => item.Severity == ProtocolProjectionDiagnosticSeverity.Error)) return new(false, "The protocol map profile is invalid and was not imported.", null, diagnostics);
            return new(true, $"Loaded protocol map profile '{document.Profile.DisplayName}' from '{fullPath}'.", Clone(document.Profile), diagnostics);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return Failure("Could not load protocol map profile: " + exception.Message, "MapProfileLoadFailed"); }
    }

    /// <summary>
    /// A blank path gives a failure result, but a null profile throws ArgumentNullException.
    /// Validation runs before any file access, so an invalid profile never reaches disk.
    /// </summary>
    public ProtocolMapProfileFileOperationResult Save(string path, ProjectProtocolMapProfileDefinition profile)
    {
        if (string.IsNullOrWhiteSpace(path)) return Failure("A protocol map-profile path is required.", "MissingMapProfilePath");
        ArgumentNullException.ThrowIfNull(profile);
        var diagnostics = ValidateProfile(profile);
        if (diagnostics.Any(item => item.Severity == ProtocolProjectionDiagnosticSeverity.Error)) return new(false, "The protocol map profile is invalid and was not exported.", null, diagnostics);
        try
        {
            string fullPath = Path.GetFullPath(path);
            // The extension is appended, not substituted. For example, "plant.json" is written as
            // "plant.json.modbusmap".
            if (!string.Equals(Path.GetExtension(fullPath), FileExtension, StringComparison.OrdinalIgnoreCase)) fullPath += FileExtension;
            ProtocolMapProfileFileDocument document = new()
            {
                SchemaVersion = CurrentSchemaVersion,
                ExportedUtc = DateTime.UtcNow,
                Profile = Clone(profile)
            };
            AtomicWrite(fullPath, JsonSerializer.Serialize(document, JsonOptions));
            // The returned profile is a fresh clone of the caller's argument, separate from the
            // one serialized into the file.
            return new(true, $"Exported protocol map profile '{profile.DisplayName}' to '{fullPath}'.", Clone(profile), diagnostics);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return Failure("Could not export protocol map profile: " + exception.Message, "MapProfileSaveFailed"); }
    }

    /// <summary>
    /// Checks are accumulated rather than stopping at the first error, so one entry can produce
    /// several diagnostics. Only a null profile returns early, with a single error.
    /// </summary>
    public static IReadOnlyList<ProtocolProjectionDiagnostic> ValidateProfile(ProjectProtocolMapProfileDefinition? profile)
    {
        var diagnostics = new List<ProtocolProjectionDiagnostic>();
        if (profile is null) { diagnostics.Add(Error("MissingMapProfile", "The map-profile document requires a profile.")); return diagnostics.AsReadOnly(); }
        // The constructor is called only for its validation. Its exception message becomes the
        // diagnostic text.
        try { _ = new ProtocolMapProfileId(profile.Id); } catch (ArgumentException exception) { diagnostics.Add(Error("InvalidMapProfileId", exception.Message)); }
        if (string.IsNullOrWhiteSpace(profile.DisplayName)) diagnostics.Add(Error("MissingMapProfileDisplayName", $"Protocol map profile '{profile.Id}' requires a display name."));
        if (profile.Revision < 1) diagnostics.Add(Error("InvalidMapProfileRevision", $"Protocol map profile '{profile.Id}' requires revision 1 or later."));
        if (profile.TargetSystemObjectKind.HasValue && !Enum.IsDefined(profile.TargetSystemObjectKind.Value)) diagnostics.Add(Error("InvalidMapTargetSystemObjectKind", $"Protocol map profile '{profile.Id}' declares an unsupported target System object kind."));
        // A missing provenance is replaced by a default instance, so its default SourceType still
        // goes through the checks below.
        var provenance = profile.Provenance ?? new ProjectProtocolMapProfileProvenance();
        if (!ProtocolMapProfileSourceTypes.All.Contains(provenance.SourceType, StringComparer.Ordinal)) diagnostics.Add(Error("InvalidMapProfileSourceType", $"Protocol map profile '{profile.Id}' has unsupported source type '{provenance.SourceType}'."));
        // Both this comparison and the allowed-type lookup are ordinal, so the source type must
        // match exactly, including case.
        if (string.Equals(provenance.SourceType, "Manufacturer", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(provenance.Manufacturer))
            diagnostics.Add(Error("MissingMapProfileManufacturer", $"Manufacturer profile '{profile.Id}' requires a manufacturer name."));

        // A null entry list is treated as empty. It yields EmptyMapProfile, and every per-entry
        // loop below then does nothing.
        List<ProjectProtocolMapEntryDefinition> entries = profile.Entries ?? new();
        if (entries.Count == 0) diagnostics.Add(Error("EmptyMapProfile", $"Protocol map profile '{profile.Id}' requires at least one entry."));
        // Each duplicated Id is reported once, whether it appears two times or five.
        foreach (var group in entries.GroupBy(item => item.Id, StringComparer.Ordinal).Where(group => group.Count() > 1)) diagnostics.Add(Error("DuplicateMapEntry", $"Protocol map profile '{profile.Id}' contains duplicate entry '{group.Key}'.", group.Key));
        foreach (var entry in entries)
        {
            try { StableIdentity.Validate(entry.Id, nameof(entry.Id)); } catch (ArgumentException exception) { diagnostics.Add(Error("InvalidMapEntryId", exception.Message, entry.Id)); }
            bool hasId = !string.IsNullOrWhiteSpace(entry.SignalId), hasRole = !string.IsNullOrWhiteSpace(entry.SignalRole), hasEquipmentPoint = !string.IsNullOrWhiteSpace(entry.EquipmentPointRole);
            int selectors = (hasId ? 1 : 0) + (hasRole ? 1 : 0) + (hasEquipmentPoint ? 1 : 0);
            // Every branch of this chain is mutually exclusive. An undefined ValueSource skips the
            // selector checks. An enabled Target entry needs exactly one selector, while a
            // disabled one may have none. For example, SignalId plus SignalRole gives selectors 2
            // and fails. Non-Target sources must have zero selectors.
            if (!Enum.IsDefined(entry.ValueSource)) diagnostics.Add(Error("InvalidMapEntryValueSource", $"Protocol map entry '{entry.Id}' has an unsupported value source.", entry.Id));
            else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && (entry.Enabled ? selectors != 1 : selectors > 1)) diagnostics.Add(Error("InvalidMapEntrySignalSelector", $"Enabled target entry '{entry.Id}' requires exactly one absolute System Signal ID, logical signal role, or equipment point role; a disabled row may remain unassigned.", entry.Id));
            else if (entry.ValueSource != ProtocolMapEntryValueSource.Target && selectors != 0) diagnostics.Add(Error("InvalidTemplateValueSelector", $"Template-value entry '{entry.Id}' cannot also select a System Signal or equipment point.", entry.Id));
            else
            {
                // Reached only when the selector counts passed. A null, NaN or infinite constant
                // is rejected.
                if (entry.ValueSource == ProtocolMapEntryValueSource.Constant && (entry.ConstantValue is not { } constant || !double.IsFinite(constant)))
                    diagnostics.Add(Error("InvalidTemplateConstant", $"Constant template entry '{entry.Id}' requires a finite constant value.", entry.Id));
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && hasId)
                {
                    // After the count check, at most one of these three selector branches applies.
                    // A disabled Target entry with no selector runs none of them.
                    try { _ = new SystemSignalId(entry.SignalId!); }
                    catch (ArgumentException exception) { diagnostics.Add(Error("InvalidMapEntrySignalId", exception.Message, entry.Id)); }
                }
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && hasRole)
                {
                    try { StableIdentity.Validate(entry.SignalRole, nameof(entry.SignalRole)); }
                    catch (ArgumentException exception) { diagnostics.Add(Error("InvalidMapEntrySignalRole", exception.Message, entry.Id)); }
                }
                else if (entry.ValueSource == ProtocolMapEntryValueSource.Target && hasEquipmentPoint)
                {
                    try { StableIdentity.Validate(entry.EquipmentPointRole, nameof(entry.EquipmentPointRole)); }
                    catch (ArgumentException exception) { diagnostics.Add(Error("InvalidMapEntryEquipmentPointRole", exception.Message, entry.Id)); }
                }
            }
            // An undefined value in any of the seven enums produces one combined error and skips
            // every encoding check below for this entry.
            if (!Enum.IsDefined(entry.Flow) || !Enum.IsDefined(entry.Table) || !Enum.IsDefined(entry.ValueType) || !Enum.IsDefined(entry.ByteOrder) || !Enum.IsDefined(entry.WordOrder) || !Enum.IsDefined(entry.CodecKind) || !Enum.IsDefined(entry.Access)) diagnostics.Add(Error("InvalidMapEntryEncoding", $"Protocol map entry '{entry.Id}' contains an unsupported flow, table, value type, order, codec, or access value.", entry.Id));
            else
            {
                // The pattern binds before &&, so this reads as "Constant or EndpointUnitId, and
                // not (Egress with Read)".
                if (entry.ValueSource is ProtocolMapEntryValueSource.Constant or ProtocolMapEntryValueSource.EndpointUnitId && (entry.Flow != ProtocolProjectionFlow.Egress || entry.Access != ProtocolProjectionAccess.Read))
                    diagnostics.Add(Error("InvalidTemplateValueDirection", $"Template-value entry '{entry.Id}' must be a read-only egress projection.", entry.Id));
                int registerOffset = entry.RegisterOffset;
                // Only the start offset is bounded here, to 0 through 65535 inclusive.
                if (registerOffset is < 0 or > MaximumRegisterOffset) diagnostics.Add(Error("InvalidMapEntryOffset", $"Protocol map entry '{entry.Id}' requires register offset 0..{MaximumRegisterOffset}.", entry.Id));
                // This codec adds constraints on table, value type and unit on top of the general
                // checks.
                if (entry.CodecKind == RawCodecKind.Adam6217Percent)
                {
                    if (entry.Table != RawModbusTable.HoldingRegister || entry.ValueType != RawRegisterValueType.Unsigned16 || entry.UnitId != EngineeringUnits.Percent.Id)
                        diagnostics.Add(Error("InvalidAdam6217Codec", "ADAM-6217 percentage encoding requires an Unsigned16 holding register and percent unit.", entry.Id));
                }
                if (string.IsNullOrWhiteSpace(entry.UnitId) || string.IsNullOrWhiteSpace(entry.Dimension)) diagnostics.Add(Error("MissingProjectionUnit", $"Protocol map entry '{entry.Id}' requires engineering unit and dimension metadata.", entry.Id));
                // Precision must be strictly positive. A Linear codec additionally rejects a scale
                // with magnitude below 1e-12, such as 0 or 1e-13. Other codecs may use a zero
                // scale.
                if (!double.IsFinite(entry.Scale) || !double.IsFinite(entry.Offset) || !double.IsFinite(entry.Precision) || entry.Precision <= 0 || entry.CodecKind == RawCodecKind.Linear && Math.Abs(entry.Scale) < 1e-12) diagnostics.Add(Error("InvalidProjectionCodec", $"Protocol map entry '{entry.Id}' has an invalid codec scale, offset, or precision.", entry.Id));
                // The && binds tighter than ||, so the entry fails if the table is neither holding
                // register nor coil, or if access is not Write.
                if (entry.Flow == ProtocolProjectionFlow.Ingress && (entry.Table != RawModbusTable.HoldingRegister && entry.Table != RawModbusTable.Coil || entry.Access != ProtocolProjectionAccess.Write)) diagnostics.Add(Error("InvalidIngressMapEntry", $"Ingress entry '{entry.Id}' requires a writable holding register or coil.", entry.Id));
                // The "Boolean" dimension is matched ordinally, so "boolean" fails.
                if (entry.Table == RawModbusTable.Coil && (entry.ValueType != RawRegisterValueType.Unsigned16 || !string.Equals(entry.Dimension, "Boolean", StringComparison.Ordinal))) diagnostics.Add(Error("InvalidCoilMapEntry", $"Coil entry '{entry.Id}' requires Unsigned16 encoding and Boolean dimension metadata.", entry.Id));
                // Together with the ingress rule, flow fixes the access: Egress requires Read, and
                // Ingress requires Write.
                if (entry.Flow == ProtocolProjectionFlow.Egress && entry.Access != ProtocolProjectionAccess.Read) diagnostics.Add(Error("InvalidEgressMapEntry", $"Egress entry '{entry.Id}' requires read access.", entry.Id));
            }
        }
        // The overlap check runs regardless of earlier errors. Entries whose Table is undefined
        // never match any iterated value, so they are left out.
        foreach (RawModbusTable table in Enum.GetValues<RawModbusTable>())
        {
            // Maps each occupied slot to the Id of the first entry that claimed it, and is rebuilt
            // for every table.
            var claims = new Dictionary<int, string>();
            // Disabled entries may overlap freely. OrderBy is stable, so for equal offsets the
            // earlier entry in the list becomes the owner.
            foreach (var entry in entries.Where(item => item.Enabled && item.Table == table && Enum.IsDefined(item.ValueType)).OrderBy(item => item.RegisterOffset))
            {
                // For example, if WordCount returns 2 for an entry at offset 10, it claims slots
                // 10 and 11. A later entry at offset 11 is then reported as overlapping at 11.
                int width = RawModbusCodec.WordCount(entry.ValueType);
                for (int offset = 0; offset < width; offset++)
                {
                    int slot = entry.RegisterOffset + offset;
                    // One diagnostic is added per clashing slot, so a two-word overlap yields two.
                    // The original owner keeps the slot.
                    if (claims.TryGetValue(slot, out string? owner)) diagnostics.Add(Error("OverlappingMapEntries", $"Map profile '{profile.Id}' entries '{owner}' and '{entry.Id}' overlap at {table} offset {slot}.", entry.Id));
                    else claims[slot] = entry.Id;
                }
            }
        }
        // Catalog diagnostics are mapped severity for severity, with any other severity becoming
        // Information, and they carry no entry id.
        foreach (var compatibility in EquipmentProfileCatalog.Default.ValidateMapCompatibility(profile)!)
            diagnostics.Add(new(compatibility.Severity switch { EquipmentProfileDiagnosticSeverity.Warning => ProtocolProjectionDiagnosticSeverity.Warning, EquipmentProfileDiagnosticSeverity.Error => ProtocolProjectionDiagnosticSeverity.Error, _ => ProtocolProjectionDiagnosticSeverity.Information }, compatibility.Code, compatibility.Message, null, null));
        return diagnostics.AsReadOnly();
    }

    /// <summary>
    /// The single error diagnostic reuses the result message, so both texts match.
    /// </summary>
    private static ProtocolMapProfileFileOperationResult Failure(string message, string code)
        => new(false, message, null, Array.AsReadOnly(new[] { Error(code, message) }));
    /// <summary>
    /// The fourth constructor argument is always null for diagnostics built here.
    /// </summary>
    private static ProtocolProjectionDiagnostic Error(string code, string message, string? entryId = null) => new(ProtocolProjectionDiagnosticSeverity.Error, code, message, null, entryId);
    /// <summary>
    /// Serialize then deserialize with the shared options builds a new object graph. The
    /// null-forgiving operator relies on a non-null profile never serializing to null.
    /// </summary>
    private static ProjectProtocolMapProfileDefinition Clone(ProjectProtocolMapProfileDefinition profile) => JsonSerializer.Deserialize<ProjectProtocolMapProfileDefinition>(JsonSerializer.Serialize(profile, JsonOptions), JsonOptions)!;

    /// <summary>
    /// Writes the whole content to a uniquely named sibling file first, then swaps it in, so the
    /// target is either the old or the new complete file.
    /// </summary>
    private static void AtomicWrite(string fullPath, string content)
    {
        // Creates the parent folder, so exporting into a new directory does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The GUID suffix keeps concurrent saves from sharing a temp file. CreateNew would throw
        // if one already existed.
        string temporaryPath = $"{fullPath}.tmp-{Guid.NewGuid():N}";
        // The finally block deletes the temp file if any step failed. After a successful Replace
        // or Move, the temp file no longer exists.
        try
        {
            // WriteThrough plus Flush(true) pushes the bytes to disk before the swap, so the
            // replaced file is never partially written.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) { writer.Write(content); writer.Flush(); stream.Flush(true); }
            // Replace keeps the previous file as "<path>.bak" and passes true to ignore metadata
            // merge errors. A Move is used when there is no existing target.
            if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, fullPath + ".bak", true);
            else File.Move(temporaryPath, fullPath);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
}
