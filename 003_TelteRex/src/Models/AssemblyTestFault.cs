/*
 * Mutable settings for one fault: a value put on a signal for a time span, an expected response on
 * another signal, and an optional recovery.
 */
namespace TelteRex.Models;

public sealed class AssemblyTestFault
{
    /// <summary>
    /// A fresh GUID in "N" form gives each new instance its own id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Module input fault";
    public string SignalId { get; set; } = "";
    public double Value { get; set; } = 1;
    /// <summary>
    /// With the defaults, the fault starts at 10 seconds and lasts 5 seconds.
    /// </summary>
    public double StartSeconds { get; set; } = 10;
    public double DurationSeconds { get; set; } = 5;
    public string ResponseSignalId { get; set; } = "";
    public double ResponseValue { get; set; } = 1;
    public double ResponseTolerance { get; set; } = .01;
    public double ResponseDeadlineSeconds { get; set; } = 2;
    public bool RequireRecovery { get; set; } = true;
    public double RecoverySeconds { get; set; } = 5;
}
