/*
 * Checks a plant module's authored ports and logical role bindings against the block library
 * (`_library`), the point registry (`_registry`) and the optional system-signal catalog
 * (`_systemSignals`). It also builds role bindings from graph nodes and includes the lookup
 * helpers that both paths share. The validators never throw for bad input; they add Error
 * diagnostics, tagged with the module's InstanceId, to a collection the caller passes in.
 * ResolveOutputSignal, ResolveInputSignal and SignalFromUnit turn a node into a (Type, Dimension)
 * pair, and CompatibleDimensions compares those pairs with the declared contract. The remaining
 * static helpers map module ids to types, display names and sort order, build link keys, and
 * deep-copy values through JSON.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class PlantProgramService
{
    /// <summary>
    /// Adds one diagnostic for each broken rule rather than stopping at the first, so a single port
    /// can report several errors. It returns early only when no backing node exists or the node
    /// port cannot be resolved.
    /// </summary>
    private void ValidateAuthoredPort(
        ProjectPlantModuleDefinition module,
        ProjectPlantModulePortDefinition port,
        ICollection<PlantProgramDiagnostic> diagnostics)
    {
        void E(string code, string message)
            => diagnostics.Add(new PlantProgramDiagnostic(PlantTopologyDiagnosticSeverity.Error, code, message, module.InstanceId));

        // SignalType must match a ReusableSignalType member name exactly and case-sensitively, so
        // "boolean" is rejected while "Boolean" is accepted.
        if (!Enum.GetNames<ReusableSignalType>().Contains(port.SignalType, StringComparer.Ordinal))
            E("InvalidModulePortType", $"Port '{port.Name}' has unsupported signal type '{port.SignalType}'.");
        // A declared port must name a real dimension; the placeholders "Any", "Configured" and
        // "Same:…" are only allowed on the node side of the comparison below.
        if (!IsConcreteDimension(port.Dimension))
            E("UnresolvedModulePortDimension", $"Authored port '{port.Name}' requires a concrete dimension, not '{port.Dimension}'.");
        // Boolean and Enumeration ports use their type name as their dimension, for example
        // SignalType "Boolean" with Dimension "Boolean"; a Boolean port with dimension "Ratio"
        // fails here.
        if ((port.SignalType is "Boolean" or "Enumeration") && port.Dimension != port.SignalType)
            E("InvalidModulePortDimension", $"Port '{port.Name}' of type {port.SignalType} requires dimension {port.SignalType}.");
        if (port.IsRequired && port.Direction != "Input")
            E("InvalidRequiredModulePort", $"Only inputs may be required; '{port.Name}' is {port.Direction}.");

        // Only these node kinds can back a module port, and the node is matched by exact Id. If no
        // node matches, the method returns without a diagnostic.
        var node = module.Graph.Nodes.FirstOrDefault(item =>
            (item.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output or VisualGraphNodeKind.Constant
                or VisualGraphNodeKind.Block or VisualGraphNodeKind.RawRegisterInput)
            && string.Equals(item.Id, port.NodeId, StringComparison.Ordinal));
        if (node == null) return;

        (string Type, string Dimension)? actual = null;
        // For a library block, the port direction picks the block's Inputs or Outputs list, and
        // the name must match NodePort exactly. A block type missing from the library falls
        // through to the "Value" branch instead.
        if (node.Kind == VisualGraphNodeKind.Block
            && _library.TryGet(node.BlockType ?? string.Empty, out var authoredBlock))
        {
            var authoredPort = (port.Direction == "Input" ? authoredBlock.Inputs : authoredBlock.Outputs)
                .FirstOrDefault(item => string.Equals(item.Name, port.NodePort, StringComparison.Ordinal));
            if (authoredPort != null) actual = (authoredPort.Type.ToString(), authoredPort.Dimension);
        }
        else if (string.Equals(port.NodePort, "Value", StringComparison.Ordinal))
        {
            // Nodes other than resolved blocks expose a single port called "Value": outputs come
            // from source-like nodes and inputs go into Output nodes. Any other combination leaves
            // actual null.
            if (port.Direction == "Output" && node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Constant
                or VisualGraphNodeKind.RawRegisterInput or VisualGraphNodeKind.Block)
                actual = ResolveOutputSignal(node, port.NodePort);
            else if (port.Direction == "Input" && node.Kind == VisualGraphNodeKind.Output)
                actual = ResolveInputSignal(node, port.NodePort);
        }
        // A port whose node port cannot be resolved gets this one diagnostic, and the contract
        // comparison below is skipped.
        if (actual == null)
        {
            E("UnknownModuleNodePort", $"Port '{port.Name}' refers to an unavailable {port.Direction} '{port.NodeId}:{port.NodePort}'.");
            return;
        }
        // Types must be equal, but dimensions only need to be compatible. A node reporting "Any"
        // satisfies a declared "Temperature", whereas "Pressure" against "Temperature" is a
        // mismatch.
        if (actual.Value.Type != port.SignalType || !CompatibleDimensions(actual.Value.Dimension, port.Dimension))
            E("ModulePortContractMismatch",
                $"Port '{port.Name}' declares {port.SignalType}/{port.Dimension}, but its node port is {actual.Value.Type}/{actual.Value.Dimension}.");
    }

    /// <summary>
    /// Treats blank, "Any", "Configured" and any "Same:"-prefixed value as placeholders; every
    /// other string counts as a concrete dimension.
    /// </summary>
    private static bool IsConcreteDimension(string dimension) =>
        !string.IsNullOrWhiteSpace(dimension)
        && !string.Equals(dimension, "Any", StringComparison.Ordinal)
        && !string.Equals(dimension, "Configured", StringComparison.Ordinal)
        && !dimension.StartsWith("Same:", StringComparison.Ordinal);

    /// <summary>
    /// Succeeds when the two strings are identical or when either side is a placeholder; only two
    /// different concrete dimensions fail.
    /// </summary>
    private static bool CompatibleDimensions(string source, string target) =>
        string.Equals(source, target, StringComparison.Ordinal)
        || !IsConcreteDimension(source)
        || !IsConcreteDimension(target);

    /// <summary>
    /// Checks each binding by its SourceKind. ProtocolAdapter, SystemSignal and NamedPoint each
    /// have their own rules, and anything else is rejected.
    /// </summary>
    private void ValidateRoleBindings(
        ProjectPlantModuleDefinition module,
        IReadOnlySet<string> localNodes,
        ICollection<PlantProgramDiagnostic> diagnostics)
    {
        void Error(string code, string message)
            => diagnostics.Add(new PlantProgramDiagnostic(
                PlantTopologyDiagnosticSeverity.Error,
                code,
                message,
                module.InstanceId));

        // Role ids are grouped ordinally, so "Water.Proven" and "water.proven" are different
        // roles. Each duplicated id is reported once, however many times it repeats.
        foreach (var duplicate in module.RoleBindings
                     .GroupBy(item => item.RoleId, StringComparer.Ordinal)
                     .Where(item => item.Count() > 1))
            Error("DuplicateLogicalRole", $"Logical role '{duplicate.Key}' is duplicated.");

        foreach (var binding in module.RoleBindings)
        {
            if (string.IsNullOrWhiteSpace(binding.RoleId))
            {
                // A blank role id skips all other checks for that binding, including the node
                // lookup.
                Error("InvalidLogicalRoleBinding", "Every logical role binding requires a stable role ID.");
                continue;
            }
            // The bound node must be one of the module's own node ids passed in by the caller. A
            // missing node is reported, but the source checks still run.
            if (!localNodes.Contains(binding.NodeId))
                Error("UnknownRoleNode", $"Role '{binding.RoleId}' refers to missing node '{binding.NodeId}'.");

            if (binding.SourceKind == "ProtocolAdapter")
            {
                if (binding.Direction != "Input")
                    Error("ProtocolAdapterOutputRole", $"Protocol adapter role '{binding.RoleId}' must be an input. Raw writes belong in Advanced Raw Modbus.");
                // Adapter roles need an adapter id, a raw binding with a device id, and a codec.
                // Only when all of these are present is the raw write flag checked.
                if (string.IsNullOrWhiteSpace(binding.ProtocolAdapterId)
                    || binding.RawBinding == null || binding.RawCodec == null
                    || string.IsNullOrWhiteSpace(binding.RawBinding.StableDeviceId))
                    Error("InvalidProtocolRoleBinding", $"Protocol adapter role '{binding.RoleId}' is missing its adapter identity, device, register, or codec.");
                else if (binding.RawBinding.AllowWrite)
                    Error("ProtocolAdapterWriteNotAllowed", $"Protocol adapter role '{binding.RoleId}' cannot enable raw writes.");
                // The Boolean-needs-bit rule runs whether or not the identity checks above passed.
                if (binding.DataType == SystemPointDataType.Boolean && binding.BitIndex == null)
                    Error("MissingProtocolBit", $"Boolean protocol adapter role '{binding.RoleId}' requires a bit index.");
                continue;
            }

            if (binding.SourceKind == "SystemSignal")
            {
                // An unavailable catalog, or a point id not prefixed "system/", is reported as an
                // unknown system signal.
                if (_systemSignals == null || !TryGetSystemSignal(binding.PointId, out var signal))
                    Error("UnknownRoleSystemSignal", $"Role '{binding.RoleId}' refers to unknown System Signal '{binding.PointId}'.");
                else
                {
                    // Data type and dimension must both match exactly; a signal's unit dimension
                    // is read directly, with no "None" default.
                    if (signal.DataType != binding.DataType
                        || !string.Equals(signal.EngineeringUnit.Dimension, binding.Dimension, StringComparison.Ordinal))
                        Error("RoleSystemSignalTypeMismatch", $"Role '{binding.RoleId}' expects {binding.DataType}/{binding.Dimension}, but System Signal '{binding.PointId}' is {signal.DataType}/{signal.EngineeringUnit.Dimension}.");
                    // Output roles write to the signal, so they need Publish or ReadWrite access;
                    // inputs accept any access.
                    if (binding.Direction == "Output"
                        && signal.Access is not (SystemSignalAccess.Publish or SystemSignalAccess.ReadWrite))
                        Error("InvalidRoleSystemSignalOutputAccess", $"Role '{binding.RoleId}' cannot drive {signal.Access} System Signal '{binding.PointId}'.");
                }
                continue;
            }

            // Every SourceKind other than the three handled ones reaches this branch, as does a
            // NamedPoint with no point id.
            if (!string.Equals(binding.SourceKind, "NamedPoint", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(binding.PointId))
            {
                Error("InvalidLogicalRoleBinding", $"Named logical role '{binding.RoleId}' requires a point ID.");
                continue;
            }

            SystemPointId pointId;
            // Point ids the SystemPointId constructor rejects with ArgumentException become a
            // diagnostic, and processing moves to the next binding.
            try { pointId = new SystemPointId(binding.PointId); }
            catch (ArgumentException ex) { Error("InvalidRolePoint", $"Role '{binding.RoleId}' has invalid point identity: {ex.Message}"); continue; }

            if (!_registry.TryGetDefinition(pointId, out var definition))
                Error("UnknownRolePoint", $"Role '{binding.RoleId}' refers to unknown point '{binding.PointId}'.");
            else
            {
                // A point without an engineering unit is compared as dimension "None", matching
                // how CreateRoleBindings fills Dimension.
                if (definition.DataType != binding.DataType
                    || !string.Equals(definition.EngineeringUnit?.Dimension ?? "None", binding.Dimension, StringComparison.Ordinal))
                    Error("RolePointTypeMismatch", $"Role '{binding.RoleId}' expects {binding.DataType}/{binding.Dimension}, but point '{binding.PointId}' is {definition.DataType}/{definition.EngineeringUnit?.Dimension ?? "None"}.");
                // Output roles need ReadWrite or IntegrationOutput access on the registry point.
                if (binding.Direction == "Output"
                    && definition.Access is not (SystemPointAccess.ReadWrite or SystemPointAccess.IntegrationOutput))
                    Error("InvalidRoleOutputAccess", $"Role '{binding.RoleId}' cannot drive {definition.Access} point '{binding.PointId}'.");
            }
        }
    }

    /// <summary>
    /// Builds one binding per qualifying node, in node order. Nodes that cannot be resolved, or raw
    /// inputs without a binding or codec, are skipped without a diagnostic.
    /// </summary>
    private List<ProjectLogicalRoleBinding> CreateRoleBindings(
        string moduleId,
        IEnumerable<VisualGraphNode> nodes)
    {
        var bindings = new List<ProjectLogicalRoleBinding>();
        // Point-backed nodes qualify only when they carry a point id; raw register inputs qualify
        // regardless.
        foreach (var node in nodes.Where(item =>
                     ((item.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output)
                      && !string.IsNullOrWhiteSpace(item.SystemPointId))
                     || item.Kind == VisualGraphNodeKind.RawRegisterInput))
        {
            if (node.Kind == VisualGraphNodeKind.RawRegisterInput)
            {
                if (node.RawBinding is not { } binding || node.RawCodec is not { } codec)
                    continue;
                // The node's own UnitId overrides the codec's, so a node unit "psig" gives
                // dimension "Pressure" even if the codec says "degC".
                var signal = SignalFromUnit(node.UnitId ?? codec.UnitId);
                // A "BitIndex" parameter turns the role into a Boolean read of one bit; without it
                // the role is a floating-point value.
                int? bit = node.Parameters.TryGetValue("BitIndex", out var bitValue)
                    ? Convert.ToInt32(bitValue)
                    : null;
                // Fields are copied into new binding and codec objects, and AllowWrite is always
                // false, so these roles pass the adapter checks in ValidateRoleBindings.
                bindings.Add(new ProjectLogicalRoleBinding
                {
                    RoleId = LogicalRole(node, moduleId),
                    Direction = "Input",
                    SourceKind = "ProtocolAdapter",
                    ProtocolAdapterId = node.ProtocolAdapterId ?? string.Empty,
                    RawBinding = new RawRegisterBinding
                    {
                        StableDeviceId = binding.StableDeviceId,
                        Table = binding.Table,
                        Address = binding.Address,
                        ValueType = binding.ValueType,
                        ByteOrder = binding.ByteOrder,
                        WordOrder = binding.WordOrder,
                        AllowWrite = false
                    },
                    RawCodec = new RawCodecConfiguration
                    {
                        Kind = codec.Kind,
                        Scale = codec.Scale,
                        Offset = codec.Offset,
                        Precision = codec.Precision,
                        UnitId = codec.UnitId
                    },
                    BitIndex = bit,
                    NodeId = node.Id,
                    DataType = bit.HasValue ? SystemPointDataType.Boolean : SystemPointDataType.FloatingPoint,
                    Dimension = bit.HasValue ? "Boolean" : signal.Dimension
                });
                continue;
            }
            // System signals are tried before named points, so a "system/" id found in the catalog
            // never becomes a NamedPoint binding.
            if (TryGetSystemSignal(node.SystemPointId, out var systemSignal))
            {
                bindings.Add(new ProjectLogicalRoleBinding
                {
                    RoleId = LogicalRole(node, moduleId),
                    Direction = node.Kind == VisualGraphNodeKind.Output ? "Output" : "Input",
                    SourceKind = "SystemSignal",
                    PointId = node.SystemPointId,
                    NodeId = node.Id,
                    DataType = systemSignal.DataType,
                    Dimension = systemSignal.EngineeringUnit.Dimension
                });
                continue;
            }
            var pointId = new SystemPointId(node.SystemPointId);
            // Ids unknown to the registry produce no binding.
            if (!_registry.TryGetDefinition(pointId, out var definition))
                continue;
            bindings.Add(new ProjectLogicalRoleBinding
            {
                RoleId = LogicalRole(node, moduleId),
                Direction = node.Kind == VisualGraphNodeKind.Output ? "Output" : "Input",
                SourceKind = "NamedPoint",
                PointId = node.SystemPointId,
                NodeId = node.Id,
                DataType = definition.DataType,
                Dimension = definition.EngineeringUnit?.Dimension ?? "None"
            });
        }
        return bindings;
    }

    /// <summary>
    /// Precedence is: an explicit LogicalRoleId, then the fixed node-id table, then the economizer
    /// and compressor patterns, and finally a module-qualified fallback.
    /// </summary>
    private static string LogicalRole(VisualGraphNode node, string moduleId)
    {
        if (!string.IsNullOrWhiteSpace(node.LogicalRoleId))
            return node.LogicalRoleId;
        if (node.Id == "point-water-enable") return "Plant.EnableRequest";
        if (node.Id == "point-pump-enable") return "Water.PumpEnableRequest";
        if (node.Id == "output-water-digital-proof") return "Water.FlowSwitch";
        if (node.Id == "output-water-analog-flow") return "Water.FlowSensor";
        if (node.Id == "output-water-ready") return "Water.Proven";
        if (node.Id == "output-aggregate-alarm") return "Plant.AggregateAlarm";
        if (node.Id == "point-entering-water") return "Water.EnteringTemperature";
        if (node.Id == "point-design-flow") return "Water.DesignFlow";
        if (node.Id == "output-leaving-water") return "Water.LeavingTemperature";
        // The match groups give the circuit, the economizer letter (upper-cased) and a field name.
        // Known fields are renamed; any other kebab-case field is converted to PascalCase, so
        // "suction-line" becomes "SuctionLine".
        var economizerField = EconomizerPointId.Match(node.Id);
        if (economizerField.Success)
        {
            var circuit = economizerField.Groups[1].Value;
            var letter = economizerField.Groups[2].Value.ToUpperInvariant();
            var name = economizerField.Groups[3].Value switch
            {
                "valve-command" => "LevelValveCommand",
                "level" => "Level",
                "stepper-command" => "StepperCommand",
                "solenoid-command" => "SolenoidCommand",
                "pressure" => "InterstagePressure",
                "temperature" => "InterstageTemperature",
                "superheat" => "Superheat",
                var other => string.Join(string.Empty, other.Split('-', StringSplitOptions.RemoveEmptyEntries)
                    .Select(item => char.ToUpperInvariant(item[0]) + item[1..]))
            };
            return $"Circuit{circuit}.Economizer{letter}.{name}";
        }
        // "point-c" is 7 characters, so the search for the next dash starts just after it. For
        // "point-c12-demand" the dash is at 9, the digits "12" parse, and the result is
        // "Compressor12.Demand".
        var compressor = node.Id.StartsWith("point-c", StringComparison.Ordinal)
            ? node.Id.IndexOf('-', 7)
            : -1;
        // compressor > 7 ensures at least one character between "point-c" and the dash; a
        // non-numeric segment makes TryParse fail and falls through.
        if (compressor > 7 && int.TryParse(node.Id.AsSpan(7, compressor - 7), out var unit)
            && node.Id.EndsWith("-demand", StringComparison.Ordinal))
            return $"Compressor{unit}.Demand";
        if (compressor > 7 && int.TryParse(node.Id.AsSpan(7, compressor - 7), out var stateUnit)
            && node.Id.EndsWith("-state", StringComparison.Ordinal))
            return $"Compressor{stateUnit}.SystemState";
        // Fallback example: module "water-loop" with node "point-x" gives "water-loop.point-x".
        return moduleId + "." + node.Id;
    }

    /// <summary>
    /// Point-backed nodes try the system-signal catalog, then the registry. Constants and raw
    /// inputs use their unit, and blocks use the library output whose name matches
    /// case-insensitively.
    /// </summary>
    private (string Type, string Dimension) ResolveOutputSignal(VisualGraphNode node, string port)
    {
        if ((node.Kind == VisualGraphNodeKind.SystemPoint || node.Kind == VisualGraphNodeKind.Output)
            && !string.IsNullOrWhiteSpace(node.SystemPointId))
        {
            if (TryGetSystemSignal(node.SystemPointId, out var signal))
                return (SignalType(signal.DataType), signal.EngineeringUnit.Dimension);
            if (_registry.TryGetDefinition(new SystemPointId(node.SystemPointId), out var point))
                return (SignalType(point.DataType), point.EngineeringUnit?.Dimension ?? "None");
        }
        if (node.Kind == VisualGraphNodeKind.Constant) return SignalFromUnit(node.UnitId);
        if (node.Kind == VisualGraphNodeKind.RawRegisterInput)
            return SignalFromUnit(node.Parameters.ContainsKey("BitIndex") ? "boolean" : node.UnitId ?? node.RawCodec?.UnitId);
        if (node.Kind == VisualGraphNodeKind.Block
            && _library.TryGet(node.BlockType ?? string.Empty, out var block))
        {
            var authored = block.Outputs.FirstOrDefault(item =>
                string.Equals(item.Name, port, StringComparison.OrdinalIgnoreCase));
            if (authored != null) return (authored.Type.ToString(), authored.Dimension);
        }
        // Unresolved nodes report ("Number", "Any"). Against an authored contract this passes only
        // when the declared type is "Number", because "Any" matches every dimension.
        return ("Number", "Any");
    }

    /// <summary>
    /// Mirrors ResolveOutputSignal for inputs, but only Output nodes and library blocks can
    /// resolve; every other kind yields ("Number", "Any").
    /// </summary>
    private (string Type, string Dimension) ResolveInputSignal(VisualGraphNode node, string port)
    {
        if (node.Kind == VisualGraphNodeKind.Output && !string.IsNullOrWhiteSpace(node.SystemPointId))
        {
            if (TryGetSystemSignal(node.SystemPointId, out var signal))
                return (SignalType(signal.DataType), signal.EngineeringUnit.Dimension);
            if (_registry.TryGetDefinition(new SystemPointId(node.SystemPointId), out var point))
                return (SignalType(point.DataType), point.EngineeringUnit?.Dimension ?? "None");
        }
        if (node.Kind == VisualGraphNodeKind.Block
            && _library.TryGet(node.BlockType ?? string.Empty, out var block))
        {
            var authored = block.Inputs.FirstOrDefault(item =>
                string.Equals(item.Name, port, StringComparison.OrdinalIgnoreCase));
            if (authored != null) return (authored.Type.ToString(), authored.Dimension);
        }
        return ("Number", "Any");
    }

    /// <summary>
    /// Collapses every data type except Boolean and Enumeration, including floating point, into
    /// "Number".
    /// </summary>
    private static string SignalType(SystemPointDataType type) => type switch
    {
        SystemPointDataType.Boolean => "Boolean",
        SystemPointDataType.Enumeration => "Enumeration",
        _ => "Number"
    };

    /// <summary>
    /// Unit strings match case-sensitively; null or any unlisted unit maps to ("Number", "None").
    /// For example, "degC" gives Temperature and "DegC" gives None.
    /// </summary>
    private static (string Type, string Dimension) SignalFromUnit(string? unit) => unit switch
    {
        "boolean" => ("Boolean", "Boolean"),
        "enumeration" => ("Enumeration", "Enumeration"),
        "percent" or "ratio" => ("Number", "Ratio"),
        "psig" => ("Number", "Pressure"),
        "degC" => ("Number", "Temperature"),
        "deltaK" => ("Number", "TemperatureDifference"),
        "rpm" => ("Number", "RotationalSpeed"),
        "kW" => ("Number", "Power"),
        "s" => ("Number", "Time"),
        "kg_s" => ("Number", "MassFlow"),
        "kg" => ("Number", "Mass"),
        "count" => ("Number", "Count"),
        _ => ("Number", "None")
    };

    /// <summary>
    /// Only ids beginning "system/" are looked up. An ArgumentException from SystemSignalId is
    /// treated as "not found", so callers can fall back to the point registry.
    /// </summary>
    private bool TryGetSystemSignal(string? value, out SystemSignalDefinition? definition)
    {
        definition = null;
        if (_systemSignals == null
            || !(value ?? string.Empty).StartsWith("system/", StringComparison.Ordinal))
            return false;
        try { return _systemSignals.TryGetDefinition(new SystemSignalId(value!), out definition); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Nodes without a module id belong to the "legacy-main" module.
    /// </summary>
    private static string ModuleIdForNode(VisualGraphNode node)
        => !string.IsNullOrWhiteSpace(node.ModuleId) ? node.ModuleId : "legacy-main";

    /// <summary>
    /// Arms are tried top to bottom, so the fixed ids win first and the circuit pattern is checked
    /// before the economizer pattern.
    /// </summary>
    private static string ModuleType(string id) => id switch
    {
        "water-system" => "WaterSystem",
        "water-loop" => "WaterLoop",
        "water-confirmation" => "WaterConfirmation",
        "alarm-outputs" => "AlarmOutputs",
        "protocol-adapters" => "ProtocolAdapter",
        _ when CircuitId.IsMatch(id) => "Circuit",
        _ when EconomizerId.IsMatch(id) => "Economizer",
        "legacy-main" => "Legacy",
        _ => "Plant"
    };

    /// <summary>
    /// Unknown ids are turned into capitalised words, so "heat-recovery" becomes "Heat Recovery".
    /// Circuit names use regex group 1, and economizer names join groups 1 and 2 with the second
    /// upper-cased.
    /// </summary>
    private static string ModuleDisplayName(string id) => id switch
    {
        "water-system" => "Water System",
        "water-loop" => "Water Loop",
        "water-confirmation" => "Water Confirmation",
        "alarm-outputs" => "Alarm Outputs",
        "protocol-adapters" => "Legacy Holding-register Adapters",
        _ when CircuitId.Match(id) is { Success: true } circuit =>
            "Circuit " + circuit.Groups[1].Value,
        _ when EconomizerId.Match(id) is { Success: true } economizer =>
            "Economizer " + economizer.Groups[1].Value + economizer.Groups[2].Value.ToUpperInvariant(),
        "legacy-main" => "Legacy Main",
        _ => string.Join(' ', id.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(item => char.ToUpperInvariant(item[0]) + item[1..]))
    };

    /// <summary>
    /// Gives a sort key for modules: the water modules come first (0–3), then circuits (10),
    /// economizers (20), adapters (30), unknown modules (50) and legacy last (100). Modules with
    /// the same key need another ordering to be stable.
    /// </summary>
    private static int ModuleOrder(string id) => id switch
    {
        "water-system" => 0,
        "water-loop" => 1,
        "water-confirmation" => 2,
        "alarm-outputs" => 3,
        _ when CircuitId.IsMatch(id) => 10,
        _ when EconomizerId.IsMatch(id) => 20,
        "protocol-adapters" => 30,
        "legacy-main" => 100,
        _ => 50
    };

    /// <summary>
    /// Joins all five link fields with "|", so two links that agree on every field produce the same
    /// key.
    /// </summary>
    private static string LinkIdentity(VisualGraphLink link)
        => $"{link.Id}|{link.SourceNodeId}|{link.SourcePort}|{link.TargetNodeId}|{link.TargetPort}";

    /// <summary>
    /// Deep-copies by serializing and deserializing with CloneOptions. The copy shares no
    /// references with the source and holds only what those options write and read back.
    /// </summary>
    private static T Clone<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, CloneOptions), CloneOptions)!;
}
