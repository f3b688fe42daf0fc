/*
 * Runs a scripted regression that opens two portable projects alternately in one long-lived set of
 * services and view models, and records each outcome through Add as a named check. On each open it
 * compares the compressor view models, the point registry and the loaded package. It also checks
 * native catalogs and bindings, recompiles the draft and confirms that nothing was activated. It
 * then calculates and applies the plant topology and saves and reopens a copy. Last, it exercises
 * I/O publication, runtime stop and restore ordering while the UI thread is blocked. It needs a
 * running WPF Application, because it pumps Application.Current.Dispatcher.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// checks and failures go to every Add call, and the returned result passes only when failures
    /// is still empty. `prefix` names the round-trip file and `to` is reported as the sample
    /// project.
    /// </summary>
    private static Phase8ValidationResult ValidateProjectSwitch(string from, string to, string prefix)
    {
        var checks = new List<Phase8ValidationCheck>();
        var failures = new List<string>();
        using var environment = CreateEnvironment(null, false);
        // Because of the null-conditional chain, this throws when either the package or its
        // equipment environment is missing.
        var initial = environment.Packages.Load(from, false).Package?.EquipmentEnvironment
            ?? throw new InvalidDataException("The starting project must contain its compressor environment.");
        // The selections are seeded before any view model is built, and the view models receive
        // this same Settings instance.
        foreach (var compressor in initial.Compressors)
        {
            environment.Settings.SaveCompressorSelection(compressor);
        }

        environment.Settings.LiveCompressorCount = initial.Compressors.Count;
        var equationEngine = new EquationEngine();
        using var compressorServerService = new CompressorsModbusServerService(environment.Runtime);
        using var ioServer = new IoModbusServerService(environment.Runtime);
        var localization = new LocalizationService();
        var compressors = new CompressorsViewModel(
            equationEngine,
            new SimulationEngine(equationEngine),
            environment.Simulation,
            new TableDrivenSimulationEngine(new SystemDataLoader()),
            compressorServerService,
            environment.Settings,
            new ValidationLicense(),
            localization,
            environment.Foundation);
        var io = new IoModuleViewModel(
            ioServer,
            environment.Settings,
            new ValidationLicense(),
            localization,
            environment.Foundation,
            environment.PointConfigFunctions);
        // These handlers connect package restores to both view models: Restoring runs before the
        // restore and Restored runs after it. The per-switch checks inspect the view models that
        // these handlers update.
        environment.Packages.EquipmentEnvironmentRestoring += () =>
        {
            compressors.PrepareForProjectEnvironmentRestore();
            io.PrepareForProjectEnvironmentRestore();
        };
        environment.Packages.EquipmentEnvironmentRestored += equipment =>
        {
            compressors.RestoreProjectEnvironment(equipment);
            io.RestoreProjectEnvironment(equipment.IoInitialInputs);
        };
        var designer = new VisualIntegrationDesignerViewModel(
            environment.Graph,
            environment.Library,
            environment.Packages,
            environment.Topology,
            new PlantIntegrationGraphComposer(),
            environment.Registry);
        // This is captured once, and later checks compare against it to show that opening,
        // compiling and saving never activate the draft.
        var activeBeforeSwitch = environment.Graph.ActiveSignature;
        try
        {
            // The order from, to, from, to, to switches each way twice and then reopens the
            // project that is already loaded, at step 5.
            foreach (var (path, index) in new[] { (from, 1), (to, 2), (from, 3), (to, 4), (to, 5) })
            {
                var opened = designer.OpenPortableProjectFromPath(path);
                Add(checks, failures, $"Switch {index}: open {Path.GetFileName(path)}", opened, designer.PortableProjectStatus + " " + string.Join("; ", designer.PackageDiagnostics.Select(item => item.Code + ": " + item.Message)));
                // A failed open is recorded, and the rest of that step is skipped so its checks
                // don't inspect the previous project's state.
                if (!opened)
                {
                    continue;
                }

                // The snapshot is taken after the open. For example, if from has 3 compressors and
                // to has 2, then after switch 2 the view models, the registry and the package must
                // all report 2.
                var snapshot = environment.Registry.CreateSnapshot();
                var countInProject = environment.Packages.PendingPackage.EquipmentEnvironment.Compressors.Count;
                var countInRegistry = snapshot.Devices.Count(device => device.DeviceKind == "Compressor");
                Add(checks, failures, $"Switch {index}: current compressor inventory only", compressors.Compressors.Count == countInProject && countInRegistry == countInProject, $"view models={compressors.Compressors.Count}; registry={countInRegistry}; expected={countInProject}");
                foreach (var compressor in compressors.Compressors)
                {
                    var deviceId = SystemPointFoundationService.GetCompressorDeviceId(compressor.CompressorNumber);
                    var adapter = new CompressorSystemPointAdapter(deviceId, compressor.SystemPointCatalog);
                    var registryPoints = snapshot.Points.Where(point => point.Definition.DeviceId == deviceId).Select(point => point.Definition).ToArray();
                    // Both sides are sorted by Id.Value, so the comparison ignores order;
                    // SequenceEqual then uses the definition type's default equality.
                    var sameDefinitions = adapter.Definitions.OrderBy(point => point.Id.Value).SequenceEqual(registryPoints.OrderBy(point => point.Id.Value));
                    // Each adapter binding must exist in the registry with an equal value; an
                    // adapter with no bindings passes.
                    var allBindingsAreNative = adapter.ModbusBindings.All(binding => environment.Registry.TryGetModbusBinding(binding.Key, out var registryBinding) && registryBinding == binding.Value);
                    Add(checks, failures, $"Switch {index}: C{compressor.CompressorNumber} {compressor.SelectedModel} native catalog", sameDefinitions && allBindingsAreNative, $"points={registryPoints.Length}/{adapter.Definitions.Count}; definitions={sameDefinitions}; native bindings={allBindingsAreNative}");
                }

                // The heat-exchanger checks run only when every topology model starts with "TT",
                // compared case-sensitively. An empty topology also enters this block.
                if (environment.Packages.PendingPackage.PlantTopology.Compressors.All(compressor => compressor.Model.StartsWith("TT", StringComparison.Ordinal)))
                {
                    foreach (var compressor in designer.PlantCompressors)
                    {
                        var heat = compressor.HeatExchanger;
                        // Expected option ids are the stable device id, then "/points/", then a
                        // local point name.
                        var pointPrefix = compressor.StableDeviceId + "/points/";
                        // Single throws unless exactly one topology compressor has this number.
                        var publication = environment.Packages.PendingPackage.PlantTopology.Compressors.Single(item => item.Number == compressor.Number).HeatExchangerEconomizer.Settings;
                        // All six expected options must be offered: one stepper, one pressure and
                        // four temperature outputs.
                        var hasTrue = heat.StepperCommandPointOptions.Any(point => point.Id == pointPrefix + "Stepper2")
                            && heat.PressureOutputPointOptions.Any(point => point.Id == pointPrefix + "SparePressure")
                            && new[] { "LiqTemperature", "SpareTemperature", "DischargeTemperature", "LeaveTemperature" }.All(local => heat.TemperatureOutputPointOptions.Any(point => point.Id == pointPrefix + local));
                        Add(checks, failures, $"Switch {index}: C{compressor.Number} TT choices and saved publication", hasTrue && heat.StepperCommandPointId == publication.StepperCommandPointId && heat.PressureOutputPointId == publication.PressureOutputPointId && heat.TemperatureOutputPointId == publication.TemperatureOutputPointId, $"choices={hasTrue}; stepper={heat.StepperCommandPointId}; pressure={heat.PressureOutputPointId}; temperature={heat.TemperatureOutputPointId}");
                    }
                }

                var compile = environment.Graph.CompileDraft();
                Add(checks, failures, $"Switch {index}: repeat compilation without restart", compile.Succeeded, string.Join("; ", compile.Diagnostics.Select(item => item.Code + ": " + item.Message)));
                Add(checks, failures, $"Switch {index}: draft remains inactive with communications stopped", environment.Graph.ActiveSignature == activeBeforeSwitch && !compressors.IsServerRunning && !io.IsServerRunning, $"active={environment.Graph.ActiveSignature}; compressor server={compressors.IsServerRunning}; I/O server={io.IsServerRunning}");
                // The empty Invoke at ApplicationIdle lets higher-priority queued dispatcher work
                // run first, so updates from this open settle before the next one.
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            }

            // These tuples come from the last project opened. SequenceEqual compares them by
            // position, so Calculate must keep the compressor order as well as the values.
            var loadedPublication = designer.PlantCompressors.Select(compressor => (compressor.HeatExchanger.StepperCommandPointId, compressor.HeatExchanger.PressureOutputPointId, compressor.HeatExchanger.TemperatureOutputPointId)).ToArray();
            // The configuration is opened before Calculate; the Apply check below expects it
            // closed again.
            designer.IsPlantConfigurationOpen = true;
            designer.SystemDesignEditor.CalculateCommand.Execute(null);
            var calculatedPublication = designer.PlantCompressors.Select(compressor => (compressor.HeatExchanger.StepperCommandPointId, compressor.HeatExchanger.PressureOutputPointId, compressor.HeatExchanger.TemperatureOutputPointId)).ToArray();
            Add(checks, failures, "Calculate retains the loaded publication choices", loadedPublication.SequenceEqual(calculatedPublication), designer.SystemDesignEditor.Status);
            designer.ApplyPlantConfiguration();
            var topologyCompile = environment.Graph.CompileDraft();
            Add(checks, failures, "Calculate and Apply topology produce valid Signal Logic without restart", !designer.IsPlantConfigurationOpen && topologyCompile.Succeeded, designer.PlantConfigurationStatus + " " + string.Join("; ", topologyCompile.Diagnostics.Select(item => item.Code + ": " + item.Message)));

            // The copy is written under prefix, so the source projects are never overwritten.
            var roundTrip = prefix + "_RoundTrip.quavodor";
            var package = environment.Packages.CaptureCurrent("Project switch regression", "Isolated validation copy");
            var saved = environment.Packages.Save(roundTrip, package);
            // The reopen is attempted only when the save succeeded.
            var reopened = saved.Succeeded && designer.OpenPortableProjectFromPath(roundTrip);
            Add(checks, failures, "Calculated draft saves and reopens without activating equipment", reopened && environment.Graph.CompileDraft().Succeeded && environment.Graph.ActiveSignature == activeBeforeSwitch && !io.IsServerRunning && !compressors.IsServerRunning, saved.Message + " " + designer.PortableProjectStatus);

            // I/O publication must update the display through the UI queue and remain responsive while the
            // UI thread is deliberately busy. This protects against restoring the ApplicationIdle bottleneck.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped so
            // the I/O server can bind that port.
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ioServer.StartTcp(IPAddress.Loopback, port, 1);
            // The write runs on a pool thread while this UI thread blocks in Wait. Finishing
            // within 2 s therefore means publication did not need the dispatcher. In non-metric
            // units, 19.5 °C displays as 67.1 (19.5×9/5+32).
            var publish = Task.Run(() => ioServer.WriteTemperatureInput(0, 19.5));
            var completed = publish.Wait(TimeSpan.FromSeconds(2));
            Add(checks, failures, "I/O snapshot publication does not wait for the UI", completed, $"completed with UI thread occupied={completed}");
            // Pumping to idle delivers the queued snapshot before the display is read; GetResult
            // rethrows any exception from the write.
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            publish.GetAwaiter().GetResult();
            Add(checks, failures, "Queued I/O snapshot reaches the display", Math.Abs(io.TemperatureInputs[0].Value - (io.IsMetricTemperature ? 19.5 : 67.1)) < 0.1, $"display={io.TemperatureInputs[0].Value}");
            var burst = Task.Run(() =>
            {
                // Eleven writes, 20 through 30, arrive while the UI is blocked. Only the last
                // value is checked: 30 °C, or 86 (30×9/5+32) in non-metric units.
                for (var value = 20; value <= 30; value++)
                {
                    ioServer.WriteTemperatureInput(0, value);
                }
            });
            var burstCompleted = burst.Wait(TimeSpan.FromSeconds(2));
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            burst.GetAwaiter().GetResult();
            Add(checks, failures, "Busy UI receives the latest I/O snapshot", burstCompleted && Math.Abs(io.TemperatureInputs[0].Value - (io.IsMetricTemperature ? 30 : 86)) < 0.1, $"burst finished={burstCompleted}; latest display={io.TemperatureInputs[0].Value}");

            // Runtime termination must not depend on publishing old display notifications.
            environment.Runtime.Start();
            environment.Runtime.QueueExternalWrite(SystemPointFoundationService.IoDeviceId, 16, 215, "External Modbus client");
            // The pause lets runtime cycles process the queued write before the stop. The stop is
            // then awaited with Wait on the UI thread, which does not pump the dispatcher.
            Thread.Sleep(250);
            var stop = environment.Runtime.StopAsync();
            var stopCompleted = stop.Wait(TimeSpan.FromSeconds(2));
            // Pumping happens only after the 2 s wait, so a stop that needs the dispatcher shows
            // up as stopCompleted false rather than a hang.
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            stop.GetAwaiter().GetResult();
            Add(checks, failures, "Runtime stops while I/O display work is pending", stopCompleted, $"stopped without Dispatcher work={stopCompleted}; cycles={environment.Runtime.GetMetrics().CompletedCycles}");

            // After the stop, another write queues a stale value of 10 °C. The dispatcher is
            // pumped only if that write stalls, so that GetResult below cannot hang.
            var closure = Task.Run(() => ioServer.WriteTemperatureInput(0, 10));
            var closureCompleted = closure.Wait(TimeSpan.FromSeconds(2));
            if (!closureCompleted)
            {
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            }

            closure.GetAwaiter().GetResult();
            // The restore sets 22 °C (71.6 = 22×9/5+32). The display must show that value rather
            // than the queued 10 once the dispatcher drains, and the server must no longer be
            // running.
            io.PrepareForProjectEnvironmentRestore();
            io.RestoreProjectEnvironment(new ProjectIoInitialInputs { TemperatureCelsius = new List<double> { 22 } });
            Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
            Add(checks, failures, "Old queued I/O data cannot overwrite restored project inputs", closureCompleted && Math.Abs(io.TemperatureInputs[0].Value - (io.IsMetricTemperature ? 22 : 71.6)) < 0.1 && !ioServer.IsRunning, $"restored display={io.TemperatureInputs[0].Value}; server={ioServer.IsRunning}");
        }
        finally
        {
            // The compressor view models are disposed even when a check throws. The environment
            // and both servers are disposed by their using declarations when the method exits.
            foreach (var compressor in compressors.Compressors)
            {
                compressor.Dispose();
            }
        }

        // Passed is true only when no failure was recorded, and `to` is reported as an absolute
        // path.
        return new Phase8ValidationResult
        {
            Passed = failures.Count == 0,
            TimestampUtc = DateTime.UtcNow,
            SchemaVersion = "10.0",
            SampleProjectPath = Path.GetFullPath(to),
            Checks = checks,
            Failures = failures
        };
    }
}
