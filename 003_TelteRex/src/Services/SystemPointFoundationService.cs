/*
 * Keeps one shared point registry filled with a fixed I/O device and a changing set of
 * compressors, and feeds their live values into it. The constructor registers both networks, the
 * I/O device, its points, its Modbus bindings and a configured design water flow, then enrolls the
 * I/O device with the integration runtime. PublishCompressor registers the compressor device,
 * reuses one adapter per device and family, swaps the device's point set only when the family
 * changes or a refresh is requested, and then pushes values. RemoveCompressor reverses that.
 * Registry writes share one lock, while overview status sits in a concurrent dictionary that is
 * read without it.
 */
using System.Collections.Concurrent;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Owns the process-wide stable-identity point catalog and publishes canonical equipment, I/O, and
/// configuration values.
/// </summary>
public sealed class SystemPointFoundationService
{
    public static readonly SystemConnectionId CompressorConnectionId = new("compressor-network");
    public static readonly SystemConnectionId IoConnectionId = new("io-network");
    public static readonly SystemDeviceId IoDeviceId = new("water-loop-io");

    private readonly IoSystemPointCatalog _ioCatalog;
    private readonly SystemIntegrationRuntimeService _integrationRuntime;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Adapters are keyed by device and family. Switching a compressor's family creates a second
    /// adapter, and switching back reuses the first; entries leave only through RemoveCompressor.
    /// </summary>
    private readonly Dictionary<(SystemDeviceId DeviceId, string Family), CompressorSystemPointAdapter> _compressorAdapters = new();
    /// <summary>
    /// Holds, for each compressor device, the family whose definitions are currently installed in
    /// the registry. PublishCompressor compares against it to decide whether ReplaceDevicePoints
    /// must run.
    /// </summary>
    private readonly Dictionary<SystemDeviceId, string> _publishedCompressorFamilies = new();
    /// <summary>
    /// Concurrent because ReadOverviewStatus and the first step of RemoveCompressor touch it
    /// outside the lock.
    /// </summary>
    private readonly ConcurrentDictionary<int, OverviewCompressorStatus> _overviewStatus = new();

    public SystemPointFoundationService(SystemPointRegistry registry, SystemIntegrationRuntimeService integrationRuntime)
    {
        Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _integrationRuntime = integrationRuntime ?? throw new ArgumentNullException(nameof(integrationRuntime));

        Registry.RegisterConnection(new SystemConnectionDefinition(
            CompressorConnectionId,
            "Compressor network",
            "Modbus"));
        Registry.RegisterConnection(new SystemConnectionDefinition(
            IoConnectionId,
            "Water-loop I/O network",
            "Modbus"));
        Registry.RegisterDevice(new SystemDeviceDefinition(
            IoDeviceId,
            IoConnectionId,
            "I/O Module",
            "IoModule",
            "Generic 12AO/12DO/8TI/8AI/24DI",
            1,
            new EquipmentProfileReference(new EquipmentProfileId("quavodor.io-bridge.generic"), 1)));

        _ioCatalog = new IoSystemPointCatalog(IoDeviceId);
        Registry.RegisterPoints(_ioCatalog.Definitions);
        Registry.RegisterModbusBindings(_ioCatalog.ModbusBindings);
        Registry.PublishDeviceValues(
            IoDeviceId,
            new Dictionary<string, object?> { ["DesignWaterFlow"] = 60d },
            SystemPointValueSource.Configuration,
            "SystemPointFoundationService");
        _integrationRuntime.RegisterDevice(IoDeviceId, 42);
    }

    public SystemPointRegistry Registry { get; }
    /// <summary>
    /// Falls back to the wall-clock UTC time whenever the integration runtime is not running.
    /// </summary>
    public DateTime SimulationTimestampUtc => _integrationRuntime.IsRunning
        ? _integrationRuntime.SimulationTimestampUtc
        : DateTime.UtcNow;

    /// <summary>
    /// Compressor 3 maps to "compressor-3". Because the mapping depends only on the number, publish
    /// and remove always address the same device.
    /// </summary>
    public static SystemDeviceId GetCompressorDeviceId(int compressorNumber)
        => new($"compressor-{compressorNumber}");

    /// <summary>
    /// Returns null when nothing was published for that number or it has been removed.
    /// </summary>
    public OverviewCompressorStatus? ReadOverviewStatus(int number)
        => _overviewStatus.GetValueOrDefault(number);

    /// <summary>
    /// Immediately publishes a compressor from its selected runtime context.
    /// </summary>
    public void PublishCompressor(
        int compressorNumber,
        string family,
        string model,
        byte unitId,
        CompressorPointCatalog catalog,
        IReadOnlyDictionary<string, RuntimePointObservation> runtimeValues,
        bool refreshCatalog = false,
        OverviewCompressorStatus? overviewStatus = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(family);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(runtimeValues);

        lock (_syncRoot)
        {
            var deviceId = GetCompressorDeviceId(compressorNumber);
            _integrationRuntime.RegisterDevice(deviceId, 10000);
            EquipmentProfileCatalog.Default.TryResolveBuiltInReference(
                "Compressor",
                model,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["compressorType"] = family
                },
                out var equipmentProfile);
            Registry.RegisterDevice(new SystemDeviceDefinition(
                deviceId,
                CompressorConnectionId,
                $"Compressor {compressorNumber}",
                "Compressor",
                string.IsNullOrWhiteSpace(model) ? family : model,
                unitId,
                equipmentProfile));

            var adapterKey = (deviceId, family);
            if (!_compressorAdapters.TryGetValue(adapterKey, out var adapter))
            {
                adapter = new CompressorSystemPointAdapter(deviceId, catalog);
                _compressorAdapters.Add(adapterKey, adapter);
            }

            // On the first publish of family "TT" there is no entry, so points are replaced. A
            // later "TT" publish skips the replacement, while a "VT" publish installs the VT
            // adapter's definitions.
            if (refreshCatalog
                || !_publishedCompressorFamilies.TryGetValue(deviceId, out var publishedFamily)
                || !string.Equals(publishedFamily, family, StringComparison.Ordinal))
            {
                Registry.ReplaceDevicePoints(deviceId, adapter.Definitions, adapter.ModbusBindings);
                _publishedCompressorFamilies[deviceId] = family;
            }

            // Values are pushed on every call, whether or not the point set was replaced.
            adapter.Publish(Registry, runtimeValues);
            // A null status keeps any previously stored status rather than clearing it.
            if (overviewStatus is not null)
                _overviewStatus[compressorNumber] = overviewStatus;
        }
    }

    public void RemoveCompressor(int compressorNumber)
    {
        // Runs before the lock is taken, so a reader can briefly see no status while the device is
        // still registered.
        _overviewStatus.TryRemove(compressorNumber, out _);
        lock (_syncRoot)
        {
            var deviceId = GetCompressorDeviceId(compressorNumber);
            Registry.RemoveDevice(deviceId);
            _publishedCompressorFamilies.Remove(deviceId);
            // ToArray collects the matching keys first, because removing entries while enumerating
            // the dictionary would throw.
            foreach (var key in _compressorAdapters.Keys.Where(key => key.DeviceId == deviceId).ToArray())
                _compressorAdapters.Remove(key);
        }
    }

    public void PublishIo(ModbusDataSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Shares the compressor lock so that I/O and compressor writes to the registry never
        // interleave.
        lock (_syncRoot)
            _ioCatalog.Publish(Registry, snapshot, "IoModbusServerService");
    }
}
