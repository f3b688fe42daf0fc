/*
 * Holds the static lookup data and records for compressor behavior tables, plus the change
 * handlers that run when simulation mode, training type, training flag, selected behavior
 * compressor or CSV-loaded state change. The simulation-mode handler narrows the request to
 * StateBased or Off and checks whether any behavior runtime is missing. If one is missing, it
 * forces Off and warns the user. Otherwise it propagates the mode to the labels, the bound
 * properties and every compressor. The other handlers only raise change notifications or refresh
 * status.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using FluentModbus;
using PidLab.Core;

namespace TelteRex.ViewModels
{
    /// <summary>
    /// Manages simulation-backed compressors and the primary compressor's detailed runtime ownership.
    /// </summary>
    public partial class CompressorsViewModel : ViewModelBase
    {
        /// <summary>
        /// Three fixed JSON file names, one for each of the TT, VT and Mixed suffixes, shared by
        /// all instances.
        /// </summary>
        private static readonly string[] CanonicalTrainedTableFileNames =
        {
            "TrainedStateTables_TT.json",
            "TrainedStateTables_VT.json",
            "TrainedStateTables_Mixed.json"
        };

        /// <summary>
        /// Built once per type from a new registry's default variable names and shared by every
        /// instance.
        /// </summary>
        private static readonly IReadOnlyList<string> RequiredBehaviorPointNames =
            new CompressorChartMetadataRegistry().GetDefaultVariableNames();

        /// <summary>
        /// Ordinal comparison, so a name matches only with exact casing.
        /// </summary>
        private static readonly HashSet<string> AccessCodePropertyNames = new(StringComparer.Ordinal)
        {
            nameof(CompressorInstanceViewModel.TtOemAccessCode),
            nameof(CompressorInstanceViewModel.VtOemUserId),
            nameof(CompressorInstanceViewModel.VtOemAccessCode)
        };

        /// <summary>
        /// Positional record, so two manifests are equal when every component is equal; Files is
        /// compared by reference.
        /// </summary>
        private sealed record BehaviorDataBackupManifest(
            string SchemaVersion,
            DateTimeOffset CreatedAt,
            string SelectedTrainingType,
            string SelectedBehaviorKey,
            string SelectedBehaviorDisplayName,
            IReadOnlyList<string> Files);

        private sealed partial record BehaviorTableAnalysis(
            IReadOnlyList<TrainStateTables.StateDetail> StateDetails,
            IReadOnlyDictionary<CompressorState, IReadOnlyList<string>> MissingBehaviorPointsByState,
            bool HasTable,
            bool HasReadError)
        {
            /// <summary>
            /// Counts every occurrence across states, so a point missing in two states counts
            /// twice; with {Running: [A, B], Idle: [A]} this gives 3.
            /// </summary>
            public int MissingBehaviorPointOccurrenceCount =>
                MissingBehaviorPointsByState.Sum(item => item.Value.Count);

            /// <summary>
            /// Recomputed on every access; the same example yields [A, B], with duplicates removed
            /// and names sorted ordinally.
            /// </summary>
            public IReadOnlyList<string> DistinctMissingBehaviorPoints =>
                MissingBehaviorPointsByState
                    .SelectMany(item => item.Value)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray();
        }

        /// <summary>
        /// Normalizes the requested simulation mode, blocks the state-based mode when a behavior runtime is missing,
        /// and propagates the resulting mode to every compressor.
        /// </summary>
        partial void OnSelectedSimulationModeTypeChanged(SimulationModeType value)
        {
            // Every value other than StateBased, including TableDriven, collapses to Off.
            var effectiveMode = value == SimulationModeType.StateBased
                ? SimulationModeType.StateBased
                : SimulationModeType.Off;
            // Writes the backing field directly and then notifies, so bindings show the corrected
            // mode without going through the setter again.
            if (value != effectiveMode)
            {
                _selectedSimulationModeType = effectiveMode;
                OnPropertyChanged(nameof(SelectedSimulationModeType));
            }

            // This flag is true only during the internal reset to Off below, so that nested call
            // skips validation.
            if (!_suppressModeValidation)
            {
                string? blockReason = null;
                if (effectiveMode == SimulationModeType.StateBased && HasUnavailableBehaviorRuntime)
                {
                    blockReason = GetResourceFormat(
                        "LiveMode_BlockBehaviorRuntimeMissingFormat",
                        "Compressor Behavior Model has no runtime table for: {0}.\n\nChoose Global fallback for those compressors, or build and approve their selected model tables in Simulation Setup.\n\nSwitching simulation Off.",
                        new object[] { UnavailableBehaviorCompressorSummary });
                }

                if (blockReason != null)
                {
                    // Assigning Off re-enters this handler with the flag set, so the nested call
                    // applies and propagates Off. The outer call then returns without propagating
                    // StateBased.
                    _suppressModeValidation = true;
                    SelectedSimulationModeType = SimulationModeType.Off;
                    _suppressModeValidation = false;

                    var app = Application.Current;
                    // Without a running Application no warning is shown, but the mode has already
                    // been forced to Off.
                    if (app == null)
                    {
                        return;
                    }

                    Action showBlockReason = () =>
                        MessageBox.Show(blockReason, "Simulation Mode", MessageBoxButton.OK, MessageBoxImage.Warning);

                    // With a visible main window the modal warning shows at once. Otherwise it is
                    // queued at ContextIdle, so it runs after pending higher-priority dispatcher
                    // work.
                    var mainWindow = app.MainWindow;
                    if (mainWindow != null && mainWindow.IsVisible)
                    {
                        showBlockReason();
                        return;
                    }

                    app.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, showBlockReason);
                    return;
                }
            }

            ActiveSimulationMode = effectiveMode;
            // The flag is held true only while the label is assigned, so code that checks it can
            // tell this assignment came from here.
            _suppressModeSelectionSync = true;
            SelectedSimulationMode = effectiveMode switch
            {
                SimulationModeType.Off => ModeOffLabel,
                SimulationModeType.TableDriven => ModeTableDrivenLabel,
                SimulationModeType.StateBased => ModeStateBasedLabel,
                _ => ModeFormulaLabel
            };
            _suppressModeSelectionSync = false;
            StateBasedSimulationEnabled = effectiveMode == SimulationModeType.StateBased;

            OnPropertyChanged(nameof(SimulationModeDescription));
            OnPropertyChanged(nameof(SelectedSimulationModeTooltip));
            OnPropertyChanged(nameof(SimulationModeWarning));
            OnPropertyChanged(nameof(HasSimulationModeWarning));
            OnPropertyChanged(nameof(ShowFormulaPanel));
            OnPropertyChanged(nameof(ShowCsvWarning));
            OnPropertyChanged(nameof(ShowCsvInfoPanel));
            OnPropertyChanged(nameof(ShowTrainedWarning));
            OnPropertyChanged(nameof(ShowTrainedModelPanel));
            OnPropertyChanged(nameof(SimulationCardTitle));
            OnPropertyChanged(nameof(SimulationCardStatusLevel));
            OnPropertyChanged(nameof(SimulationCardStatusSummary));

            // Compressors receive the mode only after the view-facing properties have been
            // notified.
            foreach (var compressor in Compressors)
            {
                compressor.SetSimulationMode(effectiveMode);
            }

            Console.WriteLine($"[CompressorsViewModel] Simulation mode set to: {effectiveMode}");
        }

        /// <summary>
        /// Only the tooltips depend on the training type here.
        /// </summary>
        partial void OnSelectedTrainingTypeChanged(string value)
        {
            OnPropertyChanged(nameof(SelectedTrainingFilesTooltip));
            OnPropertyChanged(nameof(ClearTrainingDataTooltip));
        }

        /// <summary>
        /// Refreshes the gate for engineering actions and the command can-execute state whenever
        /// training starts or stops.
        /// </summary>
        partial void OnIsTrainingChanged(bool value)
        {
            OnPropertyChanged(nameof(CanRunBehaviorEngineeringActions));
            NotifyBehaviorEngineeringCommandStateChanged();
        }

        /// <summary>
        /// Changing the selected compressor refreshes the primary behavior status, including when
        /// the selection becomes null.
        /// </summary>
        partial void OnSelectedBehaviorCompressorChanged(CompressorInstanceViewModel? value)
        {
            RefreshPrimaryBehaviorStatus();
        }

        /// <summary>
        /// Loading or unloading a CSV changes which warnings and panels show, so the same card
        /// status properties as the mode handler are refreshed.
        /// </summary>
        partial void OnIsCsvFileLoadedChanged(bool value)
        {
            OnPropertyChanged(nameof(SimulationModeWarning));
            OnPropertyChanged(nameof(HasSimulationModeWarning));
            OnPropertyChanged(nameof(ShowCsvWarning));
            OnPropertyChanged(nameof(ShowCsvInfoPanel));
            OnPropertyChanged(nameof(SimulationCardStatusLevel));
            OnPropertyChanged(nameof(SimulationCardStatusSummary));
        }
    }
}
