/*
 * Drives the Modbus error-simulation panel. The selected exception, scope, trigger and action
 * options, plus the unit and address filters, are validated and turned into a
 * ModbusErrorSimulationRule that is pushed to the Modbus service, and ErrorSimulationStatus
 * reports the outcome. Every error-simulation property change handler in the Properties part
 * funnels into ApplyErrorSimulationSettings. Code that changes several inputs at once therefore
 * raises _suppressErrorSimulationApply first and applies once afterwards. Each failed check
 * disables simulation in the service rather than leaving an older rule active. Hits reported by
 * the service are marshalled to the UI thread, and an exhausted hit switches simulation off
 * without re-applying.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class IoModuleViewModel
    {
        /// <summary>
        /// Whether the panel is shown; its change handler refreshes ErrorSimulationButtonText.
        /// </summary>
        [ObservableProperty]
        private bool _isErrorSimulationPanelOpen;

        /// <summary>
        /// Master switch; turning it on or off re-runs ApplyErrorSimulationSettings through its
        /// change handler.
        /// </summary>
        [ObservableProperty]
        private bool _isErrorSimulationEnabled;

        [ObservableProperty]
        private ModbusErrorSimulationExceptionOption? _selectedErrorSimulationException;

        [ObservableProperty]
        private ModbusErrorSimulationScopeOption? _selectedErrorSimulationScope;

        [ObservableProperty]
        private ModbusErrorSimulationTriggerOption? _selectedErrorSimulationTrigger;

        [ObservableProperty]
        private ModbusErrorSimulationActionOption? _selectedErrorSimulationAction;

        /// <summary>
        /// Number of requests for the request-count trigger; the change handler clamps it to
        /// 1..10000.
        /// </summary>
        [ObservableProperty]
        private int _errorSimulationRequestCount = 1;

        /// <summary>
        /// Delay in milliseconds, clamped to 0..120000 by its change handler; the armed status
        /// mentions it only when it is greater than zero.
        /// </summary>
        [ObservableProperty]
        private int _errorSimulationDelayMilliseconds;

        /// <summary>
        /// Kept as text so a blank entry can mean any unit; TryParseOptionalByte parses it on each
        /// apply.
        /// </summary>
        [ObservableProperty]
        private string _errorSimulationUnitId = string.Empty;

        /// <summary>
        /// Blank means no lower bound; TryParseOptionalUShort parses it, and the result is checked
        /// against the end address.
        /// </summary>
        [ObservableProperty]
        private string _errorSimulationAddressStart = string.Empty;

        [ObservableProperty]
        private string _errorSimulationAddressEnd = string.Empty;

        /// <summary>
        /// User-facing summary of the current state: off, locked, a validation error, armed, or the
        /// last injected hit.
        /// </summary>
        [ObservableProperty]
        private string _errorSimulationStatus = "Off";

        /// <summary>
        /// Rebuilt by InitializeErrorSimulationOptions; the exception and action lists depend on
        /// whether the connection is TCP.
        /// </summary>
        public ObservableCollection<ModbusErrorSimulationExceptionOption> ErrorSimulationExceptionOptions { get; } = new();
        public ObservableCollection<ModbusErrorSimulationScopeOption> ErrorSimulationScopeOptions { get; } = new();
        public ObservableCollection<ModbusErrorSimulationTriggerOption> ErrorSimulationTriggerOptions { get; } = new();
        public ObservableCollection<ModbusErrorSimulationActionOption> ErrorSimulationActionOptions { get; } = new();

        public string ErrorSimulationButtonText => IsErrorSimulationPanelOpen
            ? Text("ErrorSim_ButtonHide", "Hide Error Sim")
            : Text("ErrorSim_ButtonShow", "Error Sim");
        /// <summary>
        /// Evaluated on every read from the license service; RefreshLicenseAccess raises its change
        /// notification when the license changes.
        /// </summary>
        public bool HasErrorSimulationAccess => _licenseService.HasFeature("EngineeringTuning");
        public string ErrorSimulationAccessToolTip => HasErrorSimulationAccess
            ? Text("ErrorSim_ButtonTooltip", "Open or hide the Modbus error simulation panel. Use it to inject exception responses, delayed responses, or TCP drops for controller error-handling tests.")
            : Text("ErrorSim_LockedEngineeringTuning", "Error Simulation requires the Engineering Tuning license feature.");
        /// <summary>
        /// True when the settings flag is on or the license is full.
        /// </summary>
        public bool IsAdvancedMode => _settingsService.AdvancedMode || _licenseService.IsFullLicense;
        private bool IsTcpErrorSimulationConnection => ConnectionType == ModbusConnectionType.Tcp;

        /// <summary>
        /// Without the license feature the panel stays closed, and the locked message is shown in
        /// the status instead.
        /// </summary>
        [RelayCommand]
        private void ToggleErrorSimulationPanel()
        {
            if (!HasErrorSimulationAccess)
            {
                ErrorSimulationStatus = ErrorSimulationAccessToolTip;
                return;
            }

            IsErrorSimulationPanelOpen = !IsErrorSimulationPanelOpen;
        }

        /// <summary>
        /// Switching IsErrorSimulationEnabled off already triggers an apply; the explicit disable
        /// and Off text then set the final state whatever the suppression flag or license state.
        /// </summary>
        [RelayCommand]
        private void ClearErrorSimulation()
        {
            IsErrorSimulationEnabled = false;
            _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
            ErrorSimulationStatus = OffText();
        }

        /// <summary>
        /// Called when the connection type changes. The previous suppression value is restored
        /// instead of cleared, so a caller that is already batching changes stays in control, and
        /// this method applies only when nothing outer is suppressing.
        /// </summary>
        private void RefreshErrorSimulationOptionsForConnection()
        {
            var previouslySuppressing = _suppressErrorSimulationApply;
            _suppressErrorSimulationApply = true;
            InitializeErrorSimulationOptions();
            _suppressErrorSimulationApply = previouslySuppressing;

            if (!previouslySuppressing)
            {
                ApplyErrorSimulationSettings();
            }
        }

        /// <summary>
        /// Rebuilds all four option lists and reselects by key (code, scope, trigger mode, action),
        /// so a selection survives the rebuild whenever an option with the same key still exists.
        /// Callers suppress applying because each of the four selection assignments fires a change
        /// handler.
        /// </summary>
        private void InitializeErrorSimulationOptions()
        {
            // Keys are captured before the lists are cleared.
            var selectedException = SelectedErrorSimulationException?.Code;
            var selectedScope = SelectedErrorSimulationScope?.Scope;
            var selectedTrigger = SelectedErrorSimulationTrigger?.TriggerMode;
            var selectedAction = SelectedErrorSimulationAction?.Action;

            ErrorSimulationExceptionOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.GetExceptionOptions(IsTcpErrorSimulationConnection))
            {
                ErrorSimulationExceptionOptions.Add(option);
            }

            ErrorSimulationScopeOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.ScopeOptions)
            {
                ErrorSimulationScopeOptions.Add(option);
            }

            ErrorSimulationTriggerOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.TriggerOptions)
            {
                ErrorSimulationTriggerOptions.Add(option);
            }

            ErrorSimulationActionOptions.Clear();
            foreach (var option in ModbusErrorSimulationOptions.GetActionOptions(IsTcpErrorSimulationConnection))
            {
                ErrorSimulationActionOptions.Add(option);
            }

            // Falls back to the first option when the new list lacks the previous key, for example
            // after the connection type changes, and to null when the list is empty.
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

        /// <summary>
        /// Runs when the language changes. It raises the point-source notifications and rebuilds
        /// the options with applying suppressed, so the selections are restored without four
        /// separate applies. It then refreshes the button text and tooltip and rewrites the status
        /// in the current language.
        /// </summary>
        private void RefreshErrorSimulationLocalization()
        {
            RefreshPointConfigSource();
            _suppressErrorSimulationApply = true;
            InitializeErrorSimulationOptions();
            _suppressErrorSimulationApply = false;
            OnPropertyChanged(nameof(ErrorSimulationButtonText));
            OnPropertyChanged(nameof(ErrorSimulationAccessToolTip));

            // An enabled rule is re-applied so the armed status text is rebuilt; otherwise the
            // status shows the locked or off message.
            if (IsErrorSimulationEnabled)
            {
                ApplyErrorSimulationSettings();
            }
            else if (!HasErrorSimulationAccess)
            {
                ErrorSimulationStatus = ErrorSimulationAccessToolTip;
            }
            else
            {
                ErrorSimulationStatus = OffText();
            }
        }

        /// <summary>
        /// Raised from the license service's LicenseChanged event; nothing else changes while
        /// access remains.
        /// </summary>
        private void RefreshLicenseAccess()
        {
            OnPropertyChanged(nameof(IsAdvancedMode));
            OnPropertyChanged(nameof(HasErrorSimulationAccess));
            OnPropertyChanged(nameof(ErrorSimulationAccessToolTip));

            if (HasErrorSimulationAccess)
            {
                return;
            }

            // Both flags are cleared with applying suppressed, so their change handlers do not run
            // ApplyErrorSimulationSettings; the service is then disabled and the locked message
            // shown once.
            _suppressErrorSimulationApply = true;
            IsErrorSimulationEnabled = false;
            IsErrorSimulationPanelOpen = false;
            _suppressErrorSimulationApply = false;
            _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
            ErrorSimulationStatus = ErrorSimulationAccessToolTip;
        }

        /// <summary>
        /// Checks in a fixed order: suppression, license, enabled switch, selections, unit ID,
        /// start address, end address, then range. The first failing check disables simulation in
        /// the service and writes its message to the status, so an invalid edit never leaves an
        /// older rule armed.
        /// </summary>
        private void ApplyErrorSimulationSettings()
        {
            if (_suppressErrorSimulationApply)
            {
                return;
            }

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

            // Any of the four lists can be empty, leaving its selection null.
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

            // A range with only one bound set is allowed; the missing bound stays null in the
            // rule.
            if (addressStart.HasValue && addressEnd.HasValue && addressEnd.Value < addressStart.Value)
            {
                _modbusService.ConfigureErrorSimulation(ModbusErrorSimulationRule.Disabled);
                ErrorSimulationStatus = Text("ErrorSim_StatusEndAddressInvalid", "End address must be greater than or equal to start address.");
                return;
            }

            // Example: Unit ID "5", start "100" and a blank end give UnitIdentifier 5,
            // AddressStart 100 and AddressEnd null.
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

        /// <summary>
        /// Blank or whitespace succeeds with a null value, meaning no unit filter. " 7 " gives 7
        /// after trimming. "0" parses but fails the greater-than-zero check, while "256" and "abc"
        /// fail to parse; both failures return the same unit error message.
        /// </summary>
        private static bool TryParseOptionalByte(string text, out byte? value, out string error)
        {
            value = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (byte.TryParse(text.Trim(), out var parsed) && parsed > 0)
            {
                value = parsed;
                return true;
            }

            error = Text("ErrorSim_StatusUnitInvalid", "Unit ID must be blank or 1-255.");
            return false;
        }

        /// <summary>
        /// Same pattern as TryParseOptionalByte over the full ushort range: blank gives null,
        /// "65535" is accepted, and "65536" or "-1" fails with the address error.
        /// </summary>
        private static bool TryParseOptionalUShort(string text, out ushort? value, out string error)
        {
            value = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            if (ushort.TryParse(text.Trim(), out var parsed))
            {
                value = parsed;
                return true;
            }

            error = Text("ErrorSim_StatusAddressInvalid", "Address must be blank or 0-65535.");
            return false;
        }

        /// <summary>
        /// Builds the Armed status from the rule and the current selections, preferring each
        /// option's display name and falling back to rule values or placeholder text.
        /// </summary>
        private string BuildErrorSimulationArmedStatus(ModbusErrorSimulationRule rule)
        {
            // In request-count mode the count itself is shown, for example "3 requests"; other
            // modes show the trigger's display name.
            var trigger = SelectedErrorSimulationTrigger?.TriggerMode == ModbusErrorSimulationTriggerMode.RequestCount
                ? FormatText("ErrorSim_StatusRequestCountFormat", "{0} requests", rule.RequestCount)
                : SelectedErrorSimulationTrigger?.DisplayName ?? Text("ErrorSim_StatusSelectedTrigger", "selected trigger");

            var unit = rule.UnitIdentifier.HasValue
                ? FormatText("ErrorSim_StatusUnitFormat", "unit {0}", rule.UnitIdentifier.Value)
                : Text("ErrorSim_StatusAllUnits", "all units");
            // A missing bound is shown as the full-range limit: start 100 with no end reads
            // "addresses 100-65535", and no start with end 20 reads "addresses 0-20".
            var address = rule.AddressStart.HasValue || rule.AddressEnd.HasValue
                ? FormatText("ErrorSim_StatusAddressRangeFormat", "addresses {0}-{1}", rule.AddressStart?.ToString() ?? "0", rule.AddressEnd?.ToString() ?? "65535")
                : Text("ErrorSim_StatusAllAddresses", "all addresses");
            var actionName = SelectedErrorSimulationAction?.DisplayName
                ?? ModbusErrorSimulationOptions.GetActionDisplayName(rule.Action);
            // Actions that do not use an exception response are described as a normal response
            // instead of showing the exception code.
            var exceptionName = ModbusErrorSimulationOptions.UsesExceptionResponse(rule.Action)
                ? SelectedErrorSimulationException?.DisplayName
                    ?? rule.ExceptionCode.ToString()
                : Text("ErrorSim_StatusNormalResponse", "normal response");
            var delaySuffix = rule.DelayMilliseconds > 0
                ? FormatText("ErrorSim_StatusDelaySuffixFormat", ", delay/offline {0} ms", rule.DelayMilliseconds)
                : string.Empty;

            return FormatText(
                "ErrorSim_StatusArmedFormat",
                "Armed: {0}, {1}, {2}, {3}, {4}, {5}{6}.",
                actionName,
                exceptionName,
                SelectedErrorSimulationScope?.DisplayName ?? Text("ErrorSim_StatusSelectedScope", "selected scope"),
                trigger,
                unit,
                address,
                delaySuffix);
        }

        /// <summary>
        /// Raised by the Modbus service, possibly off the UI thread. In that case the update is
        /// queued asynchronously with BeginInvoke; otherwise it runs inline.
        /// </summary>
        private void OnErrorSimulationInjected(object? sender, ModbusErrorSimulationHit hit)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => UpdateErrorSimulationHitStatus(hit)));
                return;
            }

            UpdateErrorSimulationHitStatus(hit);
        }

        /// <summary>
        /// Formats the hit into the status and then, if the hit used up the configured requests,
        /// turns the switch off.
        /// </summary>
        private void UpdateErrorSimulationHitStatus(ModbusErrorSimulationHit hit)
        {
            var remaining = hit.RemainingRequests.HasValue
                ? FormatText("ErrorSim_StatusRemainingSuffixFormat", " {0} remaining.", hit.RemainingRequests.Value)
                : string.Empty;
            var actionName = ModbusErrorSimulationOptions.GetActionDisplayName(hit.Action);
            // An OK exception code is reported as a normal response.
            var exceptionName = hit.ExceptionCode == ModbusExceptionCode.OK
                ? Text("ErrorSim_StatusNormalResponse", "normal response")
                : hit.ExceptionCode.ToString();
            var delay = hit.DelayMilliseconds > 0
                ? FormatText("ErrorSim_StatusDelaySentenceFormat", " Delay/offline {0} ms.", hit.DelayMilliseconds)
                : string.Empty;
            ErrorSimulationStatus = FormatText(
                "ErrorSim_StatusInjectedFormat",
                "Injected {0} ({1}) on unit {2}, {3}, address {4}.{5}{6}",
                actionName,
                exceptionName,
                hit.UnitIdentifier,
                hit.FunctionCode,
                hit.StartingAddress,
                delay,
                remaining);

            if (!hit.IsExhausted)
            {
                return;
            }

            // Suppression keeps the change handler from running ApplyErrorSimulationSettings,
            // which would replace the injected message with the Off text; the status keeps the hit
            // details and gains the Complete suffix.
            _suppressErrorSimulationApply = true;
            IsErrorSimulationEnabled = false;
            _suppressErrorSimulationApply = false;
            ErrorSimulationStatus += " " + Text("ErrorSim_StatusComplete", "Complete.");
        }

        private static string OffText() => Text(
            "ErrorSim_StatusOff",
            "Error simulation is off. The device is returning normal Modbus responses.");

        /// <summary>
        /// Localization lookups with English fallbacks, also used by the other parts of this class.
        /// </summary>
        private static string Text(string key, string fallback)
            => Helpers.LocalizationResourceHelper.GetString(key, fallback);

        private static string FormatText(string key, string fallbackFormat, params object[] args)
            => Helpers.LocalizationResourceHelper.Format(key, fallbackFormat, args);
    }
}
