using PidLab.Core;
using System;

namespace TelteRex.Models
{
    /// <summary>
    /// Immutable definition of a named physical object in the manufacturing simulation.
    /// A PhysicalMemberCount greater than one represents one shared deterministic state for
    /// each member; signals owned by that object are not expanded per member.
    /// </summary>
    public sealed record SystemObjectDefinition(
        SystemObjectId Id,
        string DisplayName,
        SystemObjectKind Kind,
        SystemObjectId? ParentId = null,
        string? Description = null,
        int PhysicalMemberCount = 1);

    /// <summary>
    /// Immutable, class-typed signal definition.
    /// </summary>
    public sealed record SystemSignalDefinition(
        SystemSignalId Id,
        SystemObjectId OwnerId,
        string DisplayName,
        SystemSignalKind Kind,
        SystemPointCategory Category,
        SystemPointDataType DataType,
        EngineeringUnitDefinition EngineeringUnit,
        SystemSignalAccess Access,
        SystemSignalProducerPolicy ProducerPolicy,
        SystemCommandArbitrationPolicy CommandPolicy,
        SystemPointQuality DefaultQuality = SystemPointQuality.Disabled,
        string? Description = null,
        string? LogicalRole = null);

    /// <summary>
    /// Summary-only state of a signal: value, quality, source, last writer and version.
    /// </summary>
    public sealed record SystemSignalState(
        SystemSignalId SignalId,
        object? Value,
        SystemPointQuality Quality,
        SystemPointValueSource Source,
        string LastWriter,
        long SystemVersion,
        DateTime TimestampUtc);

    /// <summary>
    /// Explicit bridge from a SystemPointId to a canonical signal.
    /// </summary>
    public sealed record SystemSignalCompatibilityAlias(
        SystemPointId LegacyPointId,
        SystemSignalId SignalId,
        SystemSignalAliasDirection Direction,
        string Description);

}
