/*
 * Immutable records describe reusable blocks and their compiled form. A definition gives a block's
 * input and output ports and state policy. A compiled node adds parameters, a reset value and a
 * compiled expression, and maps input ports to source slot numbers and output port names to slot
 * numbers. Signal values carry a double with unit, dimension and quality.
 */
namespace TelteRex.Models;

public sealed record ReusableBlockDefinition(
    string Type,
    string DisplayName,
    ReusableBlockFamily Family,
    IReadOnlyList<ReusableBlockPortDefinition> Inputs,
    IReadOnlyList<ReusableBlockPortDefinition> Outputs,
    ReusableBlockStatePolicy StatePolicy,
    string ExplanationTemplate,
    string HvacExample);

public sealed record ReusableSignalValue(
    double Value,
    ReusableSignalType Type,
    string UnitId,
    string Dimension,
    SystemPointQuality Quality,
    string Explanation)
{
    /// <summary>
    /// Any magnitude above 1e-7 counts as true, so -1 and 0.5 read true while 0 and 5e-8 read
    /// false.
    /// </summary>
    public bool BooleanValue => Math.Abs(Value) > 0.0000001d;

    public static ReusableSignalValue Number(double value, string unitId = "unitless", string dimension = "None", SystemPointQuality quality = SystemPointQuality.Good, string explanation = "")
        => new(value, ReusableSignalType.Number, unitId, dimension, quality, explanation);

    /// <summary>
    /// Stores true as 1 and false as 0, so BooleanValue gives the flag back.
    /// </summary>
    public static ReusableSignalValue Boolean(bool value, SystemPointQuality quality = SystemPointQuality.Good, string explanation = "")
        => new(value ? 1d : 0d, ReusableSignalType.Boolean, "boolean", "Boolean", quality, explanation);
}

public sealed record CompiledReusableInput(string PortName, int SourceSlot);

public sealed record CompiledReusableNode(
    string Id,
    string DisplayName,
    ReusableBlockDefinition Definition,
    IReadOnlyList<CompiledReusableInput> Inputs,
    IReadOnlyDictionary<string, int> OutputSlots,
    IReadOnlyDictionary<string, double> Parameters,
    string UnitId,
    string Dimension,
    ReusableBlockStatePolicy StatePolicy,
    double ResetValue,
    ICompiledReusableExpression CompiledExpression);
