/*
 * Keeps the compressor Modbus simulator's saved and live state in step. It restores a project's
 * environment by stopping the server, reloading saved connection settings and runtime limits, and
 * reselecting the simulation mode. It turns the error-simulation panel's inputs into one rule for
 * the Modbus service, or a disabled rule whenever access, selections or inputs are missing or
 * invalid. It shows injected hits on the UI thread and grows or shrinks the compressor list to the
 * configured count. Several suppress flags are shared across these methods; each is set around
 * property assignments so setter-driven handlers return early, then cleared.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Ports;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
 namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
    {
        public void PrepareForProjectEnvironmentRestore()
        {
            // Stopping comes first so no live connection serves old values while the environment
            // is replaced.
            if (IsServerRunning)
                StopServer();
            // If the server still reports running after StopServer returns, the restore is refused
            // with an exception rather than continuing under an open connection.
            if (IsServerRunning)
                throw new InvalidOperationException(
                    "Compressor communications are still closing. Wait for 'Server stopped', then open the project again.");
        }

        public List<ProjectCompressorRuntimeLimit> CaptureProjectRuntimeLimits()
        {
            // Only limit sources whose CompressorType matches the compressor's current type
            // (case-insensitive) are captured, so limits for a type the compressor no longer has
            // are skipped. Each value prefers the compressor's live limit and falls back to the
            // source value. Example: an alarm source for alert 5 holding 80 while GetAlarmLimit(5)
            // returns 75 yields 75; if the getter returns null, 80 is stored.
            return Compressors
                .SelectMany(compressor => compressor.ActiveLimitSources.Values
                    .Where(limit => string.Equals(limit.CompressorType, compressor.CompressorType, StringComparison.OrdinalIgnoreCase))
                    .Select(limit => new ProjectCompressorRuntimeLimit
                {
                    CompressorNumber = compressor.CompressorNumber,
                    Identity = compressor.BehaviorIdentity,
                    AlertId = limit.AlertId,
                    IsAlarmLimit = limit.IsAlarmLimit,
                    Value = limit.IsAlarmLimit
                        ? compressor.GetAlarmLimit(limit.AlertId) ?? limit.Value
                        : compressor.GetFaultLimit(limit.AlertId) ?? limit.Value
                }))
                .ToList();
        }

        public void RestoreProjectEnvironment(ProjectEquipmentEnvironment environment)
        {
            // Overrides from the previous project are dropped first so none of them leak into the
            // restored limits.
            _storedLimitOverrides.Clear();
            // The runtime limits are copied, so later edits to this view model's list do not
            // change the caller's environment object.
            _projectRuntimeLimits = ProjectSystemDesignService.Copy(environment.RuntimeLimits);
            ApplyStoredConnectionSettings();
            ApplyWorkingConfigurationChange(true, null);

            // The match is case-sensitive and only the listed strings are handled; any other
            // value, including null, leaves the current simulation mode and compressor simulations
            // untouched.
            switch (environment.SimulationMode)
            {
                case "off":
                case "state-based":
                case "statebased":
                case "formula":
                case "table":
                case "tabledriven":
                    // The flag is held while the mode is assigned and every compressor reloads;
                    // the finally block clears it even if a reload throws.
                    _suppressModeValidation = true;
                    try
                    {
                        // "state-based" and "statebased" both reach the default arm, so they map
                        // to StateBased.
                        SelectedSimulationModeType = environment.SimulationMode switch
                        {
                            "off" => SimulationModeType.Off,
                            "formula" => SimulationModeType.Formula,
                            "table" or "tabledriven" => SimulationModeType.TableDriven,
                            _ => SimulationModeType.StateBased,
                        };
                        foreach (var compressor in Compressors)
                        {
                            compressor.ReloadProjectSimulation(SelectedSimulationModeType);
                            // Re-applies the restored limits without pushing them to Modbus.
                            ApplyStoredLimitsToCompressor(compressor);
                        }
                    }
                    finally
                    {
                        _suppressModeValidation = false;
                    }
                    break;
            }
        }
        private void ApplyStoredConnectionSettings()
        {
            // Every field is checked before it is assigned, so a malformed saved value keeps the
            // current setting instead of replacing it.
            var settings = _settingsService.GetCompressorConnectionSettings();
            // Setting this flag makes PersistConnectionSettings return early, so the assignments
            // below do not write the same settings straight back to storage.
            _suppressConnectionPersistence = true;
            try
            {
                // Parsing ignores case, so "tcp" and "Tcp" both match an enum member; an unknown
                // name leaves ConnectionType as it is.
                if (Enum.TryParse<ModbusConnectionType>(settings.ConnectionType, true, out var connectionType))
                    ConnectionType = connectionType;
                if (!string.IsNullOrWhiteSpace(settings.IpAddress))
                    IpAddress = settings.IpAddress;
                // A port outside 1–65535, such as an unset 0, keeps the current TcpPort.
                if (settings.TcpPort is >= 1 and <= 65535)
                    TcpPort = settings.TcpPort;
                // The saved port name is added to the options before it is selected, so a port
                // that is absent now still appears in the list. The name is assigned even when
                // blank.
                EnsureSerialPortOption(settings.SerialPortName);
                SerialPortName = settings.SerialPortName;
                // A stored baud rate that is not in the standard list, such as 250000, is added
                // first so the selection has a matching entry.
                EnsureNumericOption(BaudRates, settings.BaudRate);
                BaudRate = settings.BaudRate;
                EnsureNumericOption(DataBitsOptions, settings.DataBits);
                DataBits = settings.DataBits;
                if (Enum.TryParse<Parity>(settings.Parity, true, out var parity))
                    Parity = parity;
                if (Enum.TryParse<StopBits>(settings.StopBits, true, out var stopBits))
                    StopBits = stopBits;
            }
            finally { _suppressConnectionPersistence = false; }
            // This runs after the flag is cleared, so the warning reflects the final IpAddress
            // whether or not it changed.
            UpdateIpAddressWarningState();
        }

        private void PersistConnectionSettings()
        {
            // Returns without saving while ApplyStoredConnectionSettings is loading values into
            // these same properties.
            if (_suppressConnectionPersistence) return;
            // Enums are stored as their names, which the case-insensitive Enum.TryParse calls in
            // ApplyStoredConnectionSettings read back.
            _settingsService.SaveCompressorConnectionSettings(new ModbusConnectionSettings
            {
                ConnectionType = ConnectionType.ToString(),
                IpAddress = IpAddress,
                TcpPort = TcpPort,
                SerialPortName = SerialPortName,
                BaudRate = BaudRate,
                DataBits = DataBits,
                Parity = Parity.ToString(),
                StopBits = StopBits.ToString(),
                SavedUtc = DateTime.UtcNow,
            });
        }

        private void EnsureSerialPortOption(string portName)
        {
            // Blank names are never added, and duplicates are skipped.
            if (!string.IsNullOrWhiteSpace(portName) && !SerialPortOptions.Contains(portName))
                SerialPortOptions.Add(portName);
        }

        private static void EnsureNumericOption(ObservableCollection<int> options, int value)
        {
            // Zero and negative values are ignored, so an unset stored value adds no bogus option;
            // duplicates are skipped.
            if (value > 0 && !options.Contains(value)) options.Add(value);
        }

        [RelayCommand]
        private void ToggleErrorSimulationPanel()
        {
            // Without access the panel stays closed and the reason is shown in the status line
            // instead.
            if (!HasErrorSimulationAccess)
            {
                ErrorSimulationStatus = ErrorSimulationAccessToolTip;
                return;
            }

            IsErrorSimulationPanelOpen = !IsErrorSimulationPanelOpen;
        }

        [RelayCommand]
        private void ClearErrorSimulation()
        {
            // The service is also set to the disabled rule directly, so the device stops injecting
            // errors even if the flag's change handling does not reach
            // ApplyErrorSimulationSettings.
            IsErrorSimulationEnabled = false;
            _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
            ErrorSimulationStatus = OffText();
        }

        private void RefreshErrorSimulationOptionsForConnection()
        {
            // The earlier value is restored rather than cleared, so a caller that already set
            // suppression keeps it.
            var previousSuppression = _suppressErrorSimulationApply;
            _suppressErrorSimulationApply = true;
            InitializeErrorSimulationOptions();
            _suppressErrorSimulationApply = previousSuppression;

            // The rule is rebuilt once, after all four selections are final, and only when no
            // outer caller was suppressing.
            if (!previousSuppression)
                ApplyErrorSimulationSettings();
        }

        private void InitializeErrorSimulationOptions()
        {
            // The selected keys are saved before the lists are cleared so the same choices can be
            // picked again after rebuilding.
            var selectedException = SelectedErrorSimulationException?.Code;
            var selectedScope = SelectedErrorSimulationScope?.Scope;
            var selectedTrigger = SelectedErrorSimulationTrigger?.TriggerMode;
            var selectedAction = SelectedErrorSimulationAction?.Action;

            ErrorSimulationExceptionOptions.Clear();
            // Which exceptions and actions are offered depends on whether the connection is TCP,
            // so these two lists change when the connection type changes.
            foreach (var option in ModbusErrorSimulationOptions.GetExceptionOptions(IsTcpErrorSimulationConnection))
                ErrorSimulationExceptionOptions.Add(option);

            ErrorSimulationScopeOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.ScopeOptions)
                ErrorSimulationScopeOptions.Add(option);

            ErrorSimulationTriggerOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.TriggerOptions)
                ErrorSimulationTriggerOptions.Add(option);

            ErrorSimulationActionOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.GetActionOptions(IsTcpErrorSimulationConnection))
                ErrorSimulationActionOptions.Add(option);

            // Each selection goes back to the option with the same key, or else to the first
            // option. Example: an exception offered only over TCP falls back to the first serial
            // option after switching to serial. An empty list leaves the selection null, which
            // ApplyErrorSimulationSettings reports as a missing choice.
            SelectedErrorSimulationException = ErrorSimulationExceptionOptions
                .FirstOrDefault(option => option.Code == selectedException)
                ?? ErrorSimulationExceptionOptions.FirstOrDefault();
            SelectedErrorSimulationScope = ErrorSimulationScopeOptions
                .FirstOrDefault(option => option.Scope == selectedScope)
                ?? ErrorSimulationScopeOptions.FirstOrDefault();
            SelectedErrorSimulationTrigger = ErrorSimulationTriggerOptions
                .FirstOrDefault(option => option.TriggerMode == selectedTrigger)
                ?? ErrorSimulationTriggerOptions.FirstOrDefault();
            SelectedErrorSimulationAction = ErrorSimulationActionOptions
                .FirstOrDefault(option => option.Action == selectedAction)
                ?? ErrorSimulationActionOptions.FirstOrDefault();
        }

        private void RefreshErrorSimulationLocalization()
        {
            // The lists are rebuilt so option display names pick up the new language; suppression
            // stops a rule being applied in the middle of the rebuild.
            _suppressErrorSimulationApply = true;
            InitializeErrorSimulationOptions();
            _suppressErrorSimulationApply = false;

            OnPropertyChanged(nameof(ErrorSimulationButtonText));
            OnPropertyChanged(nameof(ErrorSimulationAccessToolTip));
            NotifyLocalizedTrainingTextChanged();
            NotifyPrimaryBehaviorStatusChanged();
            // An enabled rule is applied again, which rebuilds the armed status in the new
            // language; otherwise the status shows the access tooltip or the off text.
            if (IsErrorSimulationEnabled)
                ApplyErrorSimulationSettings();
            else if (!HasErrorSimulationAccess)
                ErrorSimulationStatus = ErrorSimulationAccessToolTip;
            else
                ErrorSimulationStatus = OffText();
        }

        private void RefreshLicenseAccess()
        {
            OnPropertyChanged(nameof(HasErrorSimulationAccess));
            OnPropertyChanged(nameof(HasEngineeringTuningAccess));
            OnPropertyChanged(nameof(CanRunBehaviorEngineeringActions));
            OnPropertyChanged(nameof(ErrorSimulationAccessToolTip));
            OnPropertyChanged(nameof(BehaviorEngineeringAccessToolTip));
            NotifyBehaviorEngineeringCommandStateChanged();
            // Nothing else changes while access is still granted.
            if (HasErrorSimulationAccess)
                return;

            // The flags are cleared under suppression, and the service is then set to the disabled
            // rule once, so losing access always stops injection.
            _suppressErrorSimulationApply = true;
            IsErrorSimulationEnabled = false;
            IsErrorSimulationPanelOpen = false;
            _suppressErrorSimulationApply = false;
            _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
            ErrorSimulationStatus = ErrorSimulationAccessToolTip;
        }

        private void ApplyErrorSimulationSettings()
        {
            // Every check below that fails sends the disabled rule to the service, so an earlier
            // armed rule never stays active once settings become incomplete or invalid.
            if (_suppressErrorSimulationApply)
                return;

            if (!HasErrorSimulationAccess)
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = ErrorSimulationAccessToolTip;
                return;
            }

            if (!IsErrorSimulationEnabled)
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = OffText();
                return;
            }

            // All four selections are required before a rule can be built.
            if (SelectedErrorSimulationException is null ||
                SelectedErrorSimulationScope is null ||
                SelectedErrorSimulationTrigger is null ||
                SelectedErrorSimulationAction is null)
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = Text("ErrorSim_StatusSelectRequired", "Select an action, exception, scope, and trigger.");
                return;
            }

            if (!TryParseOptionalByte(ErrorSimulationUnitId, out var unitIdentifier, out var unitError))
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = unitError;
                return;
            }

            if (!TryParseOptionalUShort(ErrorSimulationAddressStart, out var addressStart, out var addressStartError))
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = addressStartError;
                return;
            }

            if (!TryParseOptionalUShort(ErrorSimulationAddressEnd, out var addressEnd, out var addressEndError))
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = addressEndError;
                return;
            }

            // A missing bound is allowed. Example: start 100 with a blank end arms a rule with
            // AddressEnd null, but start 100 with end 50 is rejected.
            if (addressStart.HasValue && addressEnd.HasValue && addressEnd.Value < addressStart.Value)
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = Text("ErrorSim_StatusEndAddressInvalid", "End address must be greater than or equal to start address.");
                return;
            }

            // Request count and delay are passed through as entered; unit and address bounds are
            // null when left blank.
            var rule = new ModbusErrorSimulationRule(
                IsEnabled: true,
                ExceptionCode: SelectedErrorSimulationException.Code,
                Scope: SelectedErrorSimulationScope.Scope,
                TriggerMode: SelectedErrorSimulationTrigger.TriggerMode,
                RequestCount: ErrorSimulationRequestCount,
                UnitIdentifier: unitIdentifier,
                AddressStart: addressStart,
                AddressEnd: addressEnd,
                Action: SelectedErrorSimulationAction.Action,
                DelayMilliseconds: ErrorSimulationDelayMilliseconds);

            _modbusService.ConfigureErrorSimulation(rule);
            ErrorSimulationStatus = BuildErrorSimulationArmedStatus(rule);
        }

        private static bool TryParseOptionalByte(string? text, out byte? value, out string error)
        {
            value = null;
            error = string.Empty;
            // Blank or whitespace input succeeds with a null value, which the armed status shows
            // as all units.
            if (string.IsNullOrWhiteSpace(text))
                return true;

            // The text is trimmed first, so " 17 " gives 17. "0" fails the >= 1 test and "256"
            // fails byte parsing, and both return the unit error.
            if (byte.TryParse(text.Trim(), out var parsed) && parsed >= 1)
            {
                value = parsed;
                return true;
            }

            error = Text("ErrorSim_StatusUnitInvalid", "Unit ID must be blank or 1-255.");
            return false;
        }

        private static bool TryParseOptionalUShort(string? text, out ushort? value, out string error)
        {
            value = null;
            error = string.Empty;
            // Blank input succeeds with null; trimmed text from 0 to 65535 parses, while "-1" or
            // "70000" returns the address error.
            if (string.IsNullOrWhiteSpace(text))
                return true;

            if (ushort.TryParse(text.Trim(), out var parsed))
            {
                value = parsed;
                return true;
            }

            error = Text("ErrorSim_StatusAddressInvalid", "Address must be blank or 0-65535.");
            return false;
        }

        private string BuildErrorSimulationArmedStatus(ModbusErrorSimulationRule rule)
        {
            // Only the request-count trigger shows its number; other triggers show their display
            // name.
            var trigger = SelectedErrorSimulationTrigger?.TriggerMode == ModbusErrorSimulationTriggerMode.RequestCount
                ? FormatText("ErrorSim_StatusRequestCountFormat", "{0} requests", rule.RequestCount)
                : SelectedErrorSimulationTrigger?.DisplayName ?? Text("ErrorSim_StatusSelectedTrigger", "selected trigger");

            var unit = rule.UnitIdentifier is null
                ? Text("ErrorSim_StatusAllUnits", "all units")
                : FormatText("ErrorSim_StatusUnitFormat", "unit {0}", rule.UnitIdentifier.Value);

            // A missing bound is shown as the full-range end. Example: start 100 with no end reads
            // "addresses 100-65535", and no start with end 20 reads "addresses 0-20".
            var addresses = rule.AddressStart is null && rule.AddressEnd is null
                ? Text("ErrorSim_StatusAllAddresses", "all addresses")
                : FormatText("ErrorSim_StatusAddressRangeFormat", "addresses {0}-{1}", rule.AddressStart?.ToString() ?? "0", rule.AddressEnd?.ToString() ?? "65535");
            var action = SelectedErrorSimulationAction?.DisplayName ?? ModbusErrorSimulationOptions.GetActionDisplayName(rule.Action);
            // The exception name appears only for actions that send an exception response; other
            // actions show "normal response".
            var response = ModbusErrorSimulationOptions.UsesExceptionResponse(rule.Action)
                ? SelectedErrorSimulationException?.DisplayName ?? rule.ExceptionCode.ToString()
                : Text("ErrorSim_StatusNormalResponse", "normal response");
            // The delay suffix is left out when the delay is zero or negative.
            var delay = rule.DelayMilliseconds > 0
                ? FormatText("ErrorSim_StatusDelaySuffixFormat", ", delay/offline {0} ms", rule.DelayMilliseconds)
                : string.Empty;

            return FormatText(
                "ErrorSim_StatusArmedFormat",
                "Armed: {0}, {1}, {2}, {3}, {4}, {5}{6}.",
                action,
                response,
                SelectedErrorSimulationScope?.DisplayName ?? Text("ErrorSim_StatusSelectedScope", "selected scope"),
                trigger,
                unit,
                addresses,
                delay);
        }

        private void OnErrorSimulationInjected(object? sender, ModbusErrorSimulationHit hit)
        {
            // Hits may be raised off the UI thread. BeginInvoke queues the update onto the
            // dispatcher and returns without waiting.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => UpdateErrorSimulationHitStatus(hit)));
                return;
            }

            // This runs directly when already on the UI thread or when no WPF Application exists.
            UpdateErrorSimulationHitStatus(hit);
        }

        private void UpdateErrorSimulationHitStatus(ModbusErrorSimulationHit hit)
        {
            var remaining = hit.RemainingRequests.HasValue
                ? FormatText("ErrorSim_StatusRemainingSuffixFormat", " {0} remaining.", hit.RemainingRequests.Value)
                : string.Empty;

            var action = ModbusErrorSimulationOptions.GetActionDisplayName(hit.Action);
            // An exception code of OK is shown as a normal response rather than by the enum name.
            var response = hit.ExceptionCode == ModbusExceptionCode.OK
                ? Text("ErrorSim_StatusNormalResponse", "normal response")
                : hit.ExceptionCode.ToString();
            var delay = hit.DelayMilliseconds > 0
                ? FormatText("ErrorSim_StatusDelaySentenceFormat", " Delay/offline {0} ms.", hit.DelayMilliseconds)
                : string.Empty;

            ErrorSimulationStatus = FormatText(
                "ErrorSim_StatusInjectedFormat",
                "Injected {0} ({1}) on unit {2}, {3}, address {4}.{5}{6}",
                action,
                response,
                hit.UnitIdentifier,
                hit.FunctionCode,
                hit.StartingAddress,
                delay,
                remaining);

            // The status keeps the hit text unless the trigger is now exhausted.
            if (!hit.IsExhausted)
                return;

            // The enabled flag is cleared under suppression, so ApplyErrorSimulationSettings
            // returns early if the change reaches it. The hit text stays and has "Complete."
            // appended.
            _suppressErrorSimulationApply = true;
            IsErrorSimulationEnabled = false;
            _suppressErrorSimulationApply = false;
            ErrorSimulationStatus += " " + Text("ErrorSim_StatusComplete", "Complete.");
        }

        private static string OffText()
        {
            return Text(
                "ErrorSim_StatusOff",
                "Error simulation is off. The device is returning normal Modbus responses.");
        }

        private static string Text(string key, string fallback)
        {
            // The fallback text is passed in, alongside the resource key, for the helper to
            // return.
            return LocalizationResourceHelper.GetString(key, fallback);
        }

        private static string FormatText(string key, string fallbackFormat, params object[] args)
        {
            // The fallback format and arguments are passed along with the key, so the placeholders
            // in each fallback must match the arguments each caller supplies.
            return LocalizationResourceHelper.Format(key, fallbackFormat, args);
        }

        private void InitializeCompressors()
        {
            // New compressors continue the numbering from the current count. Example: growing from
            // 2 to 4 creates compressors 3 and 4.
            if (Compressors.Count < CompressorCount)
            {
                for (var i = Compressors.Count + 1; i <= CompressorCount; i++)
                {
                    var c = new CompressorInstanceViewModel(i, _equationEngine, _advancedSimulationEngine,
                        _simulationSettingsLoader, _tableDrivenSimulationEngine, isMuted: false);
                    c.EconomizerResponse = _economizerResponse;
                    c.AggregateCooling = _aggregateCooling;
                    c.SimulationTimestampProvider = () => _systemPointFoundation.SimulationTimestampUtc;
                    c.IsMetricUnit = IsApplicationMetricUnit;

                    // Stored access codes and selections are applied before PropertyChanged is
                    // subscribed, so these first assignments trigger none of the handlers below.
                    ApplyStoredAccessCodesToCompressor(c);
                    ApplyStoredSelectionToCompressor(c);

                    c.PropertyChanged += (_, e) =>
                    {
                        // Any property whose name ends in "Override", or any persistent selection
                        // property, marks the prepared system as changed.
                        if (e.PropertyName?.EndsWith("Override", StringComparison.Ordinal) == true ||
                            IsPersistentCompressorSelectionProperty(e.PropertyName))
                        {
                            PreparedSystemRevision.Changed();
                        }

                        if (!_suppressWorkingConfigurationSynchronization &&
                            IsPersistentCompressorSelectionProperty(e.PropertyName))
                        {
                            PersistSelectionForCompressor(c);
                        }

                        if (!_suppressMatchingBehaviorSourceAlignment &&
                            e.PropertyName == nameof(CompressorInstanceViewModel.BehaviorTableSourceMode))
                        {
                            AlignBehaviorSourceForMatchingIdentity(c);
                        }

                        // Stored limits are keyed by compressor type, so a type change applies the
                        // limits for the new type.
                        if (e.PropertyName == nameof(CompressorInstanceViewModel.CompressorType))
                            ApplyStoredLimitsToCompressor(c);

                        if (!_suppressWorkingConfigurationSynchronization &&
                            e.PropertyName is nameof(CompressorInstanceViewModel.IsTtMode)
                                or nameof(CompressorInstanceViewModel.SelectedModel))
                        {
                            PublishCompressorPoints(c);
                        }

                        if (e.PropertyName is not null && AccessCodePropertyNames.Contains(e.PropertyName))
                            PersistAccessCodesForCompressor(c);
                        // The write-privilege state is updated only while the server runs, and
                        // only for the three properties that can affect it.
                        if (IsServerRunning && e.PropertyName is
                            nameof(CompressorInstanceViewModel.CompressorType) or
                            nameof(CompressorInstanceViewModel.IsTtMode) or
                            nameof(CompressorInstanceViewModel.VtWritePrivilege))
                        {
                            UpdateVtWritePrivilegeState(c);
                        }

                        if (IsPrimaryBehaviorStatusProperty(e.PropertyName))
                            RefreshPrimaryBehaviorStatus();
                    };

                    c.OnLimitChangedExternally = (alertId, isAlarm, fmValue) =>
                    {
                        // The key is the compressor type, not its number, so the override is
                        // stored per type and a later write with the same key replaces it.
                        var limitKey = (c.CompressorType, alertId, isAlarm);
                        _storedLimitOverrides[limitKey] = new StoredRuntimeLimitOverride(
                            fmValue,
                            CompressorRuntimeLimitSourceKind.ExternalModbusWrite,
                            "External Modbus write");
                        Console.WriteLine($"[CompressorsViewModel] External Modbus write persisted: type={c.CompressorType} alertId={alertId} isAlarm={isAlarm} value={fmValue:F2}");
                        OnExternalLimitUpdate?.Invoke(alertId, isAlarm, fmValue);
                    };

                    // Limits are applied before the compressor is added and published, so its
                    // first published state already includes stored overrides.
                    ApplyStoredLimitsToCompressor(c);
                    Compressors.Add(c);
                    // The first compressor created becomes the default selection only when nothing
                    // is selected yet.
                    SelectedLiveCompressor ??= c;
                    SelectedBehaviorCompressor ??= c;
                    // The checked cast throws OverflowException for a compressor number above 255
                    // instead of wrapping it.
                    _systemPointFoundation.PublishCompressor(
                        c.CompressorNumber,
                        c.CompressorType,
                        c.SelectedModel,
                        checked((byte)c.CompressorNumber),
                        c.SystemPointCatalog,
                        c.GetSystemPointObservationSnapshot(),
                        refreshCatalog: false,
                        c.CaptureOverviewStatus());
                    RefreshPrimaryBehaviorStatus();
                }
            }
            else if (Compressors.Count > CompressorCount)
            {
                while (Compressors.Count > CompressorCount)
                {
                    // Compressors are removed from the end, so the lowest numbers are kept; each
                    // one is disposed only if it implements IDisposable.
                    var removed = Compressors[^1];
                    (removed as IDisposable)?.Dispose();
                    Compressors.RemoveAt(Compressors.Count - 1);
                    // A removed selection moves to the first remaining compressor, or to null when
                    // none are left.
                    if (SelectedLiveCompressor == removed)
                        SelectedLiveCompressor = Compressors.FirstOrDefault();
                    _systemPointFoundation.RemoveCompressor(removed.CompressorNumber);
                    if (SelectedBehaviorCompressor == removed)
                        SelectedBehaviorCompressor = Compressors.FirstOrDefault();
                    RefreshPrimaryBehaviorStatus();
                }
            }
            // This final check also covers no resize, or a selection set to a compressor no longer
            // in the list.
            if (SelectedLiveCompressor is null || !Compressors.Contains(SelectedLiveCompressor))
                SelectedLiveCompressor = Compressors.FirstOrDefault();
            // The first compressor, if any, is collapsed after every resize.
            if (Compressors.Count > 0)
                Compressors[0].IsExpanded = false;
            RefreshPrimaryBehaviorStatus();
        }

        private static bool IsPrimaryBehaviorStatusProperty(string? propertyName)
        {
            // A null name matches none of these eight names, so it returns false.
            return propertyName is
                nameof(CompressorInstanceViewModel.BehaviorIdentity) or
                nameof(CompressorInstanceViewModel.BehaviorTableResolution) or
                nameof(CompressorInstanceViewModel.BehaviorTableSourceMode) or
                nameof(CompressorInstanceViewModel.ModelProfileResolution) or
                nameof(CompressorInstanceViewModel.CompressorType) or
                nameof(CompressorInstanceViewModel.SelectedModel) or
                nameof(CompressorInstanceViewModel.SelectedRefrigerant) or
                nameof(CompressorInstanceViewModel.IsTtMode);
        }
    }
