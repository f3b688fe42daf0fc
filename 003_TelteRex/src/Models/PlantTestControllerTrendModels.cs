/*
 * Models for inspecting how a controller input behaved during a plant test. The options describe
 * the inputs that can be selected. A trend result holds the selected input, its time-stamped
 * samples and its per-event results, and it repeats the quality, writer, conflict and ownership
 * statistics that each event also carries for its own span. Event results expose JsonIgnore
 * display strings that turn nullable timings and percentages into fixed fallback text, so a
 * missing measurement shows as words rather than as an empty value.
 */
namespace TelteRex.Models;

public sealed class PlantTestControllerInputOption
{
    public string NodeId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string SystemPointId { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    public long SampleCount { get; set; }
    public double GoodQualityPercent { get; set; }
    public string Writers { get; set; } = string.Empty;
    public string Sources { get; set; } = string.Empty;
    public bool IsLikelyCommand { get; set; }

    /// <summary>
    /// Example: DisplayName "Valve", UnitId "%" and GoodQualityPercent 99.96 give "Valve · % · 100%
    /// good", because "0.#" rounds to at most one decimal.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplaySummary =>
        $"{DisplayName} · {UnitId} · {GoodQualityPercent:0.#}% good";
}

/// <summary>
/// Summary counters and ownership figures cover the whole trend, while Events holds the same kinds
/// of figures for each event.
/// </summary>
public sealed class PlantTestControllerTrendResult
{
    public bool Succeeded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string EvidenceDirectory { get; set; } = string.Empty;
    public string SelectedNodeId { get; set; } = string.Empty;
    public string SelectedDisplayName { get; set; } = string.Empty;
    public string UnitId { get; set; } = string.Empty;
    /// <summary>
    /// Tells whether commands are expressed as percentages. The event text for a missing tracking
    /// error reads "Not normalized".
    /// </summary>
    public bool IsNormalized { get; set; }
    public long SourceFrameCount { get; set; }
    public List<PlantTestControllerInputOption> AvailableInputs { get; set; } = [];
    public List<PlantTestControllerTrendSample> Samples { get; set; } = [];
    public List<PlantTestControllerEventResult> Events { get; set; } = [];
    public double GoodQualityPercent { get; set; }
    public int WriterChangeCount { get; set; }
    public int StaleSystemSampleCount { get; set; }
    public int ConflictSampleCount { get; set; }
    public int MaximumConflictCount { get; set; }
    public string Writers { get; set; } = string.Empty;
    public string Sources { get; set; } = string.Empty;
    public double OwnershipCapturedPercent { get; set; }
    public int OwnershipChangeCount { get; set; }
    public string ResolvedOwners { get; set; } = string.Empty;
    public string OwnershipScopes { get; set; } = string.Empty;
    public int SupersededClaimSampleCount { get; set; }
    public int MaximumRelevantClaimCount { get; set; }
}

public sealed class PlantTestControllerTrendSample
{
    public double ElapsedSeconds { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public double ScheduledLoadPercent { get; set; }
    public double ScheduledLoadKw { get; set; }
    public string Writer { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string OwnershipTarget { get; set; } = string.Empty;
    public string RequestedWriteMask { get; set; } = string.Empty;
    public string ResolvedOwners { get; set; } = string.Empty;
    public string OwnershipClaims { get; set; } = string.Empty;
    public string OwnershipSignature { get; set; } = string.Empty;
    public double CommandValue { get; set; }
    public double CommandPercent { get; set; }
    public double CommandCapacityKw { get; set; }
    public double RecordedCapacityKw { get; set; }
    public double CandidateCapacityKw { get; set; }
    public SystemPointQuality Quality { get; set; }
    public int StalePointCount { get; set; }
    public int ConflictCount { get; set; }
    public bool HasOwnershipSnapshot { get; set; }
    public int HighestResolvedPriority { get; set; }
    public int RelevantClaimCount { get; set; }
    public bool HasSupersededClaim { get; set; }
}

public sealed class PlantTestControllerEventResult
{
    public int Sequence { get; set; }
    public string PhaseId { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
    public double StartElapsedSeconds { get; set; }
    public double LoadBeforePercent { get; set; }
    public double LoadAfterPercent { get; set; }
    public string RequiredDirection { get; set; } = string.Empty;
    public string InitialDirection { get; set; } = string.Empty;
    /// <summary>
    /// The response timings are nullable. Null means the condition was not observed, and the text
    /// properties below render that as fallback wording rather than as zero.
    /// </summary>
    public double? DeadTimeSeconds { get; set; }
    public double? Time63Seconds { get; set; }
    public double? Time90Seconds { get; set; }
    public double? FinalCommandPercent { get; set; }
    public double? FinalTrackingErrorPercent { get; set; }
    public double? RecordedCapacityTime90Seconds { get; set; }
    public double? CandidateCapacityTime90Seconds { get; set; }
    public double GoodQualityPercent { get; set; }
    public int WriterChangeCount { get; set; }
    public int StaleSystemSampleCount { get; set; }
    public int ConflictSampleCount { get; set; }
    public int MaximumConflictCount { get; set; }
    public string Writers { get; set; } = string.Empty;
    public string ResolvedOwners { get; set; } = string.Empty;
    public string OwnershipScopes { get; set; } = string.Empty;
    public double OwnershipCapturedPercent { get; set; }
    public int OwnershipChangeCount { get; set; }
    public string OwnershipClaims { get; set; } = string.Empty;
    public int SupersededClaimSampleCount { get; set; }
    public int MaximumRelevantClaimCount { get; set; }

    /// <summary>
    /// The percent sign appears only after the second value. Example: 25 and 50.125 become "25 →
    /// 50.13%".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string LoadChangeText =>
        $"{LoadBeforePercent:0.##} → {LoadAfterPercent:0.##}%";
    /// <summary>
    /// A null dead time reads "No movement", while null 63 and 90 percent times read "Not reached".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DeadTimeText =>
        FormatTime(DeadTimeSeconds, "No movement");
    [System.Text.Json.Serialization.JsonIgnore]
    public string Time63Text =>
        FormatTime(Time63Seconds, "Not reached");
    [System.Text.Json.Serialization.JsonIgnore]
    public string Time90Text =>
        FormatTime(Time90Seconds, "Not reached");
    /// <summary>
    /// When no percent value is present, the text falls back to "Native unit" instead of a number.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FinalCommandText =>
        FinalCommandPercent is { } value
            ? $"{value:0.##}%"
            : "Native unit";
    /// <summary>
    /// The three format sections cover positive, negative and zero. For example, 1.5 gives "+1.5%",
    /// -0.25 gives "-0.25%", and a value that rounds to zero, such as 0.001, uses the zero section
    /// and gives "0%".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FinalTrackingErrorText =>
        FinalTrackingErrorPercent is { } value
            ? $"{value:+0.##;-0.##;0}%"
            : "Not normalized";
    [System.Text.Json.Serialization.JsonIgnore]
    public string RecordedCapacityTime90Text =>
        FormatTime(RecordedCapacityTime90Seconds, "Not reached");
    [System.Text.Json.Serialization.JsonIgnore]
    public string CandidateCapacityTime90Text =>
        FormatTime(CandidateCapacityTime90Seconds, "Not reached");

    /// <summary>
    /// Shared by every timing text. A present value gets at most two decimals and an " s" suffix,
    /// so 3.5 gives "3.5 s". Null gives the caller's fallback text.
    /// </summary>
    private static string FormatTime(
        double? seconds,
        string missing) =>
        seconds is { } value ? $"{value:0.##} s" : missing;
}
