namespace PidLab.Core.Preview;

/// <summary>A preview value plus its provenance.  Use Value only when Origin is Project or Assumption.</summary>
public sealed record PreviewValue(double? Value, PreviewValueOrigin Origin, string Source)
{
    /// <summary>
    /// Missing values carry no number and are marked Unavailable.
    /// </summary>
    public static PreviewValue Missing(string source) => new(null, PreviewValueOrigin.Unavailable, source);
    public static PreviewValue Project(double value, string source) => new(value, PreviewValueOrigin.Project, source);
    /// <summary>
    /// For assumptions the last argument records why the value was assumed, not where it came from.
    /// </summary>
    public static PreviewValue Assumption(double value, string reason) => new(value, PreviewValueOrigin.Assumption, reason);
}

/// <summary>A preview diagnostic targeted at the field that caused it.</summary>
public sealed record PreviewDiagnostic(PreviewDiagnosticSeverity Severity, string Code, string Field, string Message);

/// <summary>Compact friendly labels for the current glycol selection.</summary>
public sealed record PreviewFluid(string Name, double? GlycolPercent);
