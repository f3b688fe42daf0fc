/*
 * Builds and edits the chart overlays of the training-data visualizer: fault-event, status-event
 * and VT capacity-status markers, grid and axis labels, synthetic speed lines, comparison overlays
 * and the shared auto-scaled Y range. Markers are loaded from the per-state table in _tableSet and
 * placed on the canvas through Cx. Drags convert canvas X back to a time or demand value using the
 * current _xMin.._xMax range. Save commands write the markers back into the table for
 * SelectedState and then serialize the whole table set through SaveTableSet. Every edit command
 * first passes RequireEngineeringTuningAccess and returns silently when it is refused.
 */
#nullable disable
namespace TelteRex.ViewModels
{
    using System.Globalization;
    using System.Text.Json;
    using System.Windows;
    using System.Windows.Media;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;
    using TelteRex.Models;
    using TelteRex.Services;

    /// <summary>ViewModel for the Training Data Visualizer mode.</summary>
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        // Returns gap info string; sets isWarning if gap > 8% of the Y-axis maximum
        private string FormatRangeGap(string stateName, double refMin, double refMax, double anchorY, string role, out bool isWarning)
        {
            // The flag is cleared before any early return, so callers can read it even when an
            // empty string comes back.
            isWarning = false;
            // An unnamed state or a NaN bound means there is no reference range to compare
            // against, so no text is produced.
            if (string.IsNullOrEmpty(stateName) || double.IsNaN(refMin) || double.IsNaN(refMax))
            {
                return string.Empty;
            }
            // The bounds are ordered here so that a table storing min and max the wrong way round
            // still gives a correct range test and gap.
            double safeMin = Math.Min(refMin, refMax);
            double safeMax = Math.Max(refMin, refMax);
            if (anchorY >= safeMin && anchorY <= safeMax)
            {
                return $"✓  {stateName} range {safeMin:F0}..{safeMax:F0}  ({role}: within range)";
            }

            // The gap is measured to the nearest edge and is signed: negative below the range,
            // positive above it. For example, with range 100..200 and anchorY 230 the gap is +30,
            // and with anchorY 40 it is -60.
            double gap = anchorY < safeMin ? anchorY - safeMin : anchorY - safeMax;
            // The percentage is taken against the Y-axis maximum, not the range width. With _yMax
            // 500, a gap of +30 is 6% and shows "~", while -60 is 12% and becomes a "⚠" warning. A
            // zero or negative _yMax gives 0%, which never warns.
            double gapPct = _yMax > 0 ? Math.Abs(gap) / _yMax * 100.0 : 0;
            isWarning = gapPct > 8.0;
            string icon = isWarning ? "⚠" : "~";
            // Only non-negative gaps get an explicit "+"; negative values already format with
            // their own minus sign.
            string sign = gap >= 0 ? "+" : string.Empty;
            return $"{icon}  {stateName} range {safeMin:F0}..{safeMax:F0}  {role} gap: {sign}{gap:F0}  ({gapPct:F0}%)";
        }

