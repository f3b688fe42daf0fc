using System;
using System.Collections.Generic;

namespace TelteRex.Services
{
    /// <summary>
    /// Immutable readiness row with the workspace tab it belongs to.
    /// </summary>
    public sealed record ModularReadinessRow(string Area, string Result, string Detail, int WorkspaceTab);

    /// <summary>
    /// Readiness summary with plant, local and controller flags and the rows
    /// behind them.
    /// </summary>
    public sealed record ModularOperationReadiness(
        string Fingerprint,
        bool PlantReady,
        bool LocalReady,
        bool ControllerReady,
        IReadOnlyList<ModularReadinessRow> Rows);

    /// <summary>
    /// Definition of one modular water inventory.
    /// </summary>
    public sealed record ModularWaterInventoryDefinition(
        string ModuleId,
        string NodeId,
        string DisplayPath,
        bool Enabled,
        double WaterMassKg,
        double InitialTemperatureC);

    /// <summary>
    /// Definition plus scalar observations of one modular water inventory.
    /// </summary>
    public sealed record ModularWaterInventoryObservation(
        ModularWaterInventoryDefinition Definition,
        TelteRex.Models.ReusableSignalValue Temperature,
        TelteRex.Models.ReusableSignalValue Flow,
        TelteRex.Models.ReusableSignalValue Heat,
        TelteRex.Models.ReusableSignalValue Advection,
        TelteRex.Models.ReusableSignalValue StoragePower,
        DateTime? TimestampUtc);
}
