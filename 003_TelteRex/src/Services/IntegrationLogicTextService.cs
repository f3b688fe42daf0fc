/*
 * Converts a visual integration graph to a line-oriented text format and reads that text back.
 * Export writes a header, then graph-level statements, then one block per node ending in END, and
 * places each link inside the block of the node it feeds; text uses JSON-style quoting and numbers
 * use round-trip formatting. Parse reads one line at a time in one of two states, top level or
 * inside a node block. It records each problem in the text as a line-numbered diagnostic, then
 * checks node requirements and cross-references once all lines are read. Nodes without a POSITION
 * line are placed by an automatic column layout based on link depth, and both directions accept
 * only a fixed set of projects.
 */
using System.Collections.Frozen;
using TelteRex.Models;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelteRex.Services;

public sealed class IntegrationLogicTextService
{
    public const string LogicExtension = ".modbuslogic";
    /// <summary>
    /// Parse compares the header's version token against this value exactly, with ordinal
    /// comparison.
    /// </summary>
    public const string LanguageVersion = "1.0";
    /// <summary>
    /// Both Export and Parse allow only these projects, matched case-insensitively. Any other
    /// project ID makes Export throw and makes Parse report UnsupportedProject.
    /// </summary>
    private static readonly FrozenSet<string> SupportedProjects = new[]
    {
        "water-loop", "pump-interlock", "aggregate-alarm", "complete-chiller-plant",
    }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions TextJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Writes the graph as text for the given project and throws instead of returning diagnostics
    /// when the project or a node kind cannot be represented. Nodes keep their list order while
    /// parameters and incoming links are sorted, so exporting an unchanged graph again produces
    /// identical text.
    /// </summary>
    public string Export(string projectId, VisualIntegrationGraphDocument graph)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentNullException.ThrowIfNull(graph);
        if (!SupportedProjects.Contains(projectId))
        {
            throw new NotSupportedException($"Project '{projectId}' is not supported by text logic.");
        }

        // This check runs before any text is built, so a graph containing a raw register output
        // produces no partial output.
        if (graph.Nodes.Any(node => node.Kind == VisualGraphNodeKind.RawRegisterOutput))
        {
            throw new NotSupportedException(
                "Raw register outputs cannot be exported as reusable plant text logic. Use Advanced Raw Modbus.");
        }

