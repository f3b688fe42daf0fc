/*
 * A row for one evidence run in the analysis view. Fixed summary data is formatted once in the
 * constructor, and the run's study role and study status stay observable because they change
 * later. The role is changed through the internal StudyRole setter, and the study status is set in
 * one step through UpdateStudyStatus. Each of those setters also raises a change for the display
 * string derived from it.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public sealed class PlantTestAnalysisRunItem : ObservableObject
{
    private PlantTestAnalysisRunRole _studyRole;
    private bool _studyCompatible;
    private bool _replayVerified;
    private string _studyStatus = string.Empty;

    /// <summary>
    /// The role defaults to Excluded. It is written straight to the field, so construction raises
    /// no change notifications.
    /// </summary>
    public PlantTestAnalysisRunItem(PlantTestEvidenceRunSummary summary, PlantTestAnalysisRunRole studyRole = PlantTestAnalysisRunRole.Excluded)
    {
        EvidenceDirectory = summary.EvidenceDirectory;
        RunId = summary.RunId;
        IntegrationPlanSignature = summary.IntegrationPlanSignature;
        // The UTC start time is shown in local time. For example, 10:00 UTC at UTC+2 displays as
        // 12:00.
        DisplayName = $"{summary.PlanName} · {summary.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
        Started = summary.StartedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        Outcome = summary.Outcome.ToString();
        Compatibility = summary.Compatibility;
        // Only ReplayCompatible evidence is labelled for replay. Every other compatibility value
        // counts as observation only.
        CompatibilityDisplay = summary.Compatibility == PlantTestEvidenceCompatibility.ReplayCompatible
            ? "Evidence V2 · replay" : "Observation only";
        SampleCount = summary.SampleCount;
        FindingCount = summary.Findings.Count;
        // Both capacity columns show "—" when the summary has no metric with that exact id.
        CapacityMae = Metric(summary, "water-capacity-mae", "—");
        CapacityResponse = Metric(summary, "capacity-step-response", "—");
        _studyRole = studyRole;
    }

    public string EvidenceDirectory { get; }
    public string RunId { get; }
    public string IntegrationPlanSignature { get; }
    public string DisplayName { get; }
    public string Started { get; }
    public string Outcome { get; }
    public PlantTestEvidenceCompatibility Compatibility { get; }
    public string CompatibilityDisplay { get; }
    public long SampleCount { get; }
    public int FindingCount { get; }
    public string CapacityMae { get; }
    public string CapacityResponse { get; }

    public PlantTestAnalysisRunRole StudyRole
    {
        get => _studyRole;
        internal set
        {
            // SetProperty returns true only when the value actually changes. RoleDisplay has no
            // backing field, so its change is raised here, and only on a real change.
            if (SetProperty(ref _studyRole, value))
                OnPropertyChanged(nameof(RoleDisplay));
        }
    }

    /// <summary>
    /// Any role other than Calibration or Validation, including values added later to the enum,
    /// shows as "Excluded".
    /// </summary>
    public string RoleDisplay => StudyRole switch
    {
        PlantTestAnalysisRunRole.Calibration => "Calibration",
        PlantTestAnalysisRunRole.Validation => "Validation",
        _ => "Excluded"
    };

    public string StudyStatus { get => _studyStatus; private set => SetProperty(ref _studyStatus, value); }
    public bool StudyCompatible { get => _studyCompatible; private set => SetProperty(ref _studyCompatible, value); }

    public bool ReplayVerified
    {
        get => _replayVerified;
        private set
        {
            // ReplayDisplay is derived from this flag, so its notification is chained the same way
            // as RoleDisplay.
            if (SetProperty(ref _replayVerified, value))
                OnPropertyChanged(nameof(ReplayDisplay));
        }
    }

    public string ReplayDisplay => ReplayVerified ? "Verified" : "Required";

    /// <summary>
    /// Sets all three study fields together. Each property raises its own change event only if its
    /// value differs, so repeating the same status is silent.
    /// </summary>
    internal void UpdateStudyStatus(bool compatible, bool replayVerified, string status)
    {
        StudyCompatible = compatible;
        ReplayVerified = replayVerified;
        StudyStatus = status;
    }

    private static string Metric(PlantTestEvidenceRunSummary summary, string id, string fallback)
    {
        // Takes the first metric whose id matches ordinally (case-sensitive), so any duplicate ids
        // after it are ignored.
        var metric = summary.Metrics.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        // The value is rounded to two decimals and followed by its unit. For example, 1.236 with
        // unit "kW" becomes "1.24 kW".
        return metric is null ? fallback : $"{metric.Value:0.##} {metric.UnitId}";
    }
}
