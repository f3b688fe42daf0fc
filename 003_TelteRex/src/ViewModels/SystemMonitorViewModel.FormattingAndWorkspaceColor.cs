/*
 * Turns compressor readings into localized labels, status colours, numbers and session names for
 * the monitor, and also runs the monitoring workspace: signal colours, display units, time-window
 * properties, start-up and signal registration. Most helpers are pure functions of a compressor
 * view model or a state string, and state strings go through NormalizeStateName before matching.
 * Workspace signals live in _workspaceSignals and are created or updated only through
 * UpsertWorkspace, which also picks up restored settings waiting in _workspacePendingSignals.
 * InitializeWorkspace must run before the workspace members are used, because it creates UpperPlot
 * and LowerPlot and connects the point, signal, runner and injection sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PidLab.Core;
using TelteRex.Services;
using TelteRex.Models;
using TelteRex.Helpers;

namespace TelteRex.ViewModels
{
    public partial class SystemMonitorViewModel
    {
        /// <summary>
        /// Refreshes every bound quality readout in one call, and ends with the session properties
        /// so the session header updates at the same time.
        /// </summary>
        private void RaiseControlQualityProperties()
        {
            OnPropertyChanged(nameof(QualityResultText));
            OnPropertyChanged(nameof(QualityResultBrush));
            OnPropertyChanged(nameof(QualityResultDetail));
            OnPropertyChanged(nameof(ControllerCommandDisplay));
            OnPropertyChanged(nameof(ResponseRpmDisplay));
            OnPropertyChanged(nameof(RpmReferenceDisplay));
            OnPropertyChanged(nameof(RpmErrorDisplay));
            OnPropertyChanged(nameof(ResponseStateDisplay));
            OnPropertyChanged(nameof(LimitStatusDisplay));
            OnPropertyChanged(nameof(LimitStatusBrush));
            OnPropertyChanged(nameof(StateTimelineSummary));
            OnPropertyChanged(nameof(EventLogSummary));
            OnPropertyChanged(nameof(PresetCompressorScope));
            RaiseSessionProperties();
        }

        private void RaiseSessionProperties()
        {
            OnPropertyChanged(nameof(TestSessionStatus));
            OnPropertyChanged(nameof(TestSessionStatusBrush));
            OnPropertyChanged(nameof(TestSessionElapsedDisplay));
            OnPropertyChanged(nameof(LastReportDisplay));
        }

        /// <summary>
        /// Two mismatch cases. Demand is at least 5 but speed is below 100 rpm and the state is not
        /// STARTING, as with demand 20 and speed 0 while RUNNING. Or demand is below 1 while speed
        /// is above 500, as with demand 0 and speed 800 while stopping.
        /// </summary>
        private static bool IsDemandResponseMismatch(CompressorInstanceViewModel compressor)
        {
            if (compressor.Demand >= 5 && compressor.SpeedFromDemand < 100 &&
                !string.Equals(compressor.CurrentStateName, "STARTING", StringComparison.OrdinalIgnoreCase))
                return true;

            return compressor.Demand < 1 && compressor.SpeedFromDemand > 500;
        }

        /// <summary>
        /// When both surge and choke speeds are below 1000 they are treated as unset, and a fixed
        /// ceiling is used that depends on IsTtMode. Example: choke 20000, surge 18000, demand 50
        /// gives 0.5 × 20000 = 10000 rpm. A demand of 150 is clamped to 100 and gives 20000.
        /// </summary>
        private static double GetDemandReferenceRpm(CompressorInstanceViewModel compressor)
        {
            var maxSpeed = Math.Max(compressor.ChokeSpeed, compressor.SurgeSpeed);
            if (maxSpeed < 1000)
                maxSpeed = compressor.IsTtMode ? 30000 : 24000;

            var demand = Math.Clamp(compressor.Demand, 0, 100);
            return demand / 100.0 * maxSpeed;
        }

        /// <summary>
        /// Counts as a fault if the state is FAULT or any listed fault word is active. Alarms are
        /// not included here; GetQualityResultLevel checks them separately.
        /// </summary>
        private static bool HasCompressorFault(CompressorInstanceViewModel compressor)
        {
            return string.Equals(compressor.CurrentStateName, "FAULT", StringComparison.OrdinalIgnoreCase) ||
                   compressor.IsFaultWord1Active ||
                   compressor.IsBearingFaultsActive ||
                   compressor.IsMotorFaultsActive ||
                   compressor.IsSensorFaultsActive ||
                   compressor.IsVtTFault1Active ||
                   compressor.IsVtTFault2Active ||
                   compressor.IsVtTFault3Active ||
                   compressor.IsVtVfdFault1LowActive ||
                   compressor.IsVtVfdFault1HighActive ||
                   compressor.IsVtVfdFault2LowActive ||
                   compressor.IsVtVfdFault2HighActive ||
                   compressor.IsVtBearingFaultActive;
        }

        private static bool ShouldAutoStartMonitoring(CompressorInstanceViewModel compressor)
        {
            return compressor.IsRunning ||
                   string.Equals(compressor.CurrentStateName, "STARTING", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(compressor.CurrentStateName, "RUNNING", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the absolute value, so a negative speed reading above 1 rpm in size also counts as
        /// spinning.
        /// </summary>
        private static bool IsCompressorSpinning(CompressorInstanceViewModel compressor)
        {
            return Math.Abs(compressor.SpeedFromDemand) > 1.0;
        }

        private void RaiseCompressorMotionProperties()
        {
            OnPropertyChanged(nameof(AnyCompressorSpinning));
        }

        /// <summary>
        /// Upper-cases but does not trim, unlike NormalizeStateName, so " RUNNING" maps to 0. IDLE,
        /// null and any unrecognized name all give 0.
        /// </summary>
        private static double GetStateNumber(string? stateName)
        {
            return (stateName?.ToUpperInvariant()) switch
            {
                "STARTING" => 1,
                "RUNNING" => 2,
                "STOPPING" => 3,
                "FAULT" => 4,
                "POWER_INTERRUPTING" => 5,
                _ => 0
            };
        }

        /// <summary>
        /// An empty or whitespace name becomes the localized UNKNOWN label. Any other unrecognized
        /// name is returned trimmed and upper-cased, not localized.
        /// </summary>
        private string FormatStateName(string? stateName)
        {
            var state = NormalizeStateName(stateName);
            return state switch
            {
                "IDLE" => GetResourceString("SimPage_StateIdle", "IDLE"),
                "STARTING" => GetResourceString("SimPage_StateStarting", "STARTING"),
                "RUNNING" => GetResourceString("SimPage_StateRunning", "RUNNING"),
                "STOPPING" => GetResourceString("SimPage_StateStopping", "STOPPING"),
                "FAULT" => GetResourceString("SimPage_StateFault", "FAULT"),
                "POWER_INTERRUPTING" => GetResourceString("Monitor_StatePowerLoss", "POWER LOSS"),
                "" => GetResourceString("Monitor_StateUnknown", "UNKNOWN"),
                _ => state
            };
        }

        private static System.Windows.Media.Brush GetStateBrush(string? stateName)
        {
            return NormalizeStateName(stateName) switch
            {
                "RUNNING" => GetStatusBrush("Green"),
                "STARTING" or "STOPPING" => GetStatusBrush("Orange"),
                "FAULT" or "POWER_INTERRUPTING" => GetStatusBrush("Red"),
                _ => GetStatusBrush("Gray")
            };
        }

        /// <summary>
        /// Formats as minutes:seconds.tenths, with the tenths truncated rather than rounded.
        /// Example: 125.37 s gives minutes 2 and remain 5.37, so "02:05.3". Negative input is
        /// clamped first and shows "00:00.0".
        /// </summary>
        private static string FormatElapsed(double seconds)
        {
            seconds = Math.Max(0, seconds);
            var minutes = (int)(seconds / 60.0);
            var remain = seconds - minutes * 60.0;
            return $"{minutes:D2}:{(int)remain:D2}.{(int)((remain % 1) * 10)}";
        }

        /// <summary>
        /// Anything at or after half a second in the past, including positive values, reads as
        /// "now". Example: -12.34 gives "-12.3s", and -125 gives "-2m05s".
        /// </summary>
        private string FormatRelativeTimeLabel(double relativeSeconds)
        {
            var absolute = Math.Abs(relativeSeconds);
            if (relativeSeconds >= -0.5)
                return GetResourceString("Monitor_TimeNow", "now");

            if (absolute < 60)
                return $"-{absolute:F1}s";

            return $"-{(int)(absolute / 60)}m{(int)(absolute % 60):D2}s";
        }

        private string GetMonitorStatusText(bool isRunning)
        {
            return isRunning ? GetResourceString("Monitor_StatusRunning", "● Running") : GetResourceString("Common_Stopped", "Stopped");
        }

        /// <summary>
        /// Uses the session start time if a session has started, otherwise the current time. Parts
        /// are cleaned one at a time, and blank ones are dropped so no empty " - " segments appear.
        /// </summary>
        private string GetDefaultTestSessionName()
        {
            var timestamp = (_sessionStartedAtLocal ?? DateTime.Now)
                .ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var parts = new[]
            {
                GetResourceString("Monitor_DefaultSessionName", "External Control Test"),
                timestamp,
                GetSelectedCompressorSessionNamePart(),
                FormatSimulationMode(_compressors.ActiveSimulationMode)
            };
            return string.Join(" - ", parts.Select(NormalizeSessionNamePart).Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Looks for the compressor whose number matches the configured behaviour source. If there
        /// is none it falls back to PrimaryCompressor, and only when both are missing does it
        /// return the "No compressor" label.
        /// </summary>
        private string GetSelectedCompressorSessionNamePart()
        {
            var selectedNumber = _settingsService.SelectedBehaviorSourceCompressorNumber;
            var selected = _compressors.Compressors.FirstOrDefault(c => c.CompressorNumber == selectedNumber)
                ?? PrimaryCompressor;

            if (selected == null)
                return GetResourceString("Monitor_NoCompressor", "No compressor");

            var label = FormatResource(
                "HomePanel_CompressorLabelFormat",
                "C{0}",
                selected.CompressorNumber);
            var identity = string.IsNullOrWhiteSpace(selected.BehaviorIdentityDisplay)
                ? $"{selected.CompressorType} {selected.SelectedModel} {selected.SelectedRefrigerant}"
                : selected.BehaviorIdentityDisplay;
            return $"{label} {identity}";
        }

        /// <summary>
        /// Line breaks become spaces, and double spaces are collapsed repeatedly until none remain.
        /// Example: "a\r\nb" becomes "a  b" and then "a b".
        /// </summary>
        private static string NormalizeSessionNamePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Trim();
            while (normalized.Contains("  ", StringComparison.Ordinal))
                normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);

            return normalized;
        }

        /// <summary>
        /// Order decides the result: a fault gives Fail even when alarms are present, and an alarm
        /// or a demand mismatch gives Watch. Pass or Ready is returned only when neither applies.
        /// </summary>
        private string GetQualityResultLevel()
        {
            var compressor = PrimaryCompressor;
            if (compressor == null)
                return "NoCompressor";

            if (HasCompressorFault(compressor))
                return "Fail";

            if (compressor.HasAlarm || IsDemandResponseMismatch(compressor))
                return "Watch";

            return IsRunning ? "Pass" : "Ready";
        }

        private string GetCompressorChannelGroupName(CompressorInstanceViewModel compressor)
        {
            return FormatResource(
                "Monitor_ChannelGroupCompressorFormat",
                "{0} ({1})",
                FormatResource("HomePanel_CompressorLabelFormat", "C{0}", compressor.CompressorNumber),
                compressor.CompressorType);
        }

        private string GetCompressorChannelDisplayName(int compressorNumber, string suffix)
        {
            return FormatResource(
                "Monitor_ChannelDisplayFormat",
                "{0} {1}",
                $"C{compressorNumber}",
                GetChannelSuffixDisplayName(suffix));
        }

        /// <summary>
        /// Matches on the normalized suffix but returns the original suffix unchanged when it is
        /// not recognized. SSH and DSH are returned as literal text, without a resource lookup.
        /// </summary>
        private string GetChannelSuffixDisplayName(string suffix)
        {
            return NormalizeChannelSuffix(suffix) switch
            {
                "Demand" => GetResourceString("Compressor_Demand", "Demand"),
                "Speed" => GetResourceString("Compressor_Speed", "Speed"),
                "Power" => GetResourceString("Compressor_ActualPower", "Actual Power"),
                "Current" => GetResourceString("Monitor_Channel_Current", "Current"),
                "Voltage" => GetResourceString("Monitor_Channel_Voltage", "Voltage"),
                "DP" => GetResourceString("Monitor_Channel_DischargePressureShort", "Disch.P"),
                "SP" => GetResourceString("Monitor_Channel_SuctionPressureShort", "Suct.P"),
                "DT" => GetResourceString("Monitor_Channel_DischargeTemperatureShort", "Disch.T"),
                "ST" => GetResourceString("Monitor_Channel_SuctionTemperatureShort", "Suct.T"),
                "SSH" => "SSH",
                "DSH" => "DSH",
                "InvT" => GetResourceString("Compressor_InverterTemperature", "Inverter Temperature"),
                "CavT" => GetResourceString("Compressor_CavityTemperature", "Cavity Temperature"),
                "WT1" => GetResourceString("Compressor_WindingTemperature1", "Winding Temperature 1"),
                "WT2" => GetResourceString("Compressor_WindingTemperature2", "Winding Temperature 2"),
                "Stepper" => GetResourceString("Monitor_Channel_Stepper", "Stepper"),
                "Run" => GetResourceString("Monitor_Channel_Running", "Running"),
                "State" => GetResourceString("Monitor_Channel_State", "State"),
                "Alarm" => GetResourceString("Common_Alarm", "Alarm"),
                "Fault" => GetResourceString("Common_Fault", "Fault"),
                _ => suffix
            };
        }

        /// <summary>
        /// Rebuilds the whole preset list from _channelPresetDefinitions so labels follow the
        /// current culture. Resource keys are built as MonitorPreset_{Key}_Label and
        /// MonitorPreset_{Key}_Description, with the definition text as fallback. The suffix list
        /// is copied, so editing a displayed preset does not change its definition.
        /// </summary>
        private void RefreshLocalizedChannelPresets()
        {
            ChannelPresets.Clear();
            foreach (var preset in _channelPresetDefinitions)
            {
                ChannelPresets.Add(new MonitorChannelPreset
                {
                    Key = preset.Key,
                    Label = GetResourceString("MonitorPreset_" + preset.Key + "_Label", preset.Label),
                    Description = GetResourceString(
                        "MonitorPreset_" + preset.Key + "_Description",
                        preset.Description),
                    ChannelSuffixes = new System.Collections.Generic.List<string>(preset.ChannelSuffixes)
                });
            }
        }

        private static string NormalizeStateName(string? stateName)
        {
            return (stateName ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static string GetResourceString(string key, string fallback)
        {
            return LocalizationResourceHelper.GetString(key, fallback);
        }

        private static string FormatResource(string key, string fallbackFormat, params object?[] args)
        {
            return LocalizationResourceHelper.Format(key, fallbackFormat, args);
        }

        /// <summary>
        /// Any level other than the four named ones gets the gray colour. Each call creates a new
        /// brush and freezes it; a frozen WPF brush cannot be changed and can be used from threads
        /// other than the one that created it.
        /// </summary>
        private static System.Windows.Media.Brush GetStatusBrush(string statusLevel)
        {
            var color = statusLevel switch
            {
                "Green" => System.Windows.Media.Color.FromRgb(46, 160, 89),
                "Orange" => System.Windows.Media.Color.FromRgb(216, 131, 22),
                "Red" => System.Windows.Media.Color.FromRgb(200, 67, 63),
                "Blue" => System.Windows.Media.Color.FromRgb(30, 136, 229),
                _ => System.Windows.Media.Color.FromRgb(115, 122, 130)
            };

            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// If the string cannot be converted for any reason, DimGray is returned, so channel
        /// registration does not stop on a bad palette entry.
        /// </summary>
        private System.Windows.Media.Brush BrushFromHex(string hex)
        {
            try { return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!; }
            catch { return System.Windows.Media.Brushes.DimGray; }
        }

        /// <summary>
        /// Colours are taken from Palette in registration order, and _colorIdx wraps with modulo.
        /// With an 8-entry palette, the ninth channel reuses the first colour.
        /// </summary>
        private void Add(string id, string name, string unit, string group,
                         Func<double> getValue, double yMaxHint = double.NaN,
                         Func<System.Collections.Generic.IReadOnlyList<TrendLimitMarker>>? getLimits = null,
                         Func<double>? getYMaxHint = null, Func<(double Min, double Max)>? getYRangeHint = null)
            => AvailableChannels.Add(new MonitorChannel
            {
                Id = id,
                DisplayName = name,
                Unit = unit,
                GroupName = group,
                ChartColor = BrushFromHex(Palette[_colorIdx++ % Palette.Length]),
                GetValue = getValue,
                YMaxHint = yMaxHint,
                GetYMaxHint = getYMaxHint,
                GetYRangeHint = getYRangeHint,
                GetLimits = getLimits
            });

        public bool WorkspaceHasSelectedSignal => WorkspaceSelectedSignal is not null;
        /// <summary>
        /// Empty when no signal is selected, so the colour text box clears.
        /// </summary>
        public string WorkspaceSelectedColorHex => WorkspaceSelectedSignal is { } signal
            ? MonitorSignalColors.Hex(signal.Color)
            : string.Empty;

        /// <summary>
        /// The picker opens only when a signal is selected; otherwise the command leaves it closed.
        /// </summary>
        [RelayCommand]
        private void OpenWorkspaceColorPicker() => WorkspaceColorPickerOpen = WorkspaceHasSelectedSignal;

        [RelayCommand]
        private void CloseWorkspaceColorPicker() => WorkspaceColorPickerOpen = false;

        /// <summary>
        /// The two property notifications are raised on every call. The text, invalid flag and
        /// picker state are reset only when the selected signal has changed or force is set, so a
        /// refresh does not overwrite what the user is typing for the same signal.
        /// </summary>
        private void RefreshWorkspaceColorEditor(bool force = false)
        {
            OnPropertyChanged(nameof(WorkspaceHasSelectedSignal));
            OnPropertyChanged(nameof(WorkspaceSelectedColorHex));
            if (!force && ReferenceEquals(_workspaceColorEditorSignal, WorkspaceSelectedSignal)) return;
            _workspaceColorEditorSignal = WorkspaceSelectedSignal;
            WorkspaceColorText = WorkspaceSelectedColorHex;
            WorkspaceColorInvalid = false;
            WorkspaceColorPickerOpen = false;
        }

        /// <summary>
        /// Does nothing if no signal is selected or the hex does not parse. On success the
        /// normalized hex and its brush are stored together, the editor is refreshed with force,
        /// and the workspace is saved.
        /// </summary>
        [RelayCommand]
        private void ChooseWorkspaceColor(string? hex)
        {
            if (WorkspaceSelectedSignal is null
                || !MonitorSignalColors.TryParse(hex, out var brush, out var normalized)) return;
            WorkspaceSelectedSignal.CustomColorHex = normalized;
            WorkspaceSelectedSignal.Color = brush;
            RefreshWorkspaceColorEditor(force: true);
            SaveWorkspace();
        }

        /// <summary>
        /// Only text that fails to parse sets WorkspaceColorInvalid. Valid text goes through
        /// ChooseWorkspaceColor, which parses it again and saves.
        /// </summary>
        [RelayCommand]
        private void ApplyWorkspaceColor()
        {
            if (!WorkspaceHasSelectedSignal) return;
            if (!MonitorSignalColors.TryParse(WorkspaceColorText, out _, out _))
            {
                WorkspaceColorInvalid = true;
                return;
            }

            ChooseWorkspaceColor(WorkspaceColorText);
        }

        [RelayCommand]
        private void ResetWorkspaceColor()
        {
            if (WorkspaceSelectedSignal is not { } signal) return;
            ResetSignalColor(signal);
            RefreshWorkspaceColorEditor(force: true);
            SaveWorkspace();
        }

        /// <summary>
        /// Clearing CustomColorHex together with restoring DefaultColor means no custom colour
        /// remains for the signal once the workspace is saved.
        /// </summary>
        private static void ResetSignalColor(MonitorWorkspaceSignal signal)
        {
            signal.CustomColorHex = null;
            signal.Color = signal.DefaultColor;
        }

        private static string W(string key, string fallback)
            => GetResourceString("MonitorWorkspace_" + key, fallback);

        /// <summary>Mirrors the system unit selector.</summary>
        public void BindWorkspaceUnits(SystemIntegrationViewModel integration)
        {
            // Detaches from the previous source first, so rebinding does not leave two handlers
            // that both push unit changes.
            if (_workspaceUnitSource is not null)
                _workspaceUnitSource.PropertyChanged -= WorkspaceUnitSelectionChanged;
            _workspaceUnitSource = integration;
            integration.PropertyChanged += WorkspaceUnitSelectionChanged;
            // Applies the current selection at once instead of waiting for the next change event.
            SetWorkspaceDisplayUnits(integration.SelectedUnitSystem);
        }

        private void WorkspaceUnitSelectionChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty property name means that all properties changed, so that case also
            // reapplies units.
            if (e.PropertyName == nameof(SystemIntegrationViewModel.SelectedUnitSystem)
                || string.IsNullOrEmpty(e.PropertyName))
                SetWorkspaceDisplayUnits(_workspaceUnitSource!.SelectedUnitSystem);
        }

        /// <summary>Applies the selected unit system to every workspace signal.</summary>
        internal void SetWorkspaceDisplayUnits(SystemPointDisplayUnitSystem units)
        {
            // Stored in a field so signals created later by UpsertWorkspace start in the same
            // units.
            _workspaceDisplayUnits = units;
            foreach (var signal in _workspaceSignals.Values) signal.SetDisplayUnits(units);
            OnWorkspaceSelectedSignalChanged(WorkspaceSelectedSignal);
            FilterWorkspaceSignals();
            RefreshWorkspaceFrame();
        }

        public MonitorWorkspacePlot UpperPlot { get; private set; }
        public MonitorWorkspacePlot LowerPlot { get; private set; }
        public AlarmFaultInjectionViewModel Injection { get; private set; }
        /// <summary>
        /// The array is built on first read and cached in _workspacePlotTargets.
        /// </summary>
        public IReadOnlyList<MonitorWorkspacePlot> WorkspacePlotTargets
            => _workspacePlotTargets ??= new[] { UpperPlot, LowerPlot };

        [RelayCommand]
        private void SelectWorkspacePlot(MonitorWorkspacePlot? plot)
        {
            if (plot is null) return;
            WorkspaceTargetPlot = plot.Number;
            WorkspaceSelectedOnly = false;
            WorkspaceToolTab = 0;
            WorkspaceDrawerOpen = true;
        }
        public System.Windows.Markup.XmlLanguage WorkspaceLanguage
            => System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
        /// <summary>
        /// Example: 45 s shows "45 s", and 90 s shows "1.5 min".
        /// </summary>
        public string WorkspaceWindowText
            => TimeWindowSeconds < 60 ? $"{TimeWindowSeconds:0.#} s" : $"{TimeWindowSeconds / 60:0.#} min";
        public event Action? WorkspaceFrame;
        public double WorkspaceStart => _workspaceEnd - TimeWindowSeconds;
        public double WorkspaceEnd => _workspaceEnd;
        public double WorkspaceCursor => _workspaceCursor;
        public double WorkspacePin => _workspacePin;
        /// <summary>
        /// Non-finite times, such as NaN, count as not visible, so an unset cursor or pin drops out
        /// of the readout logic.
        /// </summary>
        private bool WorkspaceTimeVisible(double time)
            => double.IsFinite(time) && time >= WorkspaceStart && time <= WorkspaceEnd;
        public bool WorkspaceHasInspection
            => WorkspaceTimeVisible(_workspaceCursor) || WorkspaceTimeVisible(_workspacePin);
        /// <summary>
        /// Prefers the cursor, then the pin, and uses the right edge of the window when neither is
        /// within view.
        /// </summary>
        public double WorkspaceReadoutTime
            => WorkspaceTimeVisible(_workspaceCursor) ? _workspaceCursor
            : WorkspaceTimeVisible(_workspacePin) ? _workspacePin
            : WorkspaceEnd;
        public IReadOnlyList<ControlQualityEventVm> WorkspaceEvents => _workspaceEvents;
        /// <summary>
        /// At least 1, even when both plots are empty, so the axis layout always has a column.
        /// </summary>
        public int WorkspaceAxisCount => Math.Max(1, Math.Max(
            UpperPlot.Visible.Count(), LowerPlot.Visible.Count()));
        public string WorkspaceRecordLabel => IsTestSessionActive
            ? W("StopRecord", "Stop recording") : W("Record", "Record session");
        public string WorkspaceFreezeLabel => WorkspaceFrozen
            ? W("Resume", "Resume live") : W("Freeze", "Freeze view");
        /// <summary>
        /// A start before zero is shown as zero. Example: a 300 s window ending at 120 s shows
        /// 00:00:00 – 00:02:00.
        /// </summary>
        public string WorkspaceRangeText => $"{TimeSpan.FromSeconds(Math.Max(0, WorkspaceStart)):hh\\:mm\\:ss} – {TimeSpan.FromSeconds(Math.Max(0, WorkspaceEnd)):hh\\:mm\\:ss}";
        public string WorkspaceHistoryLabel => $"{WorkspaceRangeText} · {TimeWindowSeconds:0.#} s · real elapsed time";
        /// <summary>
        /// Picks the last Phase event, in list order, whose timestamp is at or before the readout
        /// time. With no inspection point it shows WorkspacePhase instead.
        /// </summary>
        public string WorkspaceContextDisplay => WorkspaceHasInspection
            ? "At cursor · " + (_workspaceEvents
                .LastOrDefault(e => e.EventType == "Phase" && e.TimestampSeconds <= WorkspaceReadoutTime)?.Message
                ?? "Phase not observed")
            : WorkspacePhase;
        /// <summary>Logarithmic time window, 5 s to 1 h.</summary>
        public double WorkspaceZoom
        {
            get => Math.Log10(TimeWindowSeconds);
            // The setter takes a base-10 exponent and clamps the resulting seconds to between 5
            // and StateHistoryRetentionSeconds. Example: setting 2 gives a 100 s window, and
            // setting 0 gives 1 s, which is raised to 5 s.
            set => TimeWindowSeconds = Math.Clamp(Math.Pow(10, value), 5, StateHistoryRetentionSeconds);
        }

        private void InitializeWorkspace(
            SystemPointRegistry points,
            SystemSignalRegistry system,
            PlantTestRunnerService runner,
            AlarmFaultInjectionViewModel injection)
        {
            _workspacePoints = points;
            _workspaceSystem = system;
            _workspaceRunner = runner;
            Injection = injection;
            // The plots must exist before the catalog refresh and restore, which read UpperPlot
            // and LowerPlot.
            UpperPlot = new MonitorWorkspacePlot { Owner = this, Number = 1 };
            LowerPlot = new MonitorWorkspacePlot { Owner = this, Number = 2 };
            _workspaceReady = true;
            RefreshWorkspaceCatalog();
            // _workspaceRestoring stays true only while the view is applied and saved state is
            // restored. It is cleared before the injection subscription and monitoring start.
            _workspaceRestoring = true;
            ApplyWorkspaceView();
            RestoreWorkspace();
            _workspaceRestoring = false;
            if (Injection is not null)
                Injection.PropertyChanged += WorkspaceInjectionChanged;
            // Flush on a clean shutdown.
            if (Application.Current is { } app)
                app.Exit += (s, e) => { if (IsTestSessionActive) RecordWorkspace(); };
            // Monitoring starts last, after the catalog, saved state and subscriptions are in
            // place.
            StartMonitoring();
        }

        private void WorkspaceInjectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes may arrive off the UI thread; hop to the dispatcher.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Without a WPF application there is no dispatcher, and the handler runs inline.
            // Otherwise it posts itself back with the same arguments and returns.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => WorkspaceInjectionChanged(sender, e)));
                return;
            }

            // Only the two injection properties that affect the context line trigger an update;
            // other changes are ignored.
            if (e.PropertyName is nameof(AlarmFaultInjectionViewModel.IsInjectionActive)
                or nameof(AlarmFaultInjectionViewModel.ManualStatus))
                UpdateWorkspaceContext(CurrentNow);
        }

        private MonitorWorkspaceSignal UpsertWorkspace(string id, string name, string group,
            string unit, string role, string category, bool discrete = false)
        {
            // A unit change drops all samples and resets range and lock for the existing signal,
            // so old samples in the previous unit are not mixed with new ones.
            if (_workspaceSignals.TryGetValue(id, out var existing) && existing.Unit != unit)
            {
                // Never smear PSIG samples into kPa, F into C, or bar into PSI.
                existing.Samples.Clear();
                existing.HasRange = false;
                existing.IsLocked = false;
            }
            if (!_workspaceSignals.TryGetValue(id, out var signal))
            {
                // First emitted signal gets first palette entry.
                var color = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString(Palette[_workspaceSignals.Count % Palette.Length])!;
                signal = new MonitorWorkspaceSignal { Id = id, Name = name, Group = group, Unit = unit, Color = color, DefaultColor = color };
                signal.PropertyChanged += WorkspaceSignalChanged;
                // The new signal is wired for change events and selection requests, and given the
                // current target plot, before it is added to the dictionary.
                signal.SelectionRequested = SelectWorkspaceSignal;
                signal.RefreshSelection(WorkspaceTargetPlot);
                _workspaceSignals.Add(id, signal);
            }
            // Compared before the assignments below, so RefreshMetadata runs only when a name,
            // group, unit, role or category actually changed. Discrete is assigned but is not part
            // of this check.
            var metadataChanged = signal.Name != name || signal.Group != group || signal.Unit != unit
                || signal.Role != role || signal.Category != category;
            signal.Name = name; signal.Group = group; signal.Unit = unit;
            signal.Role = role; signal.Category = category;
            signal.Discrete = discrete;
            if (signal.DisplayUnits != _workspaceDisplayUnits) signal.SetDisplayUnits(_workspaceDisplayUnits);
            if (metadataChanged) signal.RefreshMetadata();
            // Saved settings for this id are applied the first time the signal appears, then
            // removed so later upserts do not apply them again.
            if (_workspacePendingSignals.TryGetValue(id, out var saved))
            {
                // Consume once.
                _workspacePendingSignals.Remove(id);
                // The previous _workspaceChanging value is kept and put back, so a nested call
                // does not clear a flag an outer caller set. _workspaceRestoredLate records that
                // saved state was applied after the initial restore.
                var wasChanging = _workspaceChanging;
                _workspaceChanging = true;
                ApplyProjectMonitorSignal(signal, saved);
                _workspaceChanging = wasChanging;
                _workspaceRestoredLate = true;
            }
            return signal;
        }
    }
}
