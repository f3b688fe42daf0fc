/*
 * Describes one setup problem for a named owner, with display text, and converts it into a project
 * diagnostic of Error severity whose text is Detail.
 */
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed record CommunicationSetupIssue(
    string Area, string OwnerId, string OwnerName, string Code,
    string Message, string Remedy, IReadOnlyList<string> Fields)
{
    public string Display => $"{OwnerName}: {Message}";
    public string Detail => $"{Display}\n{Remedy}";
    public ProjectPackageDiagnostic ToDiagnostic()
        => new(ProjectDiagnosticSeverity.Error, Code, Detail);
}