        private void LoadFaultEvents()
        {
            // The marker list is cleared first, so leaving a fault or power state, or having no
            // table loaded, shows no fault markers.
            FaultEvents.Clear();
            if (!IsFaultOrPowerState || _tableSet == null) return;
            if (!Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
            var tbl = _tableSet.GetTable(st);
            if (tbl?.FaultEvents == null) return;
            foreach (var fe in tbl.FaultEvents)
            {
                // When the X range is empty or inverted, Cx cannot map a value, so each marker is
                // parked at the horizontal centre of the plot. Otherwise its position is clamped
                // so an out-of-range time still draws on the plot edge.
                double cx = _xMax > _xMin
                    ? Math.Clamp(Cx(fe.TimeInState), PlotLeft, PlotRight)
                    : PlotLeft + PlotW / 2.0;
                FaultEvents.Add(new FaultEventMarker { BitName = fe.BitName, TimeX = fe.TimeInState, CanvasX = cx });
            }
        }

        [RelayCommand]
        private void AddFaultEvent()
        {
            if (!RequireEngineeringTuningAccess("Add fault event"))
            {
                return;
            }

            // A new marker needs a valid X range. It starts at the midpoint, e.g. range 0..20 puts
            // it at time 10.
            if (_xMax <= _xMin) return;
            double defaultTime = (_xMin + _xMax) / 2.0;
            FaultEvents.Add(new FaultEventMarker
            {
                BitName = FaultBitOptions.FirstOrDefault() ?? "FaultWord1",
                TimeX = defaultTime,
                CanvasX = Cx(defaultTime),
            });
        }

        [RelayCommand]
        private void RemoveFaultEvent(FaultEventMarker m)
        {
            if (!RequireEngineeringTuningAccess("Remove fault event"))
            {
                return;
            }

            FaultEvents.Remove(m);
        }

        [RelayCommand]
        private void SaveFaultEvents()
        {
            if (!RequireEngineeringTuningAccess("Save fault events"))
            {
                return;
            }

            try
            {
                // Unlike status events, fault events are only saved into an existing table. A
                // missing table or an unparsable state returns without writing or changing
                // StatusMessage.
                if (_tableSet == null || !Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
                var tbl = _tableSet.GetTable(st);
                if (tbl == null) return;
                // Markers are stored in time order, and each is written with BitValue 1 whatever
                // its on-screen state.
                tbl.FaultEvents = FaultEvents
                    .OrderBy(f => f.TimeX)
                    .Select(f => new FaultEventDefinition { BitName = f.BitName, TimeInState = f.TimeX, BitValue = 1 })
                    .ToList();
                string path = GetSaveBehaviorTablePath();
                var opts = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                SaveTableSet(path, opts);
                StatusMessage = $"Fault events saved ({FaultEvents.Count} events for {SelectedState}).";
                NotifyTrainingSavedSafely();
            }
            catch (Exception ex) { StatusMessage = "Save error: " + ex.Message; }
        }

        /// <summary>
        /// Drag handler called from the view. The canvas X is clamped to the plot and then mapped
        /// linearly back to time. With PlotLeft 50, PlotW 400 and range 0..60, newCx 250 gives
        /// TimeX 0 + 200/400·60 = 30.
        /// </summary>
        public void MoveFaultEvent(FaultEventMarker m, double newCx)
        {
            if (!RequireEngineeringTuningAccess("Move fault event"))
            {
                return;
            }

            newCx = Math.Clamp(newCx, PlotLeft, PlotRight);
            m.TimeX = _xMin + (newCx - PlotLeft) / PlotW * (_xMax - _xMin);
            m.CanvasX = newCx;
        }

        private void LoadStatusEvents()
        {
            StatusEvents.Clear();
            if (_tableSet == null) return;
            if (!Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
            // VT capacity markers are reloaded before the per-state status check, so they refresh
            // even when this state has no status events.
            LoadVtCapacityStatusEvents();
            var tbl = _tableSet.GetTable(st);
            if (tbl?.StatusEvents == null) return;
            foreach (var se in tbl.StatusEvents)
            {
                // Time-based states place events by TimeInState; demand-based states use the
                // stored Demand on the same X axis.
                double xVal = _currentTimeBased ? se.TimeInState : se.Demand;
                double cx = _xMax > _xMin
                    ? Math.Clamp(Cx(xVal), PlotLeft, PlotRight)
                    : PlotLeft + PlotW / 2.0;
                // The bit catalogue is chosen by compressor type and matched by bit number. A
                // number not found in the catalogue gets a placeholder item built from the stored
                // bit name, so unknown bits still load and keep their number.
                var bitItem = (SelectedCompressorType == "VT" ? VtControlStatusBits.AllBits : CompressorStatusBits.AllBits)
                    .FirstOrDefault(b => b.BitNumber == se.BitNumber)
                    ?? new StatusBitItem { BitNumber = se.BitNumber, ShortName = se.BitName, Description = se.BitName };
                StatusEvents.Add(new StatusEventMarker
                {
                    SelectedBit = bitItem,
                    TimeX = xVal,
                    CanvasX = cx,
                    IsOn = se.IsOn,
                });
            }
            // Offsets are recomputed after loading so markers that land within a few pixels of
            // each other are fanned out rather than drawn on top of each other.
            RecalcStatusEventOffsets();
        }

        [RelayCommand]
        private void AddStatusEvent()
        {
            if (!RequireEngineeringTuningAccess("Add status event"))
            {
                return;
            }

            if (_xMax <= _xMin) return;
            // New status events start 30% of the way along the X range, e.g. range 0..60 gives 18.
            // This differs from the 50% used for VT capacity markers.
            double defaultTime = _xMin + (_xMax - _xMin) * 0.30;
            var bits = SelectedCompressorType == "VT"
                ? VtControlStatusBits.AllBits
                : CompressorStatusBits.AllBits;
            // The preferred default bit is number 2 for VT and number 3 otherwise. If that number
            // is missing from the catalogue, the first bit in the list is used.
            int defaultBitNum = SelectedCompressorType == "VT" ? 2 : 3;
            var defaultBit = bits.FirstOrDefault(b => b.BitNumber == defaultBitNum) ?? bits[0];
            StatusEvents.Add(new StatusEventMarker
            {
                SelectedBit = defaultBit,
                TimeX = defaultTime,
                CanvasX = Cx(defaultTime),
                IsOn = true,
            });
            RecalcStatusEventOffsets();
        }

        [RelayCommand]
        private void RemoveStatusEvent(StatusEventMarker m)
        {
            if (!RequireEngineeringTuningAccess("Remove status event"))
            {
                return;
            }

            StatusEvents.Remove(m);
        }

        [RelayCommand]
        private void ToggleStatusEventOnOff(StatusEventMarker m)
        {
            if (!RequireEngineeringTuningAccess("Edit status event"))
            {
                return;
            }

            m.IsOn = !m.IsOn;
        }

        [RelayCommand]
        private void SaveStatusEvents()
        {
            if (!RequireEngineeringTuningAccess("Save status events"))
            {
                return;
            }

            try
            {
                if (_tableSet == null || !Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
                // EnsureTable creates the state table (and the table set if needed) when absent,
                // so status events can be saved for a state that had no table yet.
                var table = EnsureTable(st);
                // Each marker's single X value goes into TimeInState or Demand depending on the
                // current axis mode, and the other field is written as 0.
                table.StatusEvents = StatusEvents
                    .OrderBy(e => e.TimeX)
                    .Select(e => new StatusEventDefinition
                    {
                        BitNumber = e.BitNumber,
                        BitName = e.BitName,
                        TimeInState = _currentTimeBased ? e.TimeX : 0,
                        Demand = _currentTimeBased ? 0 : e.TimeX,
                        IsOn = e.IsOn,
                    })
                    .ToList();
                string path = GetSaveBehaviorTablePath();
                var opts = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                SaveTableSet(path, opts);
                StatusMessage = $"Status events saved ({StatusEvents.Count} events for {SelectedState}).";
                NotifyTrainingSavedSafely();
                // The Gantt rows and timeline are rebuilt after a successful save so they show the
                // newly stored status events.
                BuildGanttRows();
                BuildGanttTimeline();
            }
            catch (Exception ex) { StatusMessage = "Save error: " + ex.Message; }
        }

        // ── VT Capacity Status events ────────────────────────────────────────

        private void LoadVtCapacityStatusEvents()
        {
            VtCapacityStatusEvents.Clear();
            // Capacity-status markers exist only for the VT compressor type; any other type leaves
            // the list empty.
            if (_tableSet == null || SelectedCompressorType != "VT") return;
            if (!Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
            var tbl = _tableSet.GetTable(st);
            if (tbl?.VtCapacityStatusEvents == null) return;
            foreach (var vcse in tbl.VtCapacityStatusEvents)
            {
                double xVal = _currentTimeBased ? vcse.TimeInState : vcse.Demand;
                // The same linear mapping as Cx, written out inline. The result is clamped when
                // the marker is created, and an empty X range centres the marker.
                double cx = _xMax > _xMin
                    ? PlotLeft + (xVal - _xMin) / (_xMax - _xMin) * PlotW
                    : PlotLeft + PlotW / 2.0;
                VtCapacityStatusEvents.Add(new VtCapacityStatusMarker
                {
                    StatusValue = vcse.StatusValue,
                    TimeX = xVal,
                    CanvasX = Math.Clamp(cx, PlotLeft, PlotRight),
                });
            }
        }

        [RelayCommand]
        private void AddVtCapacityStatusEvent()
        {
            if (!RequireEngineeringTuningAccess("Add VT capacity status event"))
            {
                return;
            }

            if (_xMax <= _xMin || SelectedCompressorType != "VT") return;
            double defaultTime = _xMin + (_xMax - _xMin) * 0.50;
            // The default status value depends on the state. If SelectedState does not parse,
            // default(CompressorState) is passed instead.
            int defaultValue = GetVtCapacityStatusDefault(
                Enum.TryParse<CompressorState>(SelectedState, out var st) ? st : default);
            VtCapacityStatusEvents.Add(new VtCapacityStatusMarker
            {
                StatusValue = defaultValue,
                TimeX = defaultTime,
                CanvasX = Cx(defaultTime),
            });
        }

        [RelayCommand]
        private void RemoveVtCapacityStatusEvent(VtCapacityStatusMarker m)
        {
            if (!RequireEngineeringTuningAccess("Remove VT capacity status event"))
            {
                return;
            }

            VtCapacityStatusEvents.Remove(m);
        }

        [RelayCommand]
        private void SaveVtCapacityStatusEvents()
        {
            if (!RequireEngineeringTuningAccess("Save VT capacity status events"))
            {
                return;
            }

            try
            {
                // Saving is a no-op for non-VT types, and nothing is written or reported in that
                // case.
                if (_tableSet == null || SelectedCompressorType != "VT") return;
                if (!Enum.TryParse<CompressorState>(SelectedState, out var st)) return;
                var table = EnsureTable(st);
                // Markers are sorted by X and written into TimeInState or Demand by axis mode,
                // with the unused field set to 0, as for status events.
                table.VtCapacityStatusEvents = VtCapacityStatusEvents
                    .OrderBy(e => e.TimeX)
                    .Select(e => new VtCapacityStatusEvent
                    {
                        TimeInState = _currentTimeBased ? e.TimeX : 0,
                        Demand = _currentTimeBased ? 0 : e.TimeX,
                        StatusValue = e.StatusValue,
                    })
                    .ToList();
                string path = GetSaveBehaviorTablePath();
                var opts = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                SaveTableSet(path, opts);
                StatusMessage = $"VT Capacity Status events saved ({VtCapacityStatusEvents.Count} for {SelectedState}).";
                NotifyTrainingSavedSafely();
                // Only the Gantt timeline is rebuilt here; the Gantt rows are not.
                BuildGanttTimeline();
            }
            catch (Exception ex) { StatusMessage = "Save error: " + ex.Message; }
        }

        /// <summary>
        /// Uses the same clamp and inverse mapping as MoveFaultEvent. CanvasX is set to the clamped
        /// drag position directly.
        /// </summary>
        public void MoveVtCapacityStatusEvent(VtCapacityStatusMarker m, double newCx)
        {
            if (!RequireEngineeringTuningAccess("Move VT capacity status event"))
            {
                return;
            }

            newCx = Math.Clamp(newCx, PlotLeft, PlotRight);
            m.TimeX = _xMin + (newCx - PlotLeft) / PlotW * (_xMax - _xMin);
            m.CanvasX = newCx;
        }

        /// <summary>
        /// Sets CanvasX to the exact dragged position and does not run RecalcStatusEventOffsets, so
        /// the fan-out spacing is not reapplied during the drag.
        /// </summary>
        public void MoveStatusEvent(StatusEventMarker m, double newCx)
        {
            if (!RequireEngineeringTuningAccess("Move status event"))
            {
                return;
            }

            newCx = Math.Clamp(newCx, PlotLeft, PlotRight);
            m.TimeX = _xMin + (newCx - PlotLeft) / PlotW * (_xMax - _xMin);
            m.CanvasX = newCx;
        }

        /// <summary>
        /// Called when the X range changes. Each TimeX is first clamped into the new range, so
        /// events outside it pin to the nearest edge, and then re-projected and re-spread.
        /// </summary>
        public void RefreshStatusEventPositions()
        {
            if (_xMax <= _xMin) return;
            foreach (var m in StatusEvents)
            {
                m.TimeX = Math.Clamp(m.TimeX, _xMin, _xMax);
                m.CanvasX = Cx(m.TimeX);
            }
            RecalcStatusEventOffsets();
        }

        /// <summary>
        /// Groups markers by time, projected through Cx, and spreads each group symmetrically about
        /// its first marker's position in 9-pixel steps. A single marker keeps whatever CanvasX it
        /// already had.
        /// </summary>
        private void RecalcStatusEventOffsets()
        {
            if (StatusEvents.Count < 2) return;
            var sorted = StatusEvents.OrderBy(e => e.TimeX).ToList();
            const double MinSep = 9.0;
            int i = 0;
            while (i < sorted.Count)
            {
                // A group starts at marker i and takes in every later marker whose projected X is
                // less than 10 px to the right of that first marker, not of its neighbour. Markers
                // at 100, 104 and 108 px form one group; a marker at 111 starts the next.
                double baseCx = Cx(sorted[i].TimeX);
                int j = i + 1;
                while (j < sorted.Count && Cx(sorted[j].TimeX) - baseCx < 10.0) j++;
                int groupCount = j - i;
                // For a group of three, the spread is 18 and the start offset is -9, so the
                // markers land at 91, 100 and 109. This is centred on the first marker, not on the
                // group's average.
                double totalSpread = (groupCount - 1) * MinSep;
                double startOff = -totalSpread / 2.0;
                for (int k = 0; k < groupCount; k++)
                    sorted[i + k].CanvasX = baseCx + startOff + k * MinSep;
                i = j;
            }
        }

        [RelayCommand]
        private void AdjustStateDuration(string deltaStr)
        {
            // The command parameter is a signed string parsed with the invariant culture;
            // unparsable text is ignored. The result never drops below 1 s, e.g. 3 + (-5) gives 1.
            if (double.TryParse(deltaStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double delta))
                StateDurationSeconds = Math.Max(1, StateDurationSeconds + delta);
        }

        [RelayCommand]
        private void ResetYAxis()
        {
            // Writes the backing field, raises the change notification by hand and then redraws,
            // so auto-scaling resumes on the next chart build.
            _yAxisAutoScale = true;
            OnPropertyChanged(nameof(YAxisAutoScale));
            RefreshChart();
        }

        /// <summary>
        /// Creates the table set lazily, only when the first save needs somewhere to put a table.
        /// An existing set is returned unchanged.
        /// </summary>
        private StateSimulationTableSet EnsureTableSet()
        {
            if (_tableSet != null) return _tableSet;
            var identity = GetBehaviorTableMetadataIdentity();
            _tableSet = new StateSimulationTableSet
            {
                Metadata = new TableSetMetadata
                {
                    CompressorType = identity.CompressorType,
                    Series = identity.Series,
                    Model = identity.Model,
                    CompressorModel = IsGlobalFallbackEditTarget ? identity.CompressorType : identity.Model,
                    Refrigerant = identity.Refrigerant,
                    LiftMode = identity.LiftMode.ToString(),
                    BehaviorKey = identity.BehaviorKey,
                    TrainingDate = DateTime.UtcNow,
                    TotalSourceFiles = 0,
                    TotalDataPoints = 0,
                },
            };
            BehaviorTableMetadataService.EnsureMetadata(_tableSet, GetSaveBehaviorTablePath(), identity);
            return _tableSet;
        }

        /// <summary>
        /// Does nothing when no table set exists. The step order matters: any pending curve edit is
        /// folded in before serialization, the target directory is created, metadata is refreshed
        /// for this path, and the same JSON is written to disk and handed to the portable copy.
        /// </summary>
        private void SaveTableSet(string path, JsonSerializerOptions opts)
        {
            if (_tableSet == null) return;
            PreservePendingCurve();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            _tableSet.Metadata ??= new TableSetMetadata();
            BehaviorTableMetadataService.EnsureMetadata(_tableSet, path, GetBehaviorTableMetadataIdentity());
            var json = JsonSerializer.Serialize(_tableSet, opts);
            File.WriteAllText(path, json);
            UpdatePortableBehaviorTable(json);
            // The dirty flags are cleared only after the write succeeds. If serialization or file
            // access throws, the calling save command reports the error and the unsaved state
            // stays.
            HasUnsavedChanges = false;
            _hasEditedAnchors = false;
            BehaviorTablePath = FormatConfigPath(path);
            BehaviorTableSavePath = FormatConfigPath(path);
            var activeLevel = GetActiveBehaviorTableLevel();
            // After a save, the file just written becomes the active behavior table, and the
            // status text says whether it is the global fallback or a model table.
            BehaviorTableStatus = IsGlobalFallbackEditTarget
                ? $"Using selected global fallback table ({activeLevel}): {BehaviorTablePath}"
                : $"Using selected model behavior table ({activeLevel}): {BehaviorTablePath}";
            IsBehaviorTableFallback = IsGlobalFallbackEditTarget;
            NotifyBehaviorScopePropertiesChanged();
        }

        private StateSimulationTable EnsureTable(CompressorState state)
        {
            var set = EnsureTableSet();
            var tbl = set.GetTable(state);
            if (tbl != null) return tbl;
            // A new table's lookup mode follows the state: the five time-based states interpolate
            // by time, and all others by demand.
            tbl = new StateSimulationTable
            {
                State = state,
                LookupMode = IsStateTimeBased(state) ? LookupMode.TimeBasedInterpolation : LookupMode.DemandBasedInterpolation,
                Metadata = new StateTableMetadata
                {
                    Description = $"Engineering-approved {BehaviorIdentity.Model} {BehaviorIdentity.Refrigerant} {state} data",
                    TrainingDate = DateTime.UtcNow,
                },
            };
            set.SetTable(state, tbl);
            return tbl;
        }

        /// <summary>
        /// An unparsable state leaves the duration unchanged. The backing field is assigned
        /// directly rather than through the StateDurationSeconds setter, and the notification is
        /// raised here.
        /// </summary>
        private void ResetStateDurationDefault()
        {
            if (!Enum.TryParse<CompressorState>(SelectedState, out var st))
            {
                return;
            }

            if (!IsStateTimeBased(st))
            {
                // Demand-based states always reset to 100, which then serves as the full X span
                // rather than a time in seconds.
                _stateDurationSeconds = 100;
                OnPropertyChanged(nameof(StateDurationSeconds));
                return;
            }

            var tbl = _tableSet?.GetTable(st);
            // A null table or an empty data list gives 0, which falls through to the per-state
            // default. Otherwise the longest recorded time is rounded, e.g. 17.6 s gives 18 s.
            double tableMax = tbl?.DataPoints.Count > 0
                ? tbl.DataPoints.Max(p => p.TimeInState)
                : 0;
            _stateDurationSeconds = tableMax > 0
                ? Math.Round(tableMax)
                : GetDefaultStateDuration(st);
            OnPropertyChanged(nameof(StateDurationSeconds));
        }

        /// <summary>
        /// Fallback durations in seconds for time-based states with no recorded data; any other
        /// state gets 60.
        /// </summary>
        private static double GetDefaultStateDuration(CompressorState state) => state switch
        {
            CompressorState.IDLE => 1,
            CompressorState.STARTING => 20,
            CompressorState.STOPPING => 15,
            CompressorState.FAULT => 10,
            CompressorState.POWER_INTERRUPTING => 10,
            _ => 60,
        };

        private static bool IsStateTimeBased(CompressorState state) =>
            state == CompressorState.IDLE ||
            state == CompressorState.STARTING ||
            state == CompressorState.STOPPING ||
            state == CompressorState.FAULT ||
            state == CompressorState.POWER_INTERRUPTING;
        // ── Grid & label builders ─────────────────────────────────────────────

        private void BuildGridAndLabels()
        {
            // Five divisions give six gridlines on each axis (fractions 0, 0.2 … 1). Lines and
            // labels are appended, so these collections are not cleared here.
            int steps = 5;
            for (int i = 0; i <= steps; i++)
            {
                double frac = (double)i / steps;

                // Y gridlines + labels (left side)
                double yVal = _yMin + frac * (_yMax - _yMin);
                double cy = Cy(yVal);
                GridLines.Add(new ChartGridLine { X1 = PlotLeft, Y1 = cy, X2 = PlotRight, Y2 = cy });
                // Y labels sit at x = 2 and 8 px above their gridline. X labels are shifted 16 px
                // left and drawn 6 px below the plot.
                YAxisLabels.Add(new ChartAxisLabel { Text = FmtVal(yVal), X = 2, Y = cy - 8 });

                // X gridlines + labels (bottom)
                double xVal = _xMin + frac * (_xMax - _xMin);
                double cx = Cx(xVal);
                GridLines.Add(new ChartGridLine { X1 = cx, Y1 = PlotTop, X2 = cx, Y2 = PlotBottom });
                XAxisLabels.Add(new ChartAxisLabel { Text = FmtVal(xVal), X = cx - 16, Y = PlotBottom + 6 });
            }
        }

        private void BuildSyntheticLine(CompressorState state, bool timeBased)
        {
            // Expected characteristic lines for corrected state behavior.
            if (!timeBased || SelectedVariable != "ActualSpeedRPM") return;
            var pts = new PointCollection();
            for (int i = 0; i <= 40; i++)
            {
                // Samples 41 points from 0 to _xMax (not from _xMin) at equal steps.
                double xSec = _xMax * i / 40.0;
                // STARTING ramps linearly to 22000 over 20 s and then holds, e.g. 10 s gives
                // 11000. STOPPING falls from 18000 to 0 over 15 s. Any other state draws a flat
                // line at zero.
                double ySpeed = state switch
                {
                    CompressorState.STARTING => Math.Min(xSec / 20.0, 1.0) * 22000,
                    CompressorState.STOPPING => Math.Max(1.0 - xSec / 15.0, 0.0) * 18000,
                    _ => 0.0,
                };
                pts.Add(new Point(Cx(xSec), Cy(ySpeed)));
            }
            SyntheticLinePoints = pts;
        }

        private void BuildComparisonOverlay(
            IReadOnlyList<StateDataPoint> points,
            bool timeBased,
            string variableName,
            out PointCollection overlayPoints)
        {
            // The out collection is always assigned a fresh instance, even when the overlay is not
            // shown, so callers never receive null.
            overlayPoints = new PointCollection();
            if (!ShouldShowOverlay(variableName)) return;

            foreach (var p in points)
            {
                // Points that lack the overlay variable are skipped rather than plotted as zero.
                // Values go through the same display conversion as the main series so both share
                // the Y scale.
                if (!p.Values.TryGetValue(variableName, out double val)) continue;
                double xVal = timeBased ? p.TimeInState : p.Demand;
                double yVal = ConvertForDisplay(variableName, val);
                overlayPoints.Add(new Point(Cx(xVal), Cy(yVal)));
            }
        }

        /// <summary>
        /// Overlays pair speed with the surge and choke speed limits, and actual with requested
        /// power, in both directions. Any other combination shows no overlay.
        /// </summary>
        private bool ShouldShowOverlay(string variableName)
            => (SelectedVariable == "ActualSpeedRPM" && (variableName == "SurgeSpeed" || variableName == "ChokeSpeed"))
            || ((SelectedVariable == "SurgeSpeed" || SelectedVariable == "ChokeSpeed") && variableName == "ActualSpeedRPM")
            || (SelectedVariable == "ActualPowerKW" && variableName == "RequestedPower")
            || (SelectedVariable == "RequestedPower" && variableName == "ActualPowerKW");

        /// <summary>
        /// The auto Y range is chosen in priority order: engineering anchors and curves across all
        /// states, then the current data, then the metadata default maximum. After that it is
        /// widened for calculated current, limits and the superheat projection.
        /// </summary>
        private void ResolveSharedAutoYAxisRange(
            IReadOnlyList<StateDataPoint> currentPoints,
            out double yMin,
            out double yMax)
        {
            var engineeringValues = CollectEngineeringYAxisEnvelopeValues(GetSharedYAxisVariableNames());
            if (engineeringValues.Count > 0)
            {
                ResolvePaddedYAxisRange(
                    engineeringValues,
                    EngineeringAnchorYAxisPaddingRatio,
                    out yMin,
                    out yMax);
            }
            else
            {
                var sharedValues = CollectSharedYAxisValues(currentPoints);
                if (sharedValues.Count > 0)
                {
                    // The data-driven range always includes zero and gets 10% headroom above the
                    // peak before rounding, e.g. values 5..180 give a minimum of 0 and
                    // NiceRound(198) for the maximum.
                    yMin = Math.Min(0, sharedValues.Min());
                    yMax = NiceRound(sharedValues.Max() * 1.10);
                }
                else
                {
                    yMin = 0;
                    yMax = NiceRound(ConvertForDisplay(
                        SelectedVariable,
                        _chartMetadata.GetDefaultYMax(SelectedVariable, SelectedCompressorType)));
                }
            }

            ExpandYAxisForCalculatedCurrent(ref yMin, ref yMax);
            ExpandAutoYAxisToIncludeLimits(ref yMin, ref yMax);
            ExpandAutoYAxisToIncludeSuperheatTemperatureProjection(
                CollectSharedYAxisProjectionPoints(currentPoints),
                ref yMin,
                ref yMax);

            // The final guard keeps the span positive, so a flat or inverted result cannot give Cy
            // a zero-height range.
            if (yMax <= yMin)
            {
                yMax = yMin + 1;
            }
        }

        private IReadOnlyList<string> GetSharedYAxisVariableNames()
        {
            // The selected variable always comes first. Visible overlay variables are appended
            // once each, compared by exact ordinal name.
            var variables = new List<string> { SelectedVariable };
            foreach (var variable in GetVisibleOverlayVariables())
            {
                if (!variables.Contains(variable, StringComparer.Ordinal))
                {
                    variables.Add(variable);
                }
            }

            return variables;
        }

        private List<double> CollectEngineeringYAxisEnvelopeValues(IReadOnlyList<string> variableNames)
        {
            var values = new List<double>();
            // An empty list here makes the caller fall back to scaling from the current data
            // points.
            if (_tableSet == null || _tableSet.Tables.Count == 0 || variableNames.Count == 0)
            {
                return values;
            }

            // Values are gathered from every state in StateOptions, not only the selected one, so
            // the Y scale stays the same when switching states. Names that do not parse as a
            // state, and states without a table, are skipped.
            foreach (var stateName in StateOptions)
            {
                if (!Enum.TryParse<CompressorState>(stateName, out var state))
                {
                    continue;
                }

                var table = _tableSet.GetTable(state);
                if (table == null)
                {
                    continue;
                }

                foreach (var variableName in variableNames)
                {
                    // Anchors take priority. The sampled curve is used for a variable only when
                    // its anchors yielded no finite value.
                    if (TryAddAnchorEnvelopeValues(values, table, variableName))
                    {
                        continue;
                    }

                    AddSampledCurveEnvelopeValues(values, table, variableName);
                }
            }

            return values;
        }

        private bool TryAddAnchorEnvelopeValues(
            ICollection<double> values,
            StateSimulationTable table,
            string variableName)
        {
            // Only the first anchor set whose variable name matches exactly, by ordinal
            // comparison, is used.
            var anchorSet = table.AnchorSets?.FirstOrDefault(set =>
                string.Equals(set.Variable, variableName, StringComparison.Ordinal));
            if (anchorSet?.Anchors == null || anchorSet.Anchors.Count == 0)
            {
                return false;
            }

            bool added = false;
            foreach (var anchor in anchorSet.Anchors)
            {
                var displayValue = ConvertForDisplay(variableName, anchor.Y);
                // Non-finite values after display conversion are dropped. A set made up only of
                // such anchors returns false, which triggers curve sampling instead.
                if (!IsFinite(displayValue))
                {
                    continue;
                }

                values.Add(displayValue);
                added = true;
            }

            return added;
        }

        private void AddSampledCurveEnvelopeValues(
            ICollection<double> values,
            StateSimulationTable table,
            string variableName)
        {
            if (table.DataPoints.Count == 0)
            {
                return;
            }

            // Interpolates the table at each sample position and adds the finite display-converted
            // values. A table with no data points adds nothing.
            foreach (var position in GetEngineeringCurveSamplePositions(table))
            {
                double t = table.LookupMode == LookupMode.DemandBasedInterpolation ? position : 0.0;
                double dm = table.LookupMode == LookupMode.TimeBasedInterpolation ? position : 0.0;
                var interpolated = table.GetValues(t, dm);
                if (!interpolated.TryGetValue(variableName, out double raw))
                {
                    continue;
                }

                var displayValue = ConvertForDisplay(variableName, raw);
                if (IsFinite(displayValue))
                {
                    values.Add(displayValue);
                }
            }
        }

    }
}
