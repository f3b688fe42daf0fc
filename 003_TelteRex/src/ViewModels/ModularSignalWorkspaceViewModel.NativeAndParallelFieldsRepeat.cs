/*
 * Holds the workspace's bindable state for the native protocol connection, the operator run
 * display, the local scenario, the parallel water branches, the project inventory and the selected
 * pump and flow-proof items. Each field carries [ObservableProperty], so the CommunityToolkit
 * generator emits a public property that raises change notifications. Other code should assign
 * that generated property rather than the field, or bound views will not update.
 */
using System.IO.Ports;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    [ObservableProperty]
    private ModularChannelChoice? _selectedNativeChannel;
    [ObservableProperty]
    private ProtocolKind _nativeProtocol = ProtocolKind.ModbusTcp;
    [ObservableProperty]
    private string _nativeAddress = "127.0.0.1";
    /// <summary>
    /// The port is kept as a string seeded from ModbusClient.DefaultTcpPort, so the view can hold
    /// any typed text.
    /// </summary>
    [ObservableProperty]
    private string _nativePort = ModbusClient.DefaultTcpPort.ToString();
    [ObservableProperty]
    private string _nativeComPort = "COM1";
    /// <summary>
    /// Baud rate is also text, like the port, while the parity and stop-bit fields below use the
    /// System.IO.Ports enums directly.
    /// </summary>
    [ObservableProperty]
    private string _nativeBaud = "9600";
    [ObservableProperty]
    private Parity _nativeParity = Parity.None;
    [ObservableProperty]
    private StopBits _nativeStopBits = StopBits.One;
    /// <summary>
    /// The curve is built once at construction by parsing the default stored text.
    /// </summary>
    [ObservableProperty]
    private ModularNativeTemperatureCurve _nativeTemperatureCurve = ModularNativeTemperatureCurve.FromStoredText(ModularNativeTemperatureCurve.DefaultText);
    [ObservableProperty]
    private string _nativeRoutes = ModbusChannelViewModel.DefaultNativeRoutesText;
    [ObservableProperty]
    private bool _isApplicationPlant;
    [ObservableProperty]
    private bool _compactOperatorView;
    [ObservableProperty]
    private string _operationStatus = "Idle. 运行态独立于设计态功能列表。";
    [ObservableProperty]
    private string _operationSummary = "Select a local-device sample and start a run.";
    [ObservableProperty]
    private string _operationTitle = "Monitor";
    [ObservableProperty]
    private string _operationTotals = "Total 0 | Batch Time 0.0 min | Actual Flow 0.0 L/s | Reynolds 0.0 | Regime Laminar";

    [ObservableProperty]
    private bool _localScenario;
    [ObservableProperty]
    private ModularOperatingModule? _selectedLocalModule;
    [ObservableProperty]
    private double _localModuleDemand;

    /// <summary>
    /// Each change of the selected supply raises CanExecuteChanged on
    /// ConvertToParallelWaterCommand, so controls bound to it re-check whether conversion is
    /// allowed.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConvertToParallelWaterCommand))]
    private ModularWaterChoice? _selectedParallelSupply;
    [ObservableProperty]
    private ModularParallelWaterDefinition? _selectedParallelManifold;
    [ObservableProperty]
    private ModularParallelBranchChoice? _selectedParallelBranch;
    /// <summary>
    /// The branch weight is held as formatted text, starting at "1.00".
    /// </summary>
    [ObservableProperty]
    private string _parallelBranchWeight = "1.00";
    [ObservableProperty]
    private string _parallelConnectionStatus = "Ready to set parallel branch inputs.";
    [ObservableProperty]
    private string _parallelShutoffPressure = "四表高度: Shutoff -0.80 m";
    [ObservableProperty]
    private string _parallelPumpResistance = "Pump Resistance: 阻力=— | 阻力=—";
    [ObservableProperty]
    private string _parallelCommonResistance = "Common Resistance: ΔH = Δp / (ρ g) = 0.00 m";
    [ObservableProperty]
    private string _parallelBranchResistances = "#1 Pump A Norm Flow: — L/s | Efficiency: — %";
    [ObservableProperty]
    private string _parallelFlowModel = "q1 = q-42-p-700-w-14-q-61-p-742-w-61.q-o-1.q-o-1 | q2 = q-31-p-753-w-21-q-11-p-790-w-1.q-o-2/c.s | V3 = q-o-3.q-o-3";

    /// <summary>
    /// The selected tab is a zero-based index, so the default 0 is the first tab.
    /// </summary>
    [ObservableProperty]
    private int _selectedWorkspaceTab;

    [ObservableProperty]
    private string _projectInventory = "Profiles: 0\nActive profile: -\nValidation: -";
    [ObservableProperty]
    private string _projectDescription = "No profile selected.";

    [ObservableProperty]
    private ModularPumpDefinition? _selectedPump;
    [ObservableProperty]
    private ModularFlowProofDefinition? _selectedFlowProof;
}
