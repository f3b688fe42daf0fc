/*
 * Declares the choices for alias and legacy-route migration, raw Modbus register decoding, output
 * and register ownership, and reusable block metadata. It also gives a contract for evaluating a
 * compiled expression against named numeric variables.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace TelteRex.Models;
public enum CompatibilityAliasMigrationState
{
    // Compounds remain explicit paired migration intent, never actual duplication.
    Ready,
    Covered,
    ReviewRequired,
    Conflict,
    Unavailable,
    Unsupported
}

public enum LegacyRouteKind
{
    TopologyProtocolAdapter,
    RawGraphInput,
    RawGraphOutput,
    DirectEquipmentPointInput,
    DirectEquipmentPointOutput
}

public enum LegacyRouteMigrationDisposition
{
    SystemSignalAndEquipmentBinding,
    SystemSignalAndProtocolProjection,
    RetainedLegacy
}

public enum LegacyRouteMigrationState
{
    Ready,
    Converted,
    Retained,
    ReviewRequired,
    StaleReview
}
/// <summary>
/// These describe how raw register words are decoded: word and byte order for multi-register
/// values, the stored numeric type, a value codec, and the Modbus table.
/// </summary>
public enum RawWordOrder { HighWordFirst, LowWordFirst }
public enum RawByteOrder { BigEndian, LittleEndian }
public enum RawRegisterValueType { Unsigned16, Signed16, Unsigned32, Signed32, Float32 }
public enum RawCodecKind { None, Linear, IoTemperaturePolynomial, Adam6217Percent }
public enum RawModbusTable { HoldingRegister, InputRegister, Coil }

/// <summary>
/// The only enum here with explicit numbers, rising from ConfigurationDefault at 0 to
/// ManualOverride at 500; gaps such as PlantTest at 350 allow owners to be inserted between
/// existing ones without renumbering.
/// </summary>
public enum OutputOwnerKind
{
    ConfigurationDefault = 0,
    DeviceSimulation = 100,
    DerivedCalculation = 200,
    SystemIntegration = 300,
    PlantTest = 350,
    ExternalModbusClient = 400,
    ManualOverride = 500
}
public enum RegisterAuthority { Configuration, DeviceSimulation, ExternalInput, IntegrationOutput }

public enum ReusableBlockFamily
{
    Arithmetic,
    Selection,
    Limits,
    Logic,
    Timing,
    Dynamics,
    State,
    Hvac,
    Reliability,
    Advanced
}

public enum ReusableBlockStatePolicy
{
    Stateless,
    ResetOnActivation,
    PreserveOnReload
}

public enum ReusableSignalType
{
    Number,
    Boolean,
    Enumeration
}

/// <summary>
/// Implementations receive variable values keyed by name and return one double.
/// </summary>
public interface ICompiledReusableExpression { double Evaluate(IReadOnlyDictionary<string, double> variables); }