        var builder = new StringBuilder();
        // Parse requires this header line at top level, and its version must match
        // LanguageVersion.
        builder.AppendLine("QUAVODOR LOGIC 1.0");
        builder.AppendLine($"PROJECT {Quote(projectId)}");
        builder.AppendLine($"GRAPH {Quote(graph.Name)}");
        builder.AppendLine($"SCHEMA {Quote(graph.SchemaVersion)}");
        // Invariant culture keeps the integer free of group separators, so TryInteger in Parse can
        // read it back.
        builder.AppendLine($"REVISION {graph.Revision.ToString(CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(graph.Description))
        {
            builder.AppendLine($"DESCRIPTION {Quote(graph.Description)}");
        }

        foreach (var comment in graph.Comments)
        {
            builder.AppendLine($"GRAPH_COMMENT {Quote(comment)}");
        }

        // Links are written inside the block of their target node rather than as separate
        // statements. They are grouped by target ID once here, and each node then looks up its own
        // incoming links.
        var incomingByNode = graph.Links
            .GroupBy(link => link.TargetNodeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        foreach (var node in graph.Nodes)
        {
            builder.AppendLine();
            // Every quoted value goes through Quote, so IDs and names may contain spaces, commas
            // or equals signs that the tokenizer would otherwise treat as separators.
            builder.AppendLine($"{NodeKeyword(node.Kind)} {Quote(node.Id)} {Quote(node.DisplayName)}");
            // Property omits null, empty and whitespace-only values, so an absent optional field
            // produces no line and comes back as null after Parse.
            Property(builder, "COMMENT", node.Comment);
            Property(builder, "PARENT", node.ParentNodeId);
            Property(builder, "MODULE", node.ModuleId);
            Property(builder, "POINT", node.SystemPointId);
            Property(builder, "LOGICAL_ROLE", node.LogicalRoleId);
            Property(builder, "PROTOCOL_ADAPTER", node.ProtocolAdapterId);
            Property(builder, "MODEL", node.Model);
            Property(builder, "REFRIGERANT", node.Refrigerant);
            if (node.RatedCapacityKw.HasValue)
            {
                builder.AppendLine($"  CAPACITY {Number(node.RatedCapacityKw.Value)}");
            }

            // A constant with no value is written as 0, so after a round trip its Value is 0
            // rather than null.
            if (node.Kind == VisualGraphNodeKind.Constant)
            {
                builder.AppendLine($"  VALUE {Number(node.Value ?? 0)}");
                Property(builder, "UNIT", node.UnitId);
            }

            // Block and raw register input nodes share the evaluation properties. Only blocks
            // carry TYPE, which ValidateNode requires for them.
            if (node.Kind is VisualGraphNodeKind.Block or VisualGraphNodeKind.RawRegisterInput)
            {
                if (node.Kind == VisualGraphNodeKind.Block)
                {
                    Property(builder, "TYPE", node.BlockType);
                }

                Property(builder, "UNIT", node.UnitId);
                Property(builder, "EXPRESSION", node.Expression);
                Property(builder, "STATE", node.StatePolicy);
                if (node.ResetValue.HasValue)
                {
                    builder.AppendLine($"  RESET {Number(node.ResetValue.Value)}");
                }

                // Parameters are sorted case-insensitively so that their order in the text does
                // not depend on dictionary order.
                foreach (var parameter in node.Parameters.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                {
                    builder.AppendLine(
                        $"  PARAMETER {Quote(parameter.Key)} {Number(parameter.Value)}");
                }
            }

            if (node.Kind == VisualGraphNodeKind.RawRegisterInput)
            {
                // The binding and the codec are each serialized to JSON, and that JSON is then
                // quoted as a string, so the value is encoded twice. Parse removes the outer layer
                // in TryTokenize and the inner layer in SetJson.
                Property(builder, "RAW_BINDING", JsonSerializer.Serialize(node.RawBinding, TextJsonOptions));
                Property(builder, "RAW_CODEC", JsonSerializer.Serialize(node.RawCodec, TextJsonOptions));
            }

            if (incomingByNode.TryGetValue(node.Id, out var incomingLinks))
            {
                // Sorting by target port gives a stable order when a node has several inputs.
                foreach (var link in incomingLinks.OrderBy(item => item.TargetPort, StringComparer.OrdinalIgnoreCase))
                {
                    // On an output node, the link into the Value port is written as SOURCE without
                    // a port name, and Parse maps SOURCE back to Value. Every other link,
                    // including links into other ports of an output, is written as INPUT with its
                    // target port.
                    var statement = node.Kind == VisualGraphNodeKind.Output &&
                                    string.Equals(link.TargetPort, "Value", StringComparison.OrdinalIgnoreCase)
                        ? "SOURCE"
                        : "INPUT";
                    builder.Append("  ").Append(statement);
                    if (statement == "INPUT")
                    {
                        builder.Append(' ').Append(Quote(link.TargetPort));
                    }

                    builder.Append(" FROM ")
                        .Append(Quote(link.SourceNodeId))
                        .Append(' ')
                        .Append(Quote(link.SourcePort));
                    // The link ID is always written, so Parse keeps it instead of generating one
                    // with CreateLinkId.
                    builder.Append(" LINK ").Append(Quote(link.Id));
                    if (!string.IsNullOrWhiteSpace(link.Comment))
                    {
                        builder.Append(" COMMENT ").Append(Quote(link.Comment));
                    }

                    builder.AppendLine();
                }
            }

            // POSITION is always written, so an exported graph that is parsed back never goes
            // through automatic layout.
            builder.AppendLine($"  POSITION {Number(node.X)} {Number(node.Y)}");
            if (node.IsCollapsed)
            {
                builder.AppendLine("  COLLAPSED true");
            }

            // END closes the block. Parse adds the node to the graph only when it reaches this
            // line.
            builder.AppendLine("END");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Reads text into a graph and its project ID. A problem in the text does not throw. Each one
    /// is recorded with its line number and code, and parsing continues so that several problems
    /// are reported in one call. The result carries the document only when no diagnostic was
    /// recorded.
    /// </summary>
    public IntegrationLogicTextParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var diagnostics = new List<IntegrationLogicTextDiagnostic>();
        var graph = new VisualIntegrationGraphDocument
        {
            Comments = new List<string>(),
            Nodes = new List<VisualGraphNode>(),
            Links = new List<VisualGraphLink>(),
        };
        var projectId = string.Empty;
        var sawHeader = false;
        // Holds the node whose block is open. Null means top level, where graph statements and
        // node declarations are read; otherwise property and link statements apply to this node
        // until END.
        VisualGraphNode? current = null;
        // Line of the open node's declaration, used for diagnostics about the node as a whole.
        var currentLine = 0;
        // IDs of nodes that had a valid POSITION line; ApplyAutomaticLayout leaves these nodes
        // where they are.
        var positioned = new HashSet<string>(StringComparer.Ordinal);
        // Keeps the first declaration line for each node ID and each link ID. It is used both to
        // detect duplicates and to point later diagnostics at a line.
        var nodeLines = new Dictionary<string, int>(StringComparer.Ordinal);
        var linkLines = new Dictionary<string, int>(StringComparer.Ordinal);

        void Error(int line, string code, string message) => diagnostics.Add(new(line, code, message));
        // Handles statements that take one text argument. With the wrong count, RequireCount
        // records the error and the node keeps its previous value. A repeated statement overwrites
        // the earlier one.
        void Set(IReadOnlyList<string> tokens, int lineNumber, Action<string> setter)
        {
            if (RequireCount(tokens, 2, lineNumber))
            {
                setter(tokens[1]);
            }
        }
        // TryTokenize has already decoded the token from a quoted string, and here its content is
        // parsed again as JSON into T. A JSON null literal and malformed JSON both become
        // InvalidJson diagnostics, and the node field stays unchanged.
        void SetJson<T>(IReadOnlyList<string> tokens, int lineNumber, string name, Action<T> setter)
        {
            if (!RequireCount(tokens, 2, lineNumber))
            {
                return;
            }

            try
            {
                var value = JsonSerializer.Deserialize<T>(tokens[1], TextJsonOptions);
                if (value is null)
                {
                    Error(lineNumber, "InvalidJson", $"{name} cannot be null.");
                }
                else
                {
                    setter(value);
                }
            }
            catch (JsonException exception)
            {
                Error(lineNumber, "InvalidJson", $"{name} is invalid: {exception.Message}");
            }
        }
        // Counts include the keyword, so a count of 2 means one argument, and the message
        // subtracts one on both sides. For example, PROJECT with no argument reports that it
        // expects 1 argument(s) but received 0.
        bool RequireCount(IReadOnlyCollection<string> tokens, int count, int lineNumber)
        {
            if (tokens.Count == count)
            {
                return true;
            }

            Error(lineNumber, "WrongArgumentCount",
                $"'{tokens.First()}' expects {count - 1} argument(s), but received {tokens.Count - 1}.");
            return false;
        }

        void SetNumber(IReadOnlyList<string> tokens, int lineNumber, string name, Action<double> setter)
        {
            if (RequireCount(tokens, 2, lineNumber) && TryNumber(tokens[1], lineNumber, name, out var value))
            {
                setter(value);
            }
        }

        // Accepts invariant-culture floating-point text such as -3.5 or 1e3. It rejects NaN and
        // infinities even though double.TryParse can read them.
        bool TryNumber(string value, int lineNumber, string name, out double parsed)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) &&
                double.IsFinite(parsed))
            {
                return true;
            }

            Error(lineNumber, "InvalidNumber", $"'{value}' is not a valid finite {name}.");
            return false;
        }

        // Used only for REVISION. It rejects zero, negative values and text that does not fit an
        // int.
        bool TryInteger(string value, int lineNumber, string name, out int parsed)
        {
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) && parsed > 0)
            {
                return true;
            }

