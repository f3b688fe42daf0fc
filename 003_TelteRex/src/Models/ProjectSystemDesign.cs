/*
 * Serializable project design data: ProjectSystemDesign bundles a revisioned, fingerprinted design
 * basis with per-value origin records and per-key reviews, and ProjectPlantTest ties a plant test
 * to a system id, design revision and design fingerprint. These types hold data only; nothing here
 * computes a fingerprint or checks that a review or test still matches the current design.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TelteRex.Models;

public sealed class ProjectSystemDesign
{
    public string SchemaVersion { get; set; } = "1.0";
    public string Fingerprint { get; set; } = string.Empty;
    public int Revision { get; set; }

    /// <summary>Exact design inputs for one independent RefrigerantLoopDesigner calculation.</summary>
    public ProjectDesignBasis Basis { get; set; } = new();

    /// <summary>Explicit origin for each project value. Result fields are deliberately outside this dictionary.</summary>
    public Dictionary<string, ProjectDesignValueOrigin> Origins { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed with the ordinal comparer like Origins, so keys that differ only in case are separate
    /// entries.
    /// </summary>
    public Dictionary<string, ProjectDesignReview> Reviews { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Left out of written JSON when null, so a design without an engineering setup carries no such
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EngineeringSetup? EngineeringSetup { get; set; }
}

public sealed class ProjectDesignBasis
{
    /// <summary>
    /// Nullable inputs tell a missing value apart from zero, unlike the power and volume-flow
    /// fields below, which default to 0.
    /// </summary>
    public double? CoolingCapacityKw { get; set; }
    public double? EvaporatorEnteringCelsius { get; set; }
    public double? EvaporatorLeavingCelsius { get; set; }
    public double? EvaporatorFlowKgPerSecond { get; set; }
    public double? CondenserEnteringCelsius { get; set; }
    public double? CondenserLeavingCelsius { get; set; }
    public double? CondenserFlowKgPerSecond { get; set; }
    public double TotalElectricalPowerKw { get; set; }
    public double FanPowerKw { get; set; }
    public double OtherAuxiliaryPowerKw { get; set; }
    public double EvaporatorVolumeFlowM3PerSecond { get; set; }
    public double FluidDensityKgPerM3 { get; set; } = 1000;
    public PlantTestCondenserType CondenserType { get; set; } = PlantTestCondenserType.AirCooled;
    public PlantTestFluidDefinition Fluid { get; set; } = new();
    public List<PlantTestCircuitSizing> Circuits { get; set; } = [];
    public List<PlantTestFlashTankSizing> FlashTanks { get; set; } = [];
    public bool CalibrateCoolingCapacity { get; set; }
}

public sealed class ProjectDesignValueOrigin
{
    public ProjectDesignValueKind Kind { get; set; }
    public string Source { get; set; } = string.Empty;
    public List<string> DependsOn { get; set; } = [];
    public string Reason { get; set; } = string.Empty;
}

public sealed class ProjectDesignReview
{
    public string DependencyFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Holds DateTime.MinValue with Unspecified kind until a review time is assigned.
    /// </summary>
    public DateTime ReviewedUtc { get; set; }
}

/// <summary>
/// Project-owned intended-use declaration. Operator setpoints and telemetry channels
/// are deliberately absent; the platform supply boundary remains fixed in Equipment.
/// </summary>
public sealed class ProjectPlantTest
{
    public string SchemaVersion { get; set; } = "1.0";
    public string SystemId { get; set; } = string.Empty;
    public int DesignRevision { get; set; }
    public string DesignFingerprint { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 35 rather than zero, so an unset ambient still reads as 35 °C.
    /// </summary>
    public double AmbientCelsius { get; set; } = 35;

    /// <summary>PlantTestScenario is intentionally stored without its statically fixed ScenarioVersion.</summary>
    public JsonObject Scenario { get; set; } = [];
}
