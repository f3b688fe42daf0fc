/*
 * Turns a plant composition draft and its run state into a diagram model: machine boxes in one
 * row, an optional shared-tower box below them, routed edges, header labels, an overall size and a
 * mode string. Create places every machine node first, because the edges are computed from node
 * positions. It then adds series edges and the tower, then labels and size. Edge chooses route
 * points from the two nodes' geometry. Text formats nullable readings for the node captions.
 */
using System.Collections.Immutable;
using TelteRex.Models;

namespace TelteRex.Services;

public static class PlantAssemblySchematic
{
    /// <summary>
    /// Null, NaN and infinite values become an em dash; other values keep at most two decimals, so
    /// 12.345 gives "12.35" and 7 gives "7".
    /// </summary>
    internal static string Text(double? v) => v is double x && double.IsFinite(x) ? x.ToString("0.##") : "—";

    /// <summary>
    /// The machine at index i sits at x = 40 + i × 280, so the third machine (index 2) starts at x
    /// = 600.
    /// </summary>
    private const double NodeWidth = 220, NodeHeight = 110, Gap = 60, Left = 40, Top = 70;

    /// <summary>
    /// Lays the draft's machines out in one row, in chilled-water order, with live water and
    /// compressor readings while the run is active. Series loops chain the machines with edges;
    /// a shared tower sits below the row, linked to each condenser-water machine.
    /// </summary>
    public static AssemblySchematic Create(PlantCompositionProject draft, PlantAssemblyRunService run, string? selectedMachineId,
        string waterDraftError, IReadOnlyDictionary<string, SystemIntegrationProjectPackage> packages)
    {
        var water = draft.WaterAssembly;
        // A missing water assembly falls back to default-constructed loops, so the code below
        // needs no null checks.
        var evaporator = water?.Evaporator ?? new PlantAssemblyWaterLoop();
        var condenser = water?.Condenser ?? new PlantAssemblyWaterLoop();
        // Machines in the saved chilled-water order come first; the rest follow in draft order.
        var machines = evaporator.MachineOrder.Select(id => draft.Machines.FirstOrDefault(m => m.InstanceId == id)).OfType<PlantMachineSnapshot>()
            .Concat(draft.Machines.Where(m => !evaporator.MachineOrder.Contains(m.InstanceId))).ToArray();
        var nodes = new List<AssemblyDiagramNode>();
        var edges = new List<AssemblyDiagramEdge>();
        foreach (var (machine, index) in machines.Select((m, i) => (m, i)))
        {
            var chilled = run.Water.FirstOrDefault(w => w.Loop == "Evaporator" && w.MachineId == machine.InstanceId);
            var runtime = run.Machines.FirstOrDefault(m => m.InstanceId == machine.InstanceId);
            var compressors = runtime?.CaptureCompressors() ?? [];
            // Live chilled-water readings are shown only while the run is active and a sample
            // exists. Otherwise the package's compressor count and condenser type are used, or an
            // empty string if there is no package.
            var detail = run.IsActive && chilled is not null
                ? $"{Text(chilled.InletCelsius)} → {Text(chilled.OutletCelsius)} °C · {Text(chilled.FlowKgPerSecond)} kg/s"
                : packages.TryGetValue(machine.InstanceId, out var package) ? $"{package.PlantTopology.Compressors.Count} compressor(s) · {package.PlantTopology.CondenserType}" : "";
            // While active, the status joins the compressor states, with a null state shown as
            // "unavailable". With no compressors, the status is an empty string.
            var status = !run.IsActive ? run.IsPrepared ? "Validated" : "Draft"
                : string.Join(" · ", compressors.Select(c => c.State ?? "unavailable"));
            nodes.Add(new AssemblyDiagramNode("machine:" + machine.InstanceId, machine.InstanceId, "Evaporator",
                Left + index * (NodeWidth + Gap), Top, NodeWidth, NodeHeight, $"M{index + 1} · {machine.Name}", detail, status,
                waterDraftError.Length > 0 || compressors.Any(c => c.State == "FAULT"), machine.InstanceId == selectedMachineId));
        }
        // At this point nodes holds only machines, so consecutive nodes are chained in display
        // order. Other arrangements get no chilled-water edges.
        if (evaporator.Arrangement == "Series")
            for (var i = 1; i < nodes.Count; i++)
                edges.Add(Edge(nodes[i - 1], nodes[i], "Evaporator"));
        // The tower row starts 40 below the machine row: 70 + 110 + 40 = 220.
        var height = Top + NodeHeight + 40;
        if (condenser.SharedTower is { } tower)
        {
            var sample = run.Towers.FirstOrDefault(t => t.OwnerMachineId == tower.OwnerMachineId && t.TowerNumber == tower.TowerNumber);
            var node = new AssemblyDiagramNode("tower", tower.OwnerMachineId, "Tower", Left, height, NodeWidth, NodeHeight, $"Shared tower {tower.TowerNumber}",
                sample is null ? $"Basin {Text(tower.InitialTemperatureCelsius)} °C initial" : $"Basin {Text(sample.BasinCelsius)} °C · return {Text(sample.ReturnCelsius)} °C",
                sample is null ? "Draft" : $"Fan {Text(sample.FanPercent)}% · {sample.Quality}");
            // The tower is not yet in nodes, so it cannot link to itself. Its y of 220 exceeds the
            // machines' 70, so Edge takes the downward route.
            foreach (var machine in nodes.Where(n => condenser.MachineOrder.Contains(n.MachineId)))
                edges.Add(Edge(machine, node, "Condenser") with { Dashed = true });
            nodes.Add(node);
            // With a tower, the height grows from 220 to 370.
            height += NodeHeight + 40;
        }
        var labels = new List<AssemblyDiagramLabel>
        {
            new(Left, 16, 420, "Chilled water · " + evaporator.Arrangement, "Evaporator")
        };
        if (condenser.MachineOrder.Count > 0) labels.Add(new(Left + 440, 16, 420, "Condenser water · " + condenser.Arrangement, "Condenser"));
        if (waterDraftError.Length > 0) labels.Add(new(Left, height - 30, 800, waterDraftError, "Error"));
        var mode = run.IsActive ? run.UsesExternalControllers ? "Active · external controllers" : "Active · local controls" : run.IsPrepared ? "Validated" : "Draft";
        // The width is 80 + n × 280, with a minimum of 900. Three machines give 920; zero machines
        // count as one, giving 360, so the width becomes 900.
        return new AssemblySchematic(Math.Max(Left * 2 + Math.Max(1, machines.Length) * (NodeWidth + Gap), 900), height, mode, nodes, edges, labels);
    }

    /// <summary>Runs from the source's right edge to the target's left edge, or down to its top.</summary>
    private static AssemblyDiagramEdge Edge(AssemblyDiagramNode source, AssemblyDiagramNode target, string kind) =>
        new(source.Id + "->" + target.Id, source.Id, target.Id, kind, target.Y > source.Y
            ? [new(source.X + source.Width / 2, source.Y + source.Height), new(source.X + source.Width / 2, target.Y - 10), new(target.X + target.Width / 2, target.Y)]
            : [new(source.X + source.Width, source.Y + source.Height / 2), new(target.X, target.Y + target.Height / 2)]);
}

public sealed record AssemblyWaterSample(string Loop,string MachineId,double? InletCelsius,double? OutletCelsius,double FlowKgPerSecond,double HeatToWaterKw,double UntransferredHeatKw,double? ResidualKw,SystemPointQuality Quality,DateTime TimestampUtc)
{ public SystemPointQuality FlowQuality { get; init; } = Quality; }
