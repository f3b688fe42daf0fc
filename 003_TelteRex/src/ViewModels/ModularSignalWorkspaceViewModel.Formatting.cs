/*
 * Turns runtime signal values into display text and traces where module inputs get their data, for
 * a signal workspace view model with a six-step setup workflow. The Format helpers share one rule:
 * a null value, or one whose quality is not Good, becomes "Unavailable"; otherwise the value is
 * shown with up to three decimals in the current culture. The Describe helpers follow a module's
 * port, graph link, graph node and I/O point, and fall back to program connections to build source
 * labels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The three arrays line up by position, as the numbered titles show: the i-th tab number,
    /// title and hint belong to one step. Adding or moving a step means changing all three.
    /// </summary>
    static readonly int[] WorkflowTabs = { 0, 7, 17, 6, 1, 18 };
    static readonly string[] WorkflowTitles = {
        "1. Project", "2. Chillers and I/O", "3. Controller channels",
        "4. Water system", "5. Signals", "6. Validate → Activate → Run" };
    static readonly string[] WorkflowHints = {
        "Choose a starter and name the project. Save draft is optional now; it saves your configuration without validation or running.",
        "Select a chiller on the left. Review its compressors, its own I/O map and cooling ratings. Then review the other chiller.",
        "Select a chiller on the left. Set its I/O channel and compressor channel endpoints. Each controller connects to its own machine's devices.",
        "Review the whole water system: series paths, shared pumps, water storage and cooling tower. The starter already connects these components.",
        "Review module enable sources, interlocks and direct I/O connections. External controllers own sequencing and compressor demand.",
        "Validate the draft, activate it with channels stopped, then choose local testing or external-controller operation." };
    /// <summary>
    /// The unit is appended with no separator, so it must carry its own space. For example,
    /// 12.34567 with " kg" gives "12.346 kg", and 2.0 gives "2 kg" because "#" drops trailing
    /// zeros.
    /// </summary>
    internal static string FormatQuantity(ReusableSignalValue value, string unit)
        => value is null || value.Quality != SystemPointQuality.Good
            ? "Unavailable"
            : value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + unit;
    /// <summary>
    /// A Boolean point needs a "Boolean" port, and every other data type needs a "Number" port. The
    /// engineering-unit dimensions must also match. A null port is rejected, but source is
    /// dereferenced directly.
    /// </summary>
    internal static bool IsCompatiblePort(ScopedIoPointSource source, ModularPortChoice port) =>
        port is not null
        && port.SignalType == (source.Point.DataType == SystemPointDataType.Boolean ? "Boolean" : "Number")
        && port.Dimension == source.Point.EngineeringUnit.Dimension;
    internal static string FormatNumber(ReusableSignalValue value) =>
        value is not null && value.Quality == SystemPointQuality.Good
            ? value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
            : "Unavailable";
    /// <summary>
    /// Uses the same Good-only rule and unit handling as FormatQuantity.
    /// </summary>
    internal static string FormatReading(ReusableSignalValue value, string unit) =>
        value is null || value.Quality != SystemPointQuality.Good
            ? "Unavailable"
            : value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + unit;
    /// <summary>
    /// The third column shows the quality name whenever a value exists, so a Bad value reads
    /// "Unavailable" next to its quality. A node missing from the snapshot reads "Unobserved". With
    /// proof set, the Boolean value decides between "Proven" and "Not proven"; otherwise the number
    /// is shown in kg/s.
    /// </summary>
    private void AddPumpRow(string id, string path, bool proof,
        ReusableGraphRuntimeSnapshot snapshot) {
        var value = snapshot.NodeValues.GetValueOrDefault(id);
        PumpRows.Add(new ModularPumpRow(path,
            value is null || value.Quality != SystemPointQuality.Good ? "Unavailable"
            : proof ? value.BooleanValue ? "Proven" : "Not proven"
            : value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kg/s", value?.Quality.ToString() ?? "Unobserved"));
    }
    /// <summary>
    /// Returns null unless quality is Good, so callers can treat null as "no usable reading".
    /// </summary>
    internal static double? GoodValueOrNull(ModularRunValue value) => value is not null && value.Quality == SystemPointQuality.Good ? value.Value : null;
    /// <summary>
    /// FormatPlainReading behaves like FormatNumber, and FormatMeasurement and FormatSample behave
    /// like FormatQuantity.
    /// </summary>
    internal static string FormatPlainReading(ReusableSignalValue value) => value is not null && value.Quality == SystemPointQuality.Good ? value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : "Unavailable";
    internal static string FormatMeasurement(ReusableSignalValue value, string unit) => value is null || value.Quality != SystemPointQuality.Good ? "Unavailable" : value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + unit;
    internal static string FormatSample(ReusableSignalValue value, string unit) => value is null || value.Quality != SystemPointQuality.Good ? "Unavailable" : value.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + unit;
    /// <summary>
    /// Follows the named input port to the graph link that feeds it, then to the link's source
    /// node, then to the PumpSources entry whose Reference equals that node's I/O point. A matching
    /// I/O source gives the label. Otherwise a program connection into this module and port gives
    /// "source module / source port". With neither, the input reads "Unconnected", with extra
    /// wording for "Fault".
    /// </summary>
    private (ScopedIoPointSource? Source, string Label) DescribeInputSource(ProjectPlantModuleDefinition? module, string input, ProjectPlantProgramDefinition program) {
        var port = module?.Ports.FirstOrDefault(port => port.Name == input && port.Direction == "Input");
        var link = module?.Graph.Links.FirstOrDefault(link => link.TargetNodeId == port?.NodeId && link.TargetPort == port.NodePort);
        var node = module?.Graph.Nodes.FirstOrDefault(node => node.Id == link?.SourceNodeId);
        var source = PumpSources.FirstOrDefault(source => source.Reference == node?.IoPoint);
        var connection = program.Connections.FirstOrDefault(connection => connection.TargetModuleId == module?.InstanceId && connection.TargetPort == input);
        return (source, source?.DisplayPath ?? (connection is null ? (input == "Fault" ? "Unconnected · no injected fault" : "Unconnected") : $"{connection.SourceModuleId} / {connection.SourcePort}"));
    }
    private (ScopedIoPointSource? Source, bool? DirectCommand, string Label) DescribeValveInput(ProjectPlantModuleDefinition module, string name, ProjectPlantProgramDefinition program) {
        // Single throws unless exactly one input port has this name.
        var port = module.Ports.Single(item => item.Name == name && item.Direction == "Input");
        var link = module.Graph.Links.FirstOrDefault(item => item.TargetNodeId == port.NodeId && item.TargetPort == port.NodePort);
        var node = module.Graph.Nodes.FirstOrDefault(item => item.Id == link?.SourceNodeId);
        var source = PumpSources.FirstOrDefault(source => source.Reference == node?.IoPoint);
        if (source is not null) return (source, null, source.DisplayPath);
        var connection = program.Connections.FirstOrDefault(item => item.TargetModuleId == module.InstanceId && item.TargetPort == name);
        if (connection is null) return (null, null, "Unconnected");
        // Both Single calls throw if the connection names an upstream module or output port that
        // the program does not have.
        var upstream = program.Modules.Single(item => item.InstanceId == connection.SourceModuleId);
        var output = upstream.Ports.Single(item => item.Name == connection.SourcePort && item.Direction == "Output");
        // A fixed command is recognised only when the output's own node is a Constant with unit
        // "boolean". A Value of 1 means true and any other value means false. For example,
        // constant Open with Value 1 in module Logic gives (null, true, "Logic / Open = true").
        var constant = upstream.Graph.Nodes.FirstOrDefault(node =>
            node.Id == output.NodeId && node.Kind == VisualGraphNodeKind.Constant && node.UnitId == "boolean");
        return (null, constant is null ? default(bool?) : constant.Value == 1, $"{upstream.DisplayName} / {constant?.DisplayName ?? output.Name}{(constant is null ? "" : constant.Value == 1 ? " = true" : " = false")}");
    }
    /// <summary>
    /// Gives the absolute gap in seconds: a frame at 12.5 with the cursor at 10 gives 2.5.
    /// </summary>
    private double CursorDistance(ModularRunFrame frame) => Math.Abs(frame.Seconds - TrendCursorSeconds);
    /// <summary>
    /// A missing signal, or no value for its id, gives "No selected sample." The source time is
    /// shown as seconds after DateTime.UnixEpoch, so a stamp 90.5 s after it reads "source at 90.5
    /// s". When a manual owner is set, the text also shows the underlying value and quality.
    /// </summary>
    private static string DescribeSample(ModularRunFrame frame, ModularRunSignal? signal) {
        var value = frame.Values.FirstOrDefault(item => item.SignalId == signal?.Id);
        if (signal is null || value is null) return "No selected sample.";
        return $"{signal.Name}: {(value.Value is double number ? number.ToString("0.###") : "Unavailable")} {signal.Unit} · {value.Quality} · "
            + SourceLabel(value.Source)
            + (value.SourceTimestampUtc is DateTime stamp ? $" · source at {(stamp - DateTime.UnixEpoch).TotalSeconds:0.###} s" : "")
            + (value.ManualOwner is null ? "" : $" · MANUAL: {value.ManualOwner}; underlying {value.UnderlyingValue:0.###} ({value.UnderlyingQuality})");
    }
}
