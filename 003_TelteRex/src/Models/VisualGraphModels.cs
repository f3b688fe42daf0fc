namespace TelteRex.Models;

/// <summary>
/// Member order runs from least to most severe, so a numeric comparison ranks diagnostics.
/// </summary>
public enum VisualGraphDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>
/// Draft is the default, so a new graph starts uncompiled.
/// </summary>
public enum VisualGraphLifecycleState
{
    Draft,
    Compiled,
    Active,
    Invalid
}

/// <summary>
/// The raw register kinds read or write registers directly rather than named points.
/// </summary>
public enum VisualGraphNodeKind
{
    Equipment,
    SystemPoint,
    Constant,
    Block,
    Output,
    RawRegisterInput,
    RawRegisterOutput
}
