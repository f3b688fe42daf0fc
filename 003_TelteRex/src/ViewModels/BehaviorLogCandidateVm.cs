/*
 * Holds one candidate region of a compressor log as fixed values: row and time span, demand and
 * RPM extremes, quality counts and a score. The only mutable state is an IsIncluded flag. Display
 * strings are rebuilt from those values on every read. Labels and formats come through
 * LocalizationResourceHelper, with English text as the fallback. BuildWarningText gathers quality
 * warnings, which ToolTip appends. These computed properties raise no change events themselves, so
 * NotifyLocalizedTextChanged must be called after a language change so that bound views reread the
 * localized text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.IO;
using TelteRex.Helpers;

namespace TelteRex.ViewModels
{
    public sealed partial class BehaviorLogCandidateVm : ObservableObject
    {
        /// <summary>
        /// The CommunityToolkit generator turns this field into a public IsIncluded property that
        /// raises PropertyChanged, which is why the class is partial.
        /// </summary>
        [ObservableProperty]
        private bool _isIncluded;

        /// <summary>
        /// Stores every value exactly as given, with no validation, so ranges, percentages and
        /// counts must already be computed by the caller.
        /// </summary>
        public BehaviorLogCandidateVm(
            string role,
            string sourceFilePath,
            int compressorNumber,
            int startRowIndex,
            int endRowIndex,
            double startSeconds,
            double endSeconds,
            int rows,
            double demandMinimum,
            double demandMaximum,
            double rpmMinimum,
            double rpmMaximum,
            double runningPercent,
            double faultPercent,
            int stagingChanges,
            int jumpCount,
            double score)
        {
            Role = role;
            SourceFilePath = sourceFilePath;
            CompressorNumber = compressorNumber;
            StartRowIndex = startRowIndex;
            EndRowIndex = endRowIndex;
            StartSeconds = startSeconds;
            EndSeconds = endSeconds;
            Rows = rows;
            DemandMinimum = demandMinimum;
            DemandMaximum = demandMaximum;
            RpmMinimum = rpmMinimum;
            RpmMaximum = rpmMaximum;
            RunningPercent = runningPercent;
            FaultPercent = faultPercent;
            StagingChanges = stagingChanges;
            JumpCount = jumpCount;
            Score = score;
        }

        public string Role { get; }

        public string SourceFilePath { get; }

        public int CompressorNumber { get; }

        public int StartRowIndex { get; }

        public int EndRowIndex { get; }

        public double StartSeconds { get; }

        public double EndSeconds { get; }

        public int Rows { get; }

        public double DemandMinimum { get; }

        public double DemandMaximum { get; }

        public double RpmMinimum { get; }

        public double RpmMaximum { get; }

        public double RunningPercent { get; }

        public double FaultPercent { get; }

        public int StagingChanges { get; }

        public int JumpCount { get; }

        public double Score { get; }

        /// <summary>
        /// Recomputed on each read; ToolTip reads it twice, so the warnings are built twice per
        /// tooltip.
        /// </summary>
        public string WarningText => BuildWarningText();

        public string SourceFileName => Path.GetFileName(SourceFilePath);

        /// <summary>
        /// For example, compressor 3 displays as "C3".
        /// </summary>
        public string CompressorDisplay => $"C{CompressorNumber}";

        public string ScoreDisplay => $"{Score:N0}";

        public string RoleDisplay
        {
            get
            {
                // Matching is case-sensitive here, unlike BuildWarningText, and an unknown role is
                // shown as its raw text.
                return Role switch
                {
                    "Table" => GetResourceString("TrainedPage_LogCandidateRoleTable", "RUNNING table"),
                    "Startup" => GetResourceString("TrainedPage_LogCandidateRoleStartup", "STARTUP"),
                    "Shutdown" => GetResourceString("TrainedPage_LogCandidateRoleShutdown", "SHUTDOWN"),
                    "PowerLoss" => GetResourceString("TrainedPage_LogCandidateRolePowerLoss", "POWER LOSS / FAULT"),
                    _ => Role
                };
            }
        }

        public string RoleFileToken
        {
            get
            {
                // Any role other than the three listed, including "Table", null or a differently
                // cased value, maps to "Table", so the token is always one of four values.
                return Role switch
                {
                    "Startup" => "Startup",
                    "Shutdown" => "Shutdown",
                    "PowerLoss" => "PowerLoss",
                    _ => "Table"
                };
            }
        }

        /// <summary>
        /// Row indices are zero-based and shown one-based, so indices 0 and 1499 display as
        /// "1-1,500" with the current culture's group separator.
        /// </summary>
        public string RowRangeDisplay => $"{StartRowIndex + 1:N0}-{EndRowIndex + 1:N0}";

        /// <summary>
        /// N0 rounds seconds to whole numbers, so 12.6 shows as 13.
        /// </summary>
        public string TimeRangeDisplay => $"{StartSeconds:N0}-{EndSeconds:N0}s";

        public string DemandRangeDisplay => $"{DemandMinimum:N1}-{DemandMaximum:N1}%";

        public string RpmRangeDisplay => $"{RpmMinimum:N0}-{RpmMaximum:N0}";

        /// <summary>
        /// For example, a RunningPercent of 97.6 shows as "Run 98%", while FaultPercent keeps one
        /// decimal place.
        /// </summary>
        public string QualitySummary => FormatResource(
            "TrainedPage_LogCandidateQualityFormat",
            "Run {0:N0}% - Fault {1:N1}% - Stage changes {2:N0} - Jumps {3:N0}",
            RunningPercent,
            FaultPercent,
            StagingChanges,
            JumpCount);

        public string ToolTip
        {
            get
            {
                string tooltip = FormatResource(
                    "TrainedPage_LogCandidateTooltipFormat",
                    "{0}\nRows {1}, {2}\nDemand {3}, RPM {4}\n{5}",
                    SourceFilePath,
                    RowRangeDisplay,
                    TimeRangeDisplay,
                    DemandRangeDisplay,
                    RpmRangeDisplay,
                    QualitySummary);

                // An empty warning list joins to "", so no trailing blank line is added.
                if (!string.IsNullOrWhiteSpace(WarningText))
                {
                    tooltip += "\n" + WarningText;
                }

                return tooltip;
            }
        }

        /// <summary>
        /// Only these four properties are raised, because they depend on resource strings; the
        /// range displays are not refreshed.
        /// </summary>
        public void NotifyLocalizedTextChanged()
        {
            OnPropertyChanged(nameof(RoleDisplay));
            OnPropertyChanged(nameof(QualitySummary));
            OnPropertyChanged(nameof(WarningText));
            OnPropertyChanged(nameof(ToolTip));
        }

        private string BuildWarningText()
        {
            List<string> warnings = new List<string>();
            // For example, a demand of 5 to 80 gives a span of 75, which is not narrow, but a
            // maximum below 90 still adds "missing high demand".
            double demandSpan = DemandMaximum - DemandMinimum;

            // The demand coverage checks apply only to the table role, compared
            // case-insensitively.
            if (string.Equals(Role, "Table", System.StringComparison.OrdinalIgnoreCase))
            {
                if (demandSpan < 20.0)
                    warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningNarrowDemand", "narrow demand range"));
                if (DemandMinimum > 10.0)
                    warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningMissingLowDemand", "missing low demand"));
                if (DemandMaximum < 90.0)
                    warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningMissingHighDemand", "missing high demand"));
            }

            // Regions under 120 rows are flagged for every role.
            if (Rows < 120)
                warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningShortRegion", "short region"));
            // Fault rows are expected in a power-loss region, so they are only flagged for the
            // other roles.
            if (FaultPercent > 0.0 && !string.Equals(Role, "PowerLoss", System.StringComparison.OrdinalIgnoreCase))
                warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningContainsFaultRows", "contains fault rows"));
            if (StagingChanges > 0)
                warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningOtherCompressorStaging", "other compressor staging"));
            if (JumpCount > 5)
                warnings.Add(GetResourceString("TrainedPage_LogCandidateWarningJumpyDemandRpm", "jumpy demand/RPM"));

            // Warnings keep the order of the checks above, and no warnings give an empty string.
            return string.Join(", ", warnings);
        }

        private static string GetResourceString(string key, string fallback)
        {
            return LocalizationResourceHelper.GetString(key, fallback);
        }

        private static string FormatResource(string key, string fallbackFormat, params object[] args)
        {
            return LocalizationResourceHelper.Format(key, fallbackFormat, args);
        }
    }
}
