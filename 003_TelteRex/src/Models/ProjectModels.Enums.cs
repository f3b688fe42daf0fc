/*
 * Declares how a project design value was set, diagnostic severities, IO interface kinds and IO
 * point roles.
 */
namespace TelteRex.Models;

public enum ProjectDesignValueKind
{
    Entered,
    Calculated,
    Overridden,
    Migrated
}

public enum ProjectDiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public enum ProjectIoInterfaceKind
{
    PhysicalProfile,
    Virtual
}

public enum ProjectIoPointRole
{
    ExternalObservation,
    ModelFeedback
}
