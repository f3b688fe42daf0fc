/*
 * Property-change hooks for the compressor view model, run whenever the matching observable
 * property gets a new value. Connection fields are saved through PersistConnectionSettings, and
 * switching connection type also refreshes the IP or serial-port choices. Error-simulation fields
 * are pushed on through ApplyErrorSimulationSettings, after numeric ones are clamped to range. The
 * server-running flag drives command availability and the LED timer. The state-based toggle
 * rewrites the simulation JSON file on disk, while the mode-label selection is translated into a
 * SimulationModeType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Services;
using TelteRex.Models;

namespace TelteRex.ViewModels
{
    public partial class CompressorsViewModel : ViewModelBase
    {
        private List<List<string>> _ttRowRawCsvFieldValues = new();
        private List<List<string>> _vtRowRawCsvFieldValues = new();

        /// <summary>
        /// The new count is saved to settings unless the suppression flag is set, and it is saved
        /// even while the server runs. In that case the compressors are not rebuilt and only a
        /// status message is shown.
        /// </summary>
        partial void OnCompressorCountChanged(int value)
        {
            if (!_suppressWorkingConfigurationSynchronization)
            {
                _settingsService.LiveCompressorCount = value;
                _settingsService.SaveSettings();
            }

            if (IsServerRunning)
            {
                StatusMessage = "Stop server before changing compressor count";
            }
            else
            {
                InitializeCompressors();
            }
        }

        partial void OnConnectionTypeChanged(ModbusConnectionType value)
        {
            // Ethernet refreshes the assigned-address list, and any other connection type
            // refreshes the serial ports. Both paths then rebuild the error-simulation options for
            // the new transport before saving.
            if (value == ModbusConnectionType.Tcp)
            {
                // Switching to Ethernet fills a blank IP with the preferred assigned address.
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
            // The warning state is updated before saving, so it reflects the address about to be
            // persisted.
            UpdateIpAddressWarningState();
            PersistConnectionSettings();
        }

        partial void OnTcpPortChanged(int value)
        {
            PersistConnectionSettings();
        }

        partial void OnSerialPortNameChanged(string value)
        {
            PersistConnectionSettings();
        }

        partial void OnBaudRateChanged(int value)
        {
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

        partial void OnIsServerRunningChanged(bool value)
        {
            // CanSelectFastSerial and the three commands depend on the running state, so bindings
            // and CanExecute must be re-queried here or buttons keep their old enabled state.
            OnPropertyChanged(nameof(CanSelectFastSerial));
            StartSerialCaptureCommand.NotifyCanExecuteChanged();
            StartServerCommand.NotifyCanExecuteChanged();
            StopServerCommand.NotifyCanExecuteChanged();

            if (value)
            {
                _ledTimer.Start();
            }
            else
            {
                // Stopping the timer alone could leave the LED frozen lit, so it is also forced
                // off.
                _ledTimer.Stop();
                IsLedOn = false;
            }
        }

        partial void OnIsApplicationMetricUnitChanged(bool value)
        {
            // Pushes the unit choice to each compressor currently in the collection; compressors
            // created later are not touched here.
            foreach (var compressor in Compressors)
            {
                compressor.IsMetricUnit = value;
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

        partial void OnSelectedErrorSimulationExceptionChanged(ModbusErrorSimulationExceptionOption value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationScopeChanged(ModbusErrorSimulationScopeOption value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationTriggerChanged(ModbusErrorSimulationTriggerOption value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnSelectedErrorSimulationActionChanged(ModbusErrorSimulationActionOption value)
        {
            ApplyErrorSimulationSettings();
        }

        partial void OnErrorSimulationRequestCountChanged(int value)
        {
            // Assigning the clamped value re-enters this handler, and that second run applies the
            // settings. The return stops an out-of-range value from being applied. For example, 0
            // becomes 1, the handler runs again with 1 and applies it. The allowed range is 1 to
            // 10000.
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

        partial void OnErrorSimulationDelayMillisecondsChanged(int value)
        {
            // Same clamp-and-reenter pattern with a range of 0 to 120000 ms. For example, 150000
            // is set to 120000, which then applies on the nested call.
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

        partial void OnStateBasedSimulationEnabledChanged(bool value)
        {
            try
            {
                // The loaded configuration is changed only in memory here. The file on disk is
                // updated separately by the rewrite below.
                var currentConfig = _simulationSettingsLoader.LoadSimulationConfiguration();

                currentConfig.SimulationMode = value ? "state-based" : "off";

                if (currentConfig.StateBasedSimulation != null)
                {
                    currentConfig.StateBasedSimulation.Enabled = value;
                }
                
                var configPath = ConfigPaths.Get("StateBasedSimulationConfig.json");
                // The file is only rewritten when it already exists; no new file is created.
                if (File.Exists(configPath))
                {
                    var jsonContent = File.ReadAllText(configPath);
                    // The JSON is parsed into a JsonElement and rebuilt as a dictionary, so
                    // unknown top-level properties survive the rewrite unchanged.
                    var existingConfig = JsonSerializer.Deserialize<JsonElement>(jsonContent);
                    
                    var updatedConfig = new Dictionary<string, object>();
                    foreach (var property in existingConfig.EnumerateObject())
                    {
                        if (property.Name == "stateBasedSimulation")
                        {
                            var stateBasedObj = new Dictionary<string, object>();
                            foreach (var subProperty in property.Value.EnumerateObject())
                            {
                                // Only "enabled" inside "stateBasedSimulation" takes the new
                                // value. Other sub-properties are converted by JSON kind.
                                if (subProperty.Name == "enabled")
                                {
                                    stateBasedObj[subProperty.Name] = value;
                                }
                                else
                                {
                                    // Numbers come back as double, so an integer such as 5 is
                                    // written as 5 again, while 5.0 may lose its fraction digit.
                                    // Sub-properties with a JSON null value match no branch and
                                    // are left out of the rewritten object.
                                    if (subProperty.Value.ValueKind == JsonValueKind.String)
                                        stateBasedObj[subProperty.Name] = subProperty.Value.GetString() ?? "";
                                    else if (subProperty.Value.ValueKind == JsonValueKind.Number)
                                        stateBasedObj[subProperty.Name] = subProperty.Value.GetDouble();
                                    else if (subProperty.Value.ValueKind == JsonValueKind.True || subProperty.Value.ValueKind == JsonValueKind.False)
                                        stateBasedObj[subProperty.Name] = subProperty.Value.GetBoolean();
                                    else if (subProperty.Value.ValueKind == JsonValueKind.Array)
                                    {
                                        var list = new List<string>();
                                        foreach (var item in subProperty.Value.EnumerateArray())
                                        {
                                            // GetString throws on non-string items, so an array of
                                            // numbers ends up in the catch and the file is not
                                            // written.
                                            list.Add(item.GetString() ?? "");
                                        }
                                        stateBasedObj[subProperty.Name] = list;
                                    }
                                    else if (subProperty.Value.ValueKind == JsonValueKind.Object)
                                    {
                                        // Nested objects are kept as JsonElement, which the
                                        // serializer writes back as-is.
                                        stateBasedObj[subProperty.Name] = subProperty.Value;
                                    }
                                }
                            }
                            updatedConfig[property.Name] = stateBasedObj;
                        }
                        else if (property.Name == "simulationMode")
                        {
                            // Update simulationMode to match the new state
                            updatedConfig[property.Name] = value ? "state-based" : "off";
                        }
                        else
                        {
                            updatedConfig[property.Name] = property.Value;
                        }
                    }
                    
                    // Adds the mode key when the file lacked it. For example, a file with only
                    // "stateBasedSimulation" gains "simulationMode": "off" when the toggle is
                    // cleared.
                    if (!updatedConfig.ContainsKey("simulationMode"))
                    {
                        updatedConfig["simulationMode"] = value ? "state-based" : "off";
                    }
                    
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    var jsonString = JsonSerializer.Serialize(updatedConfig, options);
                    // The whole file is replaced with the indented dictionary, so original
                    // formatting and key order inside converted objects follow dictionary
                    // insertion order.
                    File.WriteAllText(configPath, jsonString);
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to the console and not rethrown, so the toggle keeps
                // its new value even if the file update failed.
                Console.WriteLine($"[CompressorsViewModel] Error updating state-based simulation config: {ex.Message}");
            }
        }

        partial void OnSelectedSimulationModeChanged(string value)
        {
            // While the suppression flag is set, the mode type is left untouched.
            if (_suppressModeSelectionSync)
            {
                return;
            }

            // Either the state-based label or "Trained Model" selects StateBased. Any other
            // string, including null, selects Off.
            SelectedSimulationModeType = value == ModeStateBasedLabel || value == "Trained Model"
                ? SimulationModeType.StateBased
                : SimulationModeType.Off;
        }
    }
}
