using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Licensing;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.Models;

public enum CompressorState
{
    /// <summary>Machine is off. No motion, no power draw, all coils cleared.</summary>
    IDLE,
    /// <summary>Motor energised in star stage. Oil pump and starting equipment operating.</summary>
    STARTING,
    /// <summary>Normal operation. Reads demand via GetTargetOutput and runs thermodynamic model.</summary>
    RUNNING,
    /// <summary>Decelerating after stop command. Compressor goes to poweroff.</summary>
    STOPPING,
    /// <summary>Unexpected fault detected by locked rotor, limit switch, overcurrent or external trip. Machine shuts down.</summary>
    FAULT,
    /// <summary>
    /// Entered on power loss, separate from FAULT, so recovery can follow its own phases.
    /// </summary>
    POWER_INTERRUPTING
}

/// <summary>
/// Access levels rise from ReadOnly to Oem.
/// </summary>
public enum CompressorAccessLevel
{
    ReadOnly,
    User,
    Technician,
    Oem
}

public enum CompressorPointKind
{
    Measured,
    Derived,
    Protection,
    State
}

public enum CompressorPointThresholdKind
{
    Alarm,
    Fault
}

/// <summary>
/// The encoding says how a stored register word relates to the engineering value, for example
/// ScaledBy10 stores 12.3 as 123.
/// </summary>
public enum CompressorPointValueEncoding
{
    Raw,
    ScaledBy10,
    ScaledBy100,
    ScaledBy1000,
    PressurePsiToKpaAbsoluteTimes10,
    TemperatureCelsiusToKelvinTimes10,
    TemperatureCelsiusTimes10
}

/// <summary>
/// Records where the active runtime limit came from, for diagnostics.
/// </summary>
public enum CompressorRuntimeLimitSourceKind
{
    Unknown,
    ManualDefault,
    ModelProfile,
    CommissionedSetting,
    ExternalModbusWrite,
    VisualizerOverride,
    BehaviorTableScenarioOverride,
    LegacyFallback,
    ProjectSnapshot
}

/// <summary>
/// Members run from most specific to fallback; None means no profile resolved.
/// </summary>
public enum CompressorModelProfileResolutionLevel
{
    None,
    ExactModelRefrigerant,
    ExactModel,
    Series,
    CompressorType,
    LegacyFallback
}

/// <summary>
/// Chiller-level low-lift grouping derived from the selected compressor profile chain.
/// This never requires a protocol point or writable compressor flag.
/// </summary>
public enum CompressorLiftMode
{
    Unknown,
    Standard,
    LowLift
}

public enum CompressorBehaviorTableSourceMode
{
    SelectedModel,
    GlobalFallback
}

/// <summary>
/// The most specific behavior-table target that resolved. Lift-aware model rows remain opt-in;
/// ordinary model, series, compressor-type, and global rows retain their established behavior.
/// </summary>
public enum CompressorBehaviorTableResolutionLevel
{
    /// <summary>
    /// Members run from most specific match to the configured fallback.
    /// </summary>
    None,
    ExactModelRefrigerantLift,
    ExactModelRefrigerant,
    ExactModel,
    Series,
    CompressorType,
    LegacyType,
    ConfiguredFallback,
    EmbeddedProject
}
