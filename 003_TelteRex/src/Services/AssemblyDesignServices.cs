using System; using System.Collections.Generic; using System.Linq;
using System.IO; using System.Text; using System.Text.Json; using System.Runtime.InteropServices; using TelteRex.Models;
namespace TelteRex.Services;

public sealed class AssemblyDesignProposal
{
    /// <summary>
    /// Held privately and handed out only through ProjectSystemDesignService.Copy in
    /// CaptureCandidate, both when stored and when read.
    /// </summary>
    private readonly PlantCompositionProject _candidate;
    private readonly AssemblyDesignRequest _request;
    public string BaseFingerprint { get; }
    public AssemblyDesignRequest Request => ProjectSystemDesignService.Copy(_request);
    public IReadOnlyList<AssemblyDesignPoint> Before { get; }
    public IReadOnlyList<AssemblyDesignPoint> After { get; }
    public AssemblyDesignReview Review { get; }
    public string Explanation { get; }
    internal AssemblyDesignProposal(string baseline, AssemblyDesignRequest request, PlantCompositionProject candidate,
        IReadOnlyList<AssemblyDesignPoint> before, IReadOnlyList<AssemblyDesignPoint> after, AssemblyDesignReview review, string explanation)
    {
        BaseFingerprint = baseline; _request = ProjectSystemDesignService.Copy(request); _candidate = ProjectSystemDesignService.Copy(candidate);
        // ToArray takes a snapshot, so later changes to the caller's lists do not show in Before
        // or After.
        Before = Array.AsReadOnly(before.ToArray()); After = Array.AsReadOnly(after.ToArray()); Review = review; Explanation = explanation;
    }
    public PlantCompositionProject CaptureCandidate() => ProjectSystemDesignService.Copy(_candidate);
}

internal static class AssemblyIoInitialState
{
    /// <summary>
    /// Offsets 16 through 35 count as inputs, except 24, which falls between the temperature and
    /// analog blocks read below.
    /// </summary>
    internal static bool IsInput(int offset) => offset is >= 16 and <= 35 and not 24;
    /// <summary>
    /// Returns false for non-input offsets and when nothing usable is found; initial inputs for the
    /// water-loop-io device take precedence over saved scenario inputs.
    /// </summary>
    internal static bool TryGet(SystemIntegrationProjectPackage package, AssemblyNativePoint point, out double value)
    {
        value = 0;
        if (!IsInput(point.Offset)) return false;
        if (point.Definition.DeviceId.Value == "water-loop-io")
        {
            var initial = package.EquipmentEnvironment?.IoInitialInputs;
            if (initial is not null && point.Offset is >= 16 and <= 23 && initial.TemperatureCelsius.Count > point.Offset - 16)
            {
                value = initial.TemperatureCelsius[point.Offset - 16];
                return true;
            }
            if (initial is not null && point.Offset is >= 25 and <= 32 && initial.AnalogPercent.Count > point.Offset - 25)
            {
                value = initial.AnalogPercent[point.Offset - 25];
                return true;
            }
            // Offsets 33 to 35 each hold eight digital bits, flattened into one list; for example,
            // offset 34 with bit 3 reads Digital[(34-33)*8+3], which is index 11.
            if (initial is not null && point.Offset is >= 33 and <= 35 && point.Bit is int bit && initial.Digital.Count > (point.Offset - 33) * 8 + bit)
            {
                value = initial.Digital[(point.Offset - 33) * 8 + bit] ? 1 : 0;
                return true;
            }
        }
        // If several saved inputs match the point, the last one wins.
        var last = package.SavedScenarioInputs.LastOrDefault(p => p.SystemPointId == point.Definition.Id.Value);
        if (last is null) return false;
        if (last.Value.ValueKind is JsonValueKind.True or JsonValueKind.False) { value = last.Value.GetBoolean() ? 1 : 0; return true; }
        // Only finite numbers are accepted; any other JSON kind, or a NaN or infinity, yields
        // false.
        return last.Value.ValueKind == JsonValueKind.Number && last.Value.TryGetDouble(out value) && double.IsFinite(value);
    }
}

