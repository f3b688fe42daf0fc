using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// What the Phase 10 point helpers read and write through: the registry that compiles point ids,
    /// the runtime that takes seeded writes and the register snapshot values are read from.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct PointContext
    {
        public SystemPointRegistry registry;
        public SystemIntegrationRuntimeService runtime;
        public SystemRegisterSnapshot snapshot;
    }
}
