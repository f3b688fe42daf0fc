/*
 * Holds the state of one simulated TT or VT compressor for the UI and for Modbus: observable
 * sensor, speed, staging, fault and status properties, a register address map for each compressor
 * type, and the runtime, protocol and presentation services that each instance creates for itself.
 * The constructor builds every service and bit collection, then a 100 ms System.Timers.Timer wired
 * to OnSimulationTick, and leaves the timer stopped. A muted instance stops at that point. Any
 * other instance loads the simulation configuration, parses its mode, may open a CSV playback
 * session, and runs the compressor-type switch. Only after that does it load default model
 * settings, registers and calculated values, because those depend on the type the switch set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentModbus;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    private bool _refreshingAssembly;
    private Action<double, bool> _assemblyCommand;

    /// <summary>
    /// These are thresholds in the unit each name carries: percent and RPM. For example, 0.04 is
    /// under the percent threshold and 0.3 is under the RPM one. The code that compares against
    /// them is not in this part of the class.
    /// </summary>
    private const double EnabledCardPercentThreshold = 0.05;
    private const double EnabledCardRpmThreshold = 0.5;
    /// <summary>
    /// These are the padding factor and the minimum spans for system point ranges. Each minimum
    /// span is in the unit at the end of its name: psi for pressure, °C for temperature, K for
    /// superheat, A for current and kW for power. Superheat is a temperature difference, so its
    /// span is given in kelvin.
    /// </summary>
    private const double SystemPointRangePaddingFactor = 0.15;
    private const double SystemPointPressureMinimumSpanPsi = 20d;
    private const double SystemPointTemperatureMinimumSpanC = 20d;
    private const double SystemPointSuperheatMinimumSpanK = 10d;
    private const double SystemPointCurrentMinimumSpanA = 10d;
    private const double SystemPointPowerMinimumSpanKw = 20d;
    /// <summary>
    /// The simulation timer ticks every 100 ms, the pace at which the compressor values are
    /// pushed to the Modbus service.
    /// </summary>
    private const double SimulationTickMilliseconds = 100d;

    /// <summary>
    /// A muted instance only presents an assembly compressor (see ConfigureAssemblyPresentation):
    /// it loads no simulation configuration and takes no compressor type until it is configured.
    /// Any other instance starts as a VT compressor with its type's default model.
    /// </summary>
    public CompressorInstanceViewModel(
        int compressorNumber,
        EquationEngine equationEngine,
        SimulationEngine advancedSimulationEngine,
        SimulationSettingsLoader simulationSettingsLoader,
        TableDrivenSimulationEngine tableDrivenSimulationEngine,
        bool isMuted = false)
    {
        // The constructor writes backing fields directly. This skips the toolkit-generated
        // setters, so no PropertyChanged event is raised and no On...Changed hook runs for these
        // values during construction.
        _compressorNumber = compressorNumber;
        // The muted flag is stored before the early return below, so it is set on both paths.
        IsAssemblyPresentation = isMuted;
        _equationEngine = equationEngine;
        _advancedSimulationEngine = advancedSimulationEngine;
        _simulationSettingsLoader = simulationSettingsLoader;
        _tableDrivenSimulationEngine = tableDrivenSimulationEngine;

        // Each instance creates its own register runtime, point context, binding registry and
        // service objects, so none of these objects is shared with other compressor instances.
        _registerValues = new CompressorRegisterRuntime();
        _runtimePointValues = new CompressorRuntimeContext();
        _registerBindingRegistry = new RegisterBindingRegistry();
        _pointRegisterSynchronizationService = new CompressorPointRegisterSynchronizationService();
        _limitRuntimeService = new CompressorLimitRuntimeService();
        _faultRegisterCompositionService = new CompressorFaultRegisterCompositionService();
        _runtimeOrchestrationService = new CompressorRuntimeOrchestrationService();
        _bitPanelService = new CompressorBitPanelService();
        _bitOverrideRuntimeService = new CompressorBitOverrideRuntimeService();
        _statusRuntimeService = new CompressorStatusRuntimeService();
        _simulationCycleService = new CompressorSimulationCycleService();
        _uiPresentationService = new CompressorUiPresentationService();
        _configurationUiService = new CompressorConfigurationUiService();
        _modelProfileService = new CompressorModelProfileService();
        _behaviorTableResolver = new CompressorBehaviorTableResolver();
        _popupStateService = new CompressorPopupStateService();
        _vtRuntimeService = new VTCompressorRuntimeService();
        _vtStagingRuntimeService = new VtStagingRuntimeService();
        // Both frame services wrap the engines passed into the constructor; they do not create new
        // engines.
        _csvPlaybackSimulationCoordinator = new CsvPlaybackSimulationCoordinator(tableDrivenSimulationEngine);
        _formulaSimulationFrameService = new FormulaSimulationFrameService(advancedSimulationEngine, equationEngine);
        // The publish and read services get the same registry, the same synchronization service
        // and the same two VT services, so publishing and reading work over one set of register
        // bindings.
        _protocolPublishServices = new CompressorProtocolPublishServices(
            _registerBindingRegistry, _pointRegisterSynchronizationService, _faultRegisterCompositionService,
            _vtRuntimeService, _vtStagingRuntimeService);
        _protocolReadServices = new CompressorProtocolReadServices(
            _registerBindingRegistry, _pointRegisterSynchronizationService, _vtRuntimeService, _vtStagingRuntimeService);
        _externalModbusRuntimeService = new CompressorExternalModbusRuntimeService();
        _ttLegacyFaultResetRuntimeService = new TtLegacyFaultResetRuntimeService();

        Ui = new CompressorUiPresentationViewModel();
        AvailableModels = new();
        AvailableRefrigerants = new();
        // Each version list starts with only its default entry, and the selection is set to that
        // same default. This means each selection is present in its list from the start.
        AvailableCcVersions = new() { DefaultCcVersion };
        AvailableVtFwVersions = new() { DefaultVtFwVersion };
        _selectedCcVersion = DefaultCcVersion;
        _selectedVtFwVersion = DefaultVtFwVersion;
        // Point groups and every bit collection are created before the muted return. A muted
        // instance therefore still exposes empty, non-null collections for binding.
        PointGroups = new();
        FaultWord1Bits = new();
        BearingFaultsBits = new();
        MotorFaultsBits = new();
        SensorFaultsBits = new();
        CcAlarmsBits = new();
        SensorAlarmsBits = new();
        CompressorStatusBits = new();
        VtTFault1Bits = new();
        VtTFault2Bits = new();
        VtTFault3Bits = new();
        VtTWarning1Bits = new();
        VtTWarning2Bits = new();
        VtTWarning3Bits = new();
        VtVfdFault1LowBits = new();
        VtVfdFault1HighBits = new();
        VtVfdFault2LowBits = new();
        VtVfdFault2HighBits = new();
        VtVfdWarning1LowBits = new();
        VtVfdWarning1HighBits = new();
        VtVfdWarning2LowBits = new();
        VtVfdWarning2HighBits = new();
        VtBearingFaultBits = new();

        // With AutoReset set to true, Elapsed repeats every 100 ms until the timer is stopped.
        // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the WPF dispatcher
        // thread. A new instance is not running, so nothing ticks until it is started.
        _simulationTimer = new System.Timers.Timer(SimulationTickMilliseconds) { AutoReset = true };
        _simulationTimer.Elapsed += OnSimulationTick;

        // A muted instance returns here. The configuration, the simulation settings, the playback
        // session, CompressorType and CurrentStateName stay null, and the mode stays Formula.
        if (isMuted)
        {
            return;
        }

        // The configuration is read before the type is applied, so the type switch below can
        // start the state-based engine it names.
        _globalSimulationConfig = _simulationSettingsLoader.LoadSimulationConfiguration(false);
        // The parsed mode replaces the Formula default set in the field initializer.
        _activeSimulationMode = ParseSimulationMode(_globalSimulationConfig.SimulationMode);
        var table = _globalSimulationConfig.TableSimulation;
        // A playback session is created only when table settings exist, are enabled and the CSV
        // path names an existing file; otherwise the session stays null. File.Exists returns false
        // for a null path, which is why the null-forgiving operator on CsvFilePath below holds.
        if (table != null && table.Enabled && System.IO.File.Exists(table.CsvFilePath))
            _csvPlaybackSession = _csvPlaybackSimulationCoordinator.CreateSession(
                table.CsvFilePath!, table.CompressorNumber, table.MaxRows, table.LoopWhenFinished);

        // IsTtMode starts false, so setting it would change nothing; the type switch is run
        // directly to build the VT type, its models, refrigerants and fault bits.
        OnIsTtModeChanged(IsTtMode);
        // Default settings are looked up by CompressorType, which the type switch has just set, so
        // this call has to stay after it.
        _simulationSettings = _simulationSettingsLoader.GetDefaultModelSettings(CompressorType, false);
        InitializeDefaultRegisters();
        InitializeCalculatedValues();
        // Idle until its simulation starts, as StopSimulation leaves it.
        CurrentStateName = "IDLE";
    }

    // Services
    private readonly EquationEngine _equationEngine;
    private readonly SimulationEngine _advancedSimulationEngine;
    private readonly SimulationSettingsLoader _simulationSettingsLoader;
    private readonly TableDrivenSimulationEngine _tableDrivenSimulationEngine;
    /// <summary>
    /// This is the per-instance tick source; its handler runs off the UI thread, as noted at the
    /// constructor.
    /// </summary>
    private readonly System.Timers.Timer _simulationTimer;
    private int _alarmStatusRefreshPending;
    private readonly CompressorRegisterRuntime _registerValues;
    private readonly CompressorRuntimeContext _runtimePointValues;
    private readonly RegisterBindingRegistry _registerBindingRegistry;
    private readonly CompressorPointRegisterSynchronizationService _pointRegisterSynchronizationService;
    private readonly CompressorLimitRuntimeService _limitRuntimeService;
    private readonly CompressorFaultRegisterCompositionService _faultRegisterCompositionService;
    private readonly CompressorRuntimeOrchestrationService _runtimeOrchestrationService;
    private readonly CompressorBitPanelService _bitPanelService;
    private readonly CompressorBitOverrideRuntimeService _bitOverrideRuntimeService;
    private readonly CompressorStatusRuntimeService _statusRuntimeService;
    private readonly CompressorSimulationCycleService _simulationCycleService;
    private readonly CompressorUiPresentationService _uiPresentationService;
    private readonly CompressorConfigurationUiService _configurationUiService;
    private readonly CompressorModelProfileService _modelProfileService;
    private readonly CompressorBehaviorTableResolver _behaviorTableResolver;
    private readonly CompressorPopupStateService _popupStateService;
    private readonly VTCompressorRuntimeService _vtRuntimeService;
    private readonly VtStagingRuntimeService _vtStagingRuntimeService;
    private readonly CsvPlaybackSimulationCoordinator _csvPlaybackSimulationCoordinator;
    private readonly FormulaSimulationFrameService _formulaSimulationFrameService;
    private readonly CompressorProtocolPublishServices _protocolPublishServices;
    private readonly CompressorProtocolReadServices _protocolReadServices;
    private readonly CompressorExternalModbusRuntimeService _externalModbusRuntimeService;
    private readonly TtLegacyFaultResetRuntimeService _ttLegacyFaultResetRuntimeService;

    // TT register addresses
    private const int TT_REG_DEMAND = 27;
    /// <summary>
    /// The addresses are raw register numbers, and each compressor type has its own map. The TT and
    /// VT maps overlap in value: 27 is TT demand and also VT cavity temperature, and 28 is TT
    /// control mode and also VT cooling solenoids. So each number has meaning only within its own
    /// map.
    /// </summary>
    private const int TT_REG_SPEED_FROM_DEMAND = 99;
    private const int TT_REG_INTERLOCK = 46;
    private const int TT_REG_DEMAND_FEEDBACK = 49;
    private const int TT_REG_STEPPER1 = 62;
    private const int TT_REG_STEPPER2 = 71;
    private const int TT_REG_CONTROL_MODE = 28;
    private const int TT_REG_SYSTEM_STATE = 6;
    private const int TT_REG_CHOKE_SPEED = 55;
    private const int TT_REG_SURGE_SPEED = 54;
    private const int TT_REG_IGV_POSITION = 29;
    private const int TT_REG_COMPRESSOR_TYPE_REFRIGERANT = 412;
    private const int TT_REG_CONFIGURED_VOLTAGE = 329;
    private const int TT_REG_LOW_LIFT_CONFIGURATION = 530;
    private const int TT_REG_MAINS_FREQUENCY = 1978;
    private const int TT_REG_SHUTDOWN_SPEED = 397;
    private const int TT_REG_SHUTDOWN_TIMER_SETTING = 398;
    private const int TT_REG_SHUTDOWN_TIME_REMAINING = 399;
    private const int TT_REG_SHUTDOWN_TIMER_MAX = 413;
    private const int TT_REG_CONTROLLED_ASSIST_ON_INTERLOCK_OPEN = 415;
    private const int TT_REG_ACCESS_CODE_ENTRY = 424;

    // VT register addresses
    private const int VT_REG_DEMAND = 3902;
    private const int VT_REG_SPEED_FROM_DEMAND = 7504;
    private const int VT_REG_INTERLOCK = 7499;
    /// <summary>
    /// The VT staging registers sit in one block from 8431 to 8439: target, position, maximum
    /// steps, and then the open and close speeds.
    /// </summary>
    private const int VT_REG_STAGING_TARGET = 8431;
    private const int VT_REG_STAGING_POSITION = 8433;
    private const int VT_REG_STAGING_MAX_STEPS = 8436;
    private const int VT_REG_STAGING_OPEN_SPEED = 8438;
    private const int VT_REG_STAGING_CLOSE_SPEED = 8439;
    private const int VT_REG_CONTROL_MODE = 3907;
    private const int VT_REG_SYSTEM_STATE = 3908;
    private const int VT_REG_CHOKE_SPEED = 3904;
    private const int VT_REG_SURGE_SPEED = 3903;
    private const int VT_REG_IGV_POSITION = 8493;
    private const int VT_REG_REFRIGERANT = 3934;
    /// <summary>
    /// The user identification code (4799) and the access code (4800) are adjacent. The access
    /// timeout is at 4807.
    /// </summary>
    private const int VT_REG_USER_IDENTIFICATION_CODE_ENTRY = 4799;
    private const int VT_REG_ACCESS_CODE_ENTRY = 4800;
    private const int VT_REG_ACCESS_TIMEOUT_SECONDS = 4807;
    /// <summary>
    /// There are four technician user registers (4808–4811) and four technician key registers
    /// (4818–4821), and each set runs on consecutive addresses.
    /// </summary>
    private const int VT_REG_TECHNICIAN_USER_1 = 4808;
    private const int VT_REG_TECHNICIAN_USER_2 = 4809;
    private const int VT_REG_TECHNICIAN_USER_3 = 4810;
    private const int VT_REG_TECHNICIAN_USER_4 = 4811;
    private const int VT_REG_TECHNICIAN_KEY_1 = 4818;
    private const int VT_REG_TECHNICIAN_KEY_2 = 4819;
    private const int VT_REG_TECHNICIAN_KEY_3 = 4820;
    private const int VT_REG_TECHNICIAN_KEY_4 = 4821;

    // TT sensor / fault / limit registers
    private const int TT_REG_SUCTION_PRESSURE = 30;
    private const int TT_REG_SUCTION_TEMPERATURE = 33;
    private const int TT_REG_SUCTION_SAT_TEMP = 390;
    private const int TT_REG_SUCTION_SUPERHEAT = 392;
    private const int TT_REG_DISCHARGE_PRESSURE = 32;
    private const int TT_REG_3_PHASE_CURRENT = 22;
    private const int TT_REG_SCR_TEMPERATURE = 34;
    private const int TT_REG_DISCHARGE_TEMPERATURE = 35;
    private const int TT_REG_DISCHARGE_SAT_TEMP = 391;
    private const int TT_REG_DISCHARGE_SUPERHEAT = 0;
    private const int TT_REG_MAINS_VOLTAGE = 21;
    private const int TT_REG_INVERTER_TEMPERATURE = 104;
    private const int TT_REG_ACTUAL_POWER = 103;
    private const int TT_REG_REQUESTED_POWER = 20;
    private const int TT_REG_CAVITY_TEMPERATURE = 36;
    private const int TT_REG_COOLING_SOLENOIDS = 87;
    private const int TT_REG_UNIT_TOGGLE = 56;
    private const int TT_REG_LIQ_TEMPERATURE = 41;
    private const int TT_REG_SPARE_PRESSURE = 47;
    private const int TT_REG_SPARE_TEMPERATURE = 48;
    private const int TT_REG_ENTRY_TEMPERATURE = 43;
    private const int TT_REG_LEAVE_TEMPERATURE = 45;
    private const int TT_REG_FAULT_WORD1 = 25;
    private const int TT_REG_BEARING_FAULTS = 97;
    private const int TT_REG_MOTOR_FAULTS = 105;
    private const int TT_REG_SENSOR_FAULTS = 287;
    private const int TT_REG_CC_ALARMS = 26;
    private const int TT_REG_SENSOR_ALARMS = 289;
    /// <summary>
    /// This holds 28, the same address as TT_REG_CONTROL_MODE, so both names refer to one register.
    /// </summary>
    private const int TT_REG_COMPRESSOR_STATUS = 28;
    private const int TT_REG_CLEAR_FAULTS = 1894;
    /// <summary>
    /// The CC version is spread across two consecutive registers, 2043 and 2044.
    /// </summary>
    private const int TT_REG_CC_VERSION_1 = 2043;
    private const int TT_REG_CC_VERSION_2 = 2044;
    /// <summary>
    /// Each TT alarm limit has a matching fault limit 18 addresses higher. For example, discharge
    /// pressure is 222 and 240, inverter temperature 223 and 241, suction pressure 225 and 243,
    /// cavity 226 and 244, pressure ratio 228 and 246, and overcurrent 229 and 247.
    /// </summary>
    private const int TT_REG_DISCHARGE_PRESSURE_ALARM_LIMIT = 222;
    private const int TT_REG_INVERTER_TEMP_ALARM_LIMIT = 223;
    private const int TT_REG_SUCTION_PRESSURE_ALARM_LIMIT = 225;
    private const int TT_REG_CAVITY_TEMP_ALARM_LIMIT = 226;
    private const int TT_REG_PRESSURE_RATIO_ALARM_LIMIT = 228;
    private const int TT_REG_3PHASE_OVERCURRENT_ALARM_LIMIT = 229;
    private const int TT_REG_DISCHARGE_PRESSURE_FAULT_LIMIT = 240;
    private const int TT_REG_INVERTER_TEMP_FAULT_LIMIT = 241;
    private const int TT_REG_DISCHARGE_TEMP_FAULT_LIMIT = 242;
    private const int TT_REG_SUCTION_PRESSURE_FAULT_LIMIT = 243;
    private const int TT_REG_CAVITY_TEMP_FAULT_LIMIT = 244;
    private const int TT_REG_PRESSURE_RATIO_FAULT_LIMIT = 246;
    private const int TT_REG_3PHASE_OVERCURRENT_FAULT_LIMIT = 247;
    private const int TT_REG_SOFT_START_TEMP_FAULT_LIMIT = 303;
    private const int TT_REG_EARTH_LEAKAGE_FAULT_LIMIT = 443;
    /// <summary>
    /// The SCR temperature alarm and fault limits are a consecutive pair at 2040 and 2041.
    /// </summary>
    private const int TT_REG_SCR_TEMP_ALARM_LIMIT = 2040;
    private const int TT_REG_SCR_TEMP_FAULT_LIMIT = 2041;
    private const int TT_REG_SUCTION_SUPERHEAT_FAULT_LIMIT = 2061;

    // VT sensor / fault / limit registers
    private const int VT_REG_SUCTION_PRESSURE = 7515;
    private const int VT_REG_SUCTION_TEMPERATURE = 7516;
    private const int VT_REG_SUCTION_SAT_TEMP = 0;
    private const int VT_REG_SUCTION_SUPERHEAT = 3944;
    private const int VT_REG_DISCHARGE_PRESSURE = 7517;
    private const int VT_REG_DISCHARGE_TEMPERATURE = 7518;
    private const int VT_REG_DISCHARGE_SAT_TEMP = 0;
    private const int VT_REG_DISCHARGE_SUPERHEAT = 4062;
    private const int VT_REG_MAINS_VOLTAGE = 3900;
    private const int VT_REG_ACTUAL_CURRENT = 3901;
    /// <summary>
    /// These low VT addresses (24, 27 and 28) fall inside the TT address range, but they are read
    /// from the VT map.
    /// </summary>
    private const int VT_REG_INVERTER_TEMPERATURE = 24;
    private const int VT_REG_ACTUAL_POWER = 3905;
    private const int VT_REG_REQUESTED_POWER = 3899;
    private const int VT_REG_CAVITY_TEMPERATURE = 27;
    private const int VT_REG_COOLING_SOLENOIDS = 28;
    private const int VT_REG_UNIT_TOGGLE = 4822;
    private const int VT_REG_WRITE_PRIVILEGE = 4829;
    private const int VT_REG_CONNECTED_TO = 4830;
    private const int VT_REG_WINDING_TEMP_1 = 7523;
    private const int VT_REG_WINDING_TEMP_2 = 7524;
    /// <summary>
    /// This has the same value as VT_REG_IGV_POSITION (8493), so both names address one register.
    /// </summary>
    private const int VT_REG_VTX_IGV_POSITION = 8493;
    private const int VT_REG_VTT_IFV_POSITION = 8402;
    /// <summary>
    /// The six VT fault, alarm and sensor words occupy 45 to 50 consecutively.
    /// </summary>
    private const int VT_REG_FAULT_WORD1 = 45;
    private const int VT_REG_BEARING_FAULTS = 46;
    private const int VT_REG_MOTOR_FAULTS = 47;
    private const int VT_REG_SENSOR_FAULTS = 48;
    private const int VT_REG_CC_ALARMS = 49;
    private const int VT_REG_SENSOR_ALARMS = 50;
    /// <summary>
    /// Compressor status shares 3907 with VT_REG_CONTROL_MODE, and capacity status shares 3908 with
    /// VT_REG_SYSTEM_STATE.
    /// </summary>
    private const int VT_REG_COMPRESSOR_STATUS = 3907;
    private const int VT_REG_CAPACITY_STATUS = 3908;
    /// <summary>
    /// The first two VTT fault and warning words sit at 6313 to 6316. The third fault and third
    /// warning are at 6564 and 6565.
    /// </summary>
    private const int VT_REG_VTT_FAULT1 = 6313;
    private const int VT_REG_VTT_FAULT2 = 6314;
    private const int VT_REG_VTT_FAULT3 = 6564;
    private const int VT_REG_VTT_WARNING1 = 6315;
    private const int VT_REG_VTT_WARNING2 = 6316;
    private const int VT_REG_VTT_WARNING3 = 6565;
    /// <summary>
    /// Each VFD fault or warning is split into a low/high pair on consecutive addresses, for
    /// example fault 1 at 6430/6431. Each half has its own bit collection and panel flag.
    /// </summary>
    private const int VT_REG_VFD_FAULT1_LOW = 6430;
    private const int VT_REG_VFD_FAULT1_HIGH = 6431;
    private const int VT_REG_VFD_FAULT2_LOW = 6432;
    private const int VT_REG_VFD_FAULT2_HIGH = 6433;
    private const int VT_REG_VFD_WARNING1_LOW = 9073;
    private const int VT_REG_VFD_WARNING1_HIGH = 9074;
    private const int VT_REG_VFD_WARNING2_LOW = 9075;
    private const int VT_REG_VFD_WARNING2_HIGH = 9076;
    private const int VT_REG_BEARING_FAULT = 6299;
    private const int VT_REG_CLEAR_FAULTS = 7900;
    /// <summary>
    /// The VT protection limits, delays and sensor bounds all lie between 6327 and 6368.
    /// </summary>
    private const int VT_REG_SUCTION_PRESSURE_FAULT_LIMIT = 6327;
    private const int VT_REG_SUCTION_PRESSURE_FAULT_DELAY = 6333;
    private const int VT_REG_SUCTION_SUPERHEAT_FAULT_LIMIT = 6336;
    private const int VT_REG_SUCTION_SUPERHEAT_STARTUP_DELAY = 6338;
    private const int VT_REG_SUCTION_SUPERHEAT_TIMER = 6339;
    private const int VT_REG_DISCHARGE_PRESSURE_FAULT_LIMIT = 6344;
    private const int VT_REG_DISCHARGE_TEMP_FAULT_LIMIT = 6347;
    private const int VT_REG_CURRENT_WARNING_LIMIT = 6352;
    private const int VT_REG_CURRENT_FAULT_LIMIT = 6355;
    private const int VT_REG_SUCTION_SENSOR_LOWER_LIMIT = 6367;
    private const int VT_REG_SUCTION_SENSOR_UPPER_LIMIT = 6368;
    /// <summary>
    /// The bulk block holds 100 addresses starting at 4832 (4832–4931) and 100 values starting at
    /// 4957 (4957–5056). The last slot is start + length − 1.
    /// </summary>
    private const int VT_REG_BULK_ADDRESSES_START = 4832;
    private const int VT_REG_BULK_ADDRESSES_LENGTH = 100;
    private const int VT_REG_BULK_VALUES_START = 4957;
    private const int VT_REG_BULK_VALUES_LENGTH = 100;

    /// <summary>
    /// [ObservableProperty] makes the toolkit generate a public property named after the field,
    /// without the underscore and capitalized (here CompressorNumber). The property raises
    /// PropertyChanged and calls partial On...Changed hooks; the constructor's call to
    /// OnIsTtModeChanged is one of these hooks.
    /// </summary>
    [ObservableProperty]
    private int _compressorNumber;

    [ObservableProperty]
    private bool _isTtMode;

    [ObservableProperty]
    private string _compressorType; // "TT", "VT", or ""

    /// <summary>
    /// This holds the enum's zero value until something assigns a refrigerant.
    /// </summary>
    [ObservableProperty]
    private RefrigerantProperties.RefrigerantType _selectedRefrigerant;

    /// <summary>
    /// Any change to BehaviorIdentity also raises PropertyChanged for BehaviorSelectionDisplay, so
    /// bindings to that display text refresh along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BehaviorSelectionDisplay))]
    private CompressorBehaviorIdentity _behaviorIdentity = CompressorBehaviorIdentity.Unknown;

    /// <summary>
    /// The profile resolution starts marked as a fallback and carries one warning, so readers see a
    /// non-null result before the first real resolution replaces it.
    /// </summary>
    [ObservableProperty]
    private CompressorModelProfileResolution _modelProfileResolution =
        new() { IsFallback = true, Warnings = ["No selected model profile has been resolved yet."] };

    /// <summary>
    /// The behavior-table resolution likewise starts non-null, holding only a warning until a
    /// resolution runs.
    /// </summary>
    [ObservableProperty]
    private CompressorBehaviorTableResolution _behaviorTableResolution =
        new() { Warnings = ["No behavior-table resolution has run yet."] };

    [ObservableProperty]
    private CompressorBehaviorTableSourceMode _behaviorTableSourceMode;

    /// <summary>
    /// The temperature unit starts as Imperial. The two metric flags further down start false, so
    /// display and Modbus units both begin non-metric.
    /// </summary>
    [ObservableProperty]
    private TemperatureUnit _temperatureUnit = TemperatureUnit.Imperial;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _hasAlarm;

    /// <summary>
    /// The header text is null until it is set, because the constructor does not assign it.
    /// </summary>
    [ObservableProperty]
    private string _headerText;

    // Access Control
    [ObservableProperty]
    private bool _isAccessPopupOpen;

    /// <summary>
    /// TT OEM access code (user-configurable, default 1961).
    /// Maps to TT parameter C424 (Access Code Entry).
    /// </summary>
    [ObservableProperty]
    private int _ttOemAccessCode = 1961;

    /// <summary>
    /// VT OEM User ID (user-configurable, default 9638).
    /// Maps to VT parameter C4799 (User Identification Code for Entry).
    /// </summary>
    [ObservableProperty]
    private int _vtOemUserId = 9638;

    /// <summary>
    /// VT OEM access code (user-configurable, default 7916).
    /// Maps to VT parameter C4800 (Access Code for Entry).
    /// </summary>
    [ObservableProperty]
    private int _vtOemAccessCode = 7916;

    // Shutdown Timer
    // TT: Register 397 - Shutdown Speed
    [ObservableProperty]
    private double _shutdownSpeed;

    // TT: Register 398 - Shutdown Timer Setting (seconds)
    [ObservableProperty]
    private int _shutdownTimerSetting;

    // TT: Register 399 - Shutdown Time remaining (seconds)
    [ObservableProperty]
    private int _shutdownTimeRemaining;

    /// <summary>
    /// TT Register 413: Maximum value for Shutdown Timer Setting
    /// </summary>
    [ObservableProperty]
    private int _shutdownTimerSettingMaxValue;

    // TT Register 415: Controlled Assist Shutdown on Interlock Open
    [ObservableProperty]
    private bool _controlledAssistShutdownOnInterlockOpen;

    // Shared / Computed
    [ObservableProperty]
    private TableOrigin _simDataOrigin;

    [ObservableProperty]
    private double _demand;

    [ObservableProperty]
    private double _speedFromDemand;

    /// <summary>
    /// SpeedPercent is paired with _syncingSpeedPercent below, which marks updates made by code so
    /// they can be told apart from user changes.
    /// </summary>
    [ObservableProperty]
    private double _speedPercent;

    [ObservableProperty]
    private bool _isSpeedOverride;

    [ObservableProperty]
    private bool _interlock;

    [ObservableProperty]
    private bool _isVanePositionOverride;

    [ObservableProperty]
    private bool _isStepper1Override;

    [ObservableProperty]
    private bool _isStepper2Override;

    [ObservableProperty]
    private bool _hasExplicitStepper1EnableTarget;

    // TT Stepper Motors
    [ObservableProperty]
    private double _stepper1;

    [ObservableProperty]
    private double _stepper2;

    // TT Stepper Movement State
    private double _stepper1Target;
    /// <summary>
    /// The per-stepper movement state is kept in two parallel sets of fields: a target, a start
    /// time, a start position and the last written value for stepper 1 and for stepper 2. These
    /// fields are plain fields, so they raise no change notification.
    /// </summary>
    private double _stepper2Target;
    private DateTime _stepper1StartTime;
    private DateTime _stepper2StartTime;
    private double _stepper1StartPosition;
    private double _stepper2StartPosition;
    private double _stepper1LastWrittenValue;
    private double _stepper2LastWrittenValue;

    // VT Staging (Inlet Guide Vanes)
    [ObservableProperty]
    private double _stagingTarget;

    [ObservableProperty]
    private double _stagingPosition;

    [ObservableProperty]
    private double _stagingMaxSteps;

    [ObservableProperty]
    private double _stagingOpenSpeed;

    [ObservableProperty]
    private double _stagingCloseSpeed;

    /// <summary>
    /// This holds VT staging motion between updates. It is separate from the observable staging
    /// values above.
    /// </summary>
    private VtStagingMotionState _vtStagingMotionState;

    [ObservableProperty]
    private ControlModeType _controlMode;

    [ObservableProperty]
    private SystemStateType _systemState;

    [ObservableProperty]
    private string _currentStateName;

    [ObservableProperty]
    private double _chokeSpeed;

    [ObservableProperty]
    private double _surgeSpeed;

    // EMA smoothing state for choke/surge speed
    private double _emaChokeSpeed;
    private double _emaSurgeSpeed;
    private bool _emaStartingInitialized;
    private const double EmaAlpha = 0.15; // Smoothing factor (lower = smoother, 0.15 = ~6.7 samples to 63% convergence)

    [ObservableProperty]
    private double _igvPosition;

    [ObservableProperty]
    private double _ifvPosition;

    // Analog Output Diagnostics (Registers 171-172)
    [ObservableProperty]
    private double _analogOutputMode;

    [ObservableProperty]
    private double _analogOutputRaw;

    /// <summary>
    /// These values are nullable, so "no value yet" stays distinct from a real reading of 0.
    /// </summary>
    private double? _formulaInverterBaseline;

    private double? _formulaCavityBaseline;

    private double? _nativeEconomizerPressure;

    private double? _nativeEconomizerTemperature;

    // Sensors
    [ObservableProperty]
    private double _suctionPressure;

    [ObservableProperty]
    private double _suctionTemperature;

    [ObservableProperty]
    private double _suctionSatTemperature;

    [ObservableProperty]
    private double _suctionSuperheat;

    [ObservableProperty]
    private double _dischargePressure;

    [ObservableProperty]
    private double _dischargeTemperature;

    [ObservableProperty]
    private double _dischargeSatTemperature;

    [ObservableProperty]
    private double _dischargeSuperheat;

    [ObservableProperty]
    private double _mainsVoltage;

    [ObservableProperty]
    private double _inverterTemperature;

    [ObservableProperty]
    private double _scrTemperature;

    [ObservableProperty]
    private double _actualPower;   // kW

    [ObservableProperty]
    private double _actualCurrent; // A (read-only calculated)

    [ObservableProperty]
    private double _requestedPower; // kW (Read-Only Register 20)

    [ObservableProperty]
    private double _cavityTemperature;

    [ObservableProperty]
    private int _coolingSolenoids;

    [ObservableProperty]
    private double _windingTemperature1; // VT readback

    [ObservableProperty]
    private double _windingTemperature2; // VT readback

    // Unit System Settings per Compressor
    [ObservableProperty]
    private bool _isMetricUnit;

    // Modbus Interface Unit System Settings
    [ObservableProperty]
    private bool _isModbusMetricUnit;

    // Conversion constants
    private const double PSI_TO_KPAG = 6.89476;
    private const double ATMOSPHERIC_PSI = 14.696;
    /// <summary>
    /// This is the conventional Modbus base for holding registers, where offset n is written as
    /// 40001 + n; for example, offset 27 appears as 40028.
    /// </summary>
    private const int MODBUS_HOLDING_BASE_ADDRESS = 40001;

    [ObservableProperty]
    private int _vtWritePrivilege;

    [ObservableProperty]
    private int _vtConnectedTo;

    [ObservableProperty]
    private double _liqTemperature;

    [ObservableProperty]
    private double _sparePressure;

    [ObservableProperty]
    private double _spareTemperature;

    [ObservableProperty]
    private double _entryTemperature;

    [ObservableProperty]
    private double _leaveTemperature;

    // Fault / alarm / status words
    [ObservableProperty]
    private ushort _faultWord1;

    [ObservableProperty]
    private ushort _bearingFaults;

    [ObservableProperty]
    private ushort _motorFaults;

    [ObservableProperty]
    private ushort _sensorFaults;

    [ObservableProperty]
    private ushort _ccAlarms;

    [ObservableProperty]
    private ushort _sensorAlarms;

    [ObservableProperty]
    private ushort _compressorStatus;

    [ObservableProperty]
    private ushort _vtCapacityStatus;

    [ObservableProperty]
    private ushort _vtTFault1;

    [ObservableProperty]
    private ushort _vtTFault2;

    [ObservableProperty]
    private ushort _vtTFault3;

    [ObservableProperty]
    private ushort _vtTWarning1;

    [ObservableProperty]
    private ushort _vtTWarning2;

    [ObservableProperty]
    private ushort _vtTWarning3;

    [ObservableProperty]
    private ushort _vtVfdFault1Low;

    [ObservableProperty]
    private ushort _vtVfdFault1High;

    [ObservableProperty]
    private ushort _vtVfdFault2Low;

    [ObservableProperty]
    private ushort _vtVfdFault2High;

    [ObservableProperty]
    private ushort _vtVfdWarning1Low;

    [ObservableProperty]
    private ushort _vtVfdWarning1High;

    [ObservableProperty]
    private ushort _vtVfdWarning2Low;

    [ObservableProperty]
    private ushort _vtVfdWarning2High;

    [ObservableProperty]
    private ushort _vtBearingFault;

    // Bit panel popups
    [ObservableProperty]
    private bool _isFaultPanelOpen;

    [ObservableProperty]
    private bool _isBearingPanelOpen;

    [ObservableProperty]
    private bool _isMotorPanelOpen;

    [ObservableProperty]
    private bool _isSensorPanelOpen;

    [ObservableProperty]
    private bool _isCcAlarmsPanelOpen;

    [ObservableProperty]
    private bool _isSensorAlarmsPanelOpen;

    [ObservableProperty]
    private bool _isCompressorStatusPanelOpen;

    [ObservableProperty]
    private bool _isVtControlStatusPanelOpen;

    [ObservableProperty]
    private bool _isVtCapacityStatusPanelOpen;

    [ObservableProperty]
    private bool _isVtTFault1PanelOpen;

    [ObservableProperty]
    private bool _isVtTFault2PanelOpen;

    [ObservableProperty]
    private bool _isVtTFault3PanelOpen;

    [ObservableProperty]
    private bool _isVtTWarning1PanelOpen;

    [ObservableProperty]
    private bool _isVtTWarning2PanelOpen;

    [ObservableProperty]
    private bool _isVtTWarning3PanelOpen;

    [ObservableProperty]
    private bool _isVtVfdFault1LowPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdFault1HighPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdFault2LowPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdFault2HighPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdWarning1LowPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdWarning1HighPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdWarning2LowPanelOpen;

    [ObservableProperty]
    private bool _isVtVfdWarning2HighPanelOpen;

    [ObservableProperty]
    private bool _isVtBearingFaultPanelOpen;

    [ObservableProperty]
    private bool _isFaultWarningLimitsPanelOpen;

    /// <summary>
    /// This holds the protection samples shown on the overview. It is null until assigned, because
    /// the constructor does not set it.
    /// </summary>
    private OverviewProtectionSample[] _overviewLimits;

    // Card / point overrides
    [ObservableProperty]
    private bool _isSystemCardOverride;

    [ObservableProperty]
    private bool _isStatusesCardOverride;

    [ObservableProperty]
    private bool _isAlarmsCardOverride;

    [ObservableProperty]
    private bool _isFaultsCardOverride;

    [ObservableProperty]
    private bool _isSuctionPressureOverride;

    [ObservableProperty]
    private bool _isDischargePressureOverride;

    [ObservableProperty]
    private bool _isSuctionTemperatureOverride;

    [ObservableProperty]
    private bool _isDischargeTemperatureOverride;

    [ObservableProperty]
    private bool _isSparePressureOverride;

    [ObservableProperty]
    private bool _isMotorCurrentOverride;

    [ObservableProperty]
    private bool _isMotorTemperatureOverride;

    [ObservableProperty]
    private bool _isInverterTemperatureOverride;

    [ObservableProperty]
    private bool _isActualPowerOverride;

    [ObservableProperty]
    private bool _isRequestedPowerOverride;

    [ObservableProperty]
    private bool _isMainsVoltageOverride;

    [ObservableProperty]
    private bool _isSuctionSuperheatOverride;

    [ObservableProperty]
    private bool _isDischargeSuperheatOverride;

    [ObservableProperty]
    private bool _isCavityTemperatureOverride;

    [ObservableProperty]
    private bool _isLiqTemperatureOverride;

    [ObservableProperty]
    private bool _isSpareTemperatureOverride;

    [ObservableProperty]
    private bool _isEntryTemperatureOverride;

    [ObservableProperty]
    private bool _isLeaveTemperatureOverride;

    [ObservableProperty]
    private bool _isCoolingSolenoidsOverride;

    // CC version dropdown
    private const string DefaultCcVersion = "4.3.0";
    private const string DefaultVtFwVersion = "1.8";

    [ObservableProperty]
    private string _selectedCcVersion;

    // VT-only: the active VT frontpanel version (e.g. "5.5", "7.4.1").
    [ObservableProperty]
    private string _selectedVtFwVersion;

    // --- Bit-Panel Interactions ---
    private bool _suppressBitCallbacks;
    private bool _suppressOverrideDetection;

    private ushort _lastAutoCompressorStatus;

    /// <summary>
    /// The hash of the state settings is null until state preparation records one.
    /// </summary>
    private string _preparedStateSettingsHash;

    // Injection state
    private string _injectionOwner;
    private string _injectionPoint;
    private string _injectionRegister;
    private int _injectionBit;
    private double _injectionValue;
    private bool _applyingInjection;
    private bool _releasingInjection;

    // Auto-return tracking: save auto-calculated values before user overrides.
    private readonly Dictionary<string, double> _lastAutoPointValues = new();

    // Observed (min, max) range per system point.
    private readonly Dictionary<string, SystemPointRange> _trainedSystemPointRanges = new();

    // Behavior reference grouped-limit overrides.
    private readonly Dictionary<string, double> _behaviorReferenceLimitOverrides = new();

    // Timers for limit override auto-return
    private readonly Dictionary<string, DispatcherTimer> _autoReturnTimers = new();

    // Suppress override detection during programmatic updates
    private bool _syncingSpeedPercent;

    // TT Interlock: track last state for transition-based reset
    private bool _lastInterlockClosed;
    private bool _isControlledAssistShutdownActive;
    private bool _isControlledAssistShutdownSpeedHoldActive;
    private DateTime _controlledAssistShutdownStartTime;
    private double _controlledAssistShutdownEntrySpeed;

    // Per-compressor simulation settings
    private CompressorSimulationModel _simulationSettings;
    private SimulationConfiguration? _globalSimulationConfig;
    private StateBasedSimulationManager _stateBasedSimulationManager;
    /// <summary>
    /// The state-based manager and its flags start unset. The constructor does not create a manager
    /// itself.
    /// </summary>
    private bool _stateBasedSimulationEnabled;
    private bool _stateBasedDetailedLogging;
    /// <summary>
    /// Formula is the starting simulation mode until settings choose another.
    /// </summary>
    private SimulationModeType _activeSimulationMode = SimulationModeType.Formula;
    /// <summary>
    /// This is non-null only when the constructor found table playback enabled and the CSV file
    /// present.
    /// </summary>
    private CsvPlaybackSession? _csvPlaybackSession;

    /// <summary>
    /// The simulated RPM and power are plain fields with no change notification, and both start at
    /// 0.
    /// </summary>
    private double _simulatedRPM;
    private double _simulatedPowerKW;

    [ObservableProperty]
    private bool _isLoggingEnabled;

    private double _lastStateDurationSeconds;

    /// <summary>
    /// The fault manager is nullable and starts null, because the constructor never assigns it.
    /// </summary>
    private FaultManager? _faultManager;
}
