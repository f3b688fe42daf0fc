namespace TelteRex.Models;

/// <summary>
/// Defines whether an integration object intentionally preserves the native point address across
/// protocols or exposes the fixed profile-defined Desigo MBT logical/hardware split.
/// </summary>
public enum SystemObjectKind
{
    /// <summary>
    /// A whole aggregate refrigerant machine. It is the Desigo MBT Machine, not a Circuit child.
    /// </summary>
    Plant,
    /// <summary>
    /// Members after Plant name the parts of a machine; Other covers objects with no fixed profile
    /// role.
    /// </summary>
    RefrigerantCircuit,
    Evaporator,
    Condenser,
    WaterSystem,
    CompressorAggregate,
    FanBank,
    CoolingTower,
    ModulatingValve,
    PumpAggregate,
    Economizer,
    Other
}

public enum SystemPointAccess
{
    ReadOnly,
    Command,
    ReadWrite,
    /// <summary>
    /// IntegrationOutput values are produced by the integration layer rather than written by
    /// clients.
    /// </summary>
    IntegrationOutput,
    Configuration
}

public enum SystemPointCategory
{
    Analog,
    Capacity,
    Command,
    Configuration,
    Digital,
    Electrical,
    Pressure,
    Protection,
    State,
    Temperature,
    Other
}

public enum SystemPointDataType
{
    Boolean,
    SignedInteger,
    UnsignedInteger,
    FloatingPoint,
    Enumeration,
    Bitfield
}

/// <summary>
/// Any value other than Good means the value should not be relied on as a live reading.
/// </summary>
public enum SystemPointQuality
{
    Good,
    Stale,
    Invalid,
    Disabled,
    ConfigurationError,
    Uncertain,
    Bad
}

/// <summary>
/// Records which producer last set a point, for ownership and conflict reporting.
/// </summary>
public enum SystemPointValueSource
{
    Default,
    Configuration,
    Simulation,
    Derived,
    ManualOverride,
    ExternalProtocol,
    SystemIntegration,
    PlantTest
}

/// <summary>
/// Common signal direction without directional language. A deliberately separate bidirectional
/// contract prevents accidental two-way fan-out or a fan-in marked as authoritative.
/// </summary>
public enum SystemSignalAccess
{
        /// <summary>
        /// Read-write stays a separate value from consume and publish, so two-way flow is never
        /// inferred from mixing them.
        /// </summary>
        Consume,
        Publish,
        ReadWrite
}

public enum SystemSignalAliasDirection
{
        ToSystem,
        FromSystem,
        Bidirectional
}

/// <summary>
/// Logical command, setpoint, state, measurement and derived-result roles. Protocol direction is
/// intentionally kept in separate alias/protocol contracts so the same role can later serve
/// command, monitoring, historian, BMS, plant-test and diagnostics integrations unchanged.
/// </summary>
public enum SystemSignalKind
{
    Command,
    Setpoint,
    State,
    Measurement,
    CalculatedResult
}

public enum SystemSignalProducerPolicy
{
    /// <summary>
    /// Single active producer allows one publisher at a time for a signal.
    /// </summary>
    None,
    SingleActiveProducer
}

public enum SystemCommandArbitrationPolicy
{
    NotApplicable,
    /// <summary>
    /// Single writer rejects concurrent command owners, and explicit priority settles them by rank.
    /// </summary>
    SingleWriter,
    ExplicitPriority
}

public enum ProtocolKind
{
    ModbusRtu,
    ModbusTcp
}

public enum ProtocolChannelMode
{
    Server,
    Client
}

/// <summary>
/// Waiting means a source has not yet reported, while Stale means it reported before but has gone
/// quiet.
/// </summary>
public enum SupervisoryHealth
{
    Online,
    Waiting,
    Stale,
    Fault,
    Stopped,
    Disabled
}

public enum SupervisoryDiagnosticSeverity
{
    Information,
    Warning,
    Critical
}

public enum SystemIntegrationWorkspaceMode
{
    Edit,
    Run
}
