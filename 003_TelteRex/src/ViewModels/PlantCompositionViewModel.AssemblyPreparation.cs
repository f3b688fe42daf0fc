/*
 * Prepares a plant assembly for local operation and starts it under external controllers, both as
 * relay commands on the shared AssemblyRun. Preparing validates the captured session against
 * ValidateMachine and fills the OperatingCompressors and OperatingInputs choices. Running
 * activates the run if it is not yet active, rebuilds the input list and keeps the prior selection
 * where it still exists. Two helpers format optional numbers for display, falling back to a dash
 * or "unavailable" for null.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PidLab.Core;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    [RelayCommand]
    void PrepareAssembly()
    {
        // If the captured session has no water assembly yet, it is persisted first; any draft
        // error recorded by that step then stops preparation.
        if (Session.Capture().WaterAssembly is null)
        {
            PersistWaterAssembly();
        }
        if (WaterDraftError.Length > 0)
        {
            throw new InvalidOperationException(WaterDraftError);
        }
        // Validation needs the machine supplied when the plant is opened through System Setup.
        if (ValidateMachine is null)
        {
            throw new InvalidOperationException("Open this plant through System Setup to validate it.");
        }
        AssemblyRun.Prepare(Session.Capture(), ValidateMachine);
        // position is the zero-based machine index, but labels show it one-based, so the first
        // machine reads "Module 1".
        foreach (var (machine, position) in AssemblyRun.Machines.Select((m, i) => (m, i)))
        {
            foreach (var compressor in machine.CaptureCompressors())
            {
                OperatingCompressors.Add(new AssemblyCompressorChoice(machine.InstanceId, compressor.DeviceId,
                    $"Module {position + 1} · {machine.Name} / {compressor.DeviceId}"));
            }
            // Runtime-owned points, compressor device points and inputs the machine refuses to set
            // are left out of the manual inputs.
            foreach (var point in machine.Inputs.Where(p => !p.Id.Value.StartsWith("assembly-runtime/")
                                                            && !p.DeviceId.Value.StartsWith("compressor-")
                                                            && machine.CanSetAssemblyInput(p.Id)))
            {
                // Boolean points get an on/off hint; other points show their unit symbol, or an
                // empty string when they have no unit.
                OperatingInputs.Add(new AssemblyManualInput(machine.InstanceId, point.Id.Value,
                    $"Module {position + 1} · {machine.Name} / {point.Id.Value}",
                    point.DataType == SystemPointDataType.Boolean ? "0 = off, 1 = on" : point.EngineeringUnit?.Symbol ?? ""));
            }
        }
        // Each selection defaults to the first entry, or null when its list is empty.
        SelectedOperatingCompressor = OperatingCompressors.FirstOrDefault();
        SelectedOperatingInput = OperatingInputs.FirstOrDefault();
        AssemblyRunStatus = $"Local operation validated: {AssemblyRun.Machines.Count} machines, {OperatingCompressors.Count} compressors. Activate, then choose local operation or external controllers.";
    }

    [RelayCommand]
    void RunExternalControllers()
    {
        try
        {
            // Activation happens only while the run is inactive, and channel resource problems
            // abort before Activate is called.
            if (!AssemblyRun.IsActive)
            {
                PrepareApplicationActivation?.Invoke();
                var resourceIssues = AssemblyRun.CheckChannelResources();
                if (resourceIssues.Count > 0)
                {
                    throw new CommunicationResourceException(resourceIssues, null);
                }
                AssemblyRun.Activate(Session.Capture());
            }
            AssemblyRun.StartControllers(Session.Capture());
        }
        catch (CommunicationResourceException resourceException)
        {
            // Resource issues are shown to the user, and the exception is still rethrown to the
            // caller.
            CommunicationResourceNotification.Show(resourceException.Issues);
            throw;
        }

        // The previous selection is held so it can be restored after the list is rebuilt.
        var oldInput = SelectedOperatingInput;
        SelectedOperatingInput = null;
        OperatingInputs.Clear();
        foreach (var (machine, position) in AssemblyRun.Machines.Select((m, i) => (m, i)))
        {
            foreach (var point in machine.Inputs.Where(p => !p.Id.Value.StartsWith("assembly-runtime/")
                                                        && !p.DeviceId.Value.StartsWith("compressor-")
                                                        && machine.CanSetAssemblyInput(p.Id)))
            {
                OperatingInputs.Add(new AssemblyManualInput(machine.InstanceId, point.Id.Value,
                    $"Module {position + 1} · {machine.Name} / {point.Id.Value}",
                    point.DataType == SystemPointDataType.Boolean ? "0 = off, 1 = on" : point.EngineeringUnit?.Symbol ?? ""));
            }
        }
        // Matching uses machine and point ids, falling back to the first input when the old one is
        // gone or none was selected.
        SelectedOperatingInput = OperatingInputs.FirstOrDefault(p => p.MachineId == oldInput?.MachineId && p.PointId == oldInput?.PointId)
                                 ?? OperatingInputs.FirstOrDefault();
        RunAssembly();
        AssemblyRunStatus = "Running with external controllers. Each saved I/O and VTX channel is listening; controllers supply fresh commands.";
    }

    /// <summary>
    /// At most two decimals, so 3.456 shows as "3.46" and 2.0 as "2".
    /// </summary>
    internal static string WaterNumber(double? v) => v?.ToString("0.##") ?? "—";

    /// <summary>
    /// At most three decimals, so 0.12345 shows as "0.123".
    /// </summary>
    internal static string CoolingNumber(double? n) => n?.ToString("0.###") ?? "unavailable";
}
