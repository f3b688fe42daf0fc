using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Owns the Phase 4 water-loop node in the integration runtime. It starts with the fixed Phase 4
/// configuration and replaces it only when a compiled visual plan is explicitly activated.
/// </summary>
public sealed class WaterLoopIntegrationService
{
    private const string FixedPlanSignature = "phase4-fixed";
    private const int CompressorRegisterCount = 10000;
    private const int IoRegisterCount = 42;
    private readonly SystemIntegrationRuntimeService _runtime;
    private readonly object _syncRoot = new();
    private WaterLoopIntegrationNode _node;

    public WaterLoopIntegrationService(SystemIntegrationRuntimeService runtime, WaterLoopIntegrationConfiguration? configuration = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        Configuration = configuration ?? CreateDefaultConfiguration();
        _node = Install(Configuration);
    }

    /// <summary>Configuration of the node that currently runs.</summary>
    public WaterLoopIntegrationConfiguration Configuration { get; private set; }
    public string ActivePlanSignature { get; private set; } = FixedPlanSignature;
    public int ActiveSourceRevision { get; private set; }
    public WaterLoopIntegrationSummary Summary { get { lock (_syncRoot) return _node.Summary; } }
    public VisualGraphDebuggerSnapshot DebuggerSnapshot { get { lock (_syncRoot) return _node.DebuggerSnapshot; } }

    /// <summary>
    /// Replaces the running node with one built from the compiled plan. A manual override does not
    /// carry over: its claim is released so the new node owns TI-2 from its first cycle.
    /// </summary>
    public void ActivateCompiledPlan(CompiledVisualWaterLoopPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var configuration = new WaterLoopIntegrationConfiguration
        {
            Name = plan.Name,
            Enabled = true,
            Refrigerant = plan.Compressors.Select(item => item.Refrigerant).FirstOrDefault(item => item.Length > 0) ?? Configuration.Refrigerant,
            WaterFlowKgPerSecond = plan.WaterFlowKgPerSecond,
            WaterHeatCapacityKjPerKgK = plan.WaterHeatCapacityKjPerKgK,
            ResponseTimeSeconds = plan.ResponseTimeSeconds,
            MinimumLeavingTemperatureCelsius = plan.MinimumLeavingTemperatureCelsius,
            NoFlowBehavior = plan.NoFlowBehavior,
            AllCompressorsOffBehavior = plan.AllCompressorsOffBehavior,
            InvalidInputBehavior = plan.InvalidInputBehavior,
            Compressors = plan.Compressors.Select(item => new WaterLoopCompressorInputConfiguration
            {
                StableDeviceId = item.StableDeviceId,
                DisplayName = item.DisplayName,
                Model = item.Model,
                RatedCapacityKw = item.RatedCapacityKw,
                DemandRegisterOffset = item.DemandTarget.RegisterOffset,
                SystemStateRegisterOffset = item.SystemStateTarget.RegisterOffset,
                OnlineSystemStateValues = item.OnlineSystemStateValues.ToList()
            }).ToList(),
            Io = new WaterLoopIoConfiguration
            {
                StableDeviceId = plan.LeavingTemperatureTarget.DeviceId.Value,
                EnteringTemperatureRegisterOffset = plan.EnteringTemperatureTarget.RegisterOffset,
                LeavingTemperatureRegisterOffset = plan.LeavingTemperatureTarget.RegisterOffset
            }
        };
        lock (_syncRoot)
        {
            var previous = _node;
            _node = Install(configuration);
            _runtime.Ownership.Release(previous.LeavingTemperatureTarget, previous.ManualOwner.Id);
            Configuration = configuration;
            ActivePlanSignature = plan.Signature;
            ActiveSourceRevision = plan.SourceRevision;
        }
    }

    public void Pause() { lock (_syncRoot) _node.Pause(); }
    public void Resume() { lock (_syncRoot) _node.Resume(); }
    public bool SingleStep() { lock (_syncRoot) return _node.RequestSingleStep(); }
    public void SetWaterFlow(double waterFlowKgPerSecond) { lock (_syncRoot) _node.SetWaterFlow(waterFlowKgPerSecond); }

    /// <summary>
    /// Claims TI-2 for the manual owner first; the node publishes the manual value only after the
    /// ownership registry accepted the claim.
    /// </summary>
    public bool ActivateManualOverride(double celsius, out string? message)
    {
        lock (_syncRoot)
        {
            if (!_runtime.Ownership.Activate(_node.LeavingTemperatureTarget, _node.ManualOwner, out var diagnostic))
            {
                message = diagnostic?.Message;
                return false;
            }
            _node.SetManualOverride(true, celsius);
            message = null;
            return true;
        }
    }

    public bool ReleaseManualOverride()
    {
        lock (_syncRoot)
        {
            var released = _runtime.Ownership.Release(_node.LeavingTemperatureTarget, _node.ManualOwner.Id);
            _node.SetManualOverride(false);
            return released;
        }
    }

    /// <summary>
    /// Registers the devices the node reads and writes (re-registration with the same size keeps
    /// their images) and makes the node the runtime's primary program.
    /// </summary>
    private WaterLoopIntegrationNode Install(WaterLoopIntegrationConfiguration configuration)
    {
        var node = new WaterLoopIntegrationNode(configuration);
        var registered = _runtime.CaptureRegisterSnapshot().Devices;
        foreach (var compressor in configuration.Compressors)
        {
            var deviceId = new SystemDeviceId(compressor.StableDeviceId!);
            if (registered.ContainsKey(deviceId)) continue;
            // A compressor this service registers starts offline (demand and state 0) on the first
            // cycle, so the loop does not wait for a device that only publishes changed values.
            _runtime.RegisterDevice(deviceId, CompressorRegisterCount);
            _runtime.QueueExternalWrite(deviceId, compressor.DemandRegisterOffset, 0, "Water loop initial state");
            _runtime.QueueExternalWrite(deviceId, compressor.SystemStateRegisterOffset, 0, "Water loop initial state");
        }
        _runtime.RegisterDevice(new SystemDeviceId(configuration.Io.StableDeviceId), IoRegisterCount);
        _runtime.ConfigureProgram([node]);
        return node;
    }

    /// <summary>
    /// The fixed Phase 4 graph: a VTX1600 and a TTS500 on R134a feeding one water loop read and
    /// written through the water-loop I/O module.
    /// </summary>
    private static WaterLoopIntegrationConfiguration CreateDefaultConfiguration() => new()
    {
        Compressors =
        [
            new WaterLoopCompressorInputConfiguration
            {
                StableDeviceId = "compressor-1", DisplayName = "Compressor 1", Model = "VTX1600", RatedCapacityKw = 1600,
                DemandRegisterOffset = 3902, SystemStateRegisterOffset = 3908, OnlineSystemStateValues = [6]
            },
            new WaterLoopCompressorInputConfiguration
            {
                StableDeviceId = "compressor-2", DisplayName = "Compressor 2", Model = "TTS500", RatedCapacityKw = 500,
                DemandRegisterOffset = 27, SystemStateRegisterOffset = 6, OnlineSystemStateValues = [6]
            }
        ]
    };
}
