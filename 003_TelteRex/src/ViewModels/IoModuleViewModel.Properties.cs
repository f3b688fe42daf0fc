/*
 * Holds the expand and selection state of the I/O panel, together with the change handlers that
 * the generated observable properties call. Connection handlers refresh the summary and persist
 * settings. The temperature-unit handler converts the displayed values. Error-simulation handlers
 * funnel into ApplyErrorSimulationSettings, with the numeric ones clamping first.
 */
using System.IO.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class IoModuleViewModel
    {
        [ObservableProperty]
        private bool _isDigitalInputsExpanded = true;

        [ObservableProperty]
        private bool _isAnalogInputsExpanded = true;

        [ObservableProperty]
        private bool _isTemperatureInputsExpanded = true;

        [ObservableProperty]
        private bool _isAnalogOutputsExpanded = true;

        [ObservableProperty]
        private bool _isDigitalOutputsExpanded = true;

        /// <summary>
        /// Index into IoGroups; 0 is the digital inputs.
        /// </summary>
        [ObservableProperty]
        private int _selectedIoGroup = 0;

        [ObservableProperty]
        private bool _isIoConnectionExpanded = false;

        /// <summary>
        /// Refreshes the options for the new transport and rebuilds the error-simulation lists,
        /// because exception and action options depend on TCP; saving is skipped while stored
        /// settings are being applied.
        /// </summary>
        partial void OnConnectionTypeChanged(ModbusConnectionType value)
        {
            OnPropertyChanged(nameof(IoConnectionSummary));

            if (value == ModbusConnectionType.Tcp)
            {
                RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: true);
            }
            else
            {
                RefreshSerialPortOptions();
            }

            RefreshErrorSimulationOptionsForConnection();

            PersistConnectionSettings();
        }

        partial void OnIpAddressChanged(string value)
        {
            OnPropertyChanged(nameof(IoConnectionSummary));
            // Recomputes the warning against the cached list of assigned addresses.
            UpdateIpAddressWarningState();
            PersistConnectionSettings();
        }

        partial void OnTcpPortChanged(int value)
        {
            OnPropertyChanged(nameof(IoConnectionSummary));
            PersistConnectionSettings();
        }

        partial void OnSerialPortNameChanged(string value)
        {
            OnPropertyChanged(nameof(IoConnectionSummary));
            PersistConnectionSettings();
        }

        partial void OnBaudRateChanged(int value)
        {
            OnPropertyChanged(nameof(IoConnectionSummary));
            PersistConnectionSettings();
        }

        partial void OnDataBitsChanged(int value)
        {
            PersistConnectionSettings();
        }

        partial void OnParityChanged(Parity value)
        {
            PersistConnectionSettings();
        }

        partial void OnStopBitsChanged(StopBits value)
        {
            PersistConnectionSettings();
        }
        
        /// <summary>
        /// Converts each displayed temperature from the previous unit to the new one, using
        /// _lastTemperatureUnit as the source: 65 shown in Metric becomes 149.0 in Imperial. Writes
        /// are suppressed because the Celsius value is unchanged.
        /// </summary>
        partial void OnTemperatureUnitChanged(TemperatureUnit value)
        {
            _suppressWrites = true;
            try
            {
                for (int i = 0; i < TemperatureInputs.Count; i++)
                {
                    var currentValue = TemperatureInputs[i].Value;
                    var valC = _lastTemperatureUnit == TemperatureUnit.Imperial ? FahrenheitToCelsius(currentValue) : currentValue;
                    var newVal = value == TemperatureUnit.Imperial ? CelsiusToFahrenheit(valC) : valC;
                    TemperatureInputs[i].Value = RoundTemperatureValue(newVal);
                }
            }
            finally
            {
                _suppressWrites = false;
            }
            // Must be updated after the loop, which reads the old unit.
            _lastTemperatureUnit = value;
            OnPropertyChanged(nameof(IsMetricTemperature));
        }

        /// <summary>
        /// The LED timer runs only while the server runs; stopping also turns the LED off.
        /// </summary>
        partial void OnIsServerRunningChanged(bool value)
        {
            OnPropertyChanged(nameof(CanChangeTemperatureProfile));

            if (value)
            {
                _ledTimer.Start();
            }
            else
            {
                _ledTimer.Stop();
                IsLedOn = false;
            }
        }

        partial void OnIsErrorSimulationPanelOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(ErrorSimulationButtonText));
        }

        partial void OnIsErrorSimulationEnabledChanged(bool value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationExceptionChanged(ModbusErrorSimulationExceptionOption? value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationScopeChanged(ModbusErrorSimulationScopeOption? value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationTriggerChanged(ModbusErrorSimulationTriggerOption? value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationActionChanged(ModbusErrorSimulationActionOption? value)
        {
            ApplyErrorSimulationSettings();
        }

        /// <summary>
        /// Out-of-range values are replaced, which re-enters this handler with the clamped value;
        /// the return prevents applying twice. For example, 0 becomes 1, and the nested call
        /// applies.
        /// </summary>
        partial void OnErrorSimulationRequestCountChanged(int value)
        {
            if (value < 1)
            {
                ErrorSimulationRequestCount = 1;
                return;
            }

            if (value > 10000)
            {
                ErrorSimulationRequestCount = 10000;
                return;
            }

            ApplyErrorSimulationSettings();
        }

        /// <summary>
        /// Same clamping pattern over 0..120000 ms.
        /// </summary>
        partial void OnErrorSimulationDelayMillisecondsChanged(int value)
        {
            if (value < 0)
            {
                ErrorSimulationDelayMilliseconds = 0;
                return;
            }

            if (value > 120000)
            {
                ErrorSimulationDelayMilliseconds = 120000;
                return;
            }

            ApplyErrorSimulationSettings();
        }

        partial void OnErrorSimulationUnitIdChanged(string value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnErrorSimulationAddressStartChanged(string value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnErrorSimulationAddressEndChanged(string value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedIoGroupChanged(int value)
        {
            RefreshIoPresentation();
        }
    }
}
