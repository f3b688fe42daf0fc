/*
 * Checks operator-authored binding definitions against the signal and point registries and, when
 * no Error diagnostic arises, returns an ordered plan. Compile checks for duplicate IDs across
 * every definition, then passes each enabled definition through ValidateAndCompile, which appends
 * to shared diagnostic and compiled lists. ValidateTopology then looks for conflicts between the
 * compiled entries. Any Error yields a failed result with no plan, while Information diagnostics
 * alone do not block it. The plan carries a SHA-256 signature over all definitions and the UTC
 * compile time.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Pure validator that turns operator-authored semantic binding definitions into an
/// immutable plan. It creates no runtime objects and never resolves a Modbus
/// source or target “because one exists”; every native address must be declared on a
/// System Point and every endpoint must be known to its registry.
/// </summary>
public sealed class EquipmentBindingCompiler
{
    /// <summary>
    /// Both registries are only read, through TryGetDefinition and TryGetModbusBinding.
    /// </summary>
    private readonly SystemSignalRegistry _signals;
    private readonly SystemPointRegistry _points;
    public EquipmentBindingCompiler(SystemSignalRegistry signals, SystemPointRegistry points)
    {
        _signals = signals ?? throw new ArgumentNullException(nameof(signals));
        _points = points ?? throw new ArgumentNullException(nameof(points));
    }
    public EquipmentBindingCompileResult Compile(IEnumerable<EquipmentBindingDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);
        // The input is copied to an array once because it is enumerated three times: for
        // duplicates, for validation and for the signature.
        var source = definitions.ToArray(); var diagnostics = new List<EquipmentBindingDiagnostic>(); var compiled = new List<CompiledEquipmentBinding>();
        // Disabled definitions count here too, and the comparison is ordinal, so "a" and "A" are
        // distinct IDs. Each duplicated ID yields one diagnostic, however many copies exist.
        foreach (var duplicate in source.GroupBy(item => item.Id, StringComparer.Ordinal).Where(group => group.Count() > 1))
            diagnostics.Add(Error("DuplicateBindingId", $"Equipment binding ID '{duplicate.Key}' is duplicated.", duplicate.Key));
        // Disabled definitions are never validated or planned, yet they still affect the duplicate
        // check and the signature.
        foreach (var definition in source.Where(item => item.Enabled)) ValidateAndCompile(definition, diagnostics, compiled);
        // Topology runs even after per-binding errors, so every conflict is reported in one pass.
        // It only sees entries that reached compiled, which excludes those rejected for an invalid
        // ID, signal or point.
        ValidateTopology(compiled, diagnostics);
        if (diagnostics.Any(item => item.Severity == EquipmentBindingDiagnosticSeverity.Error))
            return new EquipmentBindingCompileResult(false, null, diagnostics.AsReadOnly());
        // Ingress is grouped by signal, with higher priority first. For one command fed at
        // priorities 5 and 2, the priority-5 binding comes first, and ties are broken by binding
        // ID.
        var ingress = compiled.Where(item => item.Definition.Direction == EquipmentBindingDirection.ToSystem)
            .OrderBy(item => item.Definition.SignalId.Value, StringComparer.Ordinal).ThenByDescending(item => item.Definition.Priority).ThenBy(item => item.Definition.Id, StringComparer.Ordinal).ToArray();
        var egress = compiled.Where(item => item.Definition.Direction == EquipmentBindingDirection.FromSystem)
            .OrderBy(item => item.Definition.EquipmentPointId.Value, StringComparer.Ordinal).ThenBy(item => item.Definition.Id, StringComparer.Ordinal).ToArray();
        // The signature is deterministic for the same definitions, but the timestamp differs on
        // every compile.
        var plan = new CompiledEquipmentBindingPlan(ComputeSignature(source), DateTime.UtcNow, Array.AsReadOnly(ingress), Array.AsReadOnly(egress));
        return new EquipmentBindingCompileResult(true, plan, diagnostics.AsReadOnly());
    }
    private void ValidateAndCompile(EquipmentBindingDefinition definition, ICollection<EquipmentBindingDiagnostic> diagnostics, ICollection<CompiledEquipmentBinding> compiled)
    {
        // An invalid ID ends validation for this definition; later checks would only add noise
        // against a bad key.
        try { StableIdentity.Validate(definition.Id, nameof(definition.Id)); }
        catch (ArgumentException ex) { diagnostics.Add(Error("InvalidBindingId", ex.Message, definition.Id)); return; }
        // An unknown signal returns before the point lookup, so at most one lookup failure is
        // reported per binding.
        if (!_signals.TryGetDefinition(definition.SignalId, out var signal)) { diagnostics.Add(Error("UnknownSystemSignal", $"Binding '{definition.Id}' refers to unknown System Signal '{definition.SignalId}'.", definition.Id)); return; }
        if (!_points.TryGetDefinition(definition.EquipmentPointId, out var point)) { diagnostics.Add(Error("UnknownEquipmentPoint", $"Binding '{definition.Id}' refers to unknown equipment point '{definition.EquipmentPointId}'.", definition.Id)); return; }
        // Math.Abs(scale) < double.Epsilon is true only for zero, so tiny non-zero scales pass.
        // This check does not return, so the binding still reaches the later checks and the
        // compiled list.
        if (!double.IsFinite(definition.Transform.Scale) || Math.Abs(definition.Transform.Scale) < double.Epsilon || !double.IsFinite(definition.Transform.Offset))
            diagnostics.Add(Error("InvalidTransform", $"Binding '{definition.Id}' requires a finite, non-zero scale and finite offset.", definition.Id));
        // A point without a unit compares as null, which fails against any non-null signal
        // dimension.
        if (!string.Equals(signal.EngineeringUnit.Dimension, point.EngineeringUnit?.Dimension, StringComparison.Ordinal))
            diagnostics.Add(Error("DimensionMismatch", $"Binding '{definition.Id}' cannot connect {signal.EngineeringUnit.Dimension} System Signal '{signal.Id}' to {point.EngineeringUnit?.Dimension ?? "missing-unit"} equipment point '{point.Id}'.", definition.Id));
        // All numeric types are treated as interchangeable, while non-numeric types must match
        // exactly.
        if (!CompatibleTypes(signal.DataType, point.DataType)) diagnostics.Add(Error("DataTypeMismatch", $"Binding '{definition.Id}' cannot connect {signal.DataType} System Signal '{signal.Id}' to {point.DataType} equipment point '{point.Id}'.", definition.Id));
        // For a non-numeric signal only the identity transform is accepted: scale 1 and offset 0
        // within double.Epsilon.
        if (!IsNumeric(signal.DataType) && (Math.Abs(definition.Transform.Scale - 1d) > double.Epsilon || Math.Abs(definition.Transform.Offset) > double.Epsilon))
            diagnostics.Add(Error("NonNumericTransform", $"Binding '{definition.Id}' cannot scale or offset a non-numeric value.", definition.Id));
        if (definition.Direction == EquipmentBindingDirection.ToSystem)
        {
            // ToSystem means the equipment supplies the signal, so signals whose value comes from
            // the system side are refused.
            if (signal.Kind == SystemSignalKind.CalculatedResult || signal.Access == SystemSignalAccess.Publish)
                diagnostics.Add(Error("ResultProducerBoundary", $"Binding '{definition.Id}' cannot supply calculated/publish-only System Signal '{signal.Id}'. Calculated results belong to the active System Integration plan.", definition.Id));
            if (point.Access == SystemPointAccess.Configuration)
                diagnostics.Add(Error("ConfigurationPointSource", $"Binding '{definition.Id}' cannot use configuration point '{point.Id}' as a live System Signal source.", definition.Id));
            // Commands are exempt here because several writers are allowed for them;
            // ValidateTopology arbitrates them by priority instead.
            if (signal.Kind != SystemSignalKind.Command && signal.ProducerPolicy != SystemSignalProducerPolicy.SingleActiveProducer)
                diagnostics.Add(Error("MissingProducerPolicy", $"Binding '{definition.Id}' requires System Signal '{signal.Id}' to declare one active producer.", definition.Id));
        }
        else
        {
            // FromSystem writes to the point, so only the three writable access kinds are
            // accepted.
            if (point.Access is not (SystemPointAccess.Command or SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput))
                diagnostics.Add(Error("ReadOnlyEquipmentTarget", $"Binding '{definition.Id}' cannot write System Signal '{signal.Id}' to read-only equipment point '{point.Id}'.", definition.Id));
        }
        RegisterTarget? target = null; string? encoding = null; int? bit = null;
        // Native addresses use 40001-based holding-register numbering and are turned into
        // zero-based offsets: 40001 becomes 0 and 40010 becomes 9. An address below 40001 leaves
        // target, encoding and bit null.
        if (_points.TryGetModbusBinding(point.Id, out var native))
        {
            if (native.RegisterAddress < 40001) diagnostics.Add(Error("InvalidNativeRegister", $"Equipment point '{point.Id}' has invalid native holding-register address {native.RegisterAddress}.", definition.Id));
            else { target = new RegisterTarget(point.DeviceId, native.RegisterAddress - 40001); encoding = native.Encoding; bit = native.BitIndex; }
        }
        else diagnostics.Add(new EquipmentBindingDiagnostic(EquipmentBindingDiagnosticSeverity.Information, "RegistryOnlyEquipmentPoint", $"Binding '{definition.Id}' uses registry-only equipment point '{point.Id}'; no native register will be read or written.", definition.Id));
        // The binding is added even when errors were recorded above, so topology checks still
        // cover it; Compile then discards everything.
        compiled.Add(new CompiledEquipmentBinding(definition, signal, point, target, encoding, bit));
    }
    private static void ValidateTopology(IReadOnlyCollection<CompiledEquipmentBinding> bindings, ICollection<EquipmentBindingDiagnostic> diagnostics)
    {
        // Each point may have only one FromSystem writer, and the diagnostic is attributed to the
        // first binding in the group.
        foreach (var group in bindings.Where(b => b.Definition.Direction == EquipmentBindingDirection.FromSystem).GroupBy(b => b.Definition.EquipmentPointId).Where(g => g.Count() > 1))
            diagnostics.Add(Error("DuplicateEquipmentTarget", $"Equipment point '{group.Key}' has more than one FromSystem binding.", group.First().Definition.Id));
        foreach (var group in bindings.Where(b => b.Definition.Direction == EquipmentBindingDirection.ToSystem).GroupBy(b => b.Definition.SignalId))
        {
            // All members share one SignalId, so the first member's signal kind stands for the
            // whole group.
            if (group.First().Signal.Kind == SystemSignalKind.Command)
            {
                // Command writers must have distinct priorities. Priorities 3, 3 and 1 give one
                // diagnostic, for priority 3.
                foreach (var priority in group.GroupBy(item => item.Definition.Priority).Where(item => item.Count() > 1))
                    diagnostics.Add(Error("DuplicateCommandPriority", $"Command '{group.Key}' has multiple equipment writers at priority {priority.Key}.", priority.First().Definition.Id));
            }
            else if (group.Count() > 1) diagnostics.Add(Error("DuplicateSystemProducer", $"System Signal '{group.Key}' has more than one equipment producer.", group.First().Definition.Id));
        }
        // This flags a signal and point pair bound in both directions. Such a pair also trips the
        // broader per-point check below, so both diagnostics appear.
        foreach (var route in bindings.GroupBy(b => (b.Definition.SignalId, b.Definition.EquipmentPointId)).Where(group => group.Select(item => item.Definition.Direction).Distinct().Count() > 1))
            diagnostics.Add(Error("BidirectionalLoop", $"System Signal '{route.Key.SignalId}' and equipment point '{route.Key.EquipmentPointId}' cannot be bound in both directions.", route.First().Definition.Id));
        // This is per point regardless of signal: a point cannot be both an ingress source and an
        // egress target.
        foreach (var point in bindings.GroupBy(b => b.Definition.EquipmentPointId).Where(group => group.Select(item => item.Definition.Direction).Distinct().Count() > 1))
            diagnostics.Add(Error("EquipmentPointDirectionConflict", $"Equipment point '{point.Key}' cannot be both an ingress source and an egress target. Use separate native points or a future explicitly loop-protected ReadWrite route.", point.First().Definition.Id));
    }
    /// <summary>
    /// Argument order does not matter; equal types or any two numeric types are compatible.
    /// </summary>
    private static bool CompatibleTypes(SystemPointDataType left, SystemPointDataType right) => left == right || (IsNumeric(left) && IsNumeric(right));
    private static bool IsNumeric(SystemPointDataType type) => type is SystemPointDataType.SignedInteger or SystemPointDataType.UnsignedInteger or SystemPointDataType.FloatingPoint;
    private static EquipmentBindingDiagnostic Error(string code, string message, string id) => new(EquipmentBindingDiagnosticSeverity.Error, code, message, id);
    private static string ComputeSignature(IEnumerable<EquipmentBindingDefinition> definitions)
    {
        // Sorting by ID makes the signature independent of input order. The "R" format with the
        // invariant culture keeps doubles identical across cultures, and including Enabled means
        // toggling a binding changes the signature.
        var raw = string.Join('\n', definitions.OrderBy(item => item.Id, StringComparer.Ordinal).Select(item => string.Join('|', item.Id, item.SignalId.Value, item.EquipmentPointId.Value, item.Direction, item.Transform.Scale.ToString("R", CultureInfo.InvariantCulture), item.Transform.Offset.ToString("R", CultureInfo.InvariantCulture), item.Priority, item.Enabled)));
        // The digest is written as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
