namespace TelteRex.Models;

/// <summary>Diagnostic codes of the Plant Test plan preflight that callers test for by name.</summary>
public static class PlantTestDiagnosticCode
{
    public const string BuildingMachineDesignInitializationIncomplete = "BuildingMachineDesignInitializationIncomplete";
    public const string BuildingInitialReturnBelowMachineLeaving = "BuildingInitialReturnBelowMachineLeaving";
    public const string BuildingSetpointDesignValuesMismatch = "BuildingSetpointDesignValuesMismatch";
}
