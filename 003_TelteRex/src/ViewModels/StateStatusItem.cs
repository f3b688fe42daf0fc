/*
 * Describes one machine state's data status for display, turning raw state, level, origin and
 * detail strings into localized labels. Callers set the plain properties, and the derived ones
 * recompute on every read. CompactDetail gives the unlocalized short label and
 * CompactDetailDisplay the localized one, with the same precedence. The plain setters raise no
 * change events, so after a language switch callers must call NotifyLocalizedTextChanged to
 * refresh the localized text.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;

namespace TelteRex.ViewModels;

public class StateStatusItem : ObservableObject
{
    public string DisplayTitle
    {
        get
        {
            // Trimming and upper-casing lets " running" or "Running" match the RUNNING case.
            switch (StateName.Trim().ToUpperInvariant())
            {
                case "STARTING":
                    return Text("TrainedPage_StateLabelStarting", "STARTING - Startup");
                case "RUNNING":
                    return Text("TrainedPage_StateLabelRunning", "RUNNING - Running");
                case "STOPPING":
                    return Text("TrainedPage_StateLabelStopping", "STOPPING - Stopping");
                case "FAULT":
                    return Text("TrainedPage_StateLabelFault", "FAULT - Fault");
                case "POWER_INTERRUPTING":
                    return Text("TrainedPage_StateLabelPowerInterrupting", "POWER_INTERRUPTING - Power Loss");
                case "POWER_INTERRUPTION":
                    return Text("TrainedPage_StateLabelPowerInterruption", "POWER_INTERRUPTION - Power Loss");
                case "IDLE":
                    return Text("TrainedPage_StateLabelIdle", "IDLE - Idle");
                default:
                    // Unknown states show the display name only when it adds something:
                    // "PURGE"/"Purge" gives "PURGE", while "PURGE"/"Purging" gives "PURGE -
                    // Purging".
                    return string.IsNullOrWhiteSpace(DisplayName) || string.Equals(DisplayName, StateName, StringComparison.OrdinalIgnoreCase)
                        ? StateName
                        : StateName + " - " + DisplayName;
            }
        }
    }

    public string StateName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Origin { get; set; } = "";
    public int DataPoints { get; set; }
    public int MinimumPoints { get; set; }
    public string Level { get; set; } = "No Data";
    public string Detail { get; set; } = "";
    public string LimitDetail { get; set; } = "";
    public string LevelDisplay
    {
        get
        {
            // Level is matched case-sensitively, so "good" is not recognised and is shown as-is.
            switch (Level)
            {
                case "Good":
                    return Text("TrainedPage_StateStatusGood", "Good");
                case "Incomplete":
                    return Text("TrainedPage_StateStatusIncomplete", "Incomplete");
                case "Check":
                    return Text("TrainedPage_StateStatusCheck", "Check");
                case "Fault Data":
                    return Text("TrainedPage_StateStatusFaultData", "Fault Data");
                case "No Data":
                    return Text("TrainedPage_StateStatusNoData", "No Data");
                default:
                    return Level;
            }
        }
    }
    public string CompactDetail
    {
        get
        {
            // An exact, case-sensitive "Auto-tuned" origin wins over every other rule, whatever
            // the level.
            if (Origin == "Auto-tuned")
            {
                return "Auto-tuned";
            }

            // Origin labels apply only to the Good level, and Approved is tested first, so a
            // detail mentioning both phrases yields "Approved".
            if (Level == "Good")
            {
                if (IsEngineeringApprovedOrigin())
                {
                    return "Approved";
                }

                if (IsFieldLogOrigin())
                {
                    return "Field Log";
                }
            }

            // Shortens the phrase in place, for example "Engineering Approved baseline" becomes
            // "Approved baseline".
            if (Detail.Contains("Engineering Approved", StringComparison.OrdinalIgnoreCase))
            {
                return Detail.Replace("Engineering Approved", "Approved", StringComparison.OrdinalIgnoreCase);
            }

            return Detail;
        }
    }
    public string CompactDetailDisplay
    {
        get
        {
            if (Origin == "Auto-tuned")
            {
                return Text("DshTune_Source", "Auto-tuned");
            }

            if (Level == "Good")
            {
                if (IsEngineeringApprovedOrigin())
                {
                    return Text("TrainedPage_StateOriginApproved", "Approved");
                }

                if (IsFieldLogOrigin())
                {
                    return Text("TrainedPage_StateOriginFieldLog", "Field Log");
                }
            }

            // Other cases reuse CompactDetail, so an exact "Approved" or "Field Log" result is
            // still shown localized.
            var detail = CompactDetail;
            if (detail.Equals("Approved", StringComparison.OrdinalIgnoreCase))
            {
                return Text("TrainedPage_StateOriginApproved", "Approved");
            }

            if (detail.Equals("Field Log", StringComparison.OrdinalIgnoreCase))
            {
                return Text("TrainedPage_StateOriginFieldLog", "Field Log");
            }

            if (detail.Contains("Engineering Approved", StringComparison.OrdinalIgnoreCase))
            {
                return detail.Replace(
                    "Engineering Approved",
                    Text("TrainedPage_StateOriginEngineeringApproved", "Engineering Approved"),
                    StringComparison.OrdinalIgnoreCase);
            }

            return detail;
        }
    }
    /// <summary>
    /// Gray by default; any other colour is set by the caller.
    /// </summary>
    public SolidColorBrush StatusBrush { get; set; } = new SolidColorBrush(Colors.Gray);
    public string QualityNote { get; set; } = "";
    public bool IsOptional { get; set; }
    public double DemandMin { get; set; }
    public double DemandMax { get; set; }
    /// <summary>
    /// These flags compare Level case-sensitively, so a level outside the known strings sets none
    /// of them.
    /// </summary>
    public bool HasQualityNote => !string.IsNullOrEmpty(QualityNote);
    public bool IsGood => Level == "Good";
    public bool IsIncomplete => Level == "Incomplete";
    public bool IsNoData => Level == "No Data";

    /// <summary>
    /// Raises change events only for the three localized properties, because the other values do
    /// not depend on the current language.
    /// </summary>
    public void NotifyLocalizedTextChanged()
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(LevelDisplay));
        OnPropertyChanged(nameof(CompactDetailDisplay));
    }

    private bool IsEngineeringApprovedOrigin()
    {
        // A detail that mentions "Engineering Approved" counts as approved whatever the origin,
        // and a "Synthetic" origin counts as approved too.
        return Origin.Equals("Synthetic", StringComparison.OrdinalIgnoreCase)
            || Origin.Equals("Engineering Approved", StringComparison.OrdinalIgnoreCase)
            || Detail.Contains("Engineering Approved", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsFieldLogOrigin()
    {
        // Field-log origins are recognised under several names, compared without regard to case.
        return Origin.Equals("CsvTrained", StringComparison.OrdinalIgnoreCase)
            || Origin.Equals("CSV", StringComparison.OrdinalIgnoreCase)
            || Origin.Equals("Field Log", StringComparison.OrdinalIgnoreCase)
            || Detail.Contains("Field Log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks up a localized string by key through LocalizationResourceHelper, passing the English
    /// fallback with it.
    /// </summary>
    private static string Text(string key, string fallback)
    {
        return LocalizationResourceHelper.GetString(key, fallback);
    }
}
