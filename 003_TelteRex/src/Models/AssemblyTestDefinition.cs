/*
 * Groups optional controls, left out of JSON when null, with fault and sequence lists that start
 * empty.
 */
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class AssemblyTestDefinition
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AssemblyTestControlPlan? Controls { get; set; }
    public List<AssemblyTestFault> Faults { get; set; } = new();
    public List<AssemblySequenceCriterion> Sequences { get; set; } = new();
}
