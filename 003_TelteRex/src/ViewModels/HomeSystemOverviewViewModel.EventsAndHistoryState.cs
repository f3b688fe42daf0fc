/*
 * Turns overview samples into timeline events, derives chart-window, meter and context values for
 * the history view, and picks the run to display on each refresh. RefreshHistory reads an
 * incremental capture and a live sample from _tests. It then sets _displayRun from one of four
 * sources, in priority order: the loaded run, the recorded capture, a rolling one-hour live
 * buffer, or none. Most of the computed properties below read _displayRun and _loadedRun, so they
 * reflect whichever source the last refresh chose. _settingViewport is raised around the
 * programmatic HistoryPosition and FollowLive assignments made here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public sealed partial class HomeSystemOverviewViewModel : ObservableObject
    {
        /// <summary>
        /// Walks the frames in order, so events come out sorted by frame. Within each frame,
        /// register-write events come first, then a phase change, then each compressor's state,
        /// alarm and fault changes. The first frame can only yield write events, because every
        /// other kind needs a previous frame to compare with.
        /// </summary>
        internal static IReadOnlyList<OverviewEvent> BuildEvents(IReadOnlyList<OverviewSample> frames,
                                                                 OverviewRunHeader? header)
        {
            List<OverviewEvent> events = new();
            for (int i = 0; i < frames.Count; i++)
            {
                OverviewSample frame = frames[i];
                // A null Writes list is treated as empty.
                foreach (var write in frame.Writes ?? Array.Empty<OverviewRegisterWrite>())
                {
                    // With no header, or no compressor with a matching number, the model is empty.
                    // The "TT" test then fails, so no write event is emitted.
                    string model = header?.Compressors.FirstOrDefault(c => c.Number == write.Compressor)?.Model ?? "";
                    if (model.StartsWith("TT", StringComparison.OrdinalIgnoreCase)
                        && (write.Address is 40226 or 40244))
                    {
                        string name = Text(write.Address == 40226 ? "SuctionAlarmWrite" : "SuctionFaultWrite");
                        string detail = $"C{write.Compressor} · {name} · HR {write.Address} · {Text("RawValue")} {write.RawValue} · ×{write.Count} · {write.FirstUtc.ToLocalTime():HH:mm:ss.fff}–{write.LastUtc.ToLocalTime():HH:mm:ss.fff}";
                        events.Add(new OverviewEvent(frame.Seconds, detail, OverviewEventKind.SuctionLimitWrite, write.Compressor));
                    }
                }
                if (i == 0) continue;
                OverviewSample previous = frames[i - 1];
                if (frame.PhaseId != previous.PhaseId)
                {
                    string phase = header?.Phases.FirstOrDefault(p => p.Id == frame.PhaseId)?.Name ?? frame.PhaseId;
                    events.Add(new OverviewEvent(frame.Seconds, Text("EventPhase") + " · " + phase, OverviewEventKind.Phase));
                }
                foreach (OverviewCompressorSample c in frame.Compressors)
                {
                    // Compressors are matched by Number, not position. A compressor missing from
                    // the previous frame gives old == null.
                    OverviewCompressorSample? old = previous.Compressors.FirstOrDefault(item => item.Number == c.Number);
                    // A state event needs both states known and different. A null on either side
                    // produces nothing.
                    if (c.State is { } current && old?.State is { } prior && current != prior)
                        events.Add(new OverviewEvent(frame.Seconds,
                            $"C{c.Number} · {OverviewCompressorRow.LocalizeState(prior)} → {OverviewCompressorRow.LocalizeState(current)}",
                            OverviewEventKind.State, c.Number));
                    Event(c.HasAlarm, old?.HasAlarm, OverviewEventKind.Alarm);
                    Event(c.HasFault, old?.HasFault, OverviewEventKind.Fault);
                    void Event(bool? now, bool? before, OverviewEventKind kind)
                    {
                        // Fires only on a transition to true. For example, false→true and
                        // null→true each add an event, while true→true and true→false add none.
                        if (now == before || now is not true) return;
                        events.Add(new OverviewEvent(frame.Seconds,
                            $"C{c.Number} · {Text(kind == OverviewEventKind.Alarm ? "StatusAlarm" : "StatusFault")}", kind, c.Number));
                    }
                }
            }
            return events;
        }

        public bool HasModeledWater { get; private set; }

        /// <summary>
        /// A frozen brush cannot be modified, which lets WPF share it across threads.
        /// </summary>
        private static Brush FreezeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
        public OverviewPlotFrame? UpperPlot { get; private set; }
        public OverviewPlotFrame? LowerPlot { get; private set; }
        public OverviewPlotFrame? NavigatorPlot { get; private set; }
        public bool CanLoadHistory => !IsHistoryBusy;
        public bool CanSaveHistory => !IsHistoryBusy && HasHistory;
        public bool HasHistory => _displayRun?.Samples.Count > 0;
        /// <summary>
        /// The "is Ready or Running" pattern is false when _displayRun is null. Any loaded run
        /// rules out following live.
        /// </summary>
        public bool CanFollowLive => _loadedRun is null && _displayRun?.State is PlantTestRunState.Ready or PlantTestRunState.Running;
        public bool IsCurrentSystemContext => _loadedRun is null && (_displayRun is null || CanFollowLive);
        /// <summary>
        /// Whenever _displayRun is set, exactly one of IsCurrentSystemContext and IsRecordedContext
        /// is true. With no display run and no loaded run, only the current-system context applies.
        /// </summary>
        public bool IsRecordedContext => _displayRun is not null && !CanFollowLive;
        public string RecordingContextText => IsRecordedContext ? Text("RecordingContext") : "";
        public string CompressorContextTitle => Text(IsRecordedContext ? "RecordedCompressors" : "Compressors");
        public string CurrentEquipmentText => _currentEquipmentSample is { } current
            ? Text("CurrentEquipment") + " · " + current.TimestampUtc.ToLocalTime().ToString("HH:mm:ss") + " · "
              + string.Join(" · ", current.Compressors.Select(c =>
                    $"C{c.Number} {OverviewCompressorRow.LocalizeState(c.State)}{(c.Enabled is bool enabled ? " (" + TelteRex.Helpers.LocalizationResourceHelper.GetString(enabled ? "Common_Enabled" : "Common_Disabled", enabled ? "Enabled" : "Disabled") + ")" : "")}"))
            : Text("CurrentEquipmentUnavailable");
        public bool HasHistoryMessage => HistoryMessage.Length > 0;
        public double HistoryDuration => _displayRun?.Samples.LastOrDefault()?.Seconds ?? 0;
        /// <summary>
        /// Preset 0 and unknown values show the whole run. The result is clamped to between 1 and
        /// the run length. For example, with a 45 s run, preset 3 (60 s) gives 45, and with an
        /// empty run every preset gives 1.
        /// </summary>
        public double HistoryWindowSeconds => System.Math.Clamp(HistoryWindow switch
        {
            1 => 10, 2 => 30, 3 => 60, 4 => 300, 5 => 900, 6 => 3600, 7 => _customHistorySeconds,
            _ => System.Math.Max(1, HistoryDuration)
        }, 1, System.Math.Max(1, HistoryDuration));
        /// <summary>
        /// This is the latest start the window can have. For example, a 120 s run with a 30 s
        /// window gives 90.
        /// </summary>
        public double HistoryPositionMaximum => System.Math.Max(0, HistoryDuration - HistoryWindowSeconds);
        public double HistoryVisibleEnd => System.Math.Min(HistoryDuration, HistoryPosition + HistoryWindowSeconds);
        public string VisiblePeriodText => FormatTime(HistoryWindowSeconds);
        /// <summary>
        /// A hover position overrides a pinned one. NaN means no cursor at all.
        /// </summary>
        public double ChartCursor => _hoverSeconds ?? _pinnedSeconds ?? double.NaN;
        public bool HasPhases => PhaseItems.Count > 0;
        public string CapacityBasisText => Text(_displayRun?.Header.DesignCapacityKw is > 0 ? "DesignBasis" : "InstalledBasis")
                                           + " · " + DesignCapacityText;
        public string AppliedLoadLabel => Text(_displayRun?.Header.IsCampusTest == true ? "RemainingMachineLoad" : "AppliedLoad");
        public bool HasCampusBalance => CampusBalanceText.Length > 0;
        public string DeliveredCoolingPercent => MeterPercent(CoolingMeterValue, CoolingMeterMaximum);
        public string AppliedLoadPercent => MeterPercent(AppliedLoadMeterValue, CoolingMeterMaximum);
        public string ElectricalPowerPercent => MeterPercent(PowerMeterValue, PowerMeterMaximum);
        public string CoolingScaleText => "100% · " + DesignCapacityText;
        public string ElectricalPowerScaleText => Text("AutoScale") + $" · {PowerMeterMaximum:N1} kW";
        /// <summary>
        /// Returns "—" for non-finite inputs or a zero or negative scale. For example, 25 over 200
        /// gives "12.5%".
        /// </summary>
        private static string MeterPercent(double value, double maximum)
            => !double.IsFinite(value) || !double.IsFinite(maximum) || maximum <= 0 ? "—" : $"{value / maximum * 100:N1}%";
        public bool CanOpenSavedRun => CanLoadHistory && SelectedSavedRun is not null;
        public string HistoryFolder => _tests.WorkspacePaths.EvidenceRoot;
        public bool HasSavedRuns => SavedRuns.Count > 0;

        /// <summary>
        /// Negative and non-finite inputs show as zero. Hours appear only from one hour upward. For
        /// example, 75 gives "01:15", 3725 gives "01:02:05", and NaN gives "00:00".
        /// </summary>
        public static string FormatTime(double seconds)
        {
            TimeSpan value = TimeSpan.FromSeconds(System.Math.Max(0, double.IsFinite(seconds) ? seconds : 0));
            return value.TotalHours >= 1
                ? $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}"
                : $"{(int)value.TotalMinutes:00}:{value.Seconds:00}";
        }

        /// <summary>
        /// The key and detail are kept separately from the composed message. An empty key clears
        /// the message instead of looking up text.
        /// </summary>
        private void SetHistoryMessage(string key, string detail = "")
        {
            _historyMessageKey = key;
            _historyMessageDetail = detail;
            HistoryMessage = key.Length == 0 ? "" : Text(key) + detail;
        }

        /// <summary>
        /// The position is clamped to [0, HistoryPositionMaximum]. The finally block lowers the
        /// flag even if the setter throws.
        /// </summary>
        private void SetViewportPosition(double value)
        {
            _settingViewport = true;
            try { HistoryPosition = System.Math.Clamp(value, 0, HistoryPositionMaximum); }
            finally { _settingViewport = false; }
        }

        private void RefreshHistory()
        {
            var live = _tests.CaptureLiveOverview();
            _currentEquipmentSample = live?.Item2;
            // Passes the known run id and the count of frames already held, so only newer samples
            // are expected back.
            OverviewCapture capture = _tests.ReadOverview(_recordedRunId, _recordedFrames.Count);
            // A different run id, or no run at all, invalidates the buffered frames. Unless a
            // saved run is open, the view also resets to follow live from time zero.
            if (capture.Header?.RunId != _recordedRunId)
            {
                _recordedRunId = capture.Header?.RunId;
                _recordedFrames.Clear();
                if (_loadedRun is null)
                {
                    _showLiveSystem = false;
                    _pinnedSeconds = null;
                    FollowLive = true;
                    SetViewportPosition(0);
                }
            }
            // Runs after any clear, so a new run starts from only its own samples.
            _recordedFrames.AddRange(capture.Samples);
            // A loaded run takes precedence over recorded and live data, and its elapsed time is
            // its full length.
            if (_loadedRun is not null)
            {
                _displayRun = _loadedRun;
                _executionElapsed = HistoryDuration;
            }
            else if (capture.Header is { } recordedHeader && !_showLiveSystem)
            {
                _displayRun = new OverviewRun(recordedHeader, _recordedFrames, capture.State, capture.EvidenceDirectory);
                _executionElapsed = capture.ElapsedSeconds;
                // A recorded run that is neither Ready nor Running has ended, so following live is
                // switched off under the viewport flag.
                if (!CanFollowLive)
                {
                    _settingViewport = true; FollowLive = false; _settingViewport = false;
                }
            }
            else if (live is var (liveHeader, liveSample))
            {
                // The live buffer restarts when the live header signature changes or a sample is
                // older than the last buffered one.
                if (_liveSignature != liveHeader.Signature
                    || _liveFrames.LastOrDefault()?.TimestampUtc > liveSample.TimestampUtc)
                {
                    _liveFrames.Clear();
                    _liveStart = null;
                    _liveSignature = liveHeader.Signature;
                }
                // The first sample after a reset anchors second zero for the whole buffer.
                DateTime frameStart = _liveStart ?? liveSample.TimestampUtc;
                _liveStart = frameStart;
                double seconds = (liveSample.TimestampUtc - _liveStart.Value).TotalSeconds;
                // Only strictly newer seconds are appended, so a repeated sample is dropped.
                if (_liveFrames.Count == 0 || seconds > _liveFrames[^1].Seconds)
                    _liveFrames.Add(liveSample with { Seconds = seconds });
                // Keeps about the last hour. For example, at 4000 s the cutoff is 400, and frames
                // before the first one at 400 s or later are removed.
                double cutoff = seconds - 3600d;
                int firstKept = _liveFrames.FindIndex(s => s.Seconds >= cutoff);
                if (firstKept > 0) _liveFrames.RemoveRange(0, firstKept);
                _displayRun = new OverviewRun(liveHeader, _liveFrames, PlantTestRunState.Running, "");
                _executionElapsed = seconds;
            }
            else if (_displayRun?.Header.RunId.StartsWith("live:", StringComparison.Ordinal) == true)
            {
                _displayRun = _displayRun with { State = PlantTestRunState.Aborted };
            }
            else
            {
                // No loaded, recorded or live source is available, so nothing is shown.
                _displayRun = null;
                _executionElapsed = 0;
            }
            // Runs after _displayRun is chosen, so both calls see the same run.
            SynchronizePreviewEstimate();
            RefreshHistoryPresentation();
        }
    }
}
