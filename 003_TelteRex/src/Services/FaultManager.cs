/*
 * Tracks which faults and alarms are active for one simulated compressor and packs them into
 * bit-field register values for TT or VT units. The constructor loads the definitions, and
 * UpdateFaults is then called each cycle. It debounces every condition check with activation and
 * clear delays, while VT discharge superheat is run by a separate stateful protection object. When
 * a lockout-related fault activates, it either locks out at once or is counted in a sliding time
 * window; a lockout raises an indicator bit and records a reason. Alerts leave the active set
 * through several routes: the clear-faults command, a critical reset, manual clear, or session
 * reset, each with different rules. All of these routes, the register getters and the query
 * methods share one active-alert set, and the per-alert timers live on the definition objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TelteRex.Services
{
    /// <summary>
    /// Timer state is stored on the AlertDefinition objects held in _alertDefinitions, not in
    /// fields of this class, so anything that obtains those objects through GetAllFaultDefinitions
    /// sees and can change the same timers and parameters.
    /// </summary>
    public class FaultManager
    {
        /// <summary>
        /// Id of the VT low discharge superheat fault, which is raised by DischargeProtection
        /// rather than by the generic timing loop; removing it resets that protection. UpdateFaults
        /// and CanClearFault use the same text as a literal, so both must change with this
        /// constant.
        /// </summary>
        private const string DshFaultId = "VtTFault3_Bit1";
        /// <summary>
        /// Id of the warning that UpdateFaults sets and removes from DischargeProtection.Warning
        /// and that the generic loop skips.
        /// </summary>
        private const string DshWarningId = "VTWarning3_LowDischargeSuperHeat";

        /// <summary>
        /// Latest discharge superheat reading, refreshed by UpdateFaults and
        /// ProcessClearFaultsCommand; RemoveActiveAlert hands it to DischargeProtection.Reset when
        /// the DSH fault is removed.
        /// </summary>
        private double _lastDsh;
        private readonly Dictionary<string, AlertDefinition> _alertDefinitions = new();
        private readonly HashSet<string> _activeAlerts = new();
        /// <summary>
        /// Register/bit pairs raised through SetManualFault, used as a concurrent set whose value
        /// is always 0; RemoveActiveAlert drops the entry, and UpdateFaults checks it so a manually
        /// held DSH warning survives a quiet protection.
        /// </summary>
        private readonly ConcurrentDictionary<(string RegisterName, int BitNumber), byte> _manualAlertSources = new();
        private readonly string _compressorType;
        private readonly int _compressorNumber;
        /// <summary>
        /// Per accumulator key, the activation times of lockout-trigger faults still inside their
        /// window; only ResetLockoutState empties it.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> _lockoutAccumulatorWindows = new(StringComparer.Ordinal);
        /// <summary>
        /// Ordered log of lockout reasons; RecordLockoutReason skips a reason equal to the last
        /// entry, and no reset path clears it.
        /// </summary>
        private readonly List<string> _lockoutReasonHistory = new();
        /// <summary>
        /// Time and text of the most recent lockout reason; an empty reason means none is pending,
        /// which HandleLockoutTrigger checks before recording a non-instant critical fault.
        /// </summary>
        private DateTime? _lockoutActivatedAt;
        private string _activeLockoutReason = string.Empty;
        
        /// <summary>
        /// Gets the compressor type (TT or VT)
        /// </summary>
        public string CompressorType => _compressorType;

        /// <summary>
        /// Used only for non-TT compressors; UpdateFaults copies limits and delays into it on every
        /// cycle before stepping it.
        /// </summary>
        public DischargeSuperheatProtection DischargeProtection { get; } = new();

        /// <summary>
        /// Definitions load here, so every other member can assume the dictionary is filled; any
        /// type string other than "TT" selects the VT tables.
        /// </summary>
        public FaultManager(string compressorType, int compressorNumber)
        {
            _compressorType = compressorType;
            _compressorNumber = compressorNumber;
            LoadFaultDefinitions();
        }

        public bool IsManuallyAsserted(string registerName, int bit)
        {
            return _manualAlertSources.ContainsKey((registerName, bit));
        }

        /// <summary>
        /// Common removal step for every clear route. Removing the DSH fault resets the protection
        /// with the last reading so it can re-arm, and dropping the register/bit from the manual
        /// sources stops UpdateFaults from treating that bit as manually held.
        /// </summary>
        private void RemoveActiveAlert(string alertId)
        {
            _activeAlerts.Remove(alertId);
            if (alertId == DshFaultId)
            {
                DischargeProtection.Reset(_lastDsh);
            }

            if (_alertDefinitions.TryGetValue(alertId, out var def))
            {
                _manualAlertSources.TryRemove((def.RegisterName, def.BitNumber), out _);
            }
        }

        /// <summary>
        /// Load fault and alarm definitions based on compressor type
        /// </summary>
        private void LoadFaultDefinitions()
        {
            // Ids are dictionary keys, so an alarm whose AlertId equals a fault's overwrites it,
            // and the logged total can then be smaller than faults plus alarms.
            _alertDefinitions.Clear();

            // Load faults (shutdown conditions)
            var faults = _compressorType == "TT" 
                ? TTFaultDefinitions.GetDefinitions() 
                : VTFaultDefinitions.GetDefinitions();

            foreach (var fault in faults)
            {
                // Metadata is attached before storing so HandleLockoutTrigger and IsLockoutFault
                // see it; definitions with no catalog entry keep whatever LockoutMetadata they
                // already had.
                ApplyLockoutMetadata(fault);
                _alertDefinitions[fault.AlertId] = fault;
            }

            // Load alarms (warning conditions)
            var alarms = _compressorType == "TT" 
                ? TTAlarmDefinitions.GetDefinitions() 
                : VTAlarmDefinitions.GetDefinitions();

            foreach (var alarm in alarms)
            {
                ApplyLockoutMetadata(alarm);
                _alertDefinitions[alarm.AlertId] = alarm;
            }

            if (_compressorType == "TT")
            {
                // Runs after faults and alarms are merged, so the TT check sees the final combined
                // set.
                TTAlertCatalog.ValidateDefinitions(_alertDefinitions.Values);
            }

            Console.WriteLine($"[Compressor {_compressorNumber}] Loaded {faults.Length} faults and {alarms.Length} alarms ({_alertDefinitions.Count} total) for {_compressorType} compressor");
        }

        private void ApplyLockoutMetadata(AlertDefinition def)
        {
            if (FaultLockoutCatalog.TryGetMetadata(_compressorType, def.RegisterName, def.BitNumber, out var metadata))
            {
                def.LockoutMetadata = metadata;
            }
        }

        /// <summary>
        /// Evaluate all fault & alarm conditions and update active alerts based on delays
        /// </summary>
        public void UpdateFaults(CompressorSystemData systemData)
        {
            // Uses DateTime.Now, the same clock GetRemainingDelaySeconds uses, so its countdown
            // matches timers started through this overload.
            UpdateFaults(systemData, DateTime.Now);
        }

        /// <summary>
        /// Evaluate all fault & alarm conditions using an explicit timestamp.
        /// Used internally by the simulation loop to stay in sync with motor dynamics elapsed time.
        /// </summary>
        public void UpdateFaults(CompressorSystemData systemData, DateTime now)
        {
            // Stored first so that a DSH fault removal later in this call, or by a clear command,
            // resets protection with the current reading.
            _lastDsh = systemData.DischargeSuperheat;

            // Only compressors whose definitions include the DSH fault run the protection; TT
            // compressors go straight to the generic loop.
            if (_compressorType != "TT" && _alertDefinitions.TryGetValue("VtTFault3_Bit1", out var dshFault))
            {
                // Re-copied every cycle, so UpdateFaultLimit or UpdateFaultDelay on the DSH fault
                // take effect on the next call; missing parameters fall back to 5.56 and 900.
                DischargeProtection.LimitKelvin = dshFault.Parameters?.FaultLimit ?? 5.56;
                DischargeProtection.StartupDelaySeconds = dshFault.Parameters?.FaultDelaySeconds ?? 900;
                // Warning settings are copied only when the warning definition has parameters;
                // otherwise the protection keeps earlier values. Missing delays fall back to 10 s
                // for warning, 5 s for clearing, and a hysteresis of 2.
                if (_alertDefinitions.TryGetValue("VTWarning3_LowDischargeSuperHeat", out var dshWarning) &&
                    dshWarning.Parameters is { } warningDsh)
                {
                    DischargeProtection.WarningLimitKelvin = warningDsh.AlarmLimit;
                    DischargeProtection.WarningDelaySeconds = warningDsh.AlarmDelaySeconds ?? 10;
                    DischargeProtection.ClearDelaySeconds = warningDsh.AlarmClearDelaySeconds ?? 5;
                    DischargeProtection.HysteresisKelvin = warningDsh.AlarmHysteresis ?? 2;
                }

                // Running means positive demand plus either starting or turning; for example,
                // Demand 0.4 with RPM 0 and not starting is passed as not running.
                DischargeProtection.Step(now,
                    systemData.Demand > 0.0 && (systemData.IsStarting || systemData.RPM > 0.0),
                    _lastDsh);

                // The fault is only ever added here, never removed. It stays until a clear route
                // calls RemoveActiveAlert, and CanClearFault allows that only after superheat
                // recovers past limit plus hysteresis.
                if (DischargeProtection.Fault)
                    _activeAlerts.Add("VtTFault3_Bit1");

                // The warning follows the protection both ways, except that a manual assertion on
                // VTWarning3 bit 1 keeps it set while the protection reports none.
                if (DischargeProtection.Warning)
                    _activeAlerts.Add("VTWarning3_LowDischargeSuperHeat");
                else if (!IsManuallyAsserted("VTWarning3", 1))
                    _activeAlerts.Remove("VTWarning3_LowDischargeSuperHeat");
            }

            // Generic debounce for every other definition: each state change takes at least two
            // calls, one to stamp a timer and a later one to compare elapsed time with the delay.
            // Only _activeAlerts changes inside this loop, so enumerating _alertDefinitions stays
            // valid.
            foreach (var kvp in _alertDefinitions)
            {
                var alertId = kvp.Key;
                var def = kvp.Value;

                // Discharge superheat alerts are handled by the protection above
                if (alertId == "VtTFault3_Bit1" || alertId == "VTWarning3_LowDischargeSuperHeat")
                    continue;

                // Skip manual alerts (don't time them)
                if (def.AlertType == AlertType.ManualFault || def.AlertType == AlertType.ManualAlarm)
                    continue;

                // Process automatic Faults and Alarms (delayed activation)
                if (def.AlertType == AlertType.ConditionFault || def.AlertType == AlertType.ConditionAlarm)
                {
                    // Condition rows without a check never activate by themselves but can still be
                    // raised through SetManualFault.
                    if (def.ConditionCheck == null)
                        continue;

                    bool currentlyMet = def.ConditionCheck(systemData, def.Parameters);
                    // Activity is read from the shared set, so alerts raised by SetManualFault
                    // pass through here too; a manually set condition alarm whose check is false
                    // is auto-cleared after its clear delay.
                    bool isActive = _activeAlerts.Contains(alertId);

                    if (currentlyMet && !isActive)
                    {
                        // Condition just became TRUE → start/continue timing
                        if (def.ConditionFirstMetTime == null)
                        {
                            // The first call on which the condition is met only stamps the time
                            // and logs a snapshot, so activation waits for a later call even when
                            // the delay is 0.
                            def.ConditionFirstMetTime = now;
                            Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(def.AlertType)} CONDITION MET: {def.Description} " +
                                            $"| Suction={systemData.SuctionPressure:F1}psig Discharge={systemData.DischargePressure:F1}psig " +
                                            $"DischTemp={systemData.DischargeTemperature:F1}°C Current={systemData.MotorCurrent:F1}A " +
                                            $"Superheat={systemData.SuctionSuperheat:F1}K Power={systemData.PowerKW:F1}kW RPM={systemData.RPM:F0}");
                        }
                        else
                        {
                            // Example: FaultDelaySeconds 10, calls once a second, stamped at t=0;
                            // calls at t=1 to 9 see elapsed below 10, and the call at t=10 sees 10
                            // ≥ 10 and activates.
                            double requiredDelay = GetActivationDelay(def);
                            double elapsedSeconds = (now - def.ConditionFirstMetTime.Value).TotalSeconds;

                            // Check if delay has been reached
                            if (elapsedSeconds >= requiredDelay)
                            {
                                _activeAlerts.Add(alertId);
                                Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(def.AlertType)} ACTIVATED: {def.Description} (after {elapsedSeconds:F1}s delay)");
                                // Reached once per activation, because on later cycles the alert
                                // is active and this branch is skipped; accumulated lockouts
                                // therefore count activations, not cycles.
                                HandleLockoutTrigger(def, now);
                            }
                        }

                        // Reset the clearing timer if condition is met
                        def.ConditionFirstClearedTime = null;
                    }
                    else if (!currentlyMet && isActive)
                    {
                        // Condition no longer TRUE
                        if (ShouldAutoClear(def.AlertType))
                        {
                            // Only condition alarms get here. Clearing mirrors activation: the
                            // first false reading stamps the time, and a later one removes the
                            // alert once AlarmClearDelaySeconds has passed.
                            if (def.ConditionFirstClearedTime == null)
                            {
                                def.ConditionFirstClearedTime = now;
                            }
                            else
                            {
                                // Check if clearing delay has been reached
                                double requiredClearDelay = GetClearDelay(def);
                                double elapsedClearSeconds = (now - def.ConditionFirstClearedTime.Value).TotalSeconds;

                                if (elapsedClearSeconds >= requiredClearDelay)
                                {
                                    // Both timers are reset after removal so the next occurrence
                                    // must serve its full activation delay again.
                                    RemoveActiveAlert(alertId);
                                    
                                    def.ConditionFirstMetTime = null;
                                    def.ConditionFirstClearedTime = null;
                                    Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(def.AlertType)} AUTO-CLEARED: {def.Description}");
                                }
                            }
                        }
                        else
                        {
                            // Condition cleared outside normal auto-clear path — reset meet timer
                            def.ConditionFirstMetTime = null;
                        }
                    }
                    else if (!currentlyMet && !isActive)
                    {
                        // Both conditions FALSE → clear timers
                        def.ConditionFirstMetTime = null;
                        def.ConditionFirstClearedTime = null;
                    }
                }
            }

        }

        private bool ShouldAutoClear(AlertType alertType)
        {
            // Only condition-based rows in the Alarm table auto-clear. Faults stay
            // until an explicit Clear Faults command removes them.
            return alertType == AlertType.ConditionAlarm;
        }

        /// <summary>
        /// Missing parameters give 0, which means activation on the second consecutive met call;
        /// other types also give 0, so GetRemainingDelaySeconds reports 0 for them.
        /// </summary>
        private double GetActivationDelay(AlertDefinition def)
        {
            return def.AlertType switch
            {
                AlertType.ConditionFault => def.Parameters?.FaultDelaySeconds ?? 0.0,
                AlertType.ConditionAlarm => def.Parameters?.AlarmDelaySeconds ?? 0.0,
                _ => 0.0
            };
        }

        /// <summary>
        /// Faults get 0 here, but ShouldAutoClear keeps them off the clearing path, so only alarms
        /// use this value.
        /// </summary>
        private double GetClearDelay(AlertDefinition def)
        {
            return def.AlertType == AlertType.ConditionAlarm 
                ? (def.Parameters?.AlarmClearDelaySeconds ?? 0.0) 
                : 0.0;
        }

        /// <summary>
        /// Used only to prefix log lines; manual and condition variants share a label.
        /// </summary>
        private string GetAlertTypeName(AlertType alertType)
        {
            return alertType switch
            {
                AlertType.ManualFault => "FAULT",
                AlertType.ConditionFault => "FAULT",
                AlertType.ManualAlarm => "ALARM",
                AlertType.ConditionAlarm => "ALARM",
                _ => "ALERT"
            };
        }

        /// <summary>
        /// The fault/alarm split used by clear commands, lockout handling and the query methods;
        /// manual and condition faults count alike.
        /// </summary>
        private static bool IsFaultAlertType(AlertType alertType)
            => alertType is AlertType.ManualFault or AlertType.ConditionFault;

        /// <summary>
        /// Missing metadata counts as not a lockout fault.
        /// </summary>
        private static bool IsLockoutFault(AlertDefinition def)
            => def.LockoutMetadata?.IsLockoutFault == true;

        /// <summary>
        /// Reached from timed activation and from SetManualFault; alarms and definitions without
        /// lockout-related metadata return at once.
        /// </summary>
        private void HandleLockoutTrigger(AlertDefinition def, DateTime now)
        {
            var metadata = def.LockoutMetadata;
            if (metadata == null || !metadata.IsLockoutRelated || !IsFaultAlertType(def.AlertType))
            {
                return;
            }

            if (metadata.IsLockoutFault)
            {
                // Instantaneous critical faults lock out immediately; any other critical fault
                // only records a reason, and only when none is pending, so an existing lockout
                // reason is not overwritten.
                if (metadata.TriggerKind == LockoutTriggerKind.Instantaneous)
                {
                    ActivateLockout(def, now, $"Instantaneous lockout: {def.Description}. {metadata.ConditionDescription}");
                }
                else if (string.IsNullOrWhiteSpace(_activeLockoutReason))
                {
                    RecordLockoutReason(now, $"{def.Description} is active. {metadata.ConditionDescription}");
                }
                return;
            }

            // Lockout trigger faults are counted, not immediate.
            if (metadata.TriggerKind != LockoutTriggerKind.Accumulated)
            {
                // Non-critical lockout-related rows with any trigger kind other than Accumulated
                // have no effect here.
                return;
            }

            // A shared accumulator key lets several faults feed one count; without a key each
            // alert counts alone.
            var key = string.IsNullOrWhiteSpace(metadata.AccumulatorKey) ? def.AlertId : metadata.AccumulatorKey;
            if (!_lockoutAccumulatorWindows.TryGetValue(key, out var occurrences))
            {
                occurrences = new Queue<DateTime>();
                _lockoutAccumulatorWindows[key] = occurrences;
            }

            // Sliding window: append, then drop entries strictly older than the window. Example
            // with CountLimit 3 and TimeWindowSeconds 600: activations at t=0, 300 and 700 drop
            // the t=0 entry and leave 2; another at t=850 leaves 300, 700 and 850, which is 3 and
            // locks out.
            occurrences.Enqueue(now);
            while (occurrences.Count > 0 &&
                   (now - occurrences.Peek()).TotalSeconds > metadata.TimeWindowSeconds)
            {
                occurrences.Dequeue();
            }

            // A CountLimit of 0 or less disables lockout. The queue is not emptied after a
            // lockout, so each further activation inside the window locks out again until
            // ResetLockoutState runs.
            if (metadata.CountLimit > 0 && occurrences.Count >= metadata.CountLimit)
            {
                ActivateLockout(
                    def,
                    now,
                    $"Accumulated lockout: {def.Description} occurred {occurrences.Count}/{metadata.CountLimit} time(s) " +
                    $"within {FormatDuration(metadata.TimeWindowSeconds)}. {metadata.ConditionDescription}");
            }
        }

        /// <summary>
        /// Records the reason, raises the type's indicator bit, and makes sure a critical source
        /// fault is in the active set.
        /// </summary>
        private void ActivateLockout(AlertDefinition source, DateTime now, string reason)
        {
            RecordLockoutReason(now, reason);

            foreach (var indicatorAlertId in GetLockoutIndicatorAlertIds())
            {
                // Add returns false for an indicator that is already active, so it is logged and
                // has its timers reset only once per lockout episode; undefined indicators are
                // skipped.
                if (_alertDefinitions.TryGetValue(indicatorAlertId, out var indicator) &&
                    _activeAlerts.Add(indicatorAlertId))
                {
                    // Avoid a second timer delay for the dashboard symptom bit after the
                    // actual triggering fault has already been debounced.
                    indicator.ConditionFirstMetTime = null;
                    indicator.ConditionFirstClearedTime = null;
                    Console.WriteLine($"[Compressor {_compressorNumber}] CRITICAL LOCKOUT SET: {indicator.Description} ({reason})");
                }
            }

            // Only critical sources are forced active; a counted trigger fault is left to its own
            // clear route.
            if ((source.LockoutMetadata?.IsLockoutFault ?? false) && !_activeAlerts.Contains(source.AlertId))
            {
                _activeAlerts.Add(source.AlertId);
            }
        }

        /// <summary>
        /// One indicator id per compressor type, and any type other than TT uses the VT id.
        /// </summary>
        private IEnumerable<string> GetLockoutIndicatorAlertIds()
        {
            yield return _compressorType == "TT"
                ? "FaultWord1_Bit11"
                : "VtTFault1_Bit7";
        }

        /// <summary>
        /// The latest reason and time always replace the previous ones; the history grows only when
        /// the text differs from its last entry, so repeated identical lockouts are logged once.
        /// </summary>
        private void RecordLockoutReason(DateTime now, string reason)
        {
            _activeLockoutReason = reason;
            _lockoutActivatedAt = now;
            if (_lockoutReasonHistory.Count == 0 ||
                !string.Equals(_lockoutReasonHistory[^1], reason, StringComparison.Ordinal))
            {
                _lockoutReasonHistory.Add(reason);
            }

            Console.WriteLine($"[Compressor {_compressorNumber}] LOCKOUT REASON: {reason}");
        }

        /// <summary>
        /// Example: 90 gives "1.5 min", 60 gives "1.0 min", 45 gives "45 s".
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds >= 60)
            {
                return $"{seconds / 60.0:F1} min";
            }
            return $"{seconds:F0} s";
        }

        /// <summary>
        /// Process clear faults command - clears all faults if conditions allow
        /// </summary>
        public FaultClearCommandResult ProcessClearFaultsCommand(CompressorSystemData systemData)
        {
            // Refreshed so RemoveActiveAlert resets the protection with the same reading
            // CanClearFault checks below.
            _lastDsh = systemData.DischargeSuperheat;
            // Ids are gathered first and removed after the loop, because removing from a HashSet
            // while enumerating it throws.
            var alertsToClear = new List<string>();
            int faultsActive = 0;
            int blocked = 0;
            int blockedCritical = 0;

            foreach (var alertId in _activeAlerts)
            {
                if (!_alertDefinitions.TryGetValue(alertId, out var def))
                    continue;

                if (!IsFaultAlertType(def.AlertType))
                    continue; // Only faults can be manually cleared

                // Alarms are neither counted nor cleared. Lockout faults count toward both
                // blockedCritical and blocked, because CanClearFault always refuses them.
                faultsActive++;
                if (IsLockoutFault(def))
                {
                    blockedCritical++;
                }
                
                // Check if condition still exists
                if (CanClearFault(def, systemData))
                {
                    alertsToClear.Add(alertId);
                }
                else
                {
                    blocked++;
                    var reason = IsLockoutFault(def)
                        ? "critical lockout requires simulated power cycle / CIM reset"
                        : "condition still true";
                    Console.WriteLine($"[Compressor {_compressorNumber}] FAULT CLEAR BLOCKED: {def.Description} ({reason})");
                }
            }

            // Clear the faults that can be cleared
            foreach (var alertId in alertsToClear)
            {
                RemoveActiveAlert(alertId);
                
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    def.ConditionFirstMetTime = null;
                    def.ConditionFirstClearedTime = null;
                    Console.WriteLine($"[Compressor {_compressorNumber}] FAULT CLEARED by command: {def.Description}");
                }
            }

            // Example: three active faults, one critical and one whose condition still holds, give
            // (3, 1, 2, 1).
            return new FaultClearCommandResult(faultsActive, alertsToClear.Count, blocked, blockedCritical);
        }

        /// <summary>
        /// Simulated power-cycle reset: removes every active critical lockout fault regardless of
        /// conditions, then drops accumulated counts and the pending reason. The indicator set by
        /// ActivateLockout is removed here only if its own metadata marks it as a lockout fault.
        /// </summary>
        public CriticalFaultClearCommandResult ProcessClearCriticalFaultsCommand()
        {
            var alertsToClear = new List<string>();
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) &&
                    IsFaultAlertType(def.AlertType) &&
                    IsLockoutFault(def))
                {
                    alertsToClear.Add(alertId);
                }
            }

            foreach (var alertId in alertsToClear)
            {
                RemoveActiveAlert(alertId);
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    def.ConditionFirstMetTime = null;
                    def.ConditionFirstClearedTime = null;
                    Console.WriteLine($"[Compressor {_compressorNumber}] CRITICAL FAULT CLEARED by simulated reset: {def.Description}");
                }
            }

            ResetLockoutState();

            // The same count fills both result fields.
            return new CriticalFaultClearCommandResult(alertsToClear.Count, alertsToClear.Count);
        }

        /// <summary>
        /// The reason history and any non-critical active alerts are left as they are.
        /// </summary>
        private void ResetLockoutState()
        {
            _lockoutAccumulatorWindows.Clear();
            _activeLockoutReason = string.Empty;
            _lockoutActivatedAt = null;
        }

        /// <summary>
        /// The lockout check comes first, so a critical DSH or manual fault is never clearable
        /// through this method.
        /// </summary>
        private bool CanClearFault(AlertDefinition def, CompressorSystemData systemData)
        {
            if (IsLockoutFault(def))
            {
                return false;
            }

            // Example: limit 5.56 and hysteresis 2 require at least 7.56; NaN or infinite readings
            // keep the fault.
            if (def.AlertId == "VtTFault3_Bit1")
            {
                // Low discharge superheat must recover before the clear command
                // takes effect.
                return double.IsFinite(systemData.DischargeSuperheat) &&
                       systemData.DischargeSuperheat >= DischargeProtection.LimitKelvin + DischargeProtection.HysteresisKelvin;
            }

            // Manual fault-type definitions may not have a condition check.
            // Treat those as externally asserted faults and clear them directly.
            if (def.AlertType == AlertType.ManualFault)
            {
                return true;
            }

            // Automatic faults can only be cleared if the measured conditions 
            // are back within the allowed thresholds.
            if (def.AlertType == AlertType.ConditionFault)
            {
                if (def.ConditionCheck != null)
                {
                    return !def.ConditionCheck(systemData, def.Parameters);
                }
                return true;
            }

            return true;
        }

        /// <summary>
        /// Set a manual fault
        /// </summary>
        public void SetManualFault(string alertId)
        {
            // Works for any defined alert, fault or alarm. An alert that is already active is left
            // untouched, so it is not logged again or counted again toward lockout.
            if (_alertDefinitions.TryGetValue(alertId, out var def))
            {
                if (!_activeAlerts.Contains(alertId))
                {
                    _activeAlerts.Add(alertId);
                    // Marks the register/bit as manually held for IsManuallyAsserted until
                    // RemoveActiveAlert drops it.
                    _manualAlertSources[(def.RegisterName, def.BitNumber)] = 0;
                    Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(def.AlertType)} SET MANUALLY: {def.Description}");
                    // Manual raising goes through the same lockout handling as a timed activation,
                    // so it can count toward a lockout or trigger one.
                    HandleLockoutTrigger(def, DateTime.Now);
                }
            }
            else
            {
                Console.WriteLine($"[Compressor {_compressorNumber}] Unknown alert ID: {alertId}");
            }
        }

        /// <summary>
        /// Set a manual fault by register name and bit number
        /// </summary>
        public void SetFaultByBit(string registerName, int bitNumber)
        {
            // Refused because GetTTFaultRegisters derives this bit from SensorFaults on every
            // read.
            if (_compressorType == "TT" && registerName == "FaultWord1" && bitNumber == 9)
            {
                Console.WriteLine($"[Compressor {_compressorNumber}] FaultWord1 bit 9 is derived from SensorFaults and cannot be set manually.");
                return;
            }

            // Linear search by register and bit; if several definitions share the pair, the first
            // in dictionary order is used.
            var def = _alertDefinitions.Values.FirstOrDefault(d => 
                d.RegisterName == registerName && d.BitNumber == bitNumber);
            
            if (def != null)
            {
                SetManualFault(def.AlertId);
            }
            else
            {
                Console.WriteLine($"[Compressor {_compressorNumber}] No alert definition for {registerName} Bit {bitNumber}");
            }
        }

        /// <summary>
        /// Clear a manual fault
        /// </summary>
        public void ClearManualFault(string alertId)
        {
            // Clears any active alert, manual or timed, except critical lockout faults; unknown or
            // inactive ids are ignored without a log line.
            if (_activeAlerts.Contains(alertId))
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) && IsLockoutFault(def))
                {
                    Console.WriteLine($"[Compressor {_compressorNumber}] CRITICAL FAULT CLEAR BLOCKED: {def.Description} " +
                        "(use simulated critical reset)");
                    return;
                }

                // Timers are reset so a condition that is still true must wait its full delay
                // again before re-activating.
                RemoveActiveAlert(alertId);
                
                if (_alertDefinitions.TryGetValue(alertId, out var d))
                {
                    d.ConditionFirstMetTime = null;
                    d.ConditionFirstClearedTime = null;
                    Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(d.AlertType)} CLEARED MANUALLY: {d.Description}");
                }
            }
        }

        /// <summary>
        /// Clear a manual fault by register name and bit number
        /// </summary>
        public void ClearFaultByBit(string registerName, int bitNumber)
        {
            // Same derived-bit rule as SetFaultByBit.
            if (_compressorType == "TT" && registerName == "FaultWord1" && bitNumber == 9)
            {
                Console.WriteLine($"[Compressor {_compressorNumber}] FaultWord1 bit 9 is derived from SensorFaults and clears automatically with the SensorFaults register.");
                return;
            }

            var def = _alertDefinitions.Values.FirstOrDefault(d => 
                d.RegisterName == registerName && d.BitNumber == bitNumber);
            
            if (def != null)
            {
                // Pairs with no definition are ignored silently, unlike SetFaultByBit, which logs
                // them.
                ClearManualFault(def.AlertId);
            }
        }

        /// <summary>
        /// Calculate TT fault register values based on active faults
        /// </summary>
        public (ushort fw1, ushort bear, ushort motor, ushort sensor) GetTTFaultRegisters()
        {
            // Each register is built by OR-ing 1 << BitNumber for every active alert whose
            // register name matches, faults and alarms alike; other names are ignored, and only
            // bit numbers 0 to 15 fit a ushort.
            ushort faultWord1 = 0;
            ushort bearingFaults = 0;
            ushort motorFaults = 0;
            ushort sensorFaults = 0;

            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    ushort mask = (ushort)(1 << def.BitNumber);
                    
                    switch (def.RegisterName)
                    {
                        case "FaultWord1":
                            faultWord1 |= mask;
                            break;
                        case "BearingFaults":
                            bearingFaults |= mask;
                            break;
                        case "MotorFaults":
                            motorFaults |= mask;
                            break;
                        case "SensorFaults":
                            sensorFaults |= mask;
                            break;
                    }
                }
            }

            // TT_x_SensorFault: HMI status source is Coil 515 (HR 1290 bit 9).
            if (sensorFaults != 0)
            {
                // Example: active FaultWord1 bit 3 and SensorFaults bit 0 give sensor 0x0001 and
                // fw1 0x0008 | 0x0200 = 0x0208.
                faultWord1 |= (ushort)(1 << 9);
            }
            
            return (faultWord1, bearingFaults, motorFaults, sensorFaults);
        }

        /// <summary>
        /// Calculate VT fault register values based on active faults
        /// </summary>
        public (ushort vtt1, ushort vtt2, ushort vtt3, ushort vfd1Low, ushort vfd1High, ushort vfd2Low, ushort vfd2High, ushort bear) GetVTFaultRegisters()
        {
            // Same packing for VT fault words; alarms with a matching register name are included
            // too, and each Low/High word holds only the definitions that name it.
            ushort vtFault1 = 0;
            ushort vtFault2 = 0;
            ushort vtFault3 = 0;
            ushort vtVfdFault1Low = 0;
            ushort vtVfdFault1High = 0;
            ushort vtVfdFault2Low = 0;
            ushort vtVfdFault2High = 0;
            ushort vtBearingFault = 0;

            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    ushort mask = (ushort)(1 << def.BitNumber);
                    
                    switch (def.RegisterName)
                    {
                        case "VtTFault1":
                            vtFault1 |= mask;
                            break;
                        case "VtTFault2":
                            vtFault2 |= mask;
                            break;
                        case "VtTFault3":
                            vtFault3 |= mask;
                            break;
                        case "VtVfdFault1Low":
                            vtVfdFault1Low |= mask;
                            break;
                        case "VtVfdFault1High":
                            vtVfdFault1High |= mask;
                            break;
                        case "VtVfdFault2Low":
                            vtVfdFault2Low |= mask;
                            break;
                        case "VtVfdFault2High":
                            vtVfdFault2High |= mask;
                            break;
                        case "VtBearingFault":
                            vtBearingFault |= mask;
                            break;
                    }
                }
            }
            
            return (vtFault1, vtFault2, vtFault3, vtVfdFault1Low, vtVfdFault1High, vtVfdFault2Low, vtVfdFault2High, vtBearingFault);
        }

        /// <summary>
        /// Check if any fault is active
        /// </summary>
        public bool HasAnyFault()
            => HasAnyActiveFault();

        /// <summary>
        /// Whether any Fault OR Alert is active.
        /// </summary>
        public bool HasAnyAlert()
            => _activeAlerts.Count > 0;

        /// <summary>
        /// Whether any true *fault* is active (excludes alarms).
        /// </summary>
        public bool HasAnyActiveFault()
        {
            // Active ids without a definition are skipped, so only defined manual or condition
            // faults count.
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) && IsFaultAlertType(def.AlertType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether an active fault requires the simulated critical/power-cycle reset.
        /// </summary>
        public bool HasAnyActiveLockoutFault()
        {
            // The lockout indicator counts here only if its own metadata marks it as a lockout
            // fault.
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) &&
                    IsFaultAlertType(def.AlertType) &&
                    IsLockoutFault(def))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether any active alert is an alarm (warning).
        /// </summary>
        public bool HasAnyActiveAlarm()
        {
            // Manual and condition alarms both count.
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) &&
                    (def.AlertType == AlertType.ConditionAlarm || def.AlertType == AlertType.ManualAlarm))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when at least one fault is active and every active fault could be cleared by
        /// ProcessClearFaultsCommand right now. No faults, any critical fault, or any fault whose
        /// condition still holds gives false; alarms are ignored.
        /// </summary>
        public bool IsFaultResetModeAvailable(CompressorSystemData systemData)
        {
            bool anyFault = false;
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def) && IsFaultAlertType(def.AlertType))
                {
                    anyFault = true;
                    if (IsLockoutFault(def) || !CanClearFault(def, systemData))
                    {
                        return false;
                    }
                }
            }

            return anyFault;
        }

        /// <summary>
        /// Get active fault or alert descriptions.
        /// </summary>
        public List<string> GetActiveFaults()
        {
            // Lists alarms as well as faults, in set order, tagging critical faults and
            // accumulated triggers; active ids without a definition are left out.
            var list = new List<string>();
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    var critical = IsLockoutFault(def) ? ", critical lockout" :
                                   def.LockoutMetadata?.TriggerKind == LockoutTriggerKind.Accumulated ? ", lockout trigger" :
                                   string.Empty;
                    list.Add($"{def.Description} ({def.RegisterName} Bit {def.BitNumber}{critical})");
                }
            }
            return list;
        }

        public string GetCriticalFaultSummary()
        {
            // Unknown ids map to null and are filtered out before formatting.
            var critical = _activeAlerts
                .Select(alertId => _alertDefinitions.TryGetValue(alertId, out var def) ? def : null)
                .Where(def => def != null && IsFaultAlertType(def.AlertType) && IsLockoutFault(def!))
                .Select(def => $"{def!.Description} ({def.RegisterName} bit {def.BitNumber})")
                .ToArray();

            if (critical.Length == 0)
            {
                return "No critical lockout fault is active.";
            }

            // Holds the reason from the most recent RecordLockoutReason; after a critical reset it
            // is empty and the generic sentence is used instead.
            var reason = !string.IsNullOrWhiteSpace(_activeLockoutReason)
                ? _activeLockoutReason
                : "Critical lockout fault is active.";
            return $"{string.Join(", ", critical)}. {reason}";
        }

        public string GetLockoutRuleSummary()
        {
            // Built from the catalog for this compressor type rather than from active alerts, so
            // it lists every rule whether or not anything is active.
            var rows = FaultLockoutCatalog.GetMetadata(_compressorType)
                .Where(item => item.Metadata.IsLockoutRelated)
                .Select(item =>
                {
                    // Labels come from metadata alone: "critical" for lockout faults, "accumulated
                    // trigger" for counted rows, and "instant trigger" for every other
                    // lockout-related row.
                    var behavior = item.Metadata.IsLockoutFault
                        ? "critical"
                        : item.Metadata.TriggerKind == LockoutTriggerKind.Accumulated
                            ? "accumulated trigger"
                            : "instant trigger";
                    return $"{item.RegisterName} bit {item.BitNumber}: {behavior}. {item.Metadata.ConditionDescription}";
                });

            return string.Join(Environment.NewLine, rows);
        }

        /// <summary>
        /// Get all fault definitions (for UI to display available faults)
        /// </summary>
        public IEnumerable<AlertDefinition> GetAllFaultDefinitions()
        {
            // Returns the dictionary's live value view, so callers hold the same objects whose
            // timers and parameters this class reads and writes.
            return _alertDefinitions.Values;
        }

        /// <summary>
        /// Check if a specific alert is active
        /// </summary>
        public bool IsAlertActive(string alertId)
        {
            return _activeAlerts.Contains(alertId);
        }

        /// <summary>
        /// Get TT Alarm register values (0x33 CC_Alarms, 0x32 Sensor_Alarms)
        /// </summary>
        public (ushort ccAlarms, ushort sensorAlarms) GetTTAlarmRegisters()
        {
            // Only alarm types set bits here, so a fault whose register name matches cannot appear
            // in these words.
            ushort ccAlarms = 0;
            ushort sensorAlarms = 0;

            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    // Only process alarms (not faults)
                    if (def.AlertType == AlertType.ConditionAlarm || def.AlertType == AlertType.ManualAlarm)
                    {
                        ushort mask = (ushort)(1 << def.BitNumber);
                        
                        switch (def.RegisterName)
                        {
                            case "CCAlarms":
                                ccAlarms |= mask;
                                break;
                            case "SensorAlarms":
                                sensorAlarms |= mask;
                                break;
                        }
                    }
                }
            }

            return (ccAlarms, sensorAlarms);
        }

        /// <summary>
        /// Clear all condition-based faults (used by RESET_SESSION command)
        /// </summary>
        public void ClearAllConditionFaults()
        {
            // The protection is first restored to a stopped snapshot; if the DSH fault is active,
            // RemoveActiveAlert then also calls DischargeProtection.Reset with the last reading.
            DischargeProtection.Restore(new DischargeSuperheatProtection.Snapshot(
                null, null, null, null, false, false, 0, "Stopped"));

            // Manual types stay active. Critical condition faults are removed too, but accumulator
            // windows and the lockout reason are left untouched.
            var alertsToClear = new List<string>();
            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    // Clear automatically detected conditions (not manual faults)
                    if (def.AlertType == AlertType.ConditionFault || def.AlertType == AlertType.ConditionAlarm)
                    {
                        alertsToClear.Add(alertId);
                    }
                }
            }

            foreach (var alertId in alertsToClear)
            {
                // Also drops the manual-source entry for the same register/bit, so a condition
                // alert that was raised through SetManualFault loses that mark as well.
                RemoveActiveAlert(alertId);
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    def.ConditionFirstMetTime = null;
                    def.ConditionFirstClearedTime = null;
                    Console.WriteLine($"[Compressor {_compressorNumber}] {GetAlertTypeName(def.AlertType)} CLEARED (session reset): {def.Description}");
                }
            }
        }

        /// <summary>
        /// Reset condition timers (used by RESET_SESSION command)
        /// </summary>
        public void ResetConditionTimers()
        {
            // Resets every definition, including manual and active ones; an active condition alarm
            // then restarts its clear delay, and GetRemainingDelaySeconds reports 0 until timing
            // starts again.
            foreach (var def in _alertDefinitions.Values)
            {
                def.ConditionFirstMetTime = null;
                def.ConditionFirstClearedTime = null;
            }
        }

        /// <summary>
        /// Get the fault limit (trip point) for a specific fault
        /// </summary>
        public double? GetFaultLimit(string alertId) => 
            _alertDefinitions.TryGetValue(alertId, out var def) ? def.Parameters?.FaultLimit : null;

        /// <summary>
        /// Get the alarm limit (warning point) for a specific alarm
        /// </summary>
        public double? GetAlarmLimit(string alertId) => 
            _alertDefinitions.TryGetValue(alertId, out var def) ? def.Parameters?.AlarmLimit : null;

        /// <summary>
        /// Update the fault limit (trip point) for a specific fault
        /// </summary>
        public void UpdateFaultLimit(string alertId, double faultLimit)
        {
            // Edits the shared parameters object that condition checks read on the next
            // UpdateFaults; ids without a definition or parameters are ignored. For the DSH fault,
            // the value reaches DischargeProtection on the next cycle.
            if (_alertDefinitions.TryGetValue(alertId, out var def) && def.Parameters != null)
                def.Parameters.FaultLimit = faultLimit;
        }

        /// <summary>
        /// Update the alarm limit (warning point) for a specific alarm
        /// </summary>
        public void UpdateAlarmLimit(string alertId, double alarmLimit)
        {
            // For the DSH warning, UpdateFaults copies the new value into
            // DischargeProtection.WarningLimitKelvin on its next call.
            if (_alertDefinitions.TryGetValue(alertId, out var def) && def.Parameters != null)
                def.Parameters.AlarmLimit = alarmLimit;
        }

        /// <summary>
        /// This class never reads AlarmFaultFactor itself; any effect comes through the parameters
        /// passed to condition checks.
        /// </summary>
        public void UpdateAlarmFaultFactor(string alertId, double factor)
        {
            if (_alertDefinitions.TryGetValue(alertId, out var def) && def.Parameters != null)
                def.Parameters.AlarmFaultFactor = factor;
        }

        /// <summary>
        /// Applies to timing already in progress, because each call compares elapsed time with the
        /// current value.
        /// </summary>
        public void UpdateAlarmDelay(string alertId, double delaySeconds)
        {
            if (_alertDefinitions.TryGetValue(alertId, out var def) && def.Parameters != null)
                def.Parameters.AlarmDelaySeconds = delaySeconds;
        }

        /// <summary>
        /// Also applies to timing in progress; for the DSH fault it becomes StartupDelaySeconds on
        /// the next UpdateFaults.
        /// </summary>
        public void UpdateFaultDelay(string alertId, double delaySeconds)
        {
            if (_alertDefinitions.TryGetValue(alertId, out var def) && def.Parameters != null)
                def.Parameters.FaultDelaySeconds = delaySeconds;
        }

        /// <summary>
        /// Whole seconds left before a timed alert activates, rounded up; the DSH fault is
        /// delegated to the protection, and unknown, idle or already active alerts give 0.
        /// </summary>
        public int GetRemainingDelaySeconds(string alertId)
        {
            if (alertId == DshFaultId)
                return DischargeProtection.RemainingSeconds;

            if (!_alertDefinitions.TryGetValue(alertId, out var def))
                return 0;
            if (def.ConditionFirstMetTime == null || _activeAlerts.Contains(alertId))
                return 0;

            double requiredDelay = GetActivationDelay(def);
            // Measured against DateTime.Now, matching the single-argument UpdateFaults. Example:
            // delay 10 s stamped 3.2 s ago leaves 6.8, reported as 7.
            double elapsedSeconds = (DateTime.Now - def.ConditionFirstMetTime.Value).TotalSeconds;
            double remaining = requiredDelay - elapsedSeconds;
            return remaining > 0 ? (int)Math.Ceiling(remaining) : 0;
        }

        /// <summary>
        /// Calculate VT warning (alarm) register values based on active alarms
        /// </summary>
        public (ushort vtW1, ushort vtW2, ushort vtW3, ushort vfdW1Low, ushort vfdW1High, ushort vfdW2Low, ushort vfdW2High) GetVTAlarmRegisters()
        {
            // Alarm-only packing like GetTTAlarmRegisters but over VT warning words; the DSH
            // warning from UpdateFaults appears here when its definition names one of these
            // registers.
            ushort vtWarning1 = 0, vtWarning2 = 0, vtWarning3 = 0;
            ushort vfdWarning1Low = 0, vfdWarning1High = 0, vfdWarning2Low = 0, vfdWarning2High = 0;

            foreach (var alertId in _activeAlerts)
            {
                if (_alertDefinitions.TryGetValue(alertId, out var def))
                {
                    // Only process alarms (not faults)
                    if (def.AlertType != AlertType.ConditionAlarm && def.AlertType != AlertType.ManualAlarm)
                        continue;

                    ushort mask = (ushort)(1 << def.BitNumber);

                    switch (def.RegisterName)
                    {
                        case "VTWarning1":
                            vtWarning1 |= mask;
                            break;
                        case "VTWarning2":
                            vtWarning2 |= mask;
                            break;
                        case "VTWarning3":
                            vtWarning3 |= mask;
                            break;
                        case "VFDWarning1Low":
                            vfdWarning1Low |= mask;
                            break;
                        case "VFDWarning1High":
                            vfdWarning1High |= mask;
                            break;
                        case "VFDWarning2Low":
                            vfdWarning2Low |= mask;
                            break;
                        case "VFDWarning2High":
                            vfdWarning2High |= mask;
                            break;
                    }
                }
            }

            return (vtWarning1, vtWarning2, vtWarning3, vfdWarning1Low, vfdWarning1High, vfdWarning2Low, vfdWarning2High);
        }
    }
}
