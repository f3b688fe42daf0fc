/*
 * Keeps a compressor's Modbus register cache in step with its runtime point values, eases points
 * back to their last automatic values after an override ends, and builds the value and register
 * snapshots that other components read. On the outbound side, register reads first copy properties
 * and limits into the cache (UpdateRegistersFromProperties, then PublishLimitRegisters) and then
 * take a mode-specific snapshot. On the inbound side, UpdatePropertiesFromRegisters hands incoming
 * registers to the orchestration, limit and external Modbus services and applies what they return.
 * Limit changes go through the limit runtime service, which writes both the fault manager and the
 * register cache, and each one is followed by a refresh of the limit items. Most register paths
 * branch on IsTtMode, which selects different offsets, read methods and dirty-tracking behaviour.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// Wrapper view model for individual compressor instances with property change notifications and commands
    /// </summary>
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
    {
        /// <summary>
        /// Auto-updating DischargeSatTemperature and DischargeSuperheat from
        /// updated Discharge pressure and temperature values.
        /// </summary>
        private void RefreshCachedAutoDischargeDerivedValues()
        {
            // Both discharge inputs must already be cached; if either is missing, nothing is
            // derived and the earlier derived values stay as they were.
            if (!_lastAutoPointValues.TryGetValue("DischargePressure", out var discharge) ||
                !_lastAutoPointValues.TryGetValue("DischargeTemperature", out var dischargeTemp))
            {
                return;
            }

            // The pressure is converted with PSI_TO_KPAG before the saturation lookup. Superheat
            // is the measured temperature minus that saturation temperature, so a discharge
            // temperature of 120 with a saturation temperature of 95 gives a superheat of 25.
            var dischargeSatTemp = CalculateSaturatedTemperature(discharge * PSI_TO_KPAG);
            var dischargeSuperheat = dischargeTemp - dischargeSatTemp;

            // The derived values are written into the auto cache as well as the runtime points, so
            // that GetSimulationValueSnapshot and the auto-return animation can use them as
            // targets.
            _lastAutoPointValues["DischargeSatTemperature"] = dischargeSatTemp;
            _lastAutoPointValues["DischargeSuperheat"] = dischargeSuperheat;

            UpdateRuntimePointFromProperty("DischargeSatTemperature", dischargeSatTemp, RuntimePointSource.DerivedValueCalculation, "DischargeSatTemperature_AutoCache");
            UpdateRuntimePointFromProperty("DischargeSuperheat", dischargeSuperheat, RuntimePointSource.DerivedValueCalculation, "DischargeSuperheat_AutoCache");
        }

        /// <summary>
        /// Removing the timer from the dictionary before stopping it means a later call for the
        /// same runtimeId finds nothing and does nothing. The animation tick also relies on this to
        /// end itself.
        /// </summary>
        private void CancelAutoReturnTransition(string runtimeId)
        {
            if (_autoReturnTimers.Remove(runtimeId, out var timer))
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// Returns the easing limits for one point. The snap threshold is never below the caller's
        /// threshold and, for most points, never below a fixed floor, so small differences finish
        /// with a direct set instead of a long tail. Unlisted IDs fall back to a 0–100 range that
        /// uses the caller's threshold as given.
        /// </summary>
        private AutoReturnTransitionProfile GetAutoReturnTransitionProfile(
            string runtimeId,
            double fallbackThreshold)
        {
            return runtimeId switch
            {
                "IgvPosition" or "IfvPosition" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 100.0,
                    FullRangeSeconds: 4.5,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.0,
                    SnapThreshold: Math.Max(fallbackThreshold, 0.1),
                    MinimumDistanceToAnimate: 0.2),
                "SuctionPressure" or "DischargePressure" or "SparePressure" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 1000.0,
                    FullRangeSeconds: 6.0,
                    MinimumStep: 0.9,
                    MinimumDurationSeconds: 4.0,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: 0.1),
                "SuctionTemperature" => new AutoReturnTransitionProfile(
                    MinimumValue: -40.0,
                    MaximumValue: 100.0,
                    FullRangeSeconds: 5.0,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.5,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: 0.1),
                "CavityTemperature" or "DischargeTemperature" or "InverterTemperature" => new AutoReturnTransitionProfile(
                    MinimumValue: -40.0,
                    MaximumValue: 150.0,
                    FullRangeSeconds: 5.0,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.5,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: 0.1),
                "ActualPower" or "RequestedPower" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 500.0,
                    FullRangeSeconds: 5.5,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.5,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: 0.1),
                "MainsVoltage" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 600.0,
                    FullRangeSeconds: 4.5,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.0,
                    SnapThreshold: Math.Max(fallbackThreshold, 0.1),
                    MinimumDistanceToAnimate: 0.2),
                "SuctionSuperheat" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 50.0,
                    FullRangeSeconds: 5.0,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.0,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: EnabledCardPercentThreshold),
                "DischargeSuperheat" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 100.0,
                    FullRangeSeconds: 5.0,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.0,
                    SnapThreshold: Math.Max(fallbackThreshold, EnabledCardPercentThreshold),
                    MinimumDistanceToAnimate: EnabledCardPercentThreshold),
                "CoolingSolenoids" => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 8.0,
                    FullRangeSeconds: 2.5,
                    MinimumStep: 0.35,
                    MinimumDurationSeconds: 1.5,
                    SnapThreshold: Math.Max(fallbackThreshold, 0.25),
                    MinimumDistanceToAnimate: 1.0),
                _ => new AutoReturnTransitionProfile(
                    MinimumValue: 0.0,
                    MaximumValue: 100.0,
                    FullRangeSeconds: 5.0,
                    MinimumStep: 0.8,
                    MinimumDurationSeconds: 3.0,
                    SnapThreshold: fallbackThreshold,
                    MinimumDistanceToAnimate: Math.Max(fallbackThreshold * 0.5, EnabledCardPercentThreshold)),
            };
        }

        /// <summary>
        /// Scales FullRangeSeconds by how far the point has to travel relative to its whole range.
        /// The range has a floor of ten times the snap threshold, and of at least 1, which keeps
        /// the division from running on a zero-width range. For IgvPosition with a distance of 45,
        /// the ratio is 0.45 and the raw time is 2.025 s, which the clamp raises to the 3.0 s
        /// minimum. Math.Clamp throws if MaximumDurationSeconds is below MinimumDurationSeconds.
        /// </summary>
        private static double CalculateAutoReturnDurationSeconds(AutoReturnTransitionProfile profile, double distance)
        {
            if (distance <= 0)
            {
                return 0.0;
            }

            var totalRange = Math.Max(profile.MaximumValue - profile.MinimumValue, Math.Max(profile.SnapThreshold * 10.0, 1.0));
            var travelRatio = Math.Clamp(distance / totalRange, 0.0, 1.0);
            return Math.Clamp(travelRatio * profile.FullRangeSeconds, profile.MinimumDurationSeconds, profile.MaximumDurationSeconds);
        }

        /// <summary>
        /// Moves a point from its current value back to its cached automatic value with a 50 ms
        /// dispatcher timer. The getter and setter are called on every tick, so the point's own
        /// property logic runs for each step. Nothing happens while _releasingInjection is set, or
        /// when there is no cached automatic value to return to.
        /// </summary>
        private void AnimateRestoreAutoPointValue(string runtimeId, Func<double> getter, Action<double> setter, double threshold = 0.1)
        {
            if (_releasingInjection)
            {
                return;
            }

            // Any running transition for this point is cancelled first, so only one timer per
            // runtimeId is ever stored.
            CancelAutoReturnTransition(runtimeId);
            var profile = GetAutoReturnTransitionProfile(runtimeId, threshold);
            var effectiveThreshold = Math.Max(threshold, profile.SnapThreshold);
            if (!_lastAutoPointValues.TryGetValue(runtimeId, out var initialTarget))
            {
                return;
            }

            var initialCurrent = getter();
            // A gap within the threshold is closed at once rather than animated.
            if (Math.Abs(initialTarget - initialCurrent) <= effectiveThreshold)
            {
                setter(initialTarget);
                return;
            }

            // When there is no WPF application dispatcher to run a timer on, the value is set
            // directly.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                setter(initialTarget);
                return;
            }

            var lastTickUtc = DateTime.UtcNow;
            var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };

            // The timer is stored before its handler can run, so CancelAutoReturnTransition inside
            // the handler is able to find it and stop it.
            _autoReturnTimers[runtimeId] = timer;
            timer.Tick += (_, _) =>
            {
                // A manual override that starts during the animation takes over, and the
                // transition ends without changing the value.
                if (IsManualOverrideActiveForProperty(runtimeId))
                {
                    CancelAutoReturnTransition(runtimeId);
                    return;
                }

                // The target is read again on each tick, so a newer automatic value that arrives
                // mid-animation redirects the motion. The starting target is only used if the
                // cache entry has disappeared.
                if (!_lastAutoPointValues.TryGetValue(runtimeId, out var target))
                {
                    target = initialTarget;
                }

                var currentValue = getter();
                var delta = target - currentValue;
                var distance = Math.Abs(delta);
                if (distance <= effectiveThreshold)
                {
                    CancelAutoReturnTransition(runtimeId);
                    setter(target);
                    return;
                }

                var now = DateTime.UtcNow;
                // Elapsed time has a floor of one interval, 0.05 s, so a tick that arrives early
                // still makes progress.
                var elapsedSeconds = Math.Max((now - lastTickUtc).TotalSeconds, timer.Interval.TotalSeconds);
                lastTickUtc = now;

                // The duration is recomputed from the remaining distance on every tick, which
                // makes the step shrink as the point nears its target.
                var durationSeconds = CalculateAutoReturnDurationSeconds(profile, distance);
                if (durationSeconds <= 0.0)
                {
                    CancelAutoReturnTransition(runtimeId);
                    setter(target);
                    return;
                }

                // With 45 units to go, 0.05 s elapsed and a 3.0 s duration, the proportional step
                // is 0.75, and MinimumStep raises it to 0.8. Math.Min keeps the final step from
                // overshooting the target.
                var distancePerStep = Math.Max(profile.MinimumStep, (distance * elapsedSeconds) / durationSeconds);
                var nextValue = currentValue + Math.Sign(delta) * Math.Min(distance, distancePerStep);
                setter(nextValue);
            };

            timer.Start();
        }
        /// <summary>
        /// Works on absolute pressures by adding ATMOSPHERIC_PSI to both gauge readings. If the
        /// absolute suction pressure is zero or negative, the result is 0 rather than a division by
        /// zero or a negative ratio.
        /// </summary>
        private double CalculatePressureRatioRuntimePoint()
        {
            var suctionPressureAbsolute = SuctionPressure + ATMOSPHERIC_PSI;
            return suctionPressureAbsolute <= 0.0
                ? 0.0
                : (DischargePressure + ATMOSPHERIC_PSI) / suctionPressureAbsolute;
        }

        /// <summary>
        /// Writes a point value into its catalog-bound register and tags the write as simulation
        /// output, with the runtimeId recorded as the writer.
        /// </summary>
        private bool TryWriteCatalogPointRegister(string runtimeId, double pointValue) =>
            _pointRegisterSynchronizationService.TryWritePointToRegister(
                ActivePointCatalog,
                _registerBindingRegistry,
                _registerValues,
                runtimeId,
                pointValue,
                IsTtMode,
                RuntimePointSource.ActiveSimulationModeOutput,
                runtimeId);


        /// <summary>
        /// Every cache write made through here carries a source and a writer for tracing, and the
        /// writer defaults to the class name. Writes to the behaviour-identity offsets also
        /// recompute the behaviour identity.
        /// </summary>
        private void SetRegisterCacheValue(
            int registerOffset,
            ushort rawValue,
            RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput,
            string? lastWriter = null)
        {
            _registerValues.SetValue(registerOffset, rawValue, IsTtMode, source, lastWriter ?? nameof(CompressorInstanceViewModel));
            if (IsBehaviorIdentityRegister(registerOffset))
            {
                RefreshBehaviorIdentity();
            }
        }

        private static bool IsBehaviorIdentityRegister(int registerOffset) => registerOffset switch
        {
            329 or 412 or 530 or 1978 => true,
            _ => false
        };

        /// <summary>
        /// TT mode reads through the structured-aware accessor and VT mode reads the plain value.
        /// Both return a default when the offset has not been set.
        /// </summary>
        private ushort GetRegisterCacheValueOrDefault(int registerOffset)
        {
            return IsTtMode
                ? _registerValues.GetStructuredAwareValueOrDefault(registerOffset)
                : _registerValues.GetValueOrDefault(registerOffset);
        }

        /// <summary>
        /// The snapshot is a new dictionary, so callers may remove entries from it without changing
        /// the cache.
        /// </summary>
        private Dictionary<int, ushort> GetRegisterCacheSnapshot() =>
            _registerValues.CreateSnapshot(IsTtMode);

        /// <summary>
        /// Properties are copied into registers before the limit registers are published, so the
        /// limit values are written last.
        /// </summary>
        private void PrepareOutgoingRegisterState()
        {
            UpdateRegistersFromProperties();
            PublishLimitRegisters();
        }

        /// <summary>
        /// Removes the demand input from an outbound snapshot: offset 27 in TT mode and
        /// VT_REG_DEMAND in VT mode. These are the same first addresses that
        /// GetModbusInputRegisterAddresses reports for each mode.
        /// </summary>
        private void RemoveDemandRegisterFromOutgoingSnapshot(Dictionary<int, ushort> registers)
        {
            if (IsTtMode)
            {
                registers.Remove(27);
                return;
            }

            registers.Remove(VT_REG_DEMAND);
        }

        /// <summary>
        /// The order of steps matters here: refresh the cache, copy it, remove the demand input,
        /// and then log any pending clear-fault write against the copy that will actually go out.
        /// </summary>
        private Dictionary<int, ushort> CreateOutgoingRegisterSnapshot()
        {
            PrepareOutgoingRegisterState();

            var registers = GetRegisterCacheSnapshot();
            RemoveDemandRegisterFromOutgoingSnapshot(registers);

            _externalModbusRuntimeService.LogPendingClearFaultRegisterWrite(
                registers,
                IsTtMode ? TT_REG_CLEAR_FAULTS : VT_REG_CLEAR_FAULTS,
                CompressorNumber);

            return registers;
        }

        /// <summary>
        /// In TT mode this returns only the registers changed since the last call, then clears
        /// dirty tracking, so a second call with no changes in between returns an empty set. The VT
        /// branch returns a full outgoing snapshot and leaves dirty tracking as it is.
        /// </summary>
        public Dictionary<int, ushort> GetDirtyRegisterValues()
        {
            PrepareOutgoingRegisterState();

            // TT mode omits the run permissive register (27) from the outbound dirty snapshot;
            // VT mode publishes the full outgoing snapshot.
            if (!IsTtMode)
            {
                return CreateOutgoingRegisterSnapshot();
            }

            var registers = _registerValues.GetDirtyValues(offset => offset != 27);
            registers.Remove(27);
            _registerValues.ClearDirtyTracking();
            return registers;
        }

        /// <summary>
        /// Only TT mode reports write ranges. VT returns an empty list and does not clear dirty
        /// tracking, while TT clears it after collecting the ranges, so ranges and dirty values
        /// drawn from the same state compete for the same changes.
        /// </summary>
        public IReadOnlyList<RegisterWriteRange> GetDirtyRegisterWriteRanges()
        {
            PrepareOutgoingRegisterState();

            if (!IsTtMode)
            {
                return Array.Empty<RegisterWriteRange>();
            }

            var ranges = _registerValues.GetDirtyWriteRanges(offset => offset != 27);
            _registerValues.ClearDirtyTracking();
            return ranges;
        }

        public void ClearDirtyRegisterTracking() => _registerValues.ClearDirtyTracking();

        /// <summary>
        /// Makes a new ordinal-keyed copy of the simulation snapshot behind a read-only wrapper, so
        /// callers see a fixed view.
        /// </summary>
        public IReadOnlyDictionary<string, object> GetSystemPointValueSnapshot() =>
            new ReadOnlyDictionary<string, object>(
                GetSimulationValueSnapshot().ToDictionary(
                    entry => entry.Key,
                    entry => entry.Value,
                    StringComparer.Ordinal));

        public CompressorPointCatalog SystemPointCatalog => ActivePointCatalog;

        /// <summary>
        /// Delegates to the runtime point store's observation snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, RuntimePointObservation> GetSystemPointObservationSnapshot() =>
            _runtimePointValues.CreateObservationSnapshot();

        /// <summary>
        /// Starts from the runtime point values and, for each point that is currently easing back,
        /// reports the cached automatic value instead of the value partway through the animation.
        /// Example: if SuctionPressure is animating from 80 toward an auto value of 45, the
        /// snapshot shows 45, along with the cached suction saturation temperature and superheat.
        /// </summary>
        private Dictionary<string, object> GetSimulationValueSnapshot()
        {
            var snapshot = _runtimePointValues.CreateSnapshot(includeChartAliases: true);

            foreach (var runtimeId in _autoReturnTimers.Keys)
            {
                if (_lastAutoPointValues.TryGetValue(runtimeId, out var autoValue))
                {
                    snapshot[runtimeId] = autoValue;
                }

                // A moving pressure or temperature also makes its saturation temperature and
                // superheat transitional, so those entries are replaced from the auto cache too,
                // wherever they exist there.
                switch (runtimeId)
                {
                    case "SuctionPressure" or "SuctionTemperature":
                        if (_lastAutoPointValues.TryGetValue("SuctionSatTemperature", out var suctionSatTemp))
                        {
                            snapshot["SuctionSatTemperature"] = suctionSatTemp;
                        }

                        if (_lastAutoPointValues.TryGetValue("SuctionSuperheat", out var suctionSuperheat))
                        {
                            snapshot["SuctionSuperheat"] = suctionSuperheat;
                        }
                        break;
                    case "DischargePressure" or "DischargeTemperature":
                        if (_lastAutoPointValues.TryGetValue("DischargeSatTemperature", out var dischargeSatTemp))
                        {
                            snapshot["DischargeSatTemperature"] = dischargeSatTemp;
                        }

                        if (_lastAutoPointValues.TryGetValue("DischargeSuperheat", out var dischargeSuperheat))
                        {
                            snapshot["DischargeSuperheat"] = dischargeSuperheat;
                        }
                        break;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Returns null when the point has no catalog definition, no threshold list, or no
        /// threshold of the requested kind. Otherwise it starts from the catalog default in
        /// imperial units.
        /// </summary>
        public double? GetPointThresholdDisplayValue(string runtimeId, CompressorPointThresholdKind kind)
        {
            if (!ActivePointCatalog.TryGetDefinition(runtimeId, out var definition) ||
                definition.Thresholds is null)
            {
                return null;
            }

            var threshold = definition.Thresholds.FirstOrDefault(item => item.Kind == kind);
            if (threshold is null)
            {
                return null;
            }

            var imperialValue = threshold.DefaultImperialValue;
            // A threshold tied to an alert uses the live limit from the fault manager: the alarm
            // limit for Alarm and the fault limit for any other kind. A fault manager that works
            // in Celsius has its value converted to Fahrenheit, so 100 becomes 212.
            if (!string.IsNullOrWhiteSpace(threshold.AlertId))
            {
                var limit = kind == CompressorPointThresholdKind.Alarm
                    ? GetAlarmLimit(threshold.AlertId)
                    : GetFaultLimit(threshold.AlertId);
                if (limit.HasValue)
                {
                    imperialValue = threshold.FaultManagerUsesCelsius
                        ? (limit.Value * 1.8) + 32.0
                        : limit.Value;
                }
            }

            // The chart variable name picks the conversion when it exists, and the runtime ID is
            // used otherwise.
            return ConvertThresholdImperialToDisplayValue(definition.ChartVariableName ?? runtimeId, imperialValue);
        }

        /// <summary>
        /// In metric mode, temperatures go from Fahrenheit to Celsius (212 becomes 100) and
        /// pressures are multiplied by PSI_TO_KPAG. Superheat is returned unchanged in metric mode
        /// and multiplied by 1.8 in imperial mode, so 10 becomes 18. Names that are not listed pass
        /// through unchanged.
        /// </summary>
        private double ConvertThresholdImperialToDisplayValue(string chartVariableName, double imperialValue)
        {
            return chartVariableName switch
            {
                "DischargeTemperature" or "SuctionTemperature" or "BearingTemperature" or "InverterTemperature" or "CavityTemperature" or "MotorTemperature"
                    => IsMetricUnit ? (imperialValue - 32.0) * 5.0 / 9.0 : imperialValue,
                "DischargePressure" or "SuctionPressure" or "SparePressure"
                    => IsMetricUnit ? imperialValue * PSI_TO_KPAG : imperialValue,
                "DischargeSuperheat" or "SuctionSuperheat"
                    => IsMetricUnit ? imperialValue : imperialValue * 1.8,
                _ => imperialValue,
            };
        }

        /// <summary>
        /// The TT unit toggle is seeded through SetRegisterCacheValue with a default-seed tag,
        /// while the VT one is written straight through the indexer. The orchestration service then
        /// applies model and refrigerant defaults through the same tagged setter, so
        /// identity-register writes still trigger a refresh.
        /// </summary>
        private void InitializeDefaultRegisters()
        {
            SetRegisterCacheValue(
                TT_REG_UNIT_TOGGLE,
                1,
                RuntimePointSource.DefaultIdleSeed,
                nameof(InitializeDefaultRegisters));
            _registerValues[VT_REG_UNIT_TOGGLE] = 1;
            _runtimeOrchestrationService.ApplyRegisterDefaults(
                IsTtMode,
                _registerValues,
                SelectedModel,
                SelectedRefrigerant,
                (int)AccessLevel,
                (offset, value, source, writer) => SetRegisterCacheValue(offset, value, source, writer));

            // In TT mode, limits are refreshed before the shutdown speed and the read-only timer
            // maximum are written. In VT mode, the user ID is cleared and the access level is
            // seeded before the limit refresh below.
            if (IsTtMode)
            {
                RefreshLimitConfiguration();
                ShutdownSpeed = GetDefaultTtShutdownSpeedForModel(SelectedModel);

                // Initialize Shutdown Timer Setting Max register (read-only)
                SetRegisterCacheValue(
                    TT_REG_SHUTDOWN_TIMER_MAX,
                    (ushort)ShutdownTimerSettingMaxValue,
                    RuntimePointSource.DefaultIdleSeed,
                    nameof(InitializeDefaultRegisters));
                SetRegisterCacheValue(
                    TT_REG_ACCESS_CODE_ENTRY,
                    (ushort)(int)AccessLevel,
                    RuntimePointSource.DefaultIdleSeed,
                    nameof(InitializeDefaultRegisters));
            }
            else
            {
                _registerValues[VT_REG_USER_IDENTIFICATION_CODE_ENTRY] = 0;
                _registerValues[VT_REG_ACCESS_CODE_ENTRY] = (ushort)(int)AccessLevel;
            }

            if (!IsTtMode)
            {
                RefreshLimitConfiguration();
            }

            // Runs once all register defaults are in place, so the identity and startup thresholds
            // are computed from the seeded cache.
            RefreshBehaviorIdentity();
            RefreshStartupThresholdRegisters(null);
        }

        /// <summary>
        /// Recomputes limits for the current model, refrigerant and profile into both the fault
        /// manager and the register cache, then rebuilds the displayed limit items so they match.
        /// </summary>
        private void RefreshLimitConfiguration()
        {
            _limitRuntimeService.RefreshForCurrentConfiguration(
                _faultManager,
                _registerBindingRegistry,
                _registerValues,
                IsTtMode,
                SelectedModel,
                SelectedRefrigerant,
                ModelProfileResolution,
                RuntimePointSource.ActiveSimulationModeOutput);
            RefreshFaultWarningLimitItems();
        }

        /// <summary>
        /// Invoked when a limit is changed externally so the controller can persist it.
        /// </summary>
        public Action<string, bool, double>? OnLimitChangedExternally { get; set; }

        /// <summary>
        /// Both lookups return null when there is no fault manager or it has no limit for the
        /// alert.
        /// </summary>
        public double? GetFaultLimit(string alertId) => _faultManager?.GetFaultLimit(alertId);
        public double? GetAlarmLimit(string alertId) => _faultManager?.GetAlarmLimit(alertId);
        public IReadOnlyDictionary<string, CompressorRuntimeLimitSource> ActiveLimitSources =>
            _limitRuntimeService.ActiveLimitSources;

        /// <summary>
        /// Falls back to fixed text when the service has no recorded source for this compressor
        /// type, alert and limit kind.
        /// </summary>
        public string GetLimitSourceText(string alertId, bool isAlarmLimit)
        {
            return _limitRuntimeService.TryGetLimitSource(CompressorType, alertId, isAlarmLimit, out var source)
                ? source.DisplayText
                : "Unknown limit source";
        }

        /// <summary>
        /// Limits set here are recorded as visualizer overrides with no source path. The displayed
        /// limit items are rebuilt after the register publish.
        /// </summary>
        public void SetFaultLimit(string alertId, double v)
        {
            _limitRuntimeService.SetFaultLimitAndPublish(
                _faultManager,
                _registerBindingRegistry,
                _registerValues,
                IsTtMode,
                alertId,
                v,
                CompressorRuntimeLimitSourceKind.VisualizerOverride,
                null,
                RuntimePointSource.ActiveSimulationModeOutput);
            RefreshFaultWarningLimitItems();
        }
        public void SetAlarmLimit(string alertId, double v)
        {
            _limitRuntimeService.SetAlarmLimitAndPublish(
                _faultManager,
                _registerBindingRegistry,
                _registerValues,
                IsTtMode,
                alertId,
                v,
                CompressorRuntimeLimitSourceKind.VisualizerOverride,
                null,
                RuntimePointSource.ActiveSimulationModeOutput);
            RefreshFaultWarningLimitItems();
        }

        /// <summary>
        /// Uses the same publish path as SetFaultLimit and SetAlarmLimit, but keeps the caller's
        /// source kind and path, so stored limits can be told apart from visualizer overrides.
        /// </summary>
        public void ApplyStoredLimit(
            string alertId,
            bool isAlarmLimit,
            double value,
            CompressorRuntimeLimitSourceKind sourceKind,
            string? sourcePath = null)
        {
            if (isAlarmLimit)
            {
                _limitRuntimeService.SetAlarmLimitAndPublish(
                    _faultManager,
                    _registerBindingRegistry,
                    _registerValues,
                    IsTtMode,
                    alertId,
                    value,
                    sourceKind,
                    sourcePath,
                    RuntimePointSource.ActiveSimulationModeOutput);
                RefreshFaultWarningLimitItems();
                return;
            }

            _limitRuntimeService.SetFaultLimitAndPublish(
                _faultManager,
                _registerBindingRegistry,
                _registerValues,
                IsTtMode,
                alertId,
                value,
                sourceKind,
                sourcePath,
                RuntimePointSource.ActiveSimulationModeOutput);
            RefreshFaultWarningLimitItems();
        }

        /// <summary>
        /// Writes the current fault manager limits into their bound registers. It runs before every
        /// outbound snapshot and on each simulation start.
        /// </summary>
        private void PublishLimitRegisters()
        {
            _limitRuntimeService.PublishLimitsToRegisters(
                _faultManager,
                _registerBindingRegistry,
                _registerValues,
                IsTtMode,
                RuntimePointSource.ActiveSimulationModeOutput);
        }

        /// <summary>
        /// Starts the compressor instance simulation
        /// </summary>
        public void StartSimulation()
        {
            // Compressors in the assembly presentation cannot be started here, and the call throws
            // instead.
            if (IsAssemblyPresentation)
            {
                throw new InvalidOperationException(
                    "This compressor is driven by the plant clock.");
            }
            // Per-compressor economizer and cooling state, the formula baselines and the restart
            // acknowledgement are all cleared before the run flag is set. The timer starts last,
            // so its first tick sees the reset idle state and the freshly published limits.
            EconomizerResponse?.Reset(CompressorNumber);
            AggregateCooling?.Reset(CompressorNumber);
            _formulaCavityBaseline = null;
            _formulaInverterBaseline = null;
            PlantFaultInjectionBus.Shared.RequestRestartAcknowledgement($"compressor-{CompressorNumber}");

            IsRunning = true;
            ResetStateBasedSimulationToIdle();
            PublishLimitRegisters();
            _simulationTimer.Start();
        }

        /// <summary>
        /// Stops the compressor simulation
        /// </summary>
        public void StopSimulation()
        {
            // The timer is stopped before the state reset, so no tick runs against state that is
            // in the middle of being cleared.
            IsRunning = false;
            _simulationTimer.Stop();

            // Clear stateful simulation artifacts so they are not reused on the next start.
            ResetStateBasedSimulationToIdle();

            // The legacy fault-reset and external Modbus runtime services are reset, so that
            // pending clear-fault handling does not carry over into the next start.
            _ttLegacyFaultResetRuntimeService.Reset();
            _externalModbusRuntimeService.Reset();

            // Clear all condition-based faults so they don't persist across
            // standby/off periods.
            _faultManager?.ClearAllConditionFaults();
            Console.WriteLine($"[Compressor {CompressorNumber}] Simulation stopped — condition faults cleared for next session");
        }

        /// <summary>
        /// Gets a point value by name
        /// </summary>
        public object? GetPointValue(string pointName)
        {
            // The name is resolved through the catalog to its runtime ID first. If that fails, or
            // the point has no value, the raw name is tried directly. Null means neither lookup
            // found a value.
            if (ActivePointCatalog.TryResolveDefinition(pointName, out var definition) &&
                _runtimePointValues.TryGetValue(definition.RuntimeId, out var catalogValue) &&
                catalogValue.HasValue)
            {
                return catalogValue.Value;
            }

            return _runtimePointValues.TryGetValue(pointName, out var directValue) && directValue.HasValue
                ? directValue.Value
                : null;
        }

        /// <summary>
        /// Sets a point value by name.
        /// Routes the value through UpdateRuntimePointFromProperty as a manual UI override.
        /// </summary>
        public void SetPointValue(string pointName, object value)
        {
            // Names the catalog knows are stored under their runtime ID, and unresolved names are
            // stored under the name as given. Either way the write is tagged as a manual UI
            // override.
            if (ActivePointCatalog.TryResolveDefinition(pointName, out var definition))
            {
                UpdateRuntimePointFromProperty(
                    definition.RuntimeId,
                    value,
                    RuntimePointSource.ManualUiOverride,
                    nameof(SetPointValue));
                return;
            }

            // Fallback for names not resolved by the active catalog.
            UpdateRuntimePointFromProperty(
                pointName,
                value,
                RuntimePointSource.ManualUiOverride,
                nameof(SetPointValue));
        }

        /// <summary>
        /// Gets the raw register values dictionary
        /// </summary>
        public Dictionary<int, ushort> GetRegisterValues()
        {
            // Each call refreshes the cache from properties and limits before taking the copy, so
            // the result reflects the current property values.
            return CreateOutgoingRegisterSnapshot();
        }




        /// <summary>
        /// These are the registers the external client writes: the demand input and the clear-fault
        /// register for the active mode.
        /// </summary>
        public IReadOnlyList<int> GetModbusInputRegisterAddresses() =>
            IsTtMode
                ? [27, TT_REG_CLEAR_FAULTS]
                : [VT_REG_DEMAND, VT_REG_CLEAR_FAULTS];

        /// <summary>
        /// Updates the view model properties from raw register values
        /// </summary>
        public void UpdatePropertiesFromRegisters(
            Dictionary<int, ushort> registers,
            IReadOnlySet<int>? externalWriteOffsets = null,
            bool clearFaultCommandReceived = false)
        {
            // A null or empty register set is ignored, and no service is called.
            if (registers == null || registers.Count == 0) return;

            try
            {
                // The orchestration service interprets the incoming registers against a snapshot
                // of the current state, and the result is applied before limits are synced, so the
                // limit sync sees the updated properties.
                var result = _runtimeOrchestrationService.ReadExternalRegisters(
                    IsTtMode,
                    _protocolReadServices,
                    CreateProtocolReadSnapshot(registers, externalWriteOffsets));
                ApplyProtocolReadResult(result);

                _limitRuntimeService.SyncExternalLimitUpdates(
                    _faultManager,
                    _registerBindingRegistry,
                    _registerValues,
                    registers,
                    IsTtMode,
                    OnLimitChangedExternally,
                    RuntimePointSource.ExternalModbusWrite,
                    externalWriteOffsets);

                // ── T&T Model+Refrigerant combined register read/write ──
                // When the client writes the Model+Refrigerant combined register,
                // update SelectedModel and SelectedRefrigerant accordingly.
                if (IsTtMode &&
                    registers.TryGetValue(TT_REG_COMPRESSOR_TYPE_REFRIGERANT, out ushort modelRefRaw) &&
                    TtModelRefrigerantRegisterMap.TryDecode(
                        modelRefRaw,
                        out var decodedModel,
                        out var decodedRefrigerant))
                {
                    // The model and refrigerant are only assigned when the decoded pair differs
                    // from the current one, which avoids repeated property updates when the client
                    // rewrites the same value. A raw value that fails to decode is ignored.
                    if (SelectedModel != decodedModel || SelectedRefrigerant != decodedRefrigerant)
                    {
                        SelectedModel = decodedModel;
                        SelectedRefrigerant = decodedRefrigerant;
                        Console.WriteLine($"[Compressor {CompressorNumber}] TT Model+Refrigerant updated from Modbus: {decodedModel} + {decodedRefrigerant} (raw={modelRefRaw})");
                    }
                }

// Because && binds tighter than ||, a clear-fault command counts when clearFaultCommandReceived is
// true, or when the clear-fault offset was written externally and its incoming value is 1. With
// externalWriteOffsets null, the ?? false makes the second part false.
_externalModbusRuntimeService.SyncExternalClearFaultRegister(
    registers,
    IsTtMode ? TT_REG_CLEAR_FAULTS : VT_REG_CLEAR_FAULTS,
    GetRegisterCacheValueOrDefault,
    (offset, value, source, lastWriter) => SetRegisterCacheValue(offset, value, source, lastWriter),
    CompressorNumber,
    clearFaultCommandReceived || (externalWriteOffsets?.Contains(IsTtMode ? TT_REG_CLEAR_FAULTS : VT_REG_CLEAR_FAULTS) ?? false) && registers.GetValueOrDefault(IsTtMode ? TT_REG_CLEAR_FAULTS : VT_REG_CLEAR_FAULTS) == 1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Bundles the incoming registers, the live caches, the fault manager and the current
        /// property values into one read snapshot. The property values are captured when the
        /// snapshot is built, not when the services read them.
        /// </summary>
        private CompressorProtocolReadSnapshot CreateProtocolReadSnapshot(
            IReadOnlyDictionary<int, ushort> registers,
            IReadOnlySet<int>? externalWriteOffsets) =>
            new(
                registers,
                _registerValues,
                _runtimePointValues,
                _faultManager,
                new CompressorProtocolReadState(
                    AccessLevel,
                    SelectedModel,
                    CreateProtocolCurrentPointValues(),
                    Interlock,
                    SelectedRefrigerant,
                    IsVanePositionOverride,
                    IsStepper1Override,
                    IsStepper2Override,
                    IsRunning,
                    _activeSimulationMode,
                    ShutdownTimerSettingMaxValue,
                    Stepper1,
                    Stepper2,
                    _stepper1LastWrittenValue,
                    _stepper2LastWrittenValue,
                    TtOemAccessCode,
                    VtOemUserId,
                    VtOemAccessCode),
                externalWriteOffsets);

        /// <summary>
        /// Uses ordinal keys. The boolean interlock-shutdown option is encoded as 1.0 or 0.0, and
        /// IfvPosition comes from GetPublishedVtIfvPosition rather than from a property.
        /// </summary>
        private Dictionary<string, double> CreateProtocolCurrentPointValues() => new(StringComparer.Ordinal)
        {
            ["AnalogOutputMode"] = AnalogOutputMode,
            ["AnalogOutputRaw"] = AnalogOutputRaw,
            ["Demand"] = Demand,
            ["SuctionPressure"] = SuctionPressure,
            ["DischargePressure"] = DischargePressure,
            ["SuctionTemperature"] = SuctionTemperature,
            ["DischargeTemperature"] = DischargeTemperature,
            ["ActualCurrent"] = ActualCurrent,
            ["ActualPower"] = ActualPower,
            ["RequestedPower"] = RequestedPower,
            ["MainsVoltage"] = MainsVoltage,
            ["IgvPosition"] = IgvPosition,
            ["ScrTemperature"] = ScrTemperature,
            ["InverterTemperature"] = InverterTemperature,
            ["CavityTemperature"] = CavityTemperature,
            ["LiqTemperature"] = LiqTemperature,
            ["SparePressure"] = SparePressure,
            ["SpareTemperature"] = SpareTemperature,
            ["EntryTemperature"] = EntryTemperature,
            ["LeaveTemperature"] = LeaveTemperature,
            ["CoolingSolenoids"] = CoolingSolenoids,
            ["SuctionSatTemperature"] = SuctionSatTemperature,
            ["DischargeSatTemperature"] = DischargeSatTemperature,
            ["SuctionSuperheat"] = SuctionSuperheat,
            ["DischargeSuperheat"] = DischargeSuperheat,
            ["ShutdownSpeed"] = ShutdownSpeed,
            ["ShutdownTimerSetting"] = ShutdownTimerSetting,
            ["ControlledAssistShutdownOnInterlockOpen"] = ControlledAssistShutdownOnInterlockOpen ? 1.0 : 0.0,
            ["Stepper1"] = Stepper1,
            ["Stepper2"] = Stepper2,
            ["StagingTarget"] = StagingTarget,
            ["StagingPosition"] = StagingPosition,
            ["StagingMaxSteps"] = StagingMaxSteps,
            ["StagingOpenSpeed"] = StagingOpenSpeed,
            ["StagingCloseSpeed"] = StagingCloseSpeed,
            ["IfvPosition"] = GetPublishedVtIfvPosition(),
        };
    }
}
