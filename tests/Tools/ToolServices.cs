/*
 * Builds a dependency-injection container holding the application's non-UI services, so a tool is
 * resolved with the same collaborators it would get at startup. Settings and localization are
 * registered against their interfaces, and the equipment profile catalog is registered as an
 * existing instance. Every other listed type is registered as its own concrete type. All
 * registrations are singletons, so within one provider every resolution of a type returns the same
 * object, and tools resolved together share registries and runtimes. The caller owns the returned
 * provider and should dispose it, as the tests do with using.
 */
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Services;

namespace Tests.Tools;

/// <summary>
/// The services App.ConfigureServices registers (its view models and pages aside), so a tool is
/// resolved with the collaborators App hands it.
/// </summary>
internal static class ToolServices
{
    public static ServiceProvider Create()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        // A supplied instance is handed out as is, and the provider does not dispose it.
        services.AddSingleton(EquipmentProfileCatalog.Default);
        // Each type is built through constructor injection on first request. A missing dependency
        // surfaces only when a type that needs it is resolved, not when the provider is built.
        foreach (var type in new[]
        {
            typeof(ProjectWorkspacePaths), typeof(PointConfigFunctionService), typeof(IoModbusServerService), typeof(CompressorsModbusServerService),
            typeof(SimulationSettingsLoader), typeof(SystemDataLoader), typeof(EquationEngine), typeof(SimulationEngine), typeof(TableDrivenSimulationEngine),
            typeof(SystemPointRegistry), typeof(SystemSignalRegistry), typeof(SystemIntegrationRuntimeService), typeof(EquipmentBindingCompiler),
            typeof(EquipmentBindingRuntimeService), typeof(ProtocolProjectionCompiler), typeof(ProtocolProjectionRuntimeService), typeof(ProtocolEndpointTransportService),
            typeof(SystemPointFoundationService), typeof(WaterLoopIntegrationService), typeof(VisualIntegrationGraphCompiler), typeof(ReusableBlockLibrary),
            typeof(ReusableFormulaCompiler), typeof(ReusableIntegrationGraphCompiler), typeof(ReusableIntegrationRuntimeService), typeof(PlantControlQualityMonitorService),
            typeof(PlantIntegrationTopologyService), typeof(CompressorEconomizerResponseService), typeof(AggregateCompressorCoolingService), typeof(PlantSystemSignalCatalogService),
            typeof(PlantIntegrationGraphComposer), typeof(PlantProgramService), typeof(RawIntegrationGraphCompiler), typeof(RawIntegrationRuntimeService),
            typeof(VisualIntegrationGraphService), typeof(SystemIntegrationProjectPackageService), typeof(SystemIntegrationSupervisoryService), typeof(PlantTestPlanService),
            typeof(PlantTestReportService), typeof(PlantTestParameterCatalogService), typeof(PlantTestEvidenceSnapshotService), typeof(PlantTestReplayService),
            typeof(ExternalControllerModbusLogService), typeof(ExternalControllerModbusAcceptanceReportService), typeof(PlantTestAnalysisService), typeof(PlantTestTuningStudyService),
            typeof(PlantTestTuningProposalImportService), typeof(PlantTestTuningTrendService), typeof(PlantTestResponseEventService), typeof(PlantTestControllerEvidenceService),
            typeof(PlantTestThermalEvidenceService), typeof(PlantTestVesselTrendService), typeof(PlantTestTuningWorkerCliService), typeof(PlantLoadReferenceEstimatorService),
            typeof(PlantLoadTimelineDraftService), typeof(PlantTestRunnerService), typeof(PlantTestCapacityControllerRegistry), typeof(PlantTestTuningJobService),
            typeof(IntegrationLogicCliService), typeof(ModbusSynchronizationValidationCliService), typeof(SystemPointExplorerValidationCliService),
            typeof(SystemArchitectureValidationCliService), typeof(SystemIntegrationPhase5ValidationCliService), typeof(SystemIntegrationPhase6ValidationCliService),
            typeof(SystemIntegrationPhase7ValidationCliService), typeof(SystemIntegrationPhase10ValidationCliService),
            typeof(SystemIntegrationPhase11ValidationCliService)
        })
            services.AddSingleton(type);
        return services.BuildServiceProvider();
    }
}
