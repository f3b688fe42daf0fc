/*
 * Builds the behavior-table visualizer's two status-bit views and runs discharge-superheat (DSH)
 * auto-tuning. RefreshGantt rebuilds the per-state Gantt rows and then the combined lane timeline.
 * Both read the shared _tableSet, SelectedCompressorType and the per-state default bit masks, and
 * they use the VT or the standard mask set as that type selects. The timeline's column widths come
 * from StatusBitTimelineCanvasWidth, which only SetStatusBitTimelineCanvasWidth updates, so the
 * timeline reflects a new width once it is built again. AutoTuneDsh collects warning and shutdown
 * limits, hands _tableSet to BehaviorDshAutoTuner, swaps in the tuned table when it changed, and
 * then refreshes the dependent views.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class TrainingDataVisualizerViewModel : ViewModelBase
    {
        /// <summary>
        /// Updates the status-bit timeline canvas width on resize, with an
        /// 858 px floor (6 states end-to-end).
        /// Below the floor the header scrolls horizontally instead.
        /// </summary>
        public void SetStatusBitTimelineCanvasWidth(double width)
        {
            // NaN or infinite widths, which layout can report before measuring, are dropped so the
            // last valid width stays in place.
            if (double.IsNaN(width) || double.IsInfinity(width)) return;
            // The width is clamped up to the floor. For example, 700 becomes 858 while 1200 stays
            // 1200.
            double newWidth = Math.Max(858.0, width);   // 150 px label col + 6 x 118 px cols
            // Changes of 1 px or less leave the property untouched, so sub-pixel resize jitter
            // raises no change notification.
            if (Math.Abs(StatusBitTimelineCanvasWidth - newWidth) > 1.0)
                StatusBitTimelineCanvasWidth = newWidth;
        }

        // ==================== Axis label helpers ====================

        private static string FmtVal(double v)
        {
            // Magnitude picks the format, and Math.Abs keeps negatives on the same path. For
            // example, 12345 gives "12k", -15000 gives "-15k", 250.4 gives "250" and 12.34 gives
            // "12.3". Interpolation formats with the current culture.
            if (Math.Abs(v) >= 10000.0) return $"{v / 1000:F0}k";
            if (Math.Abs(v) >= 100.0) return $"{v:F0}";
            return $"{v:F1}";
        }

        /// <summary>
        /// Returns the correct display label for a plot variable key.
        /// Handles variables whose label depends on unit mode (temperature, pressure)
        /// and variables whose label is fixed regardless of unit mode (speed, power, frequency).
        /// </summary>
        private string GetVariableLabel(string v)
        {
            // The unit mode is passed as IsMetric, so the same key can yield a metric or an
            // imperial label.
            return _chartMetadata.GetVariableLabel(v, IsMetric);
        }

        /// <summary>
        /// Static pass-through so every part of this class reaches localized text with a fallback
        /// through one name.
        /// </summary>
        private static string GetResourceString(string key, string fallback)
            => LocalizationResourceHelper.GetString(key, fallback);

        private static string GetResourceFormat(string key, string fallbackFormat, params object[] args)
            => LocalizationResourceHelper.Format(key, fallbackFormat, args);

        // ==================== D3: Gantt RelayCommand ====================
        [RelayCommand]
        private void RefreshGantt()
        {
            // Each builder rebuilds from _tableSet on its own. Rows come first, then the timeline,
            // which replaces GanttTimeline as a whole.
            BuildGanttRows();
            BuildGanttTimeline();
        }

        /// <summary>
        /// D1: Populate GanttRows from _tableSet — one row per state, in a fixed state order.
        /// Each row gets its status-bit event marks (x-position = time or demand fraction × 660 px) and
        /// optional reference-variable polyline (e.g. ActualSpeedRPM).
        /// </summary>
        private void BuildGanttRows()
        {
            // Clearing first makes repeated refreshes replace the rows rather than append to them.
            GanttRows.Clear();
            var states = new[] {
                CompressorState.IDLE, CompressorState.STARTING, CompressorState.RUNNING,
                CompressorState.STOPPING, CompressorState.FAULT, CompressorState.POWER_INTERRUPTING
            };
            // Shading alternates from false, so IDLE is plain, STARTING shaded, RUNNING plain, and
            // so on down the six states.
            bool alt = false;
            foreach (var state in states)
            {
                GanttRows.Add(BuildGanttRow(state, alt));
                alt = !alt;
            }
        }

        private GanttRow BuildGanttRow(CompressorState state, bool alternate)
        {
            // The strip is 660 px wide and the row 44 px tall. All x positions are scaled into the
            // strip, and the reference trace is scaled to the row height.
            const double stripW = 660.0;
            const double rowH = 44.0;

            // A null _tableSet or a missing table still yields a row, with default duration, no
            // marks and no trace.
            var table = _tableSet?.GetTable(state);
            bool timeBased = IsStateTimeBased(state);

            double duration;
            if (!timeBased)
            {
                duration = 100.0;
            }
            else
            {
                // For time-based states the duration is the largest TimeInState in the table. An
                // empty table, or a non-positive result, falls back to GetDefaultStateDuration.
                duration = (table == null || (table.DataPoints?.Count ?? 0) <= 0)
                    ? GetDefaultStateDuration(state)
                    : table.DataPoints.Max(p => p.TimeInState);
                if (duration <= 0) duration = GetDefaultStateDuration(state);
            }

            // Pixels per unit of x. A 30 s state gives 22 px/s, and a demand-based state gives 660
            // / 100 = 6.6 px per percent.
            double xScale = stripW / duration;

            // Compute default-bits display text using the bit register appropriate for this compressor type
            var rowBitReg = SelectedCompressorType == "VT"
                ? VtControlStatusBits.AllBits
                : CompressorStatusBits.AllBits;
            // The VT type uses its own masks and bit register, and every other type uses the
            // standard ones.
            var defBits = SelectedCompressorType == "VT"
                ? GanttDefaultBitsVt(state)
                : GanttDefaultBits(state);
            // Every set bit among the low 16 is named from the register. For example, the standard
            // IDLE mask 0x8008 sets bits 3 and 15, giving two short names joined by " · ". A bit
            // with no register entry shows as "bit-N".
            var defSb = string.Join(" · ", Enumerable.Range(0, 16)
                .Where(b => (defBits & (1 << b)) != 0)
                .Select(b => rowBitReg.FirstOrDefault(x => x.BitNumber == b)?.ShortName ?? $"bit-{b}"));

            // The axis label follows the x basis, for example "0 → 30 s" for time or "0 → 100 %"
            // for demand.
            var row = new GanttRow
            {
                StateName = state.ToString(),
                State = state,
                DurationSeconds = duration,
                IsDemandBased = !timeBased,
                XAxisLabel = timeBased
                    ? $"0 → {duration:F0} s"
                    : "0 → 100 %",
                DefaultBitsText = defSb,
                IsAlternate = alternate,
            };

            // Status event marks
            if (table?.StatusEvents != null)
            {
                // Each event is placed by time or demand, and CanvasX is clamped to 0..659.
                // Sorting by the raw x value is required by the cluster scan below, which only
                // looks forward.
                var marks = table.StatusEvents
                    .Select(se =>
                    {
                        double time = timeBased ? se.TimeInState : se.Demand;
                        return new GanttEventMark
                        {
                            BitNumber = se.BitNumber,
                            BitName = se.BitName,
                            IsOn = se.IsOn,
                            TimeX = time,
                            CanvasX = Math.Clamp(time * xScale, 0, stripW - 1)
                        };
                    })
                    .OrderBy(m => m.TimeX)
                    .ToList();
                // Stagger coincident events: any run of markers within 8 px of
                // each other is spread out horizontally (centred on the run's
                // first x) so none are hidden behind each other.
                for (int i = 0; i < marks.Count;)
                {
                    // A run is measured against its first marker, not the previous one. Markers at
                    // 100, 103, 106 and 110 make a run of three, because 110 − 100 ≥ 8. That run
                    // is spread at 8 px spacing to 92, 100 and 108, and the next run starts at
                    // 110. A lone marker has offset 0 and does not move.
                    double clusterX = marks[i].CanvasX;
                    int j = i + 1;
                    while (j < marks.Count && marks[j].CanvasX - clusterX < 8.0) j++;
                    int n = j - i;
                    double spacing = 8.0;
                    double offset = -(n - 1) * spacing / 2.0;
                    for (int k = 0; k < n; k++)
                        marks[i + k].CanvasX = clusterX + offset + (k * spacing);
                    i = j;
                }
                // The staggered marks are copied into the row's own collection.
                foreach (var m in marks) row.EventMarks.Add(m);
            }

            // Optional reference-variable trace (e.g. ActualSpeedRPM on all states)
            if (table?.DataPoints?.Count > 1)
            {
                // Only points that carry ActualSpeedRPM are used, ordered along the same x basis
                // as the marks. At least two such points are needed to draw a line.
                var refPts = table.DataPoints
                    .Where(p => p.Values.ContainsKey("ActualSpeedRPM"))
                    .OrderBy(p => timeBased ? p.TimeInState : p.Demand)
                    .ToList();
                if (refPts.Count > 1)
                {
                    // The trace is normalized to its own maximum. A maximum of zero or less skips
                    // the trace, so nothing is divided by zero.
                    double maxRef = refPts.Max(p => p.Values["ActualSpeedRPM"]);
                    if (maxRef > 0)
                    {
                        // The usable height is 44 − 4 − 2 = 38. With py = 44 − ratio × 38 − 2, the
                        // maximum speed sits at y 4 and zero speed at y 42, because WPF y grows
                        // downward.
                        const double plotH = rowH - 4 - 2;
                        var ptArr = new System.Windows.Media.PointCollection();
                        foreach (var p in refPts)
                        {
                            double xPos = timeBased ? p.TimeInState : p.Demand;
                            double px = Math.Clamp(xPos * xScale, 0, stripW - 1);
                            double py = rowH - (p.Values["ActualSpeedRPM"] / maxRef) * plotH - 2;
                            ptArr.Add(new System.Windows.Point(px, py));
                        }
                        row.ReferencePoints = ptArr;
                    }
                }
            }

            return row;
        }

        /// <summary>
        /// Bits set on entry to each state for non-VT compressors. An unlisted state gets 0x0008.
        /// </summary>
        private static ushort GanttDefaultBits(CompressorState state) => state switch
        {
            CompressorState.IDLE => 0x8008,
            CompressorState.STARTING => 0x0088,
            CompressorState.RUNNING => 0x0208,
            CompressorState.STOPPING => 0x0048,
            CompressorState.FAULT => 0x2008,
            CompressorState.POWER_INTERRUPTING => 0x0008,
            _ => 0x0008
        };

        // ==================== D2  Status-Bit Lane Timeline ====================

        /// <summary>
        /// D2  Builds the multi-lane timeline for the selected compressor type.
        /// X of each state segment = cumulative column width after the label
        /// column; events inside a column are placed by time or demand fraction.
        /// Y of each bit-lane row = persistent step position derived from the
        /// state's default bits + events.
        /// </summary>
        private void BuildGanttTimeline()
        {
            // Same fixed state order as the Gantt rows, so both views list states identically.
            var states = new[] { CompressorState.IDLE, CompressorState.STARTING, CompressorState.RUNNING,
                                  CompressorState.STOPPING, CompressorState.FAULT, CompressorState.POWER_INTERRUPTING };

            // Column widths: equal share of the canvas width, never below TlStateW
            double colW = Math.Max(TlStateW, (StatusBitTimelineCanvasWidth - TlLabelW) / states.Length);
            // The space right of the label column is split equally among the six states, and no
            // column is narrower than TlStateW. When that floor applies, the canvas can be wider
            // than StatusBitTimelineCanvasWidth.
            const double labelW = TlLabelW;

            // Each state gets a column start, width, shading flag and name. The first column
            // starts at labelW, each later one colW further right, and shading alternates.
            var stateSpacing = new Dictionary<CompressorState, (double X, double W, bool Alt, string Name)>();
            double xCursor = labelW;
            bool altState = false;
            foreach (var state in states)
            {
                stateSpacing[state] = (xCursor, colW, altState, state.ToString());
                xCursor += colW;
                altState = !altState;
            }

            // Gather all bits that appear in default-bits masks OR events for this compressor type
            var allBits = SelectedCompressorType == "VT"
                ? VtControlStatusBits.AllBits
                : CompressorStatusBits.AllBits;
            // The SortedSet drops duplicates and orders lanes by ascending bit number. A bit gets
            // a lane if any state's default mask sets it or any event names it.
            var laneBitNumbers = new SortedSet<int>();
            bool isVt = SelectedCompressorType == "VT";
            foreach (var state in states)
            {
                ushort defBits = isVt ? GanttDefaultBitsVt(state) : GanttDefaultBits(state);
                for (int b = 0; b < 16; b++)
                    if ((defBits & (1 << b)) != 0)
                        laneBitNumbers.Add(b);

                // Event bit numbers are taken as they are. A number of 16 or more still gets a
                // lane, and its name falls back to "bitN".
                var tbl = _tableSet?.GetTable(state);
                if (tbl?.StatusEvents != null)
                    foreach (var ev in tbl.StatusEvents)
                        laneBitNumbers.Add(ev.BitNumber);
            }

            // --- VT capacity-status lane: extra row height ---
            double capRowH = isVt ? 32.0 : 0.0;
            // Height is the header, plus one pitch per lane, plus 32 px for the VT capacity row
            // when the type is VT, plus a 6 px margin.
            double canvasH = TlHeaderH + laneBitNumbers.Count * TlLanePitch + capRowH + 6;

            var timeline = new GanttTimeline
            {
                CanvasWidth = labelW + states.Length * colW,
                CanvasHeight = canvasH
            };

            // State segments for header + background shading
            foreach (var kv in stateSpacing.OrderBy(kv => kv.Value.X))
            {
                // Segments carry the full canvas height so column shading spans every lane.
                var sp = kv.Value;
                timeline.StateSegments.Add(new StateSegment
                {
                    StateName = sp.Name,
                    X = sp.X,
                    Width = sp.W,
                    IsAlternate = sp.Alt,
                    CanvasHeight = canvasH
                });
            }

            // Build lane rows, mapping each distinct bit number to a row
            int laneIdx = 0;
            foreach (var bit in laneBitNumbers)
            {
                // High sits 3 px below the lane top and low at TlLoOffset, so a set bit is drawn
                // above a cleared one.
                double laneTop = TlHeaderH + laneIdx * TlLanePitch;
                double yHi = laneTop + 3.0;
                double yLo = laneTop + TlLoOffset;

                // The lane colour cycles through BitPalette by bit number modulo its length.
                var bitItem = allBits.FirstOrDefault(b => b.BitNumber == bit);
                var lane = new BitLane
                {
                    BitNumber = bit,
                    BitName = bitItem?.ShortName ?? $"bit{bit}",
                    LaneBrush = new SolidColorBrush(BitPalette[bit % BitPalette.Length]),
                    LaneTop = laneTop
                };

                // Accumulate polyline points for step waveform
                var pts = new System.Windows.Media.PointCollection();
                // A null prevBit marks that no state has been drawn yet, so the first column only
                // places a start point.
                bool? prevBit = null;

                foreach (var state in states)
                {
                    var sp = stateSpacing[state];
                    double xStart = sp.X, colWidth = sp.W;

                    var tbl = _tableSet?.GetTable(state);
                    bool timeBased = IsStateTimeBased(state);

                    double duration;
                    if (!timeBased)
                    {
                        duration = 100.0;
                    }
                    else
                    {
                        // Duration is worked out as in the Gantt row, except that a non-positive
                        // value becomes 1.0 so the event fraction stays finite.
                        duration = (tbl == null || (tbl.DataPoints?.Count ?? 0) <= 0)
                            ? GetDefaultStateDuration(state)
                            : tbl.DataPoints.Max(p => p.TimeInState);
                        if (duration <= 0) duration = 1.0;
                    }

                    // Default-bits sets the bit’s value at state entry
                    bool mask = ((isVt ? GanttDefaultBitsVt(state) : GanttDefaultBits(state)) & (1 << bit)) != 0;

                    // Determine starting condition for this state
                    var events = tbl?.StatusEvents?
                        .Where(e => e.BitNumber == bit)
                        .OrderBy(e => timeBased ? e.TimeInState : e.Demand)
                        .ToList() ?? new List<StatusEventDefinition>();

                    // If the first event for this bit turns it on, the column starts low whatever
                    // the mask says. Otherwise it starts at the mask value. For example, mask set
                    // with a first event IsOn gives false.
                    bool startVal = events.Count > 0 && events[0].IsOn ? false : mask;
                    // If first event turns on, the bit starts low; otherwise mask value

                    // Emit waveform from default value, applying each event as a step
                    if (prevBit == null)
                    {
                        // Place initial point
                        pts.Add(new System.Windows.Point(xStart, startVal ? yHi : yLo));
                    }
                    else if (prevBit != startVal)
                    {
                        // Transition from previous state end
                        pts.Add(new System.Windows.Point(
                            xStart, prevBit.Value ? yHi : yLo));
                        // A changed value at a column boundary becomes a vertical edge: two points
                        // at the same x, old level then new.
                        pts.Add(new System.Windows.Point(
                            xStart, startVal ? yHi : yLo));
                    }
                    // prevBit now holds the column's start value, and the events below step from
                    // it.
                    prevBit = startVal;

                    // Apply events
                    foreach (var ev in events)
                    {
                        // The event's fraction of the column sets its x, and the result is clamped
                        // inside the column. For example, an event at 5 s in a 20 s state with a
                        // 118 px column gives 0.25 and lands at xStart + 29.5. A demand of 50
                        // lands at the column midpoint.
                        double frac = timeBased ? (ev.TimeInState / duration) : (ev.Demand / 100.0);
                        double evX = Math.Clamp(xStart + frac * colWidth, xStart, xStart + colWidth);
                        // Events that don't change the level add no points, so repeated on or off
                        // events collapse.
                        if (ev.IsOn != prevBit.Value)
                        {
                            pts.Add(new System.Windows.Point(evX,
                                prevBit.Value ? yHi : yLo)); // hold at old value
                            pts.Add(new System.Windows.Point(evX,
                                ev.IsOn ? yHi : yLo));       // drop to new value
                            prevBit = ev.IsOn;
                        }
                    }
                }

                // Extend final value to right edge of canvas
                pts.Add(new System.Windows.Point(timeline.CanvasWidth, prevBit.Value ? yHi : yLo));

                // Before this, one last point carries the final level to the canvas right edge.
                // prevBit is non-null there because every state pass assigns it.
                lane.StepPoints = pts;
                timeline.BitLanes.Add(lane);
                laneIdx++;
            }

            // VT capacity-status lane: per-state status-value markers
            if (isVt)
            {
                // The capacity lane sits 4 px below the last bit lane, inside the 32 px added to
                // the canvas height.
                var capLaneTop = TlHeaderH + laneBitNumbers.Count * TlLanePitch + 4;
                var capLane = new VtCapacityLane { LaneTop = capLaneTop };

                foreach (var state in states)
                {
                    var sp = stateSpacing[state];
                    double xStart = sp.X, colWidth = sp.W;
                    var tbl = _tableSet?.GetTable(state);
                    bool timeBased = IsStateTimeBased(state);

                    // State-entry default (located at the left edge of column)
                    int defVal = GetVtCapacityStatusDefault(state);
                    // Capacity events are ordered along the state's x basis. A missing table or
                    // event list gives an empty list.
                    var events = tbl?.VtCapacityStatusEvents?
                        .OrderBy(e => timeBased ? e.TimeInState : e.Demand).ToList()
                        ?? new List<VtCapacityStatusEvent>();

                    // A null table or no data points fall back to the default duration, and a
                    // non-positive duration becomes 1.0.
                    double duration;
                    if (!timeBased) duration = 100.0;
                    else duration = tbl?.DataPoints == null || tbl.DataPoints.Count == 0
                        ? GetDefaultStateDuration(state) : tbl.DataPoints.Max(p => p.TimeInState);
                    if (duration <= 0) duration = 1.0;

                    // Each column opens with its default value, drawn 4 px in and labelled with
                    // the state name. Event annotations sit 2 px right of their x and carry
                    // IsEvent but no state text.
                    capLane.Annotations.Add(new VtCapacityAnnotation
                    {
                        X = xStart + 4,
                        LaneTop = capLaneTop,
                        Value = defVal,
                        StateText = state.ToString()
                    });

                    foreach (var ev in events)
                    {
                        double frac = timeBased ? ev.TimeInState / duration : ev.Demand / 100.0;
                        double evX = Math.Clamp(xStart + frac * colWidth, xStart, xStart + colWidth);
                        capLane.Annotations.Add(new VtCapacityAnnotation
                        {
                            X = evX + 2,
                            LaneTop = capLaneTop,
                            Value = ev.StatusValue,
                            IsEvent = true
                        });
                    }
                }

                // The capacity lane is attached only for VT, so for other types the timeline keeps
                // whatever default VtCapacityLane has.
                timeline.VtCapacityLane = capLane;
            }

            // The finished timeline is published in one assignment, so bindings see a single
            // replacement rather than partial updates.
            GanttTimeline = timeline;
        }

        /// <summary>
        /// VT-specific entry masks. An unlisted state sets no bits.
        /// </summary>
        private static ushort GanttDefaultBitsVt(CompressorState state) => state switch
        {
            CompressorState.IDLE => 0x0004,
            CompressorState.STARTING => 0x0002,
            CompressorState.RUNNING => 0x0084,
            CompressorState.STOPPING => 0x0004,
            CompressorState.FAULT => 0x0400,
            CompressorState.POWER_INTERRUPTING => 0x0001,
            _ => 0
        };

        /// <summary>
        /// VT capacity-status value shown at each state's entry. Read through
        /// VtCapacityStatusLabel, 3 is "Speed Ctrl" and 20 is "Shutdown".
        /// </summary>
        private static int GetVtCapacityStatusDefault(CompressorState state) => state switch
        {
            CompressorState.IDLE => 0,
            CompressorState.STARTING => 1,
            CompressorState.RUNNING => 3,
            CompressorState.STOPPING => 20,
            CompressorState.FAULT => 0,
            CompressorState.POWER_INTERRUPTING => 0,
            _ => 0
        };

        /// <summary>
        /// Ranges share labels, so 4–7 are "IFV Unload" and 8–11 are "IFV Load". Any unlisted
        /// value, such as 25, shows as "Val 25".
        /// </summary>
        private static string VtCapacityStatusLabel(int v) => v switch
        {
            0 => "Idle", 1 => "Startup", 2 => "PR Override", 3 => "Speed Ctrl",
            4 or 5 or 6 or 7 => "IFV Unload", 8 or 9 or 10 or 11 => "IFV Load", 12 => "IFV Trans",
            13 => "Surge Esc", 14 => "VTT Warn", 15 => "IGV Init", 16 => "IGV Full",
            17 => "IGV Full Esc", 18 => "IGV Part", 19 => "IGV Part Esc", 20 => "Shutdown",
            _ => $"Val {v}"
        };
        /// <summary>
        /// The attribute generates an AutoTuneDshCommand that the view can bind to.
        /// </summary>
        [RelayCommand]
        private void AutoTuneDsh()
        {
            // Without access the method returns before any state changes, so DshTuningFailed and
            // the summary keep their previous values.
            if (!RequireEngineeringTuningAccess("Auto-tune discharge superheat")) return;
            // The failure flag is reset first. Any exception below sets it again and puts its
            // message into both the summary and the status bar.
            DshTuningFailed = false;
            try
            {
                if (IsGlobalFallbackEditTarget || IsBehaviorTableFallback)
                    throw new InvalidOperationException(GetResourceString("DshTune_ExactModel", "Select an exact compressor model and refrigerant table before DSH auto-tuning."));
                // The margin is parsed in the current culture first, then in the invariant
                // culture, so text using either "." or "," as the decimal separator can be read.
                if (!double.TryParse(DshTuningMarginText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double margin) &&
                    !double.TryParse(DshTuningMarginText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out margin))
                    throw new InvalidOperationException(GetResourceString("DshTune_InvalidMargin", "Enter a margin from 0.1 to 30 K."));
                if (_tableSet == null) throw new InvalidOperationException(GetResourceString("DshTune_NoTable", "Load a behavior table first."));

                PreservePendingCurve();
                // Falling DischargeSuperheat limits are the warning floors. For VT, the fault
                // manager's low-DSH warning value is added when it is available.
                var warningLimits = DshTuningLimits("DischargeSuperheat", ThresholdDirection.Falling).ToList();
                if (SelectedCompressorType == "VT")
                {
                    var vt3 = GetFaultManagerLimit?.Invoke("VT", "VTWarning3_LowDischargeSuperHeat", true);
                    if (vt3.HasValue) warningLimits.Add(vt3.Value);
                }
                // Rising discharge-temperature limits come back in °F and are converted to °C for
                // the tuner. For example, 230 °F becomes 110 °C.
                var shutdownLimits = DshTuningLimits("DischargeTemperature", ThresholdDirection.Rising)
                    .Select(v => (v - 32.0) / 1.8).ToList();
                if (warningLimits.Count == 0 || shutdownLimits.Count == 0)
                    throw new InvalidOperationException(GetResourceString("DshTune_NoLimits", "DSH and discharge-temperature limits are required for this compressor."));

                // The highest warning floor and the lowest shutdown ceiling are the tightest
                // bounds, and they are passed with the parsed margin.
                var result = BehaviorDshAutoTuner.Tune(_tableSet, SelectedRefrigerant.ToString(),
                    warningLimits.Max(), margin, shutdownLimits.Min());
                if (result.Changed)
                {
                    // A changed table replaces _tableSet and clears the anchor-edit flags so the
                    // refresh redraws from the tuned table. The view switches to
                    // DischargeTemperature, and to RUNNING unless STARTING or RUNNING is already
                    // selected.
                    _tableSet = result.Table;
                    _hasEditedAnchors = false;
                    _preserveAnchorsOnRefresh = false;
                    HasUnsavedChanges = true;
                    SelectedVariable = "DischargeTemperature";
                    if (SelectedState != CompressorState.STARTING.ToString() &&
                        SelectedState != CompressorState.RUNNING.ToString())
                        SelectedState = CompressorState.RUNNING.ToString();
                    RefreshChart();
                    RefreshVariableStatuses();
                    RefreshAllStateStatuses();
                    BuildFullVariableView();
                }

                // Kelvin differences are shown as Rankine in imperial mode. For example, a 5 K
                // target reads 9.00 °R, and the temperature lift is labelled °F.
                var factor = IsMetric ? 1.0 : 1.8;
                var unit = IsMetric ? "K" : "°R";
                var tempUnit = IsMetric ? "°C" : "°F";
                // One entry per tuned state, showing its minimum DSH before and after tuning in
                // the display unit.
                var lines = result.States.Select(s => $"{s.State}: {s.MinimumBeforeK * factor:F2} → {s.MinimumAfterK * factor:F2} {unit}");
                // The summary has four parts: lift and target, the per-state list, a coupling
                // note, and a review hint or a no-change note chosen by result.Changed.
                DshTuningSummary = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    GetResourceString("DshTune_Result", "Temperature adjustment: +{0:F2} {1}. Target DSH: {2:F2} {3}."),
                    result.LiftK * factor, tempUnit, result.TargetK * factor, unit)
                    + "\n" + string.Join("   |   ", lines)
                    + "\n" + GetResourceString("DshTune_Response", "Pressure and temperature response are coupled through DSH in these two states.")
                    + "\n" + GetResourceString(result.Changed ? "DshTune_Review" : "DshTune_NoChange",
                        result.Changed ? "Review the curves, then Save Changes and Save project. Other warnings remain separate." : "Both curves already meet the DSH target; no changes needed.");
                StatusMessage = DshTuningSummary;
            }
            catch (Exception ex)
            {
                DshTuningFailed = true;
                DshTuningSummary = ex.Message;
                StatusMessage = ex.Message;
            }
        }

        /// <summary>
        /// Lazy iterator, fully read by the callers' ToList or Select. For each limit in the
        /// requested direction it yields the resolved registry value. It then yields the
        /// fault-manager value, converted from °C to °F when FaultManagerUsesCelsius is set; for
        /// example, 110 °C gives 230 °F.
        /// </summary>
        private IEnumerable<double> DshTuningLimits(string variable, ThresholdDirection direction)
        {
            var limits = LimitLineRegistry.GetLimits(variable, SelectedCompressorType);
            for (int i = 0; i < limits.Count; i++)
            {
                var def = limits[i];
                // The index i passed to ResolveLimitValue is the position in the full registry
                // list, counting skipped entries.
                if (def.Direction != direction) continue;
                yield return ResolveLimitValue(variable, SelectedCompressorType!, def, i);
                if (def.AlertId != null)
                {
                    var fmLimit = GetFaultManagerLimit?.Invoke(SelectedCompressorType!, def.AlertId, def.IsAlarmLimit);
                    if (fmLimit.HasValue)
                        yield return def.FaultManagerUsesCelsius ? fmLimit.Value * 1.8 + 32.0 : fmLimit.Value;
                }
            }
        }

        // ==================== Amps display mode ====================
        // True only when the user has clicked on the Amps line in a chart
        public bool IsCurrentComparisonVisible => SelectedVariable == "Amps";

        /// <summary>
        /// Each read builds a new clip rectangle from the current plot bounds.
        /// </summary>
        public System.Windows.Media.Geometry ElectricalPlotClip => new RectangleGeometry(
            new System.Windows.Rect(PlotLeft, PlotTop, PlotW, PlotH));

        /// <summary>
        /// Electrical-view keys share the "BehaviorElectrical_" prefix, so callers pass only the
        /// suffix and the fallback text.
        /// </summary>
        private string ElectricalText(string key, string fallback) => GetResourceString("BehaviorElectrical_" + key, fallback);
    }
}