            Error(lineNumber, "InvalidInteger", $"'{value}' is not a valid positive {name}.");
            return false;
        }

        // Turns SOURCE and INPUT statements inside a node block into a link whose target is the
        // open node. SOURCE has no target-port token and always targets Value, so its tokens sit
        // one position earlier than INPUT's, and offset shifts the indexes. For INPUT "Enable"
        // FROM "pump" "Running", the tokens are INPUT, Enable, FROM, pump and Running, so the
        // source node is at index 3 and options start at index 5.
        void AddLink(IReadOnlyList<string> tokens, int lineNumber, VisualGraphNode target, bool sourceStatement)
        {
            var offset = sourceStatement ? 0 : 1;
            var minimum = sourceStatement ? 4 : 5;
            if (tokens.Count < minimum || !EqualsWord(tokens[1 + offset], "FROM"))
            {
                Error(lineNumber, "InvalidLink", sourceStatement
                    ? "Use SOURCE FROM \"source-node\" \"source-port\" [LINK \"id\"]."
                    : "Use INPUT \"target-port\" FROM \"source-node\" \"source-port\" [LINK \"id\"].");
                return;
            }

            var targetPort = sourceStatement ? "Value" : tokens[1];
            var sourceNode = tokens[2 + offset];
            var sourcePort = tokens[3 + offset];
            var index = 4 + offset;
            string? linkId = null;
            string? linkComment = null;
            // LINK and COMMENT options are read as keyword-value pairs in any order, and a
            // repeated option keeps its last value. An unknown word, or an option keyword with
            // nothing after it, stops with an error and adds no link.
            while (index < tokens.Count)
            {
                if (EqualsWord(tokens[index], "LINK") && index + 1 < tokens.Count)
                {
                    linkId = tokens[index + 1];
                    index += 2;
                }
                else if (EqualsWord(tokens[index], "COMMENT") && index + 1 < tokens.Count)
                {
                    linkComment = tokens[index + 1];
                    index += 2;
                }
                else
                {
                    Error(lineNumber, "InvalidLinkOption", $"Unexpected link option '{tokens[index]}'.");
                    return;
                }
            }

            // Without a LINK option, the ID is derived from the target node and port. Two unnamed
            // links into the same port of the same node therefore get the same ID, and the second
            // is reported as DuplicateLink.
            linkId ??= CreateLinkId(target.Id, targetPort);
            graph.Links.Add(new VisualGraphLink
            {
                Id = linkId,
                SourceNodeId = sourceNode,
                SourcePort = sourcePort,
                TargetNodeId = target.Id,
                TargetPort = targetPort,
                Comment = linkComment,
            });
            // The link is already in the graph when a duplicate is found, but the recorded
            // diagnostic still makes the parse fail. The message cites the first line that used
            // the ID.
            if (!linkLines.TryAdd(linkId, lineNumber))
            {
                Error(lineNumber, "DuplicateLink", $"Link ID '{linkId}' is already declared on line {linkLines[linkId]}.");
            }
        }
        void ValidateNode(VisualGraphNode node)
        {
            var lineNumber = nodeLines.GetValueOrDefault(node.Id, 1);
            if (node.Kind is VisualGraphNodeKind.SystemPoint or VisualGraphNodeKind.Output &&
                string.IsNullOrWhiteSpace(node.SystemPointId))
            {
                Error(lineNumber, "MissingPoint", $"{node.Kind} '{node.Id}' requires POINT.");
            }

            if (node.Kind == VisualGraphNodeKind.Block && string.IsNullOrWhiteSpace(node.BlockType))
            {
                Error(lineNumber, "MissingBlockType", $"Block '{node.Id}' requires TYPE.");
            }

            if (node.Kind == VisualGraphNodeKind.RawRegisterInput &&
                (node.RawBinding is null || node.RawCodec is null))
            {
                Error(lineNumber, "MissingRawAdapterConfiguration",
                    $"Raw input '{node.Id}' requires RAW_BINDING and RAW_CODEC.");
            }

            // The SOURCE count is taken over all links, so an output with no SOURCE and an output
            // with two SOURCE lines both fail here.
            if (node.Kind == VisualGraphNodeKind.Output &&
                graph.Links.Count(link => link.TargetNodeId == node.Id &&
                                          string.Equals(link.TargetPort, "Value", StringComparison.OrdinalIgnoreCase)) != 1)
            {
                Error(lineNumber, "MissingOutputSource", $"Output '{node.Id}' requires exactly one SOURCE.");
            }
        }

        // Runs after all nodes are known, so a link may refer to a node declared later in the
        // text. Each missing endpoint and each unknown parent produces its own diagnostic.
        void ValidateReferences()
        {
            var ids = graph.Nodes.Select(node => node.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var link in graph.Links)
            {
                var lineNumber = linkLines.GetValueOrDefault(link.Id, 1);
                if (!ids.Contains(link.SourceNodeId))
                {
                    Error(lineNumber, "UnknownSource", $"Link '{link.Id}' refers to unknown source node '{link.SourceNodeId}'.");
                }

                if (!ids.Contains(link.TargetNodeId))
                {
                    Error(lineNumber, "UnknownTarget", $"Link '{link.Id}' refers to unknown target node '{link.TargetNodeId}'.");
                }
            }

            foreach (var node in graph.Nodes.Where(node => !string.IsNullOrWhiteSpace(node.ParentNodeId) &&
                                                           !ids.Contains(node.ParentNodeId!)))
            {
                Error(nodeLines.GetValueOrDefault(node.Id, 1), "UnknownParent",
                    $"Node '{node.Id}' refers to unknown parent '{node.ParentNodeId}'.");
            }
        }

        // CRLF and lone CR line endings both become LF, so line numbers count every physical line
        // whichever convention the text uses.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var lineNumber = index + 1;
            var trimmed = lines[index].Trim();
            // Blank lines and lines whose first non-blank character is # are skipped. A # later in
            // a line is not treated as a comment.
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
            {
                continue;
            }

            // One trailing semicolon is allowed and is dropped before tokenizing.
            if (trimmed.EndsWith(';'))
            {
                trimmed = trimmed[..^1].TrimEnd();
            }

            // A tokenizer error skips the whole line, so a bad quoted value on a node declaration
            // leaves no node open.
            if (!TryTokenize(trimmed, out var tokens, out var tokenError))
            {
                Error(lineNumber, "InvalidText", tokenError);
                continue;
            }

            if (tokens.Count == 0)
            {
                continue;
            }

            // Keywords are matched case-insensitively, while error messages show the token as it
            // was written.
            var keyword = tokens[0].ToUpperInvariant();
            if (current is null)
            {
                switch (keyword)
                {
                    // The two header words are matched case-insensitively, but the version must
                    // equal LanguageVersion exactly, so 1.00 is reported as unsupported. Any other
                    // form of the header line falls through to the next case.
                    case "QUAVODOR" when tokens.Count == 3 && EqualsWord(tokens[1], "LOGIC"):
                        if (!string.Equals(tokens[2], LanguageVersion, StringComparison.Ordinal))
                        {
                            Error(lineNumber, "UnsupportedLanguageVersion",
                                $"Logic language version '{tokens[2]}' is not supported; expected {LanguageVersion}.");
                        }
                        else
                        {
                            sawHeader = true;
                        }
                        break;
                    case "QUAVODOR":
                        Error(lineNumber, "InvalidHeader", "Expected 'QUAVODOR LOGIC 1.0'.");
                        break;
                    case "PROJECT":
                        if (RequireCount(tokens, 2, lineNumber))
                        {
                            projectId = tokens[1];
                        }
                        break;
                    case "GRAPH":
                        if (RequireCount(tokens, 2, lineNumber))
                        {
                            graph.Name = tokens[1];
                        }
                        break;
                    case "SCHEMA":
                        if (RequireCount(tokens, 2, lineNumber))
                        {
                            graph.SchemaVersion = tokens[1];
                        }
                        break;
                    case "REVISION":
                        if (RequireCount(tokens, 2, lineNumber) && TryInteger(tokens[1], lineNumber, "revision", out var revision))
                        {
                            graph.Revision = revision;
                        }
                        break;
                    case "DESCRIPTION":
                        if (RequireCount(tokens, 2, lineNumber))
                        {
                            graph.Description = tokens[1];
                        }
                        break;
                    case "GRAPH_COMMENT":
                        if (RequireCount(tokens, 2, lineNumber))
                        {
                            graph.Comments.Add(tokens[1]);
                        }
                        break;
                    case "EQUIPMENT":
                    case "RAW_INPUT":
                    case "INPUT":
                    case "BLOCK":
                    case "OUTPUT":
                    case "CONSTANT":
                        // A declaration needs exactly an ID and a display name. With any other
                        // count no node is opened, so the lines that follow are read as top-level
                        // statements and their END is reported as unexpected.
                        if (tokens.Count != 3)
                        {
                            Error(lineNumber, "InvalidNode", $"{keyword} requires a stable ID and display name.");
                            break;
                        }

                        // Parameters uses a case-insensitive dictionary, so PARAMETER lines whose
                        // names differ only in case write to the same entry.
                        current = new VisualGraphNode
                        {
                            Kind = ParseNodeKind(keyword),
                            Id = tokens[1],
                            DisplayName = tokens[2],
                            Parameters = new(StringComparer.OrdinalIgnoreCase),
                        };
                        currentLine = lineNumber;
                        break;
                    case "END":
                        Error(lineNumber, "UnexpectedEnd", "END does not have a matching node declaration.");
                        break;
                    default:
                        Error(lineNumber, "UnknownStatement", $"Unknown top-level statement '{tokens[0]}'.");
                        break;
                }

                continue;
            }

            switch (keyword)
            {
                case "END":
                    if (tokens.Count != 1)
                    {
                        Error(lineNumber, "InvalidEnd", "END does not accept arguments.");
                    }

                    // Quoted empty strings can reach this point, so the ID and display name are
                    // checked here rather than at declaration. The node is still added to the
                    // graph.
                    if (string.IsNullOrWhiteSpace(current.Id) || string.IsNullOrWhiteSpace(current.DisplayName))
                    {
                        Error(currentLine, "InvalidNode", "Every node requires a stable ID and display name.");
                    }

                    graph.Nodes.Add(current);
                    // The first declaration keeps its line in nodeLines. A later declaration with
                    // the same ID is still added to the graph but raises DuplicateNode.
                    if (!nodeLines.TryAdd(current.Id, currentLine))
                    {
                        Error(currentLine, "DuplicateNode", $"Node ID '{current.Id}' is already declared on line {nodeLines[current.Id]}.");
                    }
                    current = null;
                    break;
                case "COMMENT":
                    // Set runs these lambdas immediately, while current still refers to the open
                    // node.
                    Set(tokens, lineNumber, value => current.Comment = value);
                    break;
                case "PARENT":
                    Set(tokens, lineNumber, value => current.ParentNodeId = value);
                    break;
                case "MODULE":
                    Set(tokens, lineNumber, value => current.ModuleId = value);
                    break;
                case "POINT":
                    Set(tokens, lineNumber, value => current.SystemPointId = value);
                    break;
                case "LOGICAL_ROLE":
                    Set(tokens, lineNumber, value => current.LogicalRoleId = value);
                    break;
                case "PROTOCOL_ADAPTER":
                    Set(tokens, lineNumber, value => current.ProtocolAdapterId = value);
                    break;
                case "RAW_BINDING":
                    SetJson<RawRegisterBinding>(tokens, lineNumber, "raw binding", value => current.RawBinding = value);
                    break;
                case "RAW_CODEC":
                    SetJson<RawCodecConfiguration>(
                        tokens, lineNumber, "raw codec", value => current.RawCodec = value);
                    break;
                case "MODEL":
                    Set(tokens, lineNumber, value => current.Model = value);
                    break;
                case "REFRIGERANT":
                    Set(tokens, lineNumber, value => current.Refrigerant = value);
                    break;
                case "TYPE":
                    Set(tokens, lineNumber, value => current.BlockType = value);
                    break;
                case "UNIT":
                    Set(tokens, lineNumber, value => current.UnitId = value);
                    break;
                case "EXPRESSION":
                    Set(tokens, lineNumber, value => current.Expression = value);
                    break;
                case "STATE":
                    Set(tokens, lineNumber, value => current.StatePolicy = value);
                    break;
                case "CAPACITY":
                    SetNumber(tokens, lineNumber, "capacity", value => current.RatedCapacityKw = value);
                    break;
                case "VALUE":
                    SetNumber(tokens, lineNumber, "value", value => current.Value = value);
                    break;
                case "RESET":
                    SetNumber(tokens, lineNumber, "reset value", value => current.ResetValue = value);
                    break;
                case "PARAMETER":
                    // PARAMETER takes a name and a number, and a later line with the same name
                    // replaces the value.
                    if (RequireCount(tokens, 3, lineNumber) &&
                        TryNumber(tokens[2], lineNumber, $"parameter '{tokens[1]}'", out var parameter))
                    {
                        current.Parameters[tokens[1]] = parameter;
                    }
                    break;
                case "POSITION":
                    // Both coordinates must parse before either is set, and only then is the node
                    // excluded from automatic layout.
                    if (RequireCount(tokens, 3, lineNumber) &&
                        TryNumber(tokens[1], lineNumber, "X position", out var x) &&
                        TryNumber(tokens[2], lineNumber, "Y position", out var y))
                    {
                        current.X = x;
                        current.Y = y;
                        positioned.Add(current.Id);
                    }
                    break;
                // When the count is wrong, RequireCount in this guard records the error and the
                // next case consumes the line. Only a line with two tokens whose value is not true
                // or false reaches InvalidBoolean. bool.TryParse accepts either word in any letter
                // case.
                case "COLLAPSED" when RequireCount(tokens, 2, lineNumber) && bool.TryParse(tokens[1], out var collapsed):
                    current.IsCollapsed = collapsed;
                    break;
                case "COLLAPSED" when tokens.Count != 2:
                    break;
                case "COLLAPSED":
                    Error(lineNumber, "InvalidBoolean", $"'{tokens[1]}' is not true or false.");
                    break;
                case "INPUT":
                    AddLink(tokens, lineNumber, current, false);
                    break;
                case "SOURCE":
                    AddLink(tokens, lineNumber, current, true);
                    break;
                default:
                    Error(lineNumber, "UnknownNodeProperty", $"Unknown {current.Kind} property '{tokens[0]}'.");
                    break;
            }
        }

        // A node still open at the end of the text is reported and is not added to the graph.
        // Links written inside it are kept, so they also report UnknownTarget.
        if (current is not null)
        {
            Error(currentLine, "MissingEnd", $"Node '{current.Id}' is missing END.");
        }

        // Only a header with the supported version sets sawHeader, so an unsupported version
        // reports both UnsupportedLanguageVersion and MissingHeader.
        if (!sawHeader)
        {
            Error(1, "MissingHeader", "The file must start with 'QUAVODOR LOGIC 1.0'.");
        }

        if (string.IsNullOrWhiteSpace(projectId))
        {
            Error(1, "MissingProject", "A PROJECT statement is required.");
        }
        else if (!SupportedProjects.Contains(projectId))
        {
            Error(1, "UnsupportedProject", $"Project '{projectId}' is not supported by text logic.");
        }

        foreach (var node in graph.Nodes)
        {
            ValidateNode(node);
        }

        ValidateReferences();
        // Layout runs even when diagnostics exist, but in that case the graph is not returned.
        ApplyAutomaticLayout(graph, positioned);

        // On success the diagnostics list is empty, so an empty array is returned; on failure the
        // document is null and the collected diagnostics are returned.
        return diagnostics.Count == 0
            ? new IntegrationLogicTextParseResult(
                true,
                new IntegrationLogicTextDocument(projectId, graph),
                Array.Empty<IntegrationLogicTextDiagnostic>())
            : new IntegrationLogicTextParseResult(false, null, diagnostics.AsReadOnly());
    }

    /// <summary>
    /// Places each node that had no POSITION line in a grid of columns by link depth. Depth is the
    /// longest chain of links leading into a node, found by relaxing every link repeatedly. With
    /// links A to B and then B to C, the first pass gives B depth 1 and C depth 2, and the second
    /// pass changes nothing and stops. Depth is capped at the node count and passes are limited to
    /// that count, so a cycle of links ends instead of growing.
    /// </summary>
    private static void ApplyAutomaticLayout(
        VisualIntegrationGraphDocument graph, IReadOnlySet<string> positioned)
    {
        // DistinctBy keeps the first node for each ID, so duplicate IDs do not make ToDictionary
        // throw.
        var nodes = graph.Nodes
            .DistinctBy(node => node.Id, StringComparer.Ordinal)
            .ToDictionary(node => node.Id, StringComparer.Ordinal);
        var depth = nodes.Keys.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        for (var pass = 0; pass < nodes.Count; pass++)
        {
            var changed = false;
            foreach (var link in graph.Links)
            {
                // Links whose source or target is not a known node are skipped.
                if (!depth.TryGetValue(link.SourceNodeId, out var sourceDepth) ||
                    !depth.ContainsKey(link.TargetNodeId))
                {
                    continue;
                }

                var proposed = Math.Min(nodes.Count, sourceDepth + 1);
                if (proposed <= depth[link.TargetNodeId])
                {
                    continue;
                }

                depth[link.TargetNodeId] = proposed;
                changed = true;
            }

            if (!changed)
            {
                break;
            }
        }

        var rows = new Dictionary<int, int>();
        foreach (var node in graph.Nodes.Where(node => !positioned.Contains(node.Id)))
        {
            // Equipment nodes always go in the first column whatever their depth. Rows are counted
            // per column in node-list order, so the third unpositioned node at depth 2 lands at X
            // = 30 + 2 * 260 = 550 and Y = 30 + 2 * 95 = 220.
            var column = node.Kind == VisualGraphNodeKind.Equipment ? 0 : depth[node.Id];
            var row = rows.GetValueOrDefault(column);
            node.X = 30 + column * 260;
            node.Y = 30 + row * 95;
            rows[column] = row + 1;
        }
    }

    /// <summary>
    /// Maps declaration keywords to node kinds, with INPUT declaring a system point node. Parse
    /// passes the keyword after ToUpperInvariant and only for the six declaration keywords, all of
    /// which map.
    /// </summary>
    private static VisualGraphNodeKind ParseNodeKind(string keyword) => keyword switch
    {
        "EQUIPMENT" => VisualGraphNodeKind.Equipment,
        "INPUT" => VisualGraphNodeKind.SystemPoint,
        "CONSTANT" => VisualGraphNodeKind.Constant,
        "BLOCK" => VisualGraphNodeKind.Block,
        "OUTPUT" => VisualGraphNodeKind.Output,
        "RAW_INPUT" => VisualGraphNodeKind.RawRegisterInput,
        _ => throw new ArgumentOutOfRangeException(nameof(keyword)),
    };

    /// <summary>
    /// The reverse of ParseNodeKind, used by Export. Any other kind throws, including the raw
    /// register output that Export rejects earlier.
    /// </summary>
    private static string NodeKeyword(VisualGraphNodeKind kind) => kind switch
    {
        VisualGraphNodeKind.Equipment => "EQUIPMENT",
        VisualGraphNodeKind.SystemPoint => "INPUT",
        VisualGraphNodeKind.Constant => "CONSTANT",
        VisualGraphNodeKind.Block => "BLOCK",
        VisualGraphNodeKind.Output => "OUTPUT",
        VisualGraphNodeKind.RawRegisterInput => "RAW_INPUT",
        _ => throw new NotSupportedException($"Node kind '{kind}' is not supported by text logic."),
    };
    /// <summary>
    /// Splits one line into tokens. Outside quotes, whitespace, commas and equals signs all
    /// separate tokens, so POSITION 10, 20 and CAPACITY=5 tokenize as if written with spaces. A
    /// quoted token runs to the first double quote not preceded by a backslash and is decoded as a
    /// JSON string, which removes the quotes and applies escapes such as \n. Text directly after
    /// the closing quote, as in "a"b, becomes a separate token.
    /// </summary>
    private static bool TryTokenize(string line, out List<string> tokens, out string error)
    {
        tokens = new List<string>();
        error = string.Empty;
        var index = 0;
        while (index < line.Length)
        {
            while (index < line.Length && (char.IsWhiteSpace(line[index]) || line[index] is ',' or '='))
            {
                index++;
            }

            if (index >= line.Length)
            {
                break;
            }

            if (line[index] == '"')
            {
                var start = index++;
                var escaped = false;
                var closed = false;
                while (index < line.Length)
                {
                    // After a backslash the next character is skipped, so an escaped quote does
                    // not end the token. The JSON decoding below checks that the escape itself is
                    // valid.
                    var current = line[index++];
                    if (escaped)
                    {
                        escaped = false;
                        continue;
                    }

                    if (current == '\\')
                    {
                        escaped = true;
                    }
                    else if (current == '"')
                    {
                        closed = true;
                        break;
                    }
                }

                if (!closed)
                {
                    error = "Quoted text is missing its closing quote.";
                    return false;
                }

                // The slice includes both quotes, which is the form JsonSerializer expects for a
                // string value.
                var literal = line[start..index];
                try
                {
                    tokens.Add(JsonSerializer.Deserialize<string>(literal) ?? string.Empty);
                }
                catch (JsonException exception)
                {
                    error = $"Invalid quoted text: {exception.Message}";
                    return false;
                }
            }
            else
            {
                var start = index;
                while (index < line.Length && !char.IsWhiteSpace(line[index]) &&
                       line[index] is not ',' and not '=')
                {
                    index++;
                }

                // Unquoted tokens keep every other character as written, including backslashes and
                // quotes in the middle.
                tokens.Add(line[start..index]);
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a default link ID from the target node and port. For example, target node "Pump #1"
    /// and port "Run" give link-pump-1-run.
    /// </summary>
    private static string CreateLinkId(string targetNodeId, string targetPort) =>
        $"link-{Sanitize(targetNodeId)}-{Sanitize(targetPort)}";

    /// <summary>
    /// Lowercases the text, turns each character that is not a letter or digit into a hyphen, trims
    /// hyphens from both ends and collapses runs of hyphens. For example, "Pump #1" becomes pump--1
    /// and then pump-1. Text with no letters or digits, such as "***", becomes signal.
    /// </summary>
    private static string Sanitize(string value)
    {
        var slug = new string(value.ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-').ToArray()).Trim('-');
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }

        return slug.Length == 0 ? "signal" : slug;
    }

    /// <summary>
    /// Writes an indented property line only when the value has visible content; Parse reads these
    /// lines through Set.
    /// </summary>
    private static void Property(StringBuilder builder, string keyword, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.Append("  ").Append(keyword).Append(' ').AppendLine(Quote(value));
        }
    }

    /// <summary>
    /// Produces a JSON string literal with its quotes, which TryTokenize decodes back to the same
    /// text.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value, TextJsonOptions);

    /// <summary>
    /// The round-trip format with invariant culture writes a double that double.TryParse in
    /// TryNumber reads back to the same value, always with a period as the decimal separator.
    /// </summary>
    private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Compares keyword words inside statements, such as LOGIC, FROM, LINK and COMMENT, without
    /// regard to case.
    /// </summary>
    private static bool EqualsWord(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
