namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// The environment a reference example runs in and its simulated clock, which AdvanceCycles
    /// moves on by 100 ms a cycle.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ExampleRuntimeContext
    {
        public Phase8Environment environment;
        public DateTime timestamp;
    }
}
