using System.Text.Json.Serialization;

namespace TelteRex.Models;

/// <summary>
/// Persisted with System.Text.Json; Version and PointMapHash travel with the answers.
/// </summary>
public sealed class EngineeringSetup
{
    public int Version { get; set; } = 1;

    /// <summary>
    /// Template or project identity whose authoritative points and behavior owned these answers.
    /// </summary>
    public string TemplateName { get; set; } = "Current project equipment";

    public string PointMapHash { get; set; } = "";

    public bool AutomaticFlow { get; set; }

    public double AmbientCelsius { get; set; } = 35;

    public double EvaporatorApproachKelvin { get; set; } = 2;

    public double CondenserApproachKelvin { get; set; } = 12;

    public double SuctionSuperheatKelvin { get; set; } = 5;

    public bool CalibratePressures { get; set; }

    public double? CondensingCelsius { get; set; }

    public int? EvaporatorPasses { get; set; }

    /// <summary>
    /// Evaporator loop flow limits; condenser limits live in CondenserHydraulics instead.
    /// </summary>
    public double? MinimumWaterFlowKgPerSecond { get; set; }

    public double? MaximumWaterFlowKgPerSecond { get; set; }

    /// <summary>
    /// Condenser-water hydraulic limits are separate from evaporator limits so either heat
    /// exchanger can remain independently unanswered.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManufacturerWaterLimits? CondenserHydraulics { get; set; }

    public List<EngineeringAnswer> Answers { get; set; } = new();

    public List<CompressorDesignPoint> DesignPoints { get; set; } = new();

    /// <summary>
    /// Snapshot of the original equipment behavior.
    /// </summary>
    public List<ProjectBehaviorAsset> OriginalBehaviorAssets { get; set; } = new();
}

/// <summary>
/// Hydraulic limits for one water loop. Every value is optional; a declared passes value must be
/// positive, a declared minimum finite and non-negative, a declared maximum finite and positive,
/// and the minimum may not exceed the maximum.
/// </summary>
public sealed record ManufacturerWaterLimits(
    int? Passes,
    double? MinimumKgPerSecond,
    double? MaximumKgPerSecond)
{
    /// <summary>
    /// Completeness is separate from Valid: a fully declared record can still be invalid, so
    /// callers needing usable limits must check both.
    /// </summary>
    [JsonIgnore]
    public bool Complete =>
        Passes is not null &&
        MinimumKgPerSecond is not null &&
        MaximumKgPerSecond is not null;

    /// <summary>
    /// Each clause passes when its value is undeclared, so three nulls are valid, and the min-max
    /// check applies only when both are set. NaN fails the finiteness checks; a minimum of 0 is
    /// accepted but a maximum of 0 is not.
    /// </summary>
    [JsonIgnore]
    public bool Valid =>
        (Passes is not { } declared || declared > 0) &&
        (MinimumKgPerSecond is not { } declaredMinimum ||
            (double.IsFinite(declaredMinimum) && declaredMinimum >= 0)) &&
        (MaximumKgPerSecond is not { } declaredMaximum ||
            (double.IsFinite(declaredMaximum) && declaredMaximum > 0)) &&
        (MinimumKgPerSecond is not { } minimum ||
            MaximumKgPerSecond is not { } maximum ||
            minimum <= maximum);

    /// <summary>
    /// Evaporator limits are assembled from the three flat setup properties, while condenser limits
    /// are the stored record; a null setup or absent record yields all-null limits. The loop name
    /// must match exactly, including case, or it throws.
    /// </summary>
    public static ManufacturerWaterLimits Read(EngineeringSetup? setup, string loop)
    {
        return loop switch
        {
            "Evaporator" => new ManufacturerWaterLimits(
                setup?.EvaporatorPasses,
                setup?.MinimumWaterFlowKgPerSecond,
                setup?.MaximumWaterFlowKgPerSecond),
            "Condenser" => setup?.CondenserHydraulics ?? new ManufacturerWaterLimits(null, null, null),
            _ => throw new ArgumentException("Select evaporator or condenser water.")
        };
    }
}

public sealed record EngineeringAnswer(string Question, string Answer, string Origin);

/// <summary>
/// BlocksApply defaults to true, so a decision blocks unless created with false. A decision that
/// names no section belongs to the design basis.
/// </summary>
public sealed record EngineeringDecision(
    string Code,
    string Message,
    string Section = "DesignBasisSection",
    bool BlocksApply = true);

public sealed record CompressorDesignPoint(
    int Number,
    string Model,
    string Refrigerant,
    double EvaporatingCelsius,
    double CondensingCelsius,
    double SuctionPressureKpag,
    double DischargePressureKpag,
    double SuctionTemperatureCelsius,
    double DischargeTemperatureCelsius,
    double SuctionSuperheatKelvin,
    double DischargeSuperheatKelvin,
    double PressureRatio,
    string Source);
