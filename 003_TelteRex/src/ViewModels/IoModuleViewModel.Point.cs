/*
 * Loads, clears and applies the point-configuration functions that label each I/O channel. The
 * point-config service owns the loaded data and raises FunctionsChanged. The handler then
 * re-applies functions on the UI thread, numbering each channel group from 1 and asking the
 * service for the function of that type code and number. Finally it refreshes the views and
 * counts.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class IoModuleViewModel
    {
        /// <summary>
        /// The service is loaded only when the dialog returns OK; cancelling leaves the current
        /// configuration.
        /// </summary>
        [RelayCommand]
        private void LoadPointConfig()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "XML Files (*.xml)|*.xml|All Files (*.*)|*.*",
                Title = "Select PointConfig.xml",
                InitialDirectory = _pointConfigFunctions.InitialDirectory,
                FileName = "PointConfig.xml"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadPointConfigFromFile(dialog.FileName);
            }
        }

        /// <summary>
        /// Any load exception is reported in the status rather than propagated.
        /// </summary>
        private void LoadPointConfigFromFile(string filePath)
        {
            try
            {
                var loadedCount = _pointConfigFunctions.Load(filePath);
                StatusMessage = $"Loaded {loadedCount} point functions from {System.IO.Path.GetFileName(filePath)}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error loading config: {ex.Message}";
            }
        }

        [RelayCommand]
        private void ClearPointConfig()
        {
            _pointConfigFunctions.Clear();
            StatusMessage = "Point config cleared";
        }

        private void OnPointConfigFunctionsChanged(object? sender, EventArgs e)
        {
            RunOnUiThread(ApplyPointConfigFunctions);
        }

        /// <summary>
        /// The type codes match the name prefixes used when the channels are created.
        /// </summary>
        private void ApplyPointConfigFunctions()
        {
            RefreshPointConfigSource();
            ApplyFunctions(AnalogOutputs, "AO");
            ApplyFunctions(DigitalOutputs, "DO");
            ApplyFunctions(TemperatureInputs, "TI");
            ApplyFunctions(AnalogInputs, "AI");
            ApplyFunctions(DigitalInputs, "DI");
            RefreshIoPresentation();
        }

        private void RefreshPointConfigSource()
        {
            OnPropertyChanged(nameof(LoadedPointConfigPath));
            OnPropertyChanged(nameof(PointConfigSourceSummary));
            OnPropertyChanged(nameof(PointConfigSourceDetail));
            OnPropertyChanged(nameof(PointConfigSourceToolTip));
        }

        /// <summary>
        /// Numbering follows collection order starting at 1, so the third digital input is looked
        /// up as DI 3. Channels of any other type are skipped but still consume a number.
        /// </summary>
        private void ApplyFunctions<TChannel>(
            System.Collections.Generic.IEnumerable<TChannel> channels,
            string type)
        {
            var channelNumber = 1;
            foreach (var channel in channels)
            {
                var function = _pointConfigFunctions.GetFunction(type, channelNumber++);
                switch (channel)
                {
                    case IoAnalogChannel analog:
                        analog.Function = function;
                        break;
                    case IoDigitalChannel digital:
                        digital.Function = function;
                        break;
                }
            }
        }
    }
}
