using System.Collections.Generic;

namespace TelteRex.Models;

/// <summary>
/// Read-only preview of the normal-user setup data.  It contains generated
/// records but never writes files or emits runtime data.
/// </summary>
public sealed record EngineeringSetupPreview(
    SystemIntegrationProjectPackage Package,
    IReadOnlyList<EngineeringDecision> Decisions,
    IReadOnlyList<EngineeringAnswer> Answers);
