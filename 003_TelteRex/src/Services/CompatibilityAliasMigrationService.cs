/*
 * Classifies each legacy compatibility alias against a draft of equipment bindings and, where it
 * can, proposes an identity binding to replace it. Analyze checks direction, signal and point
 * availability through the two registries, then looks for matching bindings. When none exists, it
 * builds a deterministic candidate and compiles it with the draft, using the compiler created in
 * the constructor. Accepted candidates join the working list, so later aliases are judged against
 * earlier proposals.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class CompatibilityAliasMigrationService
{
    private readonly SystemSignalRegistry _signals;
    private readonly SystemPointRegistry _points;
    private readonly EquipmentBindingCompiler _compiler;

    public CompatibilityAliasMigrationService(SystemSignalRegistry signals, SystemPointRegistry points)
    {
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _points = points ?? throw new ArgumentNullException(nameof(points));
        _compiler = new EquipmentBindingCompiler(signals, points);
    }

    /// <summary>
    /// Every path adds exactly one entry before continuing, so each alias yields one result. The
    /// caller's binding sequence is copied into a local list and is not changed.
    /// </summary>
    public IReadOnlyList<CompatibilityAliasMigrationEntry> Analyze(
        IEnumerable<SystemSignalCompatibilityAlias> aliases,
        IEnumerable<EquipmentBindingDefinition> currentBindings)
    {
        ArgumentNullException.ThrowIfNull(aliases);
        ArgumentNullException.ThrowIfNull(currentBindings);
        var bindings = currentBindings.ToList();
        var entries = new List<CompatibilityAliasMigrationEntry>();
        // Ordinal sorting makes both the output order and the build-up of Ready candidates
        // independent of input order.
        foreach (var alias in aliases.OrderBy(item => item.LegacyPointId.Value, StringComparer.Ordinal))
        {
            if (!TryDirection(alias.Direction, out var direction))
            {
                entries.Add(new(alias, CompatibilityAliasMigrationState.Unsupported,
                    "Bidirectional compatibility aliases require an explicit loop-prevention policy."));
                continue;
            }
            if (!_signals.TryGetDefinition(alias.SignalId, out var signal))
            {
                entries.Add(new(alias, CompatibilityAliasMigrationState.Unavailable,
                    $"Canonical System Signal '{alias.SignalId}' is not available in the current System model."));
                continue;
            }
            if (!_points.TryGetDefinition(alias.LegacyPointId, out _))
            {
                entries.Add(new(alias, CompatibilityAliasMigrationState.Unavailable,
                    $"Legacy equipment point '{alias.LegacyPointId}' is not available in the live equipment registry."));
                continue;
            }
            // A match needs the same signal, legacy point and mapped direction. A binding for the
            // same pair in the opposite direction does not count.
            var existing = bindings.Where(item => item.SignalId == alias.SignalId
                                                  && item.EquipmentPointId == alias.LegacyPointId
                                                  && item.Direction == direction).ToArray();
            if (existing.Length > 1)
            {
                entries.Add(new(alias, CompatibilityAliasMigrationState.Conflict,
                    "The draft contains more than one binding for this compatibility route."));
                continue;
            }
            if (existing.Length == 1)
            {
                var binding = existing[0];
                // Comparing against double.Epsilon means only a scale of exactly 1 and an offset
                // of exactly 0 count as identity. A scale of 1.0001 yields Conflict even when the
                // binding is enabled.
                var identity = Math.Abs(binding.Transform.Scale - 1) < double.Epsilon
                               && Math.Abs(binding.Transform.Offset) < double.Epsilon;
                entries.Add(new(alias,
                    binding.Enabled && identity ? CompatibilityAliasMigrationState.Covered : CompatibilityAliasMigrationState.Conflict,
                    binding.Enabled && identity
                        ? $"Covered by enabled binding '{binding.Id}'."
                        : $"Binding '{binding.Id}' exists but is disabled or changes the canonical engineering value."));
                continue;
            }
            var candidate = CreateCandidate(alias, direction, signal);
            var compiled = _compiler.Compile(bindings.Append(candidate));
            if (!compiled.Succeeded)
            {
                // Only Error-severity messages are reported, de-duplicated ordinally and joined
                // with spaces. A failed compile with no error diagnostic gets the generic text.
                string[] conflicts = compiled.Diagnostics
                    .Where(item => item.Severity == EquipmentBindingDiagnosticSeverity.Error)
                    .Select(item => item.Message).Distinct(StringComparer.Ordinal).ToArray();
                entries.Add(new(alias, CompatibilityAliasMigrationState.Conflict,
                    conflicts.Length == 0
                        ? "The compatibility route conflicts with the current equipment-binding draft."
                        : string.Join(" ", conflicts)));
                continue;
            }
            entries.Add(new(alias, CompatibilityAliasMigrationState.Ready,
                "A typed identity binding can replace this compatibility alias after review.", candidate));
            // Once added, the candidate is part of the draft for later iterations. A later alias
            // with the same route is then reported as Covered, and a clashing one may fail
            // compilation.
            bindings.Add(candidate);
        }
        return new System.Collections.ObjectModel.ReadOnlyCollection<CompatibilityAliasMigrationEntry>(entries);
    }

    private static EquipmentBindingDefinition CreateCandidate(
        SystemSignalCompatibilityAlias alias, EquipmentBindingDirection direction, SystemSignalDefinition signal)
    {
        // The id depends only on point, signal and direction, so reruns give the same id. The seed
        // "P1|S1|ToSystem" is SHA-256 hashed and hex-encoded, and its first 12 characters are
        // lower-cased to produce "compat-alias-" plus 12 hex digits.
        var seed = $"{alias.LegacyPointId.Value}|{alias.SignalId.Value}|{direction}";
        var suffix = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(seed)))[..12].ToLowerInvariant();
        // The argument after the transform is 100 only for ToSystem routes of Measurement signals
        // and 0 otherwise. Every candidate is enabled and uses scale 1 with offset 0.
        var publishing = direction == EquipmentBindingDirection.ToSystem && signal.Kind == SystemSignalKind.Measurement;
        return new EquipmentBindingDefinition("compat-alias-" + suffix, alias.SignalId, alias.LegacyPointId,
            direction, new EquipmentSignalTransform(1, 0), publishing ? 100 : 0, true,
            "Reviewed migration of compatibility alias: " + alias.Description);
    }

    private static bool TryDirection(SystemSignalAliasDirection direction, out EquipmentBindingDirection result)
    {
        // Any direction other than ToSystem maps to FromSystem here, but the return value is true only
        // for ToSystem and FromSystem, so callers must check it before using the result.
        result = direction == SystemSignalAliasDirection.ToSystem
            ? EquipmentBindingDirection.ToSystem : EquipmentBindingDirection.FromSystem;
        return direction == SystemSignalAliasDirection.ToSystem || direction == SystemSignalAliasDirection.FromSystem;
    }
}
