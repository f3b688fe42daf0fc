/*
 * Holds the output of compiling protocol map entries: each projection links an endpoint, map
 * profile and entry to an optional equipment point or signal, a register target and a word count.
 * Its target id, data type and unit come from the equipment point first, then the signal, then the
 * entry's value source. A plan groups channels, endpoints and ingress and egress projections under
 * a signature and compile time. A compile result pairs an optional plan with diagnostics.
 */
namespace TelteRex.Models;

public sealed record CompiledProtocolProjection(
    ProtocolEndpointDefinition Endpoint,
    ProtocolMapProfileDefinition MapProfile,
    ProtocolMapEntryDefinition Entry,
    SystemSignalDefinition? Signal,
    SystemPointDefinition? EquipmentPoint,
    SystemDeviceId RuntimeDeviceId,
    RegisterTarget RegisterTarget,
    int WordCount)
{
    public double EgressValueDivisor { get; init; } = 1.0;

    /// <summary>
    /// With no point or signal, the id is built from the value source: a Constant entry whose
    /// ConstantValue is 5 gives "constant:5", and any unlisted source gives an empty string.
    /// </summary>
    public string? TargetId =>
        EquipmentPoint?.Id.Value ??
        Signal?.Id.Value ??
        Entry.ValueSource switch
        {
            ProtocolMapEntryValueSource.Constant => $"constant:{Entry.ConstantValue}",
            ProtocolMapEntryValueSource.EndpointUnitId => "endpoint:unit-id",
            ProtocolMapEntryValueSource.RegisterOnly => "register-only",
            _ => string.Empty
        };

    /// <summary>
    /// Unlike TargetId, an unlisted value source throws here instead of defaulting. A RegisterOnly
    /// entry is Boolean only when its unit's Dimension is exactly "Boolean", and is floating point
    /// otherwise.
    /// </summary>
    public SystemPointDataType TargetDataType =>
        EquipmentPoint?.DataType ??
        Signal?.DataType ??
        Entry.ValueSource switch
        {
            ProtocolMapEntryValueSource.RegisterOnly when Entry.EngineeringUnit.Dimension == "Boolean"
                => SystemPointDataType.Boolean,
            ProtocolMapEntryValueSource.RegisterOnly or
            ProtocolMapEntryValueSource.Constant or
            ProtocolMapEntryValueSource.EndpointUnitId
                => SystemPointDataType.FloatingPoint,
            _ => throw new InvalidOperationException("A compiled protocol projection requires a target.")
        };

    /// <summary>
    /// This is null only when there is no point or signal and the source is none of the three
    /// listed.
    /// </summary>
    public EngineeringUnitDefinition? TargetEngineeringUnit =>
        EquipmentPoint?.EngineeringUnit ??
        Signal?.EngineeringUnit ??
        (Entry.ValueSource is ProtocolMapEntryValueSource.Constant
            or ProtocolMapEntryValueSource.EndpointUnitId
            or ProtocolMapEntryValueSource.RegisterOnly
            ? Entry.EngineeringUnit
            : null);
}

public sealed record CompiledProtocolProjectionPlan(
    string Signature,
    DateTime CompiledUtc,
    IReadOnlyList<ProtocolChannelDefinition> Channels,
    IReadOnlyList<ProtocolEndpointDefinition> Endpoints,
    IReadOnlyList<CompiledProtocolProjection> Ingress,
    IReadOnlyList<CompiledProtocolProjection> Egress)
{
    public ModuleEnableTcpEndpoint? ModuleEnable { get; init; }
}

public sealed record ProtocolProjectionCompileResult(
    bool Succeeded,
    CompiledProtocolProjectionPlan? Plan,
    IReadOnlyList<ProtocolProjectionDiagnostic> Diagnostics);
