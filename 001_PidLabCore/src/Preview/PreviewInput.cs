/*
 * Bundles a preview's settings, compressors, phases and diagnostics, and computes summary values
 * from them each time they are read.
 */
using System.Collections.Immutable;
using System.Linq;

namespace PidLab.Core.Preview;

public sealed partial record PreviewInput(
    PreviewIdentity Identity,
    PreviewCoolingType CoolingType,
    PreviewFluid Fluid,
    ImmutableArray<PreviewCompressor> Compressors,
    ImmutableDictionary<PreviewParameter, PreviewValue> Parameters,
    ImmutableArray<PreviewPhase> Phases,
    PreviewPreparation Preparation,
    ImmutableArray<PreviewDiagnostic> Diagnostics)
{
    public bool HasTt => Compressors.Any(c => c.Family == PreviewCompressorFamily.TT);
    public bool HasVt => Compressors.Any(c => c.Family == PreviewCompressorFamily.VT);
    /// <summary>
    /// Uses only the last phase's end time; an empty phase list gives 0.
    /// </summary>
    public double DurationSeconds => Phases.IsEmpty ? 0 : Phases[^1].EndSeconds;

    /// <summary>
    /// Null when there are no compressors or any capacity is unknown; capacities of 10 and 12.5 kW
    /// sum to 22.5.
    /// </summary>
    public double? TotalBaseCoolingCapacityKw =>
        Compressors.IsEmpty || Compressors.Any(c => c.BaseCoolingCapacityKw.Value is null)
            ? null
            : Compressors.Sum(c => c.BaseCoolingCapacityKw.Value!.Value);

    public bool StructurallyValid => Diagnostics.All(d => d.Severity != PreviewDiagnosticSeverity.Error);
    /// <summary>
    /// Any diagnostic other than Information makes this false, even when StructurallyValid is true.
    /// </summary>
    public bool InputsComplete => StructurallyValid && Diagnostics.All(d => d.Severity == PreviewDiagnosticSeverity.Information);
}
