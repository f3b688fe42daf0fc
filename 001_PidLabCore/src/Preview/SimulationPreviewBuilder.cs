/*
 * Declares immutable records that describe a simulation preview: a thermal model, per-equipment
 * assumptions, a preparation bundle that gathers PID settings, parameter assumptions and capacity
 * actions, and an identity record of project, plan and fingerprint strings. Every value is set
 * through a constructor or an init accessor.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace PidLab.Core.Preview;

public sealed record PreviewThermalModel(double ReferenceEnvironmentCelsius, double CoolingPercentPerKelvin, double ElectricalPercentPerKelvin, string Reason);

public sealed record PreviewEquipmentAssumption(PreviewValue? BaseCoolingCapacityKw = null, PreviewValue? ElectricalPowerKw = null, PreviewValue? StartOrder = null, PreviewValue? StopOrder = null);

public sealed record PreviewPreparation
{
    public string SchemaVersion { get; init; } = "1.0";
    /// <summary>
    /// When false, this flag is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ThermalPidProjection { get; init; }
    /// <summary>
    /// The null! default only silences nullability checks, so an initializer must set this and
    /// ThermalModel or they stay null.
    /// </summary>
    public KiltechSettings NativePid { get; init; } = null!;
    public string PidAssumptionReason { get; init; } = "";
    public PreviewThermalModel ThermalModel { get; init; } = null!;
    public ImmutableDictionary<PreviewParameter, PreviewValue> Assumptions { get; init; } = ImmutableDictionary<PreviewParameter, PreviewValue>.Empty;
    public ImmutableDictionary<string, PreviewEquipmentAssumption> Equipment { get; init; } = ImmutableDictionary<string, PreviewEquipmentAssumption>.Empty;
    /// <summary>
    /// An ImmutableArray left at default(ImmutableArray) throws when enumerated, so the Empty
    /// default keeps an unset list usable.
    /// </summary>
    public ImmutableArray<PreviewCapacityAction> CapacityActions { get; init; } = ImmutableArray<PreviewCapacityAction>.Empty;
}

public sealed record PreviewIdentity(
    string ProjectId,
    string ProjectName,
    string ControlGroupId,
    int DesignRevision,
    string ProjectFingerprint,
    string PlanId,
    string PlanFingerprint,
    string InputFingerprint,
    string ModelVersion,
    string ControllerImplementation);
