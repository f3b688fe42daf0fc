/*
 * Supplies the in-memory test doubles and the service bundle that the Phase 8 validation command
 * runs against. Phase8Environment holds one instance of each integration, runtime, protocol and
 * settings service, so every validation step shares the same registry, graph, settings and
 * runtimes. It can rebuild the system-signal catalog from a topology and create extra package
 * services wired to the same objects. Its Dispose tears down only the runtime and protocol
 * services. The license, navigation and settings classes answer their interfaces from fixed values
 * or plain in-memory collections, with nothing read from or written to disk.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Groups the services for one validation run; PointConfigFunctions and Foundation are not
    /// constructor parameters and must be supplied in an object initializer.
    /// </summary>
    private sealed class Phase8Environment(
        SystemIntegrationRuntimeService runtime,
        SystemPointRegistry registry,
        WaterLoopIntegrationService water,
        VisualIntegrationGraphCompiler visualCompiler,
        ReusableIntegrationGraphCompiler reusableCompiler,
        RawIntegrationGraphCompiler rawCompiler,
        ReusableIntegrationRuntimeService reusableRuntime,
        RawIntegrationRuntimeService rawRuntime,
        VisualIntegrationGraphService graph,
        MemorySettingsService settings,
        SimulationSettingsLoader simulation,
        SystemIntegrationProjectPackageService packages,
        ReusableBlockLibrary library,
        PlantIntegrationTopologyService topology,
        SystemSignalRegistry systemSignals,
        PlantControlQualityMonitorService controlQualityMonitor,
        EquipmentBindingRuntimeService equipmentBindingRuntime,
        ProtocolProjectionRuntimeService protocolProjectionRuntime,
        ProtocolEndpointTransportService protocolEndpointTransport
    ) : IDisposable
    {
        public SystemIntegrationRuntimeService Runtime { get; } = runtime;
        public SystemPointRegistry Registry { get; } = registry;
        public WaterLoopIntegrationService Water { get; } = water;
        public VisualIntegrationGraphCompiler VisualCompiler { get; } = visualCompiler;
        public ReusableIntegrationGraphCompiler ReusableCompiler { get; } = reusableCompiler;
        public RawIntegrationGraphCompiler RawCompiler { get; } = rawCompiler;
        public ReusableIntegrationRuntimeService ReusableRuntime { get; } = reusableRuntime;
        public RawIntegrationRuntimeService RawRuntime { get; } = rawRuntime;
        public VisualIntegrationGraphService Graph { get; } = graph;
        public MemorySettingsService Settings { get; } = settings;
        public SimulationSettingsLoader Simulation { get; } = simulation;
        public SystemIntegrationProjectPackageService Packages { get; } = packages;
        /// <summary>
        /// Defaults to null through null!, so reading it before an initializer sets it yields null
        /// rather than a compile-time warning.
        /// </summary>
        public PointConfigFunctionService PointConfigFunctions { get; init; } = null!;
        public SystemPointFoundationService Foundation { get; init; } = null!;
        public ReusableBlockLibrary Library { get; } = library;
        public PlantIntegrationTopologyService Topology { get; } = topology;
        public SystemSignalRegistry SystemSignals { get; } = systemSignals;
        public PlantControlQualityMonitorService ControlQualityMonitor { get; } = controlQualityMonitor;
        public EquipmentBindingRuntimeService EquipmentBindingRuntime { get; } = equipmentBindingRuntime;
        public ProtocolProjectionRuntimeService ProtocolProjectionRuntime { get; } = protocolProjectionRuntime;
        public ProtocolEndpointTransportService ProtocolEndpointTransport { get; } = protocolEndpointTransport;

        /// <summary>
        /// The parameter shadows the primary-constructor topology, so the catalog is built from the
        /// passed definition, not from the Topology service. Objects, signals and compatibility
        /// aliases are all built from the same definition and handed over in one ReplaceCatalog
        /// call.
        /// </summary>
        public void SynchronizeSystemSignals(ProjectPlantTopologyDefinition topology) =>
            SystemSignals.ReplaceCatalog(
                PlantSystemSignalCatalogService.BuildObjects(topology),
                PlantSystemSignalCatalogService.BuildSignals(topology),
                PlantSystemSignalCatalogService.BuildCompatibilityAliases(topology));

        /// <summary>
        /// Returns a new package service, separate from Packages, that shares this environment's
        /// registry, runtime, graph, compilers, settings and simulation loader, with the caller's
        /// hook passed through unchanged.
        /// </summary>
        public SystemIntegrationProjectPackageService CreatePackageService(Action<string> hook) =>
            new(
                Registry,
                Runtime,
                Graph,
                VisualCompiler,
                ReusableCompiler,
                RawCompiler,
                Settings,
                Simulation,
                hook
            );

        /// <summary>
        /// Disposes exactly seven members: the protocol transport first and the core runtime last.
        /// Registry, Graph, Settings, Library, Topology, SystemSignals and the compilers are not
        /// disposed here.
        /// </summary>
        public void Dispose()
        {
            ProtocolEndpointTransport.Dispose();
            ProtocolProjectionRuntime.Dispose();
            EquipmentBindingRuntime.Dispose();
            ControlQualityMonitor.Dispose();
            RawRuntime.Dispose();
            ReusableRuntime.Dispose();
            Runtime.Dispose();
        }
    }

    /// <summary>
    /// Reports a full, non-trial license: every feature name is allowed, no feature is locked and
    /// both feature lists are empty.
    /// </summary>
    private sealed class ValidationLicense : ILicenseService
    {
        public event EventHandler? LicenseChanged;
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        /// <summary>
        /// int.MaxValue means the remaining-days count never runs out.
        /// </summary>
        public int DaysRemaining => int.MaxValue;
        public string CustomerName => "Phase 8 validation";
        public string LicenseType => "Validation";
        public bool IsFullLicense => true;
        public bool HasFeature(string featureName) => true;
        public List<string> GetLicensedFeatures() => [];
        public List<string> GetUnlicensedFeatures() => [];
        public bool IsFeatureLocked(string featureName) => false;
        public string GetLicenseStatusMessage() => "Validation";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        /// <summary>
        /// This is the only member that raises LicenseChanged; the license values stay the same
        /// afterwards.
        /// </summary>
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed class ValidationNavigation : INavigationService
    {
        public event EventHandler<Type>? NavigationRequested;
        public event EventHandler? CanGoBackChanged;
        /// <summary>
        /// The generic overload forwards to the Type overload, so both raise NavigationRequested
        /// with the page type and change no state.
        /// </summary>
        public void NavigateTo<T>()
            where T : class => NavigateTo(typeof(T));

        public void NavigateTo(Type pageType) => NavigationRequested?.Invoke(this, pageType);

        /// <summary>
        /// Does not move between pages; it only raises CanGoBackChanged, while CanGoBack stays
        /// false.
        /// </summary>
        public void GoBack() => CanGoBackChanged?.Invoke(this, EventArgs.Empty);

        public bool CanGoBack => false;
    }

    /// <summary>
    /// Holds settings only for the lifetime of this object. SaveSettings, LoadSettings and
    /// ResetToDefaults do nothing, and the two events have empty accessors, so subscribers are
    /// never called.
    /// </summary>
    private sealed class MemorySettingsService : ISettingsService
    {
        private readonly Dictionary<int, CompressorSelectionSettings> _selections = [];
        private readonly Dictionary<int, CompressorAccessCodeSettings> _codes = [];
        private readonly List<MonitorLayoutProfileSettings> _layouts = [];
        private ModbusConnectionSettings _io = new();
        private ModbusConnectionSettings _compressor = new();
        public bool IsDarkMode { get; set; } = true;
        public string AccentColor { get; set; } = "#7B3FC6";
        public string AccentForegroundColor { get; set; } = "#FFFFFF";
        public bool UseAutomaticAccentForegroundColor { get; set; } = true;
        public string WallpaperPath { get; set; } = string.Empty;
        public string Language { get; set; } = "EN";
        public bool AdvancedMode { get; set; } = true;
        public int LiveCompressorCount { get; set; } = 1;
        public int SelectedBehaviorSourceCompressorNumber { get; set; } = 1;
        public string LastPointConfigFilePath { get; set; } = string.Empty;
        public string LastPointConfigDirectory { get; set; } = string.Empty;
        public string LastSystemIntegrationDirectory { get; set; } = string.Empty;
        public string LastSystemIntegrationApplicationDirectory { get; set; } = string.Empty;
        public WindowPlacementSettings? MainWindowPlacement { get; set; }
        public bool IsLeftMenuExpandedByDefault { get; set; }
        public bool ShowNotifications { get; set; }
        public bool AutoStart { get; set; }
        public bool MinimizeToTray { get; set; }
        public double Transparency { get; set; }
        public bool AutoConnect { get; set; }
        public bool MeteredConnection { get; set; }
        public bool TelemetryEnabled { get; set; }
        public bool LocationEnabled { get; set; }
        public bool CameraEnabled { get; set; }
        public bool MicrophoneEnabled { get; set; }
        public event EventHandler? SettingsChanged { add { } remove { } }
        public event EventHandler<CompressorWorkingConfigurationChangedEventArgs>? CompressorWorkingConfigurationChanged { add { } remove { } }
        public void SaveSettings() { }
        public void LoadSettings() { }
        public void ResetToDefaults() { }
        /// <summary>
        /// An unsaved number gets a new default object that is not stored. For example, two calls
        /// with 3 return different instances, and edits to them are lost unless passed to
        /// SaveCompressorAccessCodes.
        /// </summary>
        public CompressorAccessCodeSettings GetCompressorAccessCodes(int compressorNumber)
        {
            return _codes.TryGetValue(compressorNumber, out CompressorAccessCodeSettings? settings)
                ? settings
                : new CompressorAccessCodeSettings { CompressorNumber = compressorNumber };
        }

        /// <summary>
        /// Keyed by the object's own CompressorNumber, so saving again with the same number
        /// overwrites the earlier entry.
        /// </summary>
        public void SaveCompressorAccessCodes(CompressorAccessCodeSettings settings) =>
            _codes[settings.CompressorNumber] = settings;
        /// <summary>
        /// Follows the same rule as the access codes: an unsaved number yields a fresh, unstored
        /// object carrying that number.
        /// </summary>
        public CompressorSelectionSettings GetCompressorSelection(int compressorNumber)
        {
            return _selections.TryGetValue(compressorNumber, out CompressorSelectionSettings? selection)
                ? selection
                : new CompressorSelectionSettings { CompressorNumber = compressorNumber };
        }

        public void SaveCompressorSelection(CompressorSelectionSettings settings) =>
            _selections[settings.CompressorNumber] = settings;
        /// <summary>
        /// Returns the stored instance itself, so a caller's changes to it show up in later calls
        /// even without a save.
        /// </summary>
        public ModbusConnectionSettings GetIoConnectionSettings() => _io;
        public void SaveIoConnectionSettings(ModbusConnectionSettings settings) => _io = settings;
        public ModbusConnectionSettings GetCompressorConnectionSettings() => _compressor;
        public void SaveCompressorConnectionSettings(ModbusConnectionSettings settings) => _compressor = settings;
        /// <summary>
        /// Exposes the live list as a read-only view, so later saves and deletes are visible
        /// through a list that was returned earlier.
        /// </summary>
        public IReadOnlyList<MonitorLayoutProfileSettings> GetMonitorLayouts() => _layouts;
        /// <summary>
        /// Replaces by name: every layout with the same Name is removed, then the new one is
        /// appended. A replaced layout therefore moves to the end of the list.
        /// </summary>
        public void SaveMonitorLayout(MonitorLayoutProfileSettings layout)
        {
            _layouts.RemoveAll(item => item.Name == layout.Name);
            _layouts.Add(layout);
        }

        /// <summary>
        /// Removes only the first item that is equal to the argument by its Equals; if none
        /// matches, the list is left unchanged.
        /// </summary>
        public void DeleteMonitorLayout(MonitorLayoutProfileSettings layout) => _layouts.Remove(layout);
    }
}
