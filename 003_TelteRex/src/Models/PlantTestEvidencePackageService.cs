/*
 * Data holders for packaging Plant Test evidence. The compiled plan manifest records a plan's
 * name, signature, source revision and compile time, along with counts of its slots, inputs,
 * constants, blocks and outputs, and the execution order as a list of strings. The capture context
 * collects the active graph, the topology, that manifest, a tuning parameter catalog and the
 * initial node states, next to the evidence manifest being built.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PidLab.Core;

namespace TelteRex.Models;

public sealed class PlantTestCompiledPlanManifest
{
    public string Name { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public int SourceRevision { get; set; }
    public DateTime CompiledUtc { get; set; }
    public int SlotCount { get; set; }
    public int PointInputCount { get; set; }
    public int RawInputCount { get; set; }
    public int ConstantCount { get; set; }
    public int BlockCount { get; set; }
    public int PointOutputCount { get; set; }
    public int SystemSignalInputCount { get; set; }
    public int SystemSignalOutputCount { get; set; }
    public List<string> ExecutionOrder { get; set; } = [];
}

public sealed class PlantTestEvidenceCaptureContext
{
    public VisualIntegrationGraphDocument? ActiveGraph { get; set; }
    public ProjectPlantTopologyDefinition? Topology { get; set; }
    public PlantTestCompiledPlanManifest? CompiledPlan { get; set; }
    public List<PlantTestTuningParameterDescriptor> ParameterCatalog { get; set; } = [];
    /// <summary>
    /// Initial node states are looked up ignoring letter case, so ids that differ only in case
    /// share one entry.
    /// </summary>
    public Dictionary<string, ReusableNodeStateSnapshot> InitialState { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    public PlantTestEvidenceManifest Manifest { get; set; } = new();
}
