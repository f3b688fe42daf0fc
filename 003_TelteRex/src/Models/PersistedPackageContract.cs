/*
 * Records carrying the outcome of loading or acting on a project package, pairing a success flag
 * with diagnostics and, where relevant, a package.
 */
namespace TelteRex.Models;

public sealed record ProjectPackageLoadResult(
    bool Succeeded,
    SystemIntegrationProjectPackage? Package,
    IReadOnlyList<ProjectPackageDiagnostic> Diagnostics,
    string SourcePath,
    bool RecoveredFromBackup = false);

public sealed record ProjectPackageOperationResult(
    bool Succeeded,
    string Message,
    IReadOnlyList<ProjectPackageDiagnostic> Diagnostics)
{
    /// <summary>An outcome that carries no diagnostics.</summary>
    public ProjectPackageOperationResult(bool succeeded, string message) : this(succeeded, message, []) { }

    /// <summary>
    /// Init-only, so it stays null unless set in an object initializer when the result is created.
    /// </summary>
    public ProtocolTransportFailure? TransportFailure { get; init; }

    public SystemIntegrationProjectPackage? ModularDraft { get; init; }
}
