using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// The services and paths every reference example of the final phase shares while it is built,
    /// saved, reloaded and given its Plant Test.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ExampleContext
    {
        public Phase8Environment environment;
        public PlantIntegrationGraphComposer composer;
        public SystemIntegrationProjectPackage referencePackage;
        public PlantProgramService programService;
        public PlantTestPlanService planService;
        public string outputDirectory;
    }
}
