/*
 * Starts and stops the Modbus server and keeps the editable input channels and the server's data
 * in sync in both directions, converting temperatures between the display unit and Celsius. User
 * edits to inputs are coerced and written to the service through PropertyChanged handlers. Values
 * coming back from the service are applied with _suppressWrites raised, so those handlers do not
 * echo them back. Snapshots raised off the UI thread are coalesced so that at most one dispatch is
 * queued and only the newest snapshot is shown, and _suppressSnapshotUpdates keeps snapshots out
 * while the server is starting.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public partial class IoModuleViewModel
    {
        /// <summary>
        /// Validates the connection, starts the service, saves the settings and pushes the current
        /// input values out before reading the first snapshot. Snapshot events are ignored during
        /// the start so that snapshots raised mid-start are not applied over the input values being
        /// written.
        /// </summary>
        [RelayCommand]
        private void StartServer()
        {
            _suppressSnapshotUpdates = true;
            ClearPendingDisplaySnapshot();

            try
            {
                if (ConnectionType == ModbusConnectionType.Tcp)
                {
                    RefreshAssignedIpAddresses(selectAssignedDefaultIfNeeded: false);
                    // An early return inside try still runs the finally block but skips
                    // RefreshSnapshot.
                    if (!ModbusConnectionOptionsService.TryParseIPv4(IpAddress, out var ipAddress))
                    {
                        StatusMessage = "Invalid IP address";
                        return;
                    }

                    // The assigned-address list is refreshed first, so a newly assigned address is
                    // accepted.
                    if (!ModbusConnectionOptionsService.IsAssignedIPv4(ipAddress, _assignedIpAddresses))
                    {
                        StatusMessage = "IP address is not assigned to this computer";
                        ShowIpAddressWarningIfNeeded();
                        return;
                    }

                    // The pattern accepts 1 through 65535; 0 or 70000 is rejected.
                    if (TcpPort is < 1 or > 65535)
                    {
                        StatusMessage = "Invalid TCP port";
                        return;
                    }

                    _modbusService.StartTcp(ipAddress, TcpPort, 1);
                    StatusMessage = $"Modbus TCP {IpAddress}:{TcpPort}";
                }
                else
                {
                    RefreshSerialPortOptions();
                    CommunicationChannelResources.RequireSerial("Live Equipment / I/O", SerialPortName);
                    _modbusService.StartRtu(SerialPortName, BaudRate, DataBits, Parity, StopBits, 1);
                    StatusMessage = $"Modbus RTU {SerialPortName} @ {BaudRate}";
                }

                // Settings are saved only after the service started without throwing.
                PersistConnectionSettings();
                IsServerRunning = true;
                // Pushes the UI's input values so that the server's inputs match what is
                // displayed.
                WriteCurrentValuesToModbus();
            }
            catch (Exception ex) when (CommunicationChannelResources.IsResourceError(ex))
            {
                // Only resource errors are caught here; any other exception propagates after the
                // finally block clears suppression. The service is stopped and the running flag
                // cleared before the failure is reported.
                _modbusService.Stop();
                IsServerRunning = false;
                var resource = ConnectionType == ModbusConnectionType.Tcp
                    ? $"{IpAddress}:{TcpPort}"
                    : SerialPortName;
                var failure = CommunicationChannelResources.OpenFailure(
                    "Live Equipment / I/O",
                    resource,
                    ex);
                StatusMessage = failure.Message;
                CommunicationResourceNotification.Show(failure.Issues);
                return;
            }
            finally
            {
                // Cleared on every path, including validation returns and uncaught exceptions.
                _suppressSnapshotUpdates = false;
            }

            // Reached only after a successful start; reads the first snapshot synchronously.
            RefreshSnapshot();
        }

        [RelayCommand]
        private void StopServer()
        {
            // Dropping the pending snapshot keeps a queued display update from applying values
            // read before the stop.
            _modbusService.Stop();
            ClearPendingDisplaySnapshot();
            IsServerRunning = false;
            StatusMessage = GetResourceString("Io_ServerStopped", "Server stopped");
        }

        [RelayCommand]
        private void RefreshSnapshot()
        {
            // No-op when the service is not running.
            if (!_modbusService.IsRunning)
            {
                return;
            }

            var snapshot = _modbusService.ReadSnapshot();
            ApplySnapshot(snapshot);
        }

        /// <summary>
        /// Only input channels are hooked; outputs are created read-only and are written only from
        /// snapshots.
        /// </summary>
        private void HookChannelHandlers()
        {
            foreach (var channel in AnalogInputs)
            {
                channel.PropertyChanged += OnAnalogInputChanged;
            }

            foreach (var channel in TemperatureInputs)
            {
                channel.PropertyChanged += OnTemperatureChanged;
            }

            foreach (var channel in DigitalInputs)
            {
                channel.PropertyChanged += OnDigitalInputChanged;
            }
        }

        private void OnAnalogInputChanged(object? sender, PropertyChangedEventArgs e)
        {
            // _suppressWrites filters out changes made by snapshots, restores and the coercion
            // below; only Value changes matter.
            if (_suppressWrites || e.PropertyName != nameof(IoAnalogChannel.Value) || sender is not IoAnalogChannel channel)
            {
                return;
            }

            // Rounds to one decimal and then clamps to 0..100: 42.25 becomes 42.3, and 123.4
            // becomes 100.
            var coerced = CoerceAnalogInputValue(channel.Value);
            // The revision is bumped even when the server is stopped.
            PreparedSystemRevision.Changed();
            // If the entered value needed coercion, it is written back to the channel without
            // re-entering this handler; the coerced value is what goes to the service.
            if (!AreClose(channel.Value, coerced))
            {
                SetAnalogInputValueWithoutWrite(channel, coerced);
            }

            if (!_modbusService.IsRunning)
            {
                return;
            }

            _modbusService.WriteAnalogInput(channel.ChannelIndex, coerced);
        }

        private void OnTemperatureChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_suppressWrites || e.PropertyName != nameof(IoAnalogChannel.Value) || sender is not IoAnalogChannel channel)
            {
                return;
            }

            var coerced = CoerceTemperatureValue(channel.Value);
            PreparedSystemRevision.Changed();
            if (!AreClose(channel.Value, coerced))
            {
                SetTemperatureValueWithoutWrite(channel, coerced);
            }

            if (!_modbusService.IsRunning)
            {
                return;
            }

            // Channel values are in the display unit; the service receives Celsius.
            var celsius = ConvertTemperatureForWrite(coerced);
            _modbusService.WriteTemperatureInput(channel.ChannelIndex, celsius);
        }

        /// <summary>
        /// Same flow as the analog handler, without coercion.
        /// </summary>
        private void OnDigitalInputChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_suppressWrites || e.PropertyName != nameof(IoDigitalChannel.State) || sender is not IoDigitalChannel channel)
            {
                return;
            }

            PreparedSystemRevision.Changed();
            if (!_modbusService.IsRunning)
            {
                return;
            }

            _modbusService.WriteDigitalInput(channel.ChannelIndex, channel.State);
        }

        /// <summary>
        /// Writes every input channel as currently shown, converting temperatures to Celsius;
        /// values are sent as stored, without coercion.
        /// </summary>
        private void WriteCurrentValuesToModbus()
        {
            if (!_modbusService.IsRunning)
            {
                return;
            }

            foreach (var ch in AnalogInputs)
            {
                _modbusService.WriteAnalogInput(ch.ChannelIndex, ch.Value);
            }

            foreach (var ch in TemperatureInputs)
            {
                var celsius = ConvertTemperatureForWrite(ch.Value);
                _modbusService.WriteTemperatureInput(ch.ChannelIndex, celsius);
            }

            foreach (var ch in DigitalInputs)
            {
                _modbusService.WriteDigitalInput(ch.ChannelIndex, ch.State);
            }
        }

        /// <summary>
        /// Runs on whatever thread raises SnapshotUpdated.
        /// </summary>
        private void OnSnapshotUpdated(object? sender, ModbusDataSnapshot snapshot)
        {
            if (_suppressSnapshotUpdates)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            // On the UI thread, or when there is no application dispatcher, the snapshot is
            // applied at once and any queued older one is discarded.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                ClearPendingDisplaySnapshot();
                ApplyDisplaySnapshot(snapshot);
                return;
            }

            // Snapshots arriving during application shutdown are dropped.
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            // Coalescing: the newest snapshot always replaces the pending one, and only the first
            // arrival since the last dispatch queues a callback. For example, three snapshots
            // arriving before the dispatcher runs produce one callback, which applies only the
            // third.
            lock (_snapshotDispatchGate)
            {
                _pendingDisplaySnapshot = snapshot;
                if (_snapshotDisplayQueued)
                {
                    return;
                }

                _snapshotDisplayQueued = true;
            }

            dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                ModbusDataSnapshot? latest;
                lock (_snapshotDispatchGate)
                {
                    latest = _pendingDisplaySnapshot;
                    _pendingDisplaySnapshot = null;
                    _snapshotDisplayQueued = false;
                }

                // Suppression is checked again because a server start may have begun after the
                // callback was queued; a null pending value means it was cleared in the meantime.
                if (latest is not null && !_suppressSnapshotUpdates)
                {
                    ApplyDisplaySnapshot(latest);
                }
            });
        }

        /// <summary>
        /// Only the pending value is cleared; an already queued callback still runs, finds null and
        /// resets the queued flag.
        /// </summary>
        private void ClearPendingDisplaySnapshot()
        {
            lock (_snapshotDispatchGate)
            {
                _pendingDisplaySnapshot = null;
            }
        }

        /// <summary>
        /// Also resyncs IsServerRunning with the service and stamps the status with the local time.
        /// </summary>
        private void ApplyDisplaySnapshot(ModbusDataSnapshot snapshot)
        {
            ApplySnapshot(snapshot);
            IsServerRunning = _modbusService.IsRunning;
            StatusMessage = $"Synchronized {DateTime.Now:T}";
        }

        private void ApplySnapshot(ModbusDataSnapshot snapshot)
        {
            // Raising _suppressWrites stops the input handlers from writing these values straight
            // back to the service. Each loop stops at the shorter of the channel collection and
            // the snapshot list.
            _suppressWrites = true;
            try
            {
                for (int i = 0; i < AnalogOutputs.Count && i < snapshot.AnalogOutputs.Count; i++)
                {
                    AnalogOutputs[i].Value = snapshot.AnalogOutputs[i];
                }

                for (int i = 0; i < DigitalOutputs.Count && i < snapshot.DigitalOutputs.Count; i++)
                {
                    DigitalOutputs[i].State = snapshot.DigitalOutputs[i];
                }

                for (int i = 0; i < TemperatureInputs.Count && i < snapshot.TemperatureInputs.Count; i++)
                {
                    // Snapshot temperatures are Celsius and are converted to the display unit.
                    TemperatureInputs[i].Value = ConvertTemperatureForDisplay(snapshot.TemperatureInputs[i]);
                }

                for (int i = 0; i < AnalogInputs.Count && i < snapshot.AnalogInputs.Count; i++)
                {
                    AnalogInputs[i].Value = snapshot.AnalogInputs[i];
                }

                for (int i = 0; i < DigitalInputs.Count && i < snapshot.DigitalInputs.Count; i++)
                {
                    DigitalInputs[i].State = snapshot.DigitalInputs[i];
                }
            }
            finally
            {
                _suppressWrites = false;
            }

            // Published after the channels are updated and suppression has been lowered.
            _systemPointFoundation.PublishIo(snapshot);
        }

        /// <summary>
        /// Null or read-only channels are ignored. Setting Value raises the input handler, which
        /// coerces again and writes to the service.
        /// </summary>
        public void AdjustAnalogInput(IoAnalogChannel? channel, double delta)
        {
            if (channel is null || channel.IsReadOnly)
            {
                return;
            }

            channel.Value = CoerceAnalogInputValue(channel.Value + delta);
        }

        public void AdjustTemperature(IoAnalogChannel? channel, double delta)
        {
            if (channel is null || channel.IsReadOnly)
            {
                return;
            }

            channel.Value = CoerceTemperatureValue(channel.Value + delta);
        }

        /// <summary>
        /// Converts and rounds to one decimal: 20 °C displays as 68.0 in Imperial, and 36.6 °C
        /// converts to 97.88, displayed as 97.9.
        /// </summary>
        private double ConvertTemperatureForDisplay(double celsius)
        {
            return RoundTemperatureValue(TemperatureUnit == TemperatureUnit.Imperial
                ? CelsiusToFahrenheit(celsius)
                : celsius);
        }

        /// <summary>
        /// Metric values pass through unchanged; Imperial values are converted, so 68 gives 20.
        /// </summary>
        private double ConvertTemperatureForWrite(double displayValue)
        {
            if (TemperatureUnit != TemperatureUnit.Imperial)
            {
                return displayValue;
            }

            return FahrenheitToCelsius(displayValue);
        }

        /// <summary>
        /// Sets a value while _suppressWrites is raised, so the handler neither writes nor bumps
        /// the revision.
        /// </summary>
        private void SetAnalogInputValueWithoutWrite(IoAnalogChannel channel, double value)
        {
            _suppressWrites = true;
            try
            {
                channel.Value = value;
            }
            finally
            {
                _suppressWrites = false;
            }
        }

        private void SetTemperatureValueWithoutWrite(IoAnalogChannel channel, double value)
        {
            _suppressWrites = true;
            try
            {
                channel.Value = value;
            }
            finally
            {
                _suppressWrites = false;
            }
        }

        private static double CoerceAnalogInputValue(double value)
        {
            return Math.Clamp(RoundAnalogInputValue(value), AnalogInputMinimum, AnalogInputMaximum);
        }

        private static double RoundAnalogInputValue(double value)
        {
            return Math.Round(value, 1, MidpointRounding.AwayFromZero);
        }

        private static double CoerceTemperatureValue(double value)
        {
            return Math.Clamp(RoundTemperatureValue(value), TemperatureMinimum, TemperatureMaximum);
        }

        private static double RoundTemperatureValue(double value)
        {
            return Math.Round(value, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// A tolerance of one millionth absorbs floating-point noise when comparing a value with
        /// its rounded form.
        /// </summary>
        private static bool AreClose(double first, double second)
        {
            return Math.Abs(first - second) < 0.000001;
        }

        /// <summary>
        /// Both conversions round to two decimals; the display path then rounds again to one.
        /// </summary>
        private static double CelsiusToFahrenheit(double c) => Math.Round((c * 9.0) / 5.0 + 32.0, 2);

        private static double FahrenheitToCelsius(double f) => Math.Round((f - 32.0) * 5.0 / 9.0, 2);

        /// <summary>
        /// Looks up the key in the application resources; a missing, non-string or blank entry
        /// yields the fallback.
        /// </summary>
        private static string GetResourceString(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) is string value && !string.IsNullOrWhiteSpace(value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Synchronous: when called off the UI thread, it blocks until the action has run on the
        /// dispatcher.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
                return;
            }

            action();
        }
    }
}
