using System.Reflection;
using System.Runtime.CompilerServices;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.Services;

/// <summary>
/// The plant fault-injection coordinator records the session's supply samples in
/// observations.jsonl and its report charts them. Its constructors start a WPF DispatcherTimer,
/// which does not load here, so the coordinator is built without one and given the fields its
/// validation constructor sets; the session itself runs through the coordinator's own Begin and
/// Poll.
/// </summary>
public sealed class PlantFaultInjectionCoordinatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("plant-injection-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void The_session_report_charts_the_electrical_input_the_coordinator_recorded()
    {
        var type = typeof(PlantFaultInjectionCoordinator);
        var coordinator = RuntimeHelpers.GetUninitializedObject(type);
        void Set(string name, object value) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(coordinator, value);
        Set("_gate", new object());
        Set("_events", Activator.CreateInstance(type.GetField("_events", BindingFlags.NonPublic | BindingFlags.Instance)!.FieldType)!);
        Set("_license", new TestLicenseService("EngineeringTuning"));
        Set("_activity", new AlarmFaultInjectionActivity());
        Set("_now", (Func<double>)(() => 10));
        Set("_validation", Activator.CreateInstance(type.GetNestedType("ValidationEnvironment", BindingFlags.NonPublic)!,
            (Func<AlarmFaultInjectionContext>)(() => new("project", "signature", true, [])),
            (Func<IReadOnlyList<CompressorInstanceViewModel>>)(() => []), (Func<PlantTestRunnerSnapshot>)(() => PlantTestRunnerSnapshot.Empty),
            new ProjectPlantTopologyDefinition(), (Func<ReusableGraphRuntimeSnapshot>)(() => ReusableGraphRuntimeSnapshot.Empty), new HashSet<string>())!);

        // A manual session with nothing scheduled records one supply sample on its first poll and
        // then completes, which writes the report.
        type.GetMethod("Begin", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(coordinator, [new PlantTestPlan(), _root, true]);
        type.GetMethod("TickForValidation", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(coordinator, null);

        var report = File.ReadAllText(Path.Combine(_root, "injections", "report.html"));
        Assert.Contains("Actual electrical input", report);
        Assert.DoesNotContain("No complete power measurement", report);
    }
}
