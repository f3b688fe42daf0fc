/*
 * Keeps each compressor's working selection (type, model, refrigerant, lift mode, behavior source
 * mode, voltage, frequency) in step with the settings service, and seeds compressors 2 and up from
 * compressor 1 when they have no stored record. Working-configuration change events are gathered
 * under a lock and applied in one Background-priority dispatcher pass. The same class starts and
 * stops the Modbus TCP or RTU server, seeds holding registers, and on each sync tick reads,
 * merges, writes and publishes every compressor's registers. The
 * _suppressWorkingConfigurationSynchronization flag is shared by the apply, persist and event
 * paths so that saves and applies do not feed back into each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorsViewModel : ViewModelBase
{
    /// <summary>
    /// Copies the changed compressor's behavior table source mode to every compressor with an equal
    /// BehaviorIdentity. For example, if C1 and C3 share an identity and C3 switches to
    /// GlobalFallback, C1 is switched as well.
    /// </summary>
    private void AlignBehaviorSourceForMatchingIdentity(CompressorInstanceViewModel changedCompressor)
    {
        // While a stored selection is being applied or persisted, source modes are not spread to
        // peers, so loading saved state cannot rewrite other compressors.
        if (_suppressWorkingConfigurationSynchronization)
            return;

        // Ordering by number gives a fixed write order; the match includes the changed compressor
        // itself when it is in the collection.
        var matchingCompressors = Compressors
            .Where(item => item.BehaviorIdentity == changedCompressor.BehaviorIdentity)
            .OrderBy(item => item.CompressorNumber)
            .ToArray();
        // With fewer than two matches there is no peer to align.
        if (matchingCompressors.Length < 2)
            return;

        // The flag stays true for the whole write loop and is cleared in finally, so an exception
        // in a setter cannot leave it set.
        _suppressMatchingBehaviorSourceAlignment = true;
        try
        {
            foreach (var item in matchingCompressors)
            {
                // Only compressors whose mode differs are written.
                if (item.BehaviorTableSourceMode != changedCompressor.BehaviorTableSourceMode)
                    item.BehaviorTableSourceMode = changedCompressor.BehaviorTableSourceMode;
            }
        }
        finally
        {
            _suppressMatchingBehaviorSourceAlignment = false;
        }
    }

    /// <summary>
    /// Lists the compressor properties whose changes count as part of the saved per-compressor
    /// selection. Any other name, including null, gives false. BehaviorIdentity stands for lift
    /// mode, voltage and frequency, which PersistSelectionForCompressor reads from it.
    /// </summary>
    private static bool IsPersistentCompressorSelectionProperty(string? propertyName) =>
        propertyName == nameof(CompressorInstanceViewModel.BehaviorIdentity)
        || propertyName == nameof(CompressorInstanceViewModel.BehaviorTableSourceMode)
        || propertyName == nameof(CompressorInstanceViewModel.CompressorType)
        || propertyName == nameof(CompressorInstanceViewModel.IsTtMode)
        || propertyName == nameof(CompressorInstanceViewModel.SelectedModel)
        || propertyName == nameof(CompressorInstanceViewModel.SelectedRefrigerant);

    /// <summary>
    /// Looks up the stored access codes by compressor number and overwrites all three code
    /// properties with the stored values.
    /// </summary>
    private void ApplyStoredAccessCodesToCompressor(CompressorInstanceViewModel compressor)
    {
        var settings = _settingsService.GetCompressorAccessCodes(compressor.CompressorNumber);
        compressor.TtOemAccessCode = settings.TtOemAccessCode;
        compressor.VtOemUserId = settings.VtOemUserId;
        compressor.VtOemAccessCode = settings.VtOemAccessCode;
    }

    /// <summary>
    /// Counterpart of ApplyStoredAccessCodesToCompressor: saves all three codes under the
    /// compressor's number.
    /// </summary>
    private void PersistAccessCodesForCompressor(CompressorInstanceViewModel compressor)
    {
        _settingsService.SaveCompressorAccessCodes(new CompressorAccessCodeSettings
        {
            CompressorNumber = compressor.CompressorNumber,
            TtOemAccessCode = compressor.TtOemAccessCode,
            VtOemUserId = compressor.VtOemUserId,
            VtOemAccessCode = compressor.VtOemAccessCode
        });
    }

    /// <summary>
    /// Chooses the selection to apply: the compressor's own stored record, or a copy of compressor
    /// 1's selection when nothing is persisted for it. For example, C2 with no record while C1 uses
    /// model X gets model X and is then saved with that as its own record, so later calls find a
    /// stored selection.
    /// </summary>
    private void ApplyStoredSelectionToCompressor(CompressorInstanceViewModel compressor)
    {
        var storedSelection = _settingsService.GetCompressorSelection(compressor.CompressorNumber);
        var seededFromPrimaryCompressor = false;
        // Seeding only happens when the stored record has no persisted content, so a compressor
        // with its own saved selection is never replaced by compressor 1's.
        if (!HasPersistedSelection(storedSelection) && TryCreateSelectionFromPrimaryCompressor(compressor.CompressorNumber, out var primarySelection))
        {
            storedSelection = primarySelection;
            seededFromPrimaryCompressor = true;
        }

        // The saved selection is applied only when it differs from the current working state, so
        // identical values are not written again.
        if (!WorkingConfigurationMatches(compressor, storedSelection))
            compressor.ApplySavedSelection(storedSelection);

        // Preserve the automatic primary bridge for compressors seeded before
        // working selection became persistent.  After an explicit Apply, each
        // compressor owns its saved selection and is never overwritten here.
        if (seededFromPrimaryCompressor && !_suppressWorkingConfigurationSynchronization)
            PersistSelectionForCompressor(compressor);
    }

    /// <summary>
    /// Saves the compressor's current working selection under its number; lift mode, voltage and
    /// frequency come from BehaviorIdentity, and the refrigerant is stored as text. The finally
    /// block always clears the suppression flag, so callers must not call this while the flag is
    /// already raised; ApplyStoredSelectionToCompressor checks the flag before calling.
    /// </summary>
    private void PersistSelectionForCompressor(CompressorInstanceViewModel compressor)
    {
        var identity = compressor.BehaviorIdentity;
        // Raising the flag makes OnCompressorWorkingConfigurationChanged and
        // ApplyWorkingConfigurationChange return early for any change this save raises.
        _suppressWorkingConfigurationSynchronization = true;
        try
        {
            _settingsService.SaveCompressorSelection(new CompressorSelectionSettings
            {
                CompressorNumber = compressor.CompressorNumber,
                CompressorType = compressor.CompressorType,
                SelectedModel = compressor.SelectedModel,
                SelectedRefrigerant = compressor.SelectedRefrigerant.ToString(),
                LiftMode = identity.LiftMode.ToString(),
                BehaviorTableSourceMode = compressor.BehaviorTableSourceMode.ToString(),
                ConfiguredVoltage = identity.ConfiguredVoltage,
                FrequencyHz = identity.FrequencyHz,
                SavedUtc = DateTime.UtcNow
            });
        }
        finally
        {
            _suppressWorkingConfigurationSynchronization = false;
        }
    }

    /// <summary>
    /// Handles a committed working-configuration change. Without an application dispatcher the
    /// change is applied at once. Otherwise the change is recorded in the pending fields and only
    /// the first event queues a dispatcher pass. For example, events for C3, C2 and then a count
    /// change before the pass runs give one pass with the count flag set and numbers [2, 3].
    /// </summary>
    private void OnCompressorWorkingConfigurationChanged(object? sender, CompressorWorkingConfigurationChangedEventArgs e)
    {
        if (_suppressWorkingConfigurationSynchronization)
            return;

        // Application.Current can be null, for instance when no WPF application object exists,
        // which is what the synchronous branch covers.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            ApplyWorkingConfigurationChange(
                e.CompressorCountChanged,
                e.CompressorNumber is { } saved ? [saved] : null);
            return;
        }

        // Coalesce one write-first command into one Modbus/UI refresh cycle.
        // The source commits only one compressor; this method refreshes only
        // that expected instance unless the global compressor count changed.
        lock (_workingConfigurationChangeGate)
        {
            // OR keeps a count change from any coalesced event, even if later events do not report
            // one.
            _pendingWorkingConfigurationCountChange |= e.CompressorCountChanged;
            // An event without a compressor number turns the whole pending pass into a refresh of
            // all compressors.
            if (e.CompressorNumber is { } saved)
                _pendingWorkingConfigurationCompressorNumbers.Add(saved);
            else
                _pendingWorkingConfigurationRefreshAll = true;

            // A pass is already queued and will read the values just added, so nothing more is
            // scheduled.
            if (_workingConfigurationRefreshQueued)
                return;

            _workingConfigurationRefreshQueued = true;
        }

        // The dispatch is queued outside the lock; Background priority lets pending input and
        // rendering run first.
        dispatcher.BeginInvoke(DispatcherPriority.Background, ApplyPendingWorkingConfigurationChanges);
    }

    /// <summary>
    /// Takes a snapshot of the pending state under the lock and resets it. The queued flag is
    /// cleared before the work runs, so an event raised during the apply queues a new pass instead
    /// of being lost.
    /// </summary>
    private void ApplyPendingWorkingConfigurationChanges()
    {
        bool compressorCountChanged;
        bool refreshAll;
        int[] compressorNumbers;
        lock (_workingConfigurationChangeGate)
        {
            compressorCountChanged = _pendingWorkingConfigurationCountChange;
            refreshAll = _pendingWorkingConfigurationRefreshAll;
            // Numbers are a set, so duplicates from repeated events collapse; sorting applies them
            // in ascending compressor order.
            compressorNumbers = _pendingWorkingConfigurationCompressorNumbers
                .OrderBy(number => number)
                .ToArray();
            _pendingWorkingConfigurationCountChange = false;
            _pendingWorkingConfigurationRefreshAll = false;
            _pendingWorkingConfigurationCompressorNumbers.Clear();
            _workingConfigurationRefreshQueued = false;
        }

        // A refresh-all request overrides any specific numbers collected in the same pass.
        ApplyWorkingConfigurationChange(
            compressorCountChanged,
            refreshAll ? null : compressorNumbers);
    }

    /// <summary>
    /// Applies a committed change: optionally resizes the compressor count, reapplies stored
    /// selections, then republishes points. The suppression flag is held for the whole run. Events
    /// raised by these property changes are therefore dropped, and selections seeded from
    /// compressor 1 are applied here but not written back.
    /// </summary>
    private void ApplyWorkingConfigurationChange(
        bool compressorCountChanged,
        IReadOnlyCollection<int>? compressorNumbers)
    {
        if (_suppressWorkingConfigurationSynchronization)
            return;

        _suppressWorkingConfigurationSynchronization = true;
        try
        {
            // The count only follows the stored live count while the server is stopped and options
            // exist. For example, options 1 to 8 with a stored count of 12 clamp to 8.
            if (compressorCountChanged && !IsServerRunning && CompressorCountOptions.Count > 0)
            {
                var count = Math.Clamp(
                    _settingsService.LiveCompressorCount,
                    CompressorCountOptions.Min(),
                    CompressorCountOptions.Max());
                if (CompressorCount != count)
                    CompressorCount = count;
            }

            if (compressorNumbers != null)
            {
                foreach (var compressorNumber in compressorNumbers)
                {
                    // A number with no matching instance, for example after the count shrank, is
                    // skipped.
                    var compressor = Compressors.FirstOrDefault(item => item.CompressorNumber == compressorNumber);
                    if (compressor != null)
                        ApplyStoredSelectionToCompressor(compressor);
                }
            }
            else
            {
                foreach (var compressor in Compressors)
                    ApplyStoredSelectionToCompressor(compressor);
            }

            // Expose the committed instance's applicable model/protocol points
            // immediately, with a not-connected quality state rather than missing
            // or stale names. This touches no Modbus holding register.
            foreach (var compressor in Compressors)
                PublishCompressorPoints(compressor);
        }
        finally
        {
            _suppressWorkingConfigurationSynchronization = false;
        }
    }

    /// <summary>
    /// Publishes one compressor's catalog, observations and overview status with a catalog refresh.
    /// The unit id is the compressor number in a checked cast, so a number above 255 throws
    /// OverflowException.
    /// </summary>
    private void PublishCompressorPoints(CompressorInstanceViewModel compressor)
    {
        _systemPointFoundation.PublishCompressor(
            compressor.CompressorNumber,
            compressor.CompressorType,
            compressor.SelectedModel,
            checked((byte)compressor.CompressorNumber),
            compressor.SystemPointCatalog,
            compressor.GetSystemPointObservationSnapshot(),
            refreshCatalog: true,
            compressor.CaptureOverviewStatus());
    }

    /// <summary>
    /// Decides whether a stored record already matches a compressor's working state. A record with
    /// no persisted content never matches. Blank text fields act as wildcards, and text is compared
    /// ignoring case. An unparsable source or lift mode counts as a mismatch, and a stored Unknown
    /// lift mode matches any lift mode.
    /// </summary>
    private static bool WorkingConfigurationMatches(CompressorInstanceViewModel compressor, CompressorSelectionSettings stored)
    {
        if (!HasPersistedSelection(stored))
            return false;

        if (!string.IsNullOrWhiteSpace(stored.CompressorType) &&
            !string.Equals(stored.CompressorType, compressor.CompressorType, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(stored.SelectedModel) &&
            !string.Equals(stored.SelectedModel, compressor.SelectedModel, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(stored.SelectedRefrigerant) &&
            !string.Equals(stored.SelectedRefrigerant, compressor.SelectedRefrigerant.ToString(), StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(stored.BehaviorTableSourceMode) &&
            (!Enum.TryParse<CompressorBehaviorTableSourceMode>(stored.BehaviorTableSourceMode, true, out var sourceMode) ||
            sourceMode != compressor.BehaviorTableSourceMode))
        {
            return false;
        }

        var identity = compressor.BehaviorIdentity;
        if (!string.IsNullOrWhiteSpace(stored.LiftMode))
        {
            if (!Enum.TryParse<CompressorLiftMode>(stored.LiftMode, true, out var storedLift) ||
                (storedLift != CompressorLiftMode.Unknown && storedLift != identity.LiftMode))
            {
                return false;
            }
        }

        // Voltages match when both are absent or when both are present within 0.01. For example,
        // 230.004 matches 230.0, but 230.02 does not.
        if (stored.ConfiguredVoltage.HasValue != identity.ConfiguredVoltage.HasValue ||
            (stored.ConfiguredVoltage.HasValue && (!identity.ConfiguredVoltage.HasValue || Math.Abs(stored.ConfiguredVoltage.Value - identity.ConfiguredVoltage.Value) > 0.01)))
        {
            return false;
        }

        // Frequency has no wildcard and no tolerance: it must compare equal with ==.
        return stored.FrequencyHz == identity.FrequencyHz;
    }

    /// <summary>
    /// Builds a seed selection for compressor N from compressor 1. It returns false for number 1 or
    /// lower, so compressor 1 never seeds itself. The out value is always non-null; on false it
    /// holds only the number.
    /// </summary>
    private bool TryCreateSelectionFromPrimaryCompressor(int compressorNumber, out CompressorSelectionSettings selection)
    {
        selection = new CompressorSelectionSettings { CompressorNumber = compressorNumber };
        if (compressorNumber <= 1)
            return false;

        // A live compressor 1 instance wins, and its current working state is copied rather than
        // its saved record.
        var primaryCompressor = Compressors.FirstOrDefault(compressor => compressor.CompressorNumber == 1);
        if (primaryCompressor != null)
        {
            selection = CreateSelectionSettings(primaryCompressor, compressorNumber);
            return true;
        }

        // Without a compressor 1 instance, use its persisted record as the
        // migration source for compressors 2-N.
        var primarySelection = _settingsService.GetCompressorSelection(1);
        if (!HasPersistedSelection(primarySelection))
            return false;

        selection = CloneSelectionForCompressor(primarySelection, compressorNumber);
        return true;
    }

    /// <summary>
    /// Treats a record as persisted when it has a save time or a non-blank model, refrigerant or
    /// lift mode. Type, source mode, voltage or frequency alone do not count.
    /// </summary>
    private static bool HasPersistedSelection(CompressorSelectionSettings settings)
    {
        // CompressorCount is global UI state, not a per-instance profile. Ignoring
        // it here keeps first-run migration from seeding compressors 2-N with 1.
        return settings.SavedUtc != default ||
               !string.IsNullOrWhiteSpace(settings.SelectedModel) ||
               !string.IsNullOrWhiteSpace(settings.SelectedRefrigerant) ||
               !string.IsNullOrWhiteSpace(settings.LiftMode);
    }

    /// <summary>
    /// Copies a stored record to another compressor number with a new save time, so the copy counts
    /// as persisted for HasPersistedSelection.
    /// </summary>
    private static CompressorSelectionSettings CloneSelectionForCompressor(
        CompressorSelectionSettings source,
        int compressorNumber) => new()
    {
        CompressorNumber = compressorNumber,
        CompressorType = source.CompressorType,
        SelectedModel = source.SelectedModel,
        SelectedRefrigerant = source.SelectedRefrigerant,
        LiftMode = source.LiftMode,
        BehaviorTableSourceMode = source.BehaviorTableSourceMode,
        ConfiguredVoltage = source.ConfiguredVoltage,
        FrequencyHz = source.FrequencyHz,
        SavedUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Builds a selection record from a live instance's working state under the given number, which
    /// may differ from the source compressor's number. It sets the same fields as
    /// PersistSelectionForCompressor.
    /// </summary>
    private static CompressorSelectionSettings CreateSelectionSettings(CompressorInstanceViewModel compressor, int compressorNumber)
    {
        var identity = compressor.BehaviorIdentity;
        return new CompressorSelectionSettings
        {
            CompressorNumber = compressorNumber,
            CompressorType = compressor.CompressorType,
            SelectedModel = compressor.SelectedModel,
            SelectedRefrigerant = compressor.SelectedRefrigerant.ToString(),
            LiftMode = identity.LiftMode.ToString(),
            BehaviorTableSourceMode = compressor.BehaviorTableSourceMode.ToString(),
            ConfiguredVoltage = identity.ConfiguredVoltage,
            FrequencyHz = identity.FrequencyHz,
            SavedUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Validates the endpoint, opens the transport, then starts simulation, seeds registers and
    /// starts the sync timer, in that order. Each validation failure sets a status and returns
    /// before anything is opened, with IsServerRunning left false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartServer))]
    private void StartServer()
    {
        // The generated command's Execute does not consult CanExecute, so the condition is checked
        // again here.
        if (!CanStartServer())
            return;

        try
        {
            StatusMessage = "Starting server...";
            if (ConnectionType == ModbusConnectionType.Tcp)
            {
                // Assigned addresses are refreshed first so the check below uses the machine's
                // current interfaces.
                RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: false);
                if (!ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var address))
                {
                    StatusMessage = "Invalid IP address";
                    return;
                }
                if (!ModbusConnectionOptionsService.IsAssignedIPv4(address, _assignedIpAddresses))
                {
                    StatusMessage = "IP address is not assigned to this computer";
                    ShowIpAddressWarningIfNeeded();
                    return;
                }
                // Ports outside 1 to 65535 are rejected before StartTcp is called.
                if (TcpPort is < 1 or > 65535)
                {
                    StatusMessage = "Invalid TCP port";
                    return;
                }
                _modbusService.StartTcp(address, TcpPort, CompressorCount);
            }
            else
            {
                RefreshSerialPortOptions();
                // The serial channel check sits inside the try, so anything it throws is handled
                // by the catch below.
                CommunicationChannelResources.RequireSerial("Live Equipment / Compressors", SerialPortName);
                _modbusService.StartRtu(SerialPortName, BaudRate, DataBits, Parity, StopBits, CompressorCount, UseFastSerial);
            }
            // Connection settings are saved only after the transport has started.
            PersistConnectionSettings();

            // Start simulation for all compressors
            foreach (var compressor in Compressors)
            {
                compressor.StartSimulation();
                ApplyStoredLimitsToCompressor(compressor);
                UpdateVtWritePrivilegeState(compressor);
            }

            // Initialize holding registers
            for (int i = 0; i < Compressors.Count; i++)
            {
                // The unit id is the list position plus one, not CompressorNumber.
                var registers = Compressors[i].GetRegisterValues();
                // Always seed the device as source once when the simulator transport
                // starts (implicitly allowing a remote controller to immediately
                // overwrite these values) so that sync tracking updates correctly.
                if (registers.Count > 0)
                {
                    _modbusService.WriteHoldingRegisters((byte)(i + 1), registers, true, true);
                    // Dirty tracking is cleared after the full seed so the first sync tick only
                    // sees changes made after start.
                    Compressors[i].ClearDirtyRegisterTracking();
                }
            }

            // The timer starts only after seeding, so the first sync finds populated registers;
            // IsServerRunning is set last.
            _modbusSyncTimer.Start();
            IsServerRunning = true;
            if (ConnectionType == ModbusConnectionType.Tcp)
                StatusMessage = $"Modbus TCP {IpAddress}:{TcpPort} - {CompressorCount} compressors";
            else
                StatusMessage = $"Modbus RTU {SerialPortName} - {CompressorCount} compressors";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
            Console.WriteLine($"[CompressorsViewModel] Start server error: {ex}");

            // For a channel resource error, the timer and transport are stopped and the running
            // flag is cleared, because the transport may have partly opened, before the channel
            // notice is shown.
            if (CommunicationChannelResources.IsResourceError(ex))
            {
                _modbusSyncTimer.Stop();
                _modbusService.Stop();
                IsServerRunning = false;
                var endpoint = ConnectionType == ModbusConnectionType.Tcp
                    ? $"{IpAddress}:{TcpPort}"
                    : SerialPortName;
                var notice = CommunicationChannelResources.OpenFailure(
                    "Live Equipment / Compressors",
                    endpoint,
                    ex);
                StatusMessage = notice.Message;
                CommunicationResourceNotification.Show(notice.Issues);
            }
        }
    }

    /// <summary>
    /// Ignored while a stop is in progress; the stop runs without being awaited, and
    /// StopServerAsync catches its own exceptions.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopServer))]
    private void StopServer()
    {
        if (IsServerStopping)
            return;

        _ = StopServerAsync();
    }

    /// <summary>
    /// Stops both timers before closing, so no sync or log tick touches the transport during
    /// shutdown. It then stops simulation, reapplies stored limits and closes the transport through
    /// _serverStop. After 3 seconds only the status text changes; the method keeps waiting, and
    /// IsServerRunning becomes false only once closing finishes.
    /// </summary>
    private async Task StopServerAsync()
    {
        IsServerStopping = true;
        try
        {
            StatusMessage = "Stopping server; waiting for communication port release...";
            _logTimer.Stop();
            _modbusSyncTimer.Stop();

            foreach (var compressor in Compressors)
            {
                compressor.StopSimulation();
                ApplyStoredLimitsToCompressor(compressor);
            }

            var closing = _serverStop.Run(() => _modbusService.Stop());
            if (await Task.WhenAny(closing, Task.Delay(3000)) != closing)
            {
                StatusMessage = "Communication port is still closing. Restart is disabled until Windows releases it.";
            }

            await closing;
            IsServerRunning = false;
            StatusMessage = "Server stopped";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error: " + ex.Message;
            Console.WriteLine($"[CompressorsViewModel] Stop server error: {ex}");
        }
        finally
        {
            // Clearing the stopping flag and notifying both commands lets their CanExecute checks
            // re-run; the log timer restarts even after an error.
            IsServerStopping = false;
            _logTimer.Start();
            StartServerCommand.NotifyCanExecuteChanged();
            StopServerCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Writes one log row per compressor with logging enabled, only while the transport runs. Each
    /// row has its own try, so one failing compressor does not stop the others.
    /// </summary>
    private void LogEnabledCompressors()
    {
        if (!_modbusService.IsRunning)
            return;

        foreach (var compressor in Compressors)
        {
            if (!compressor.IsLoggingEnabled)
                continue;

            try
            {
                _compressorLogger.WriteRow(compressor.GetLogSnapshot());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Logger] Compressor {compressor.CompressorNumber}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Creates the config folder if needed and opens it in Explorer; the path is quoted so spaces
    /// survive. Failures are only written to the console.
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(ConfigPaths.Dir);
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + ConfigPaths.Dir + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Training] Cannot open behavior training folder: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs one sync tick for every compressor, using list position plus one as the unit id. One
    /// exception ends the tick for the remaining compressors and is written to the console; the
    /// next timer tick starts again.
    /// </summary>
    private void SyncCompressorsToModbus()
    {
        if (!_modbusService.IsRunning) return;

        try
        {
            for (int i = 0; i < Compressors.Count; i++)
            {
                var comp = Compressors[i];
                byte unitId = (byte)(i + 1);

                // The VT write privilege is published before reading, so the transport uses the
                // current value for this tick.
                UpdateVtWritePrivilegeState(comp);

                var inputRegisterAddresses = comp.GetModbusInputRegisterAddresses();
                var registersFromDevice = _modbusService.ReadHoldingRegisters(unitId, inputRegisterAddresses);
                // External writes queued since the last tick for a register whose address depends
                // on IsTtMode are taken out of the pending set.
                var ttOemAccessPresented = _modbusService.ConsumePendingExternalRegisterWrites(
                    unitId,
                    comp.IsTtMode ? 1894 : 7900,
                    out var ttOemAccessWriteSeen);
                var externallyWrittenRegisterAddresses = new HashSet<int>(ttOemAccessPresented.Keys);
                // Values written externally replace the values just read, and their addresses are
                // passed on as externally written.
                foreach (var presented in ttOemAccessPresented)
                    registersFromDevice[presented.Key] = presented.Value;
                comp.UpdatePropertiesFromRegisters(
                    registersFromDevice,
                    externallyWrittenRegisterAddresses,
                    ttOemAccessWriteSeen);
                // Published again because updating properties from registers can change the
                // privilege value.
                UpdateVtWritePrivilegeState(comp);

                // TT compressors write back only the dirty ranges; other types write their full
                // register set on every tick.
                if (comp.CompressorType == "TT")
                {
                    var writeRanges = comp.GetDirtyRegisterWriteRanges();
                    if (writeRanges.Count > 0)
                    {
                        _modbusService.WriteHoldingRegisterRanges(unitId, writeRanges, true, true);
                    }
                }
                else
                {
                    var registersToWrite = comp.GetRegisterValues();
                    if (registersToWrite.Count > 0)
                    {
                        _modbusService.WriteHoldingRegisters(unitId, registersToWrite, true, true);
                    }
                }

                // Points are published without a catalog refresh; catalogs are refreshed in
                // PublishCompressorPoints.
                _systemPointFoundation.PublishCompressor(
                    comp.CompressorNumber,
                    comp.CompressorType,
                    comp.SelectedModel,
                    unitId,
                    comp.SystemPointCatalog,
                    comp.GetSystemPointObservationSnapshot(),
                    refreshCatalog: false,
                    comp.CaptureOverviewStatus());
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[CompressorsViewModel] Modbus sync error: " + ex.Message);
        }
    }

    /// <summary>
    /// Passes the compressor's VT write privilege value to the transport, which is a no-op while it
    /// is stopped. The unit id here is CompressorNumber in an unchecked byte cast, and TT units are
    /// flagged as not VT.
    /// </summary>
    private void UpdateVtWritePrivilegeState(CompressorInstanceViewModel compressor)
    {
        if (!_modbusService.IsRunning)
            return;

        // 7998 is VT-only in the LCD specification. Do not publish it for TT units.
        _modbusService.UpdateVtWritePrivilegeState(
            (byte)compressor.CompressorNumber,
            isVt: !compressor.IsTtMode,
            compressor.VtWritePrivilegeRegisterValue);
    }

    [RelayCommand]
    private void IncrementCompressorCount()
    {
        // The upper bound comes from the count options, or 8 when there are none.
        var maximum = CompressorCountOptions.Count > 0 ? CompressorCountOptions.Max() : 8;
        if (CompressorCount < maximum) CompressorCount++;
    }

    [RelayCommand]
    private void DecrementCompressorCount()
    {
        // The lower bound comes from the count options, or 1 when there are none.
        var minimum = CompressorCountOptions.Count > 0 ? CompressorCountOptions.Min() : 1;
        if (CompressorCount > minimum) CompressorCount--;
    }

    [RelayCommand]
    private void ToggleExpand(CompressorInstanceViewModel compressor)
    {
        // A null command parameter is ignored.
        if (compressor != null) compressor.IsExpanded = !compressor.IsExpanded;
    }

    public event Action<CompressorInstanceViewModel>? BehaviorSetupRequested;

    /// <summary>
    /// Raises BehaviorSetupRequested for the primary behavior compressor; nothing is raised when
    /// there is no compressor.
    /// </summary>
    public void RequestOpenPrimaryBehaviorSetup()
    {
        var target = PrimaryBehaviorCompressor;
        if (target == null)
            return;

        BehaviorSetupRequested?.Invoke(target);
    }

    /// <summary>
    /// The explicitly selected compressor if there is one, otherwise the lowest-numbered
    /// compressor, or null when the list is empty.
    /// </summary>
    private CompressorInstanceViewModel? PrimaryBehaviorCompressor =>
        SelectedBehaviorCompressor
        ?? Compressors.OrderBy(compressor => compressor.CompressorNumber).FirstOrDefault();

    public string PrimaryBehaviorCoverageTitle
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            return compressor != null
                ? GetResourceFormat("Compressor_SelectedBehaviorCoverageTitleFormat", "C{0} Behavior Data", compressor.CompressorNumber)
                : GetResourceString("Compressor_SelectedBehaviorCoverageTitleNone", "Selected Compressor Behavior Data");
        }
    }

    public string PrimaryBehaviorIdentityDisplay =>
        PrimaryBehaviorCompressor?.BehaviorIdentityDisplay
        ?? GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");

    public CompressorBehaviorTableSourceMode PrimaryBehaviorSourceMode
    {
        // With no compressor, the getter reports SelectedModel and the setter does nothing.
        get => PrimaryBehaviorCompressor?.BehaviorTableSourceMode
            ?? CompressorBehaviorTableSourceMode.SelectedModel;
        set
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null || compressor.BehaviorTableSourceMode == value)
                return;

            // Written only when the value differs, on the primary compressor alone.
            compressor.BehaviorTableSourceMode = value;
        }
    }

    public string PrimaryBehaviorTableStatus
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null)
            {
                return GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
            }

            // Embedded project tables show only the source label; other tables add their path
            // relative to the config folder.
            var sourceLabel = GetRuntimeBehaviorSourceLabel(compressor.BehaviorTableResolution);
            if (compressor.BehaviorTableResolution.IsEmbeddedProject)
                return sourceLabel;

            var path = FormatConfigRelativePath(compressor.BehaviorTableResolution.TablePath);
            return sourceLabel + ": " + path;
        }
    }

    /// <summary>
    /// Red when there is no compressor or no resolved table. Orange when global fallback is the
    /// chosen mode, or when resolution fell back to a fallback table. Otherwise Orange only if
    /// review is needed, else Green.
    /// </summary>
    public string PrimaryBehaviorStatusLevel
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null || !compressor.BehaviorTableResolution.Exists)
                return "Red";

            if (compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
                return "Orange";

            if (compressor.BehaviorTableResolution.IsFallback &&
                compressor.BehaviorTableSourceMode != CompressorBehaviorTableSourceMode.GlobalFallback)
            {
                return "Orange";
            }

            return PrimaryBehaviorNeedsReview() ? "Orange" : "Green";
        }
    }

    /// <summary>
    /// Checks conditions in the same order as PrimaryBehaviorStatusLevel: missing table, chosen
    /// global fallback, resolved fallback, exact table. Each case then splits on whether review is
    /// needed.
    /// </summary>
    public string PrimaryBehaviorStatusSummary
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null)
            {
                return GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");
            }

            if (!compressor.BehaviorTableResolution.Exists)
                return GetResourceString("Compressor_SelectedBehaviorMissing", "No behavior table resolved for the selected compressor.");

            if (compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.GlobalFallback)
            {
                // In global fallback mode the text also says whether the selected model's own
                // table is missing.
                if (!PrimaryBehaviorSelectedModelAvailable)
                {
                    return PrimaryBehaviorNeedsReview()
                        ? BuildSelectedBehaviorNeedsReviewSummary("Compressor_SelectedModelMissingGlobalNeedsReview", "Selected model behavior is missing; the global fallback is active and needs review.")
                        : GetResourceString("Compressor_SelectedModelMissingGlobalReady", "Selected model behavior is missing; the global fallback is active and ready.");
                }

                return PrimaryBehaviorNeedsReview()
                    ? BuildSelectedBehaviorNeedsReviewSummary("Compressor_SelectedGlobalBehaviorNeedsReview", "Runtime uses the selected global fallback behavior table; behavior points need review.")
                    : GetResourceString("Compressor_SelectedGlobalBehaviorReady", "Selected global fallback behavior table ready.");
            }

            if (compressor.BehaviorTableResolution.IsFallback)
                return PrimaryBehaviorNeedsReview()
                    ? BuildSelectedBehaviorNeedsReviewSummary("Compressor_SelectedBehaviorFallbackNeedsReview", "Runtime uses a global fallback behavior table; fallback behavior points need review.")
                    : GetResourceString("Compressor_SelectedBehaviorFallback", "Runtime uses a global fallback behavior table; finish the selected model table when ready.");

            return PrimaryBehaviorNeedsReview()
                ? BuildSelectedBehaviorNeedsReviewSummary("Compressor_SelectedBehaviorNeedsReview", "Runtime uses the selected model behavior table; behavior points need review.")
                : GetResourceString("Compressor_SelectedBehaviorReady", "Exact behavior table ready for selected compressor.");
        }
    }

    /// <summary>
    /// The notice appears only in SelectedModel mode, when the table is missing or resolved to a
    /// fallback.
    /// </summary>
    public bool PrimaryBehaviorShowsFallbackNotice
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            return compressor != null
                && compressor.BehaviorTableSourceMode == CompressorBehaviorTableSourceMode.SelectedModel
                && (!compressor.BehaviorTableResolution.Exists || compressor.BehaviorTableResolution.IsFallback);
        }
    }

    public string PrimaryBehaviorFallbackNoticeTitle =>
        GetResourceString("Compressor_SelectedModelBehaviorMissingTitle", "Selected model behavior missing");

    public string PrimaryBehaviorFallbackNoticeDetail
    {
        get
        {
            var compressor = PrimaryBehaviorCompressor;
            if (compressor == null)
                return GetResourceString("LiveMode_NoCompressorsConfigured", "(no compressors configured)");

            // The expected target is the preferred save path for the compressor's identity, shown
            // relative to the config folder.
            var expected = FormatConfigRelativePath(CompressorBehaviorTableResolver.GetPreferredSavePath(compressor.BehaviorIdentity));
            if (!compressor.BehaviorTableResolution.Exists)
            {
                return GetResourceFormat(
                    "Compressor_SelectedModelBehaviorMissingNoRuntimeFormat",
                    "No selected-model behavior table was found for {0}. Expected target: {1}. No fallback runtime table is available.",
                    compressor.BehaviorIdentityDisplay,
                    expected);
            }

            // When a fallback table exists, its kind and path are shown next to the selected-model
            // target.
            var fallbackKind = GetFallbackBehaviorKind(compressor);
            var fallback = FormatConfigRelativePath(compressor.BehaviorTableResolution.TablePath);

            return GetResourceFormat(
                "Compressor_SelectedModelBehaviorFallbackFormat",
                "No selected-model behavior table was found for {0}. Runtime is using {1}: {2}. Selected-model target: {3}.",
                compressor.BehaviorIdentityDisplay,
                fallbackKind,
                fallback,
                expected);
        }
    }
}
