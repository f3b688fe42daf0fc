/*
 * Maps a TT or VT compressor device to its behavior table, checks the table's JSON against its
 * SHA-256 and the device identity, and builds a simulation engine from it. Import and
 * ImportEmbedded both build a ProjectModularCompressorBehavior and run Read on it before
 * returning, so they never return an asset that fails a check. Read parses the JSON twice. The
 * first pass, as a raw JsonDocument, requires an explicit configuration object with each threshold
 * present as a number. The second pass, as a typed StateSimulationTableSet, checks identity,
 * ranges and every state table. CreateEngine takes the set Read returned and loads it into an
 * engine with fixed blending, regime and synthetic-start settings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;
namespace TelteRex.Services
{
  // Imports, validates and constructs the mandatory modular compressor behavior engine and table semantics.
  public static class ModularCompressorBehaviorService
  {
    /// <summary>
    /// Shared by both deserialize calls so Import and Read read the table the same way: property
    /// names match case-insensitively and enums are read from their string names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Only these two profile ids are accepted. Every method below calls this, so any other profile
    /// throws before tables are read.
    /// </summary>
    public static string Family(ProjectDeviceDefinition device) => device.EquipmentProfileId switch { "quavodor.compressor.tt" => "TT", "quavodor.compressor.vt" => "VT", _ => throw new InvalidDataException("Assembly execution requires a supported TT or VT compressor profile: " + device.DisplayName) };
    public static CompressorPointCatalog Catalog(string family) => family switch { "TT" => new TTPointCatalog(), "VT" => new VTPointCatalog(), _ => throw new InvalidDataException("Unsupported compressor family: " + family) };
    /// <summary>
    /// Produces 64 uppercase hex characters. The stored hashes compared below use ordinal equality,
    /// so they must be in this same form.
    /// </summary>
    public static string Hash(string json) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    public static ProjectModularCompressorBehavior Import(string json, string sourceName, ProjectDeviceDefinition device)
    {
      // Metadata is read here only to seed Model and Refrigerant. If either is missing it becomes
      // empty, and Read then rejects it against the device model or the non-blank refrigerant
      // rule.
      var set = JsonSerializer.Deserialize<StateSimulationTableSet>(json, Json) ?? throw new InvalidDataException("Empty behavior table.");
      var asset = new ProjectModularCompressorBehavior { Model = set.Metadata?.Model ?? "", Refrigerant = set.Metadata?.Refrigerant ?? "", SourceName = Path.GetFileName(sourceName), TableJson = json, Sha256 = Hash(json) };
      Read(asset, device); return asset;
    }
    public static ProjectModularCompressorBehavior ImportEmbedded(ProjectBehaviorAsset embedded, ProjectDeviceDefinition device)
    {
      // Blank JSON and a hash mismatch are both rejected before any parsing.
      if (string.IsNullOrWhiteSpace(embedded.TableJson) || embedded.TableSha256 != Hash(embedded.TableJson)) throw new InvalidDataException("Embedded compressor behavior does not match its SHA-256.");
      // Non-fallback tables take the normal Import path under a source name built from their hash.
      if (embedded.SourceMode != CompressorBehaviorTableSourceMode.GlobalFallback) return Import(embedded.TableJson, "embedded-" + embedded.TableSha256 + ".json", device);
      var identity = embedded.Identity;
      // A global fallback table may lack its own identity, so the embedded identity must name this
      // device's family and model and carry a refrigerant.
      if (identity.CompressorType != Family(device) || identity.Model != device.Model || string.IsNullOrWhiteSpace(identity.Refrigerant)) throw new InvalidDataException("Embedded fallback identity must match its selected compressor.");
      // Setting EmbeddedFallbackIdentity makes Read check the table metadata against this identity
      // and then overwrite it.
      var asset = new ProjectModularCompressorBehavior { Model = identity.Model, Refrigerant = identity.Refrigerant, SourceName = "embedded-global-fallback.json", TableJson = embedded.TableJson, Sha256 = embedded.TableSha256, EmbeddedFallbackIdentity = identity };
      Read(asset, device); return asset;
    }
    public static StateSimulationTableSet Read(ProjectModularCompressorBehavior asset, ProjectDeviceDefinition device)
    {
      void Require(bool valid, string message) { if (!valid) throw new InvalidDataException(message); }
      // Only contract version 1 is accepted, and a null asset fails here. That is why later lines
      // can use the null-forgiving operator.
      Require(asset is not null && asset.EngineContractVersion == 1 && !string.IsNullOrWhiteSpace(asset.TableJson) && !string.IsNullOrWhiteSpace(asset.SourceName), "A complete supported compressor behavior asset is required.");
      Require(asset!.Sha256 == Hash(asset.TableJson!), "Compressor behavior content does not match its SHA-256.");
      var family = Family(device);
      Require(device.Model == asset.Model, "Compressor model must match its embedded behavior table.");
      using var document = JsonDocument.Parse(asset.TableJson!);
      // Checked on the raw JSON so that configuration must be literally present; the typed object
      // alone cannot show whether the key was written.
      Require(document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.EnumerateObject().Any(property => property.Name.Equals("configuration", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Object), "An explicit state-machine configuration is required; local/default configuration cannot replace it.");
      var configurations = document.RootElement.EnumerateObject().Where(property => property.Name.Equals("configuration", StringComparison.OrdinalIgnoreCase)).ToArray();
      // Keys are compared case-insensitively, so "configuration" and "Configuration" together
      // count as two and fail.
      Require(configurations.Length == 1, "Behavior configuration cannot be ambiguous.");
      foreach (var name in new[] { "minimumRunningRPM", "rpmStabilityTolerance", "rpmStabilityDuration", "runningUnstableExitDuration", "powerInterruptVACThreshold", "stoppedRPMThreshold", "stopDemandThreshold" })
      {
        // Each threshold must appear exactly once, as a JSON number. A quoted "5" or a duplicate
        // in a different case fails.
        Require(configurations[0].Value.EnumerateObject().Count(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Number) == 1, "An explicit numeric " + name + " is required.");
      }
      var set = JsonSerializer.Deserialize<StateSimulationTableSet>(asset.TableJson!, Json) ?? throw new InvalidDataException("Empty behavior table.");
      var fallbackIdentity = asset.EmbeddedFallbackIdentity;
      if (fallbackIdentity is not null)
      {
        // The table's CompressorType must equal the family, or be empty with CompressorModel
        // holding the family. An empty table model or refrigerant is accepted, because the next
        // lines fill it from the identity.
        var identityMatches = fallbackIdentity.CompressorType == family && fallbackIdentity.Model == asset.Model && fallbackIdentity.Refrigerant == asset.Refrigerant && set.Metadata is not null && (set.Metadata.CompressorType == family || (string.IsNullOrEmpty(set.Metadata.CompressorType) && set.Metadata.CompressorModel == family)) && (string.IsNullOrEmpty(set.Metadata.Model) || set.Metadata.Model == fallbackIdentity.Model) && (string.IsNullOrEmpty(set.Metadata.Refrigerant) || set.Metadata.Refrigerant == fallbackIdentity.Refrigerant);
        Require(identityMatches, "Embedded fallback family/identity differs.");
        set.Metadata!.CompressorType = family;
        set.Metadata.Model = fallbackIdentity.Model;
        set.Metadata.Refrigerant = fallbackIdentity.Refrigerant;
        set.Metadata.LiftMode = fallbackIdentity.LiftMode.ToString();
      }
      Require(set.Metadata is not null && set.Metadata.Model == asset.Model && set.Metadata.CompressorType == family && !string.IsNullOrWhiteSpace(asset.Refrigerant) && set.Metadata.Refrigerant == asset.Refrigerant, "The embedded table's model, compressor type and refrigerant must match its asset identity.");
      // An empty lift mode is allowed. Otherwise it must parse case-insensitively to a defined
      // member, so a numeric string such as "99" is rejected by IsDefined.
      Require(string.IsNullOrEmpty(set.Metadata.LiftMode) || (Enum.TryParse<CompressorLiftMode>(set.Metadata.LiftMode, true, out var lift) && Enum.IsDefined(lift)), "Unsupported behavior lift mode.");
      // Device overrides are only compared for TT compressors, and only when the override key
      // exists.
      if (family == "TT" && device.DeviceMapOverrides.TryGetValue("selectedRefrigerant", out var selectedRefrigerant)) Require(selectedRefrigerant == asset.Refrigerant, "Selected refrigerant differs from the embedded behavior.");
      if (family == "TT" && device.DeviceMapOverrides.TryGetValue("liftMode", out var selectedLift) && !string.IsNullOrEmpty(set.Metadata.LiftMode)) Require(string.Equals(selectedLift, set.Metadata.LiftMode, StringComparison.OrdinalIgnoreCase), "Selected lift mode differs from the embedded behavior.");
      Require(set.Configuration is not null && set.Tables is not null, "Behavior configuration and state tables are required.");
      var configuration = set.Configuration!;
      // Every threshold must be finite and non-negative. For example, MinimumRunningRPM 600 with
      // StoppedRPMThreshold 50 passes, while equal values fail. StopDemandThreshold must be below
      // 100, and RPMStabilityTolerance at most 1.
      Require(new[] { configuration.MinimumRunningRPM, configuration.RPMStabilityTolerance, configuration.RPMStabilityDuration, configuration.RunningUnstableExitDuration, configuration.PowerInterruptVACThreshold, configuration.StoppedRPMThreshold, configuration.StopDemandThreshold }.All(number => double.IsFinite(number) && number >= 0) && configuration.MinimumRunningRPM > configuration.StoppedRPMThreshold && configuration.StopDemandThreshold < 100 && configuration.RPMStabilityTolerance <= 1 && configuration.MinimumDwellTimesSeconds is not null && configuration.MinimumDwellTimesSeconds.All(pair => Enum.IsDefined(pair.Key) && double.IsFinite(pair.Value) && pair.Value >= 0), "Invalid behavior state-machine thresholds.");
      // Every CompressorState member needs its own table whose State matches its key; extra
      // entries are not checked here.
      foreach (var state in Enum.GetValues<CompressorState>())
      {
        Require(set.Tables.TryGetValue(state, out var table) && table is not null && table.State == state && Enum.IsDefined(table.LookupMode) && table.DataPoints is { Count: > 0 } && Enum.IsDefined(table.Origin), $"Missing or malformed {state} table.");
        foreach (var point in table!.DataPoints)
        {
          // Demand must lie in 0..100, value keys must be distinct ignoring case, and each sample
          // must carry ActualSpeedRPM and ActualPowerKW.
          Require(point is not null && double.IsFinite(point.Demand) && point.Demand is >= 0 and <= 100 && double.IsFinite(point.TimeInState) && point.TimeInState >= 0 && point.Values is not null && point.Values.All(value => !string.IsNullOrWhiteSpace(value.Key) && double.IsFinite(value.Value)) && point.Values.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == point.Values.Count && point.Values.ContainsKey("ActualSpeedRPM") && point.Values.ContainsKey("ActualPowerKW"), $"Invalid {state} sample: finite RPM and power are required.");
        }
        // Regimes are optional. A LoadIndexMin greater than LoadIndexMax is only caught when both
        // are set, because lifted comparison with null is false. Indexes must fall inside
        // DataPoints: with 3 samples, only 0 to 2 are valid.
        if (table.Regimes is not null) foreach (var regime in table.Regimes) Require(regime is not null && regime.PointIndexes is { Count: > 0 } && double.IsFinite(regime.Weight) && regime.Weight >= 0 && (regime.LoadIndexMin is null || double.IsFinite(regime.LoadIndexMin.Value)) && (regime.LoadIndexMax is null || double.IsFinite(regime.LoadIndexMax.Value)) && !(regime.LoadIndexMin > regime.LoadIndexMax) && regime.PointIndexes.All(index => index >= 0 && index < table.DataPoints.Count), $"Invalid {state} regime selection or sample indices.");
      }
      return set;
    }
    public static StateBasedSimulationEngine CreateEngine(ProjectModularCompressorBehavior asset, StateSimulationTableSet tables)
    {
      var engine = new StateBasedSimulationEngine(tables.Configuration, false)
      {
        // The authored fixed-slot table is a read-only interpretation identity. Project device state
        // and record identity remain the owners of writable model/refrigerant/lift configuration.
        ActiveBehaviorIdentity = CompressorBehaviorIdentity.Create(tables.Metadata.CompressorType, asset.Model, asset.Refrigerant, Enum.TryParse<CompressorLiftMode>(tables.Metadata.LiftMode, true, out var lift) ? lift : default),
        EnableTransitionBlending = true,
        TransitionBlendDurationSeconds = 2,
        EnableRunningRegimes = true,
        RunningRegimeMinHoldSeconds = 30,
        RunningRegimeRandomSeed = 12345,
        SyntheticStartingEnabled = true,
        SyntheticStartingDurationSeconds = 20,
      };
      // Tables are loaded after the initializer, so the identity and regime settings are already
      // in place.
      engine.LoadTables(tables);
      return engine;
    }
  }
}