public static class AssemblyModuleCapacity
{
    public static (bool Satisfied, SystemPointQuality Quality, int? EligibleCount, int? RunningReadyCount, string Reason) Evaluate(
        bool? enabled, SystemPointQuality enableQuality, IReadOnlyList<AssemblyCompressorAvailability> members)
    {
        // A Good enable quality with a null value is reported as Invalid; any other quality is
        // passed through unchanged.
        if (enableQuality != SystemPointQuality.Good || enabled is null)
            return (false, enableQuality == SystemPointQuality.Good ? SystemPointQuality.Invalid : enableQuality, null, null, "Module enable is unavailable.");
        // Members with Available == false are excluded without further checks, but one member with
        // unknown availability, or one available member with bad quality, an unlisted state, or a
        // demand that is missing, non-finite or outside 0 to 100, makes the whole result Invalid.
        if (members.Any(m => m.Available is null ||
            (m.Available == true && (m.Quality != SystemPointQuality.Good ||
                m.State is not ("IDLE" or "STARTING" or "RUNNING" or "STOPPING" or "FAULT") ||
                m.AcceptedDemandPercent is not { } accepted || !double.IsFinite(accepted) || accepted is < 0 or > 100))))
            return (false, SystemPointQuality.Invalid, null, null, "Availability, state or accepted demand is unknown; unknown members are not exclusions.");
        var eligible = members.Where(m => m.Available == true).ToArray();
        var ready = eligible.Count(m => m.State == "RUNNING");
        // For example, with two available members both RUNNING at 95 and 85, ready is 2 but
        // satisfaction fails, and the reason reports demand below 90%.
        var satisfied = enabled == true && eligible.Length > 0 && eligible.All(m => m.State == "RUNNING" && m.AcceptedDemandPercent >= 90);
        var reason = enabled == false ? "Module disabled." : eligible.Length == 0 ? "No available compressors." :
            satisfied ? "Every available compressor is RUNNING at accepted demand >= 90%." :
            ready < eligible.Length ? "An available compressor is stopped or starting." : "An available compressor is below 90% accepted demand.";
        return (satisfied, SystemPointQuality.Good, eligible.Length, ready, reason);
    }
}

internal static class AssemblyModuleIoRoles
{
    internal static string? Find(SystemIntegrationProjectPackage package, string type, string function)
    {
        var config = package.EquipmentEnvironment?.IoPointConfiguration;
        if (config is null) return null;
        // Types and functions are matched exactly on type and case-insensitively on the trimmed
        // function; no match returns null rather than failing.
        var entries = PointConfigFunctionService.ReadPointMap(config)
            .Where(p => p.Type == type && p.RawFunction.Trim().Equals(function, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (entries.Length == 0) return null;
        if (entries.Length != 1) throw new InvalidDataException($"{package.System.Name}: assign one {type} {function} function in the module I/O map.");
        var ioDevices = package.Devices.Where(d => d.EquipmentProfileId == "quavodor.io-bridge.generic").ToArray();
        // The water-loop-io device is preferred among generic I/O bridges, otherwise a lone bridge
        // is used; more than one bridge without that id throws.
        var device = ioDevices.SingleOrDefault(d => d.StableId == "water-loop-io") ?? (ioDevices.Length == 1 ? ioDevices[0] : null);
        if (device is null) throw new InvalidDataException(package.System.Name + ": the " + function + " I/O map has no unambiguous device.");
        var channel = entries[0].Index;
        // DO channels run from 1 to 12, and any other type from 1 to 24.
        if (channel < 1 || channel > (type == "DO" ? 12 : 24)) throw new InvalidDataException(function + ": I/O channel is out of range.");
        // For example, type DI with channel 5 on water-loop-io gives
        // "water-loop-io/points/DigitalInput5".
        return device.StableId + "/points/" + (type == "DO" ? "DigitalOutput" : "DigitalInput") + channel.ToString();
    }
}
