namespace TelteRex.Services;

/// <summary>
/// The "Operator" parameter of a Compare block; the values are the ones the block evaluator reads.
/// </summary>
public enum FunctionBlockComparisonOperator
{
    GreaterThan = 0
}
