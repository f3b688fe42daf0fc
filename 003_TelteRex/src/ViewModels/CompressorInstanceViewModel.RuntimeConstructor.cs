/*
 * Builds a compressor view model around its runtime and fixes the order in which model-dependent
 * state is derived. The constructor first reads the runtime's model to set metadata, identity,
 * refrigerant, thresholds and effective setpoints. It then wraps evaporator and condenser PID
 * loops in drive couplings and starts the condenser coupling's startup enable without waiting for
 * it. Finally it hooks the caller's UI polling timer, creates the commands and sets up four
 * one-shot timers. Two of those timers hand their work to the WPF dispatcher, because
 * System.Timers.Timer raises Elapsed on a thread-pool thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Events;
using TelteRex.Models;
using TelteRex.Models.Alarms;
using TelteRex.Services;
using PidLab.Core;
namespace TelteRex.ViewModels
{
    #region COMPRESSOR INSTANCE VIEWMODEL
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
    {
        #region CONSTRUCTOR
        // Initial configuration
        public CompressorInstanceViewModel(ICompressorRuntime compressor, DispatcherTimer uiPollingTimer)
        {
            // Assigned first because the calls that follow read Compressor, starting with
            // Compressor.Model and Compressor.MachineIndex.
            this.Compressor = compressor;
            RefreshFaultIdentity();
            SelectedModel = Compressor.Model;
            ApplyModelMetadata(SelectedModel);
            // Built only after SelectedModel is set, so the identity pairs this machine index with
            // the model just read.
            BehaviorIdentity = new CompressorBehaviorIdentity(Compressor.MachineIndex, SelectedModel);
            EvaluateTemperatureUnit();

            ResetOemShutdownState();
            // Cleared after ResetOemShutdownState, so the cached OEM flag starts false whatever
            // the reset leaves behind.
            _cachedOemEnabledState = false;

            SelectedRefrigerant = CreateRefrigerant();

            // Visible only when ShouldUseDualTemperature returns true; otherwise it is collapsed.
            MinWaterTempVisibility = ShouldUseDualTemperature() ? Visibility.Visible : Visibility.Collapsed;

            var voltageInterval = BACnetVoltageDivisorEvaluator.EvaluateVoltageScan();

            // Copies Volts and TimeInSeconds from the evaluator's result into a new
            // FlowDurationInfo.
            VoltageScanInterval = new FlowDurationInfo
            {
                Volts = voltageInterval.Volts,
                TimeInSeconds = voltageInterval.TimeInSeconds
            };

            VoltageLineVisibility = Visibility.Collapsed;

            // The threshold is 141 when the dual current threshold applies and 111 otherwise. The
            // same check sets OverloadVisible below.
            AmpServerRunCurrent.ThermalTripThreshold = ShouldUseDualCurrentThreshold()
                ? 141d
                : 111d;

            FullLoad = AmpDeterminationRefactored.DetermineFullLoadAmps(Model);
            // Tests for an exact match: a full load of 73 gives 111, and any other value, such as
            // 90, gives 141.
            FLAMultiplierCount = FullLoad == 73 ? 111 : 141;

            OverloadVisible = ShouldUseDualCurrentThreshold() ? Visibility.Visible : Visibility.Collapsed;

            // Seeds the effective setpoints from the runtime. The water-out setpoint is read
            // through ReadEffectiveCoolingControlParameter rather than straight from Compressor.
            _effectiveCondSetpoint = Compressor.CondSetpoint;
            _effectiveEvapSetpoint = Compressor.EvapSetpoint;
            _effectiveWaterOutSetpoint = ReadEffectiveCoolingControlParameter(CoolingControlParameterKind.WaterOutSetpoint);

            // Each coupling receives this view model plus a PID loop built from the matching
            // policy that GetMachineService resolves.
            EvaporatorDriveCoupling = Refrigerant.EvaporatorDrive.CreateCoupling(
            this,
            PidLoopFactory.CreateEvaporatorLoop(
                this,
                GetMachineService<IEvaporatorTargetLoopPolicy>()));

            RefrigerantDriveCoupling = Refrigerant.CondenserDrive.CreateCoupling(
            this,
            PidLoopFactory.CreateCondenserLoop(
                this,
                GetMachineService<ICondenserTargetLoopPolicy>()));

            // Kept in a field rather than awaited, since a constructor cannot await. Any exception
            // it throws surfaces only where _startupEnableTask is later observed.
            _startupEnableTask = RefrigerantDriveCoupling.ExecuteStartupEnableAsync();

            // The timer comes from the caller. The view model records its interval and subscribes
            // its own tick handler.
            BaseTimerInterval = uiPollingTimer.Interval;
            uiPollingTimer.Tick += UiPollingTimer_Tick;

            confirmUnloadBtn = new RelayCommand(ConfirmUnload);
            confirmReLoadBtn = new RelayCommand(ConfirmReload);
            CloseModelPopupCommand = new RelayCommand(CloseModelPopup);
            CloseAccessPopupCommand = new RelayCommand(CloseAccessPopup);
            CloseRefrigerantPopupCommand = new RelayCommand(CloseRefrigerantPopup);
            CloseVoltagePopupCommand = new RelayCommand(CloseVoltagePopup);
            CloseAlarmsPopupCommand = new RelayCommand(CloseAlarmsPopup);
            CloseCurrentFlowPopupCommand = new RelayCommand(CloseCurrentFlowPopup);
            CloseShutdownPopupCommand = new RelayCommand(CloseShutdownPopup);
            CloseDemandPopupCommand = new RelayCommand(CloseDemandPopup);
            CloseOemPopupCommand = new RelayCommand(CloseOemPopup);
            CloseBehaviorParameterPopupCommand = new RelayCommand(CloseBehaviorParameterPopup);
            // runCommand and ConfirmModelRestartCommand are async commands; the rest run
            // synchronously.
            runCommand = new AsyncRelayCommand(runConfiguration);
            ToggleInterlockCommand = new RelayCommand(ToggleInterlock);
            ToggleExpandCommand = new RelayCommand(ToggleExpand);
            EditAccessCommand = new RelayCommand(EditAccess);
            ToggleUnitCommand = new RelayCommand(EditUnits);
            VoltageDisplayCommand = new RelayCommand(showVoltageLines);
            CloseModelRestartPopupCommand = new RelayCommand(CloseModelRestartPopup);
            ConfirmModelRestartCommand = new AsyncRelayCommand(ConfirmModelRestart);
            DecreaseSpeedCommand = new RelayCommand(decreaseSpeed);
            IncreaseSpeedCommand = new RelayCommand(increaseSpeed);
            OpenRefrigerantPopupCommand = new RelayCommand(OpenRefrigerantPopup);
            RefreshStepDiagramCommand = new RelayCommand(RefreshStepDiagram);
            OpenShutdownPopupCommand = new RelayCommand(OpenShutdownPopup);
            OpenCurrentFlowPopupCommand = new RelayCommand(OpenCurrentFlowPopup);
            OpenDemandPopupCommand = new RelayCommand(OpenDemandPopup);
            OpenAlarmsPopupCommand = new RelayCommand(OpenAlarmsPopup);
            OpenAccessPopupCommand = new RelayCommand(OpenAccessPopup);
            OpenOemPopupCommand = new RelayCommand(OpenOemPopup);
            // Typed on ModbusTableRow, so the bound row arrives as the command parameter.
            OpenBehaviorParameterPopupCommand = new RelayCommand<ModbusTableRow>(OpenBehaviorParameterPopup);
            OpenVoltagePopupCommand = new RelayCommand(OpenVoltagePopup);
            OpenModelPopupCommand = new RelayCommand(OpenModelPopup);

            // With AutoReset false the timer fires once per Start. Dispatcher.Invoke runs
            // FlushModelCardRefresh on the UI thread, and the null check skips it when there is no
            // current Application.
            _modelCardRefreshDebounceTimer = new System.Timers.Timer(CompressorModelProfileResolver.NativeCatalogRefreshDebounceMilliseconds)
            {
                AutoReset = false
            };
            _modelCardRefreshDebounceTimer.Elapsed += (_, _) => Application.Current?.Dispatcher.Invoke(FlushModelCardRefresh);
            // Card changes reach OnModelCardChanged, which is separate from the timer's flush
            // path.
            ModelCardChanged += OnModelCardChanged;

            _rpmToggleDebounceTimer = new System.Timers.Timer(CompressorRpmToggleRepairPolicy.RepairDebounceMilliseconds)
            {
                AutoReset = false
            };
            // Same pattern as the model-card timer: a single firing whose flush is marshalled onto
            // the UI thread.
            _rpmToggleDebounceTimer.Elapsed += (_, _) => Application.Current?.Dispatcher.Invoke(FlushRpmToggleRepair);
            // Both model-restart test timers fire once, 1000 ms after Start. Their handlers are
            // attached directly, so they run on the timer's thread, not the dispatcher.
            _modelRestartCommunicationTestTimer = new System.Timers.Timer(1000)
            {
                AutoReset = false
            };
            _modelRestartCommunicationTestTimer.Elapsed += OnModelRestartCommunicationTestElapsed;
            _modelRestartFeatureTestTimer = new System.Timers.Timer(1000)
            {
                AutoReset = false
            };
            _modelRestartFeatureTestTimer.Elapsed += OnModelRestartFeatureTestElapsed;

        }

        #endregion
#region FIELDS
        #region OBSERVABLE FIELDS
        #endregion

        #region NON-OBSERVABLE FIELDS 
        private ICompressorRuntime _compressor;
        private bool _cachedOemEnabledState = false;
        private bool _refreshingOemState = false;
        private bool _fanStatusOn;
        private bool _deviceErrorStatusOn;
        private string selectedRefrigerantName;
        private bool _disposed;
        private readonly System.Timers.Timer _modelCardRefreshDebounceTimer;
        private readonly System.Timers.Timer _rpmToggleDebounceTimer;
        private readonly System.Timers.Timer _modelRestartCommunicationTestTimer;
        private readonly System.Timers.Timer _modelRestartFeatureTestTimer;
        private bool _modelRestartCommunicationTestElapsed;
        private bool _modelRestartFeatureTestElapsed;
        /// <summary>
        /// Starts as NaN, so any numeric comparison against it is false until a real value is
        /// stored.
        /// </summary>
        private double _lastCodeTimerActualSeconds = double.NaN;
        private int _consecutiveElapsedSampleGuards;
        private int _consecutiveDiagnosticCollections;

        /// <summary>
        /// Defaults to a completed task so the field is never null; the constructor replaces it
        /// with the startup enable task.
        /// </summary>
        private Task _startupEnableTask = Task.CompletedTask;
        #endregion

        #endregion

        #region IMPLEMENTATIONS
        /// <summary>
        /// Explicit implementation, so popup-state code that holds the interface reads the same
        /// Compressor property.
        /// </summary>
        ICompressorRuntime ICompressorPopupStateHost.Compressor => Compressor;
        #endregion

    }

    #endregion
}
