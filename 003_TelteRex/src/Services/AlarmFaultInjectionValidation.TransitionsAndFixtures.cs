/*
 * Validates how fault-injection ramps behave over time and provides in-memory fixtures for the
 * wider validation run. ValidateTransitions first drives AlarmFaultInjectionTransition directly
 * with explicit times and model values. It then repeats the same timeline through
 * AlarmFaultInjectionRuntimeService on a TT and a VT compressor, where the runtime reads a local
 * clock and context that the test changes between Poll calls. Each outcome goes to the check
 * callback with a descriptive label instead of throwing. The remaining members build repeatable
 * inputs: schedule rejection probes, a single engine cycle, synthetic history, a byte-channel
 * serial port, a loopback listener, and stub navigation and license services.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Input;
using TelteRex.Models;
using TelteRex.ViewModels;
using FluentModbus;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    /// <summary>
    /// Each scenario reuses one transition or runtime, so the order of Advance or Poll calls and
    /// the clock values between them form the expected timeline; reordering steps changes every
    /// later expectation.
    /// </summary>
    private static void ValidateTransitions(Action<string, bool> check, string directory, LocalizationService localization)
    {
        // The absolute tolerance of 1e-7 absorbs floating-point error in curve evaluation; exact
        // == is kept for checks that expect a value to land exactly on an endpoint.
        bool Near(double a, double b) => Math.Abs(a - b) < 0.0000001;
        // Baseline timeline: entry over 0–4 s, hold over 4–6 s, return over 6–10 s, heading toward
        // target 200 from whatever value is in effect when the transition is created.
        var linear = new AlarmFaultInjectionDraft { TargetValue = 200, TransitionInSeconds = 4, HoldSeconds = 2, ReturnSeconds = 4, EntryShape = AlarmFaultTransitionShape.Linear, ReturnShape = AlarmFaultTransitionShape.Linear };
        foreach (var shape in Enum.GetValues<AlarmFaultTransitionShape>())
        {
            var transition = new AlarmFaultInjectionTransition(linear with { EntryShape = shape, ReturnShape = shape }, 100, 0);
            check(shape + " entry begins at the existing effective value", transition.Value == 100);
            transition.Advance(1, 100);
            // At t=1 entry progress is 1/4. Linear gives 100 + 100·0.25 = 125; smoothstep 3p²−2p³
            // gives 0.15625, so 100 + 15.625 = 115.625, which every non-linear shape is expected
            // to hit.
            check(shape + " quarter entry matches selected curve", Near(transition.Value, shape == AlarmFaultTransitionShape.Linear ? 125 : 115.625));
            transition.Advance(4, 100);
            // The hold is counted from the moment the target is reached, so at t=4 Remaining
            // reports the full 2 s.
            check(shape + " target starts full hold period", transition.Value == 200 && transition.Phase == AlarmFaultInjectionPhase.Holding && transition.Remaining(4) == 2);
            transition.Advance(6, 100);
            check(shape + " hold expiry enters return without a jump", transition.Value == 200 && transition.Phase == AlarmFaultInjectionPhase.Returning);
            transition.Advance(8, 80);
            // At t=8 the return is half done. Against the old endpoint 100 both shapes give 150,
            // while a curve toward the new model value 80 would give 140, so 150 shows the curve
            // restarts from its current value instead of jumping.
            check(shape + " changing model reanchors at the existing curve value", Near(transition.Value, 150));
            transition.Advance(9, 80);
            // From the new anchor 150 at t=8 with 2 s left, t=9 is halfway: 150 + (80 − 150)·0.5 =
            // 115 for both shapes.
            check(shape + " return follows the revised model endpoint", Near(transition.Value, 115));
            transition.Advance(10, 40);
            // At the scheduled end (t=10) the value sits on the previous endpoint 80 while the
            // phase stays Returning; by t=10.2 it has settled on the new model value 40.
            check(shape + " late model state change retains ownership instead of snapping", Near(transition.Value, 80) && transition.Phase == AlarmFaultInjectionPhase.Returning);
            transition.Advance(10.2, 40);
            check(shape + " settling finishes at the current model", Near(transition.Value, 40) && transition.Phase == AlarmFaultInjectionPhase.Completed);

            var early = new AlarmFaultInjectionTransition(linear with { EntryShape = shape, ReturnShape = shape }, 100, 0);
            early.Advance(1, 80);
            var releasedAt = early.Value;
            early.RequestReturn(1.1, 80); early.RequestReturn(2, 80);
            // The first request at t=1.1 starts a 4 s return that ends at t=5.1, so at t=2 there
            // should be 3.1 s left; had the second request restarted the return, Remaining would
            // show 4 s.
            check(shape + " early repeated Release preserves value and does not restart return", early.Value == releasedAt && Near(early.Remaining(2), 3.1));
            early.Advance(5.1, 80);
            check(shape + " early return completes at live model", Near(early.Value, 80) && early.Phase == AlarmFaultInjectionPhase.Completed);

            var falling = new AlarmFaultInjectionTransition(linear with { TargetValue = 50, EntryShape = shape }, 150, 0);
            double previous = 150;
            bool monotonic = true;
            // Samples run every 0.1 s from 0.1 to 4.0 s; each value must not rise above the
            // previous one or fall below the target 50.
            for (int i = 1; i <= 40; i++) { falling.Advance(i / 10d, 150); monotonic &= falling.Value <= previous && falling.Value >= 50; previous = falling.Value; }
            check(shape + " falling entry is monotonic without overshoot", monotonic && falling.Value == 50);
        }
        var delayed = new AlarmFaultInjectionTransition(linear, 100, 0);
        delayed.Advance(20, 100);
        // The first Advance arrives at t=20, long after the 4 s entry, yet the hold still reports
        // its full 2 s from that point.
        check("Delayed entry publication does not consume the requested hold", delayed.Phase == AlarmFaultInjectionPhase.Holding && delayed.Remaining(20) == 2);
        var zero = new AlarmFaultInjectionTransition(linear with { TransitionInSeconds = 0, ReturnSeconds = 0 }, 100, 0);
        zero.Advance(2, 80);
        // With zero entry and return durations, t=2 already covers the 2 s hold, so the transition
        // is expected to be complete at the model value 80.
        check("Zero duration retains explicit immediate behavior", zero.Phase == AlarmFaultInjectionPhase.Completed && zero.Value == 80);
        // Smoothstep at 1e-4 is about 3e-8, so both ends must lie within 1e-7 of 0 and 1.
        check("Smoothstep has flat endpoints", AlarmFaultInjectionTransition.Ease(AlarmFaultTransitionShape.Smooth, .0001) < .0000001 && 1 - AlarmFaultInjectionTransition.Ease(AlarmFaultTransitionShape.Smooth, .9999) < .0000001);
        var legacy = System.Text.Json.JsonSerializer.Deserialize<AlarmFaultInjectionDraft>("""{"TransitionInSeconds":5,"ReturnSeconds":5}""");
        // JSON that carries only durations must deserialize with Linear for both shapes.
        check("Drafts without shape metadata retain linear compatibility", legacy!.EntryShape == AlarmFaultTransitionShape.Linear && legacy.ReturnShape == AlarmFaultTransitionShape.Linear);
        var planService = new PlantTestPlanService(new SystemPointRegistry());
        var path = Path.Combine(directory, "smooth-transition.modbustest");
        var shaped = linear with { EntryShape = AlarmFaultTransitionShape.Smooth, ReturnShape = AlarmFaultTransitionShape.Linear };
        planService.Save(path, new PlantTestPlan { InjectionDrafts = new List<AlarmFaultInjectionDraft> { shaped } });
        // The with expressions show the draft is a record, so == compares member values, including
        // both shapes and all timings.
        check("Plan save/open preserves independent curve shapes and timings", planService.Load(path).InjectionDrafts.Single() == shaped);
        foreach (var family in new[] { "TT", "VT" })
        {
            var engine = new EquationEngine();
            // IsRunning must be true here; a later check shows that stopping the simulation ends
            // the ramp.
            var compressor = new CompressorInstanceViewModel(1, engine, new SimulationEngine(engine), new SimulationSettingsLoader(), new TableDrivenSimulationEngine(new SystemDataLoader())) { IsTtMode = family == "TT", IsRunning = true };
            // The point value and the remembered model value are both seeded at 100, so the ramp
            // starts from a known value and later returns toward a known model.
            compressor.DischargePressure = 100; Invoke(compressor, "RememberAutoPointValue", "DischargePressure", 100d);
            var context = new AlarmFaultInjectionContext("transition-fixture", "active", true, new[] { new AlarmFaultInjectionTarget("compressor-1", "Compressor 1 " + family, AlarmFaultTargetKind.Compressor, compressor.GetInjectionPoints()) });
            var point = context.Targets.Single().Points.Single(p => p.Id.EndsWith("/DischargePressure"));
            var draft = linear with { ProjectId = context.ProjectId, PlanSignature = context.PlanSignature, TargetId = "compressor-1", TargetName = context.Targets.Single().DisplayName, PointId = point.Id, Unit = point.Unit, StartSeconds = 0, EntryShape = AlarmFaultTransitionShape.Smooth, ReturnShape = AlarmFaultTransitionShape.Smooth, ExpectedResponse = "Observe the configured pressure protection and recovery." };
            var license = new FixtureLicense { Enabled = true }; double clock = 0; var activity = new AlarmFaultInjectionActivity();
            // The runtime reads context and clock through closures, so reassigning those locals
            // changes what it sees on the next Poll; the start delegate is invoked at once on the
            // calling thread, which keeps every step synchronous.
            using var runtime = new AlarmFaultInjectionRuntimeService(license, () => context, _ => compressor, start => start(), activity, () => clock);
            // StartNow reports failure as a non-empty message, and an undefined enum value must
            // produce one.
            check(family + " invalid transition enum rejected", runtime.StartNow(draft with { EntryShape = (AlarmFaultTransitionShape)999 }).Length > 0);
            var boolPoint = context.Targets.Single().Points.First(p => p.IsBoolean);
            // The check also confirms that the rejected attempt left no injection active.
            check(family + " bits cannot acquire a numeric ramp", runtime.StartNow(draft with { Kind = AlarmFaultInjectionKind.AlarmBit, PointId = boolPoint.Id, Unit = boolPoint.Unit, TargetValue = 1 }).Length > 0 && !runtime.IsActive);
            // An empty string means the start was accepted; the value stays at 100 until the first
            // Poll.
            check(family + " smooth Start acquires the initial value without a jump", runtime.StartNow(draft) == "" && compressor.DischargePressure == 100 && runtime.Phase == AlarmFaultInjectionPhase.Entering);
            clock = 1; runtime.Poll();
            // Expects the same smoothstep quarter value as above, read both from the property and
            // through GetPointValue.
            check(family + " effective observation follows the entry curve", Near(compressor.DischargePressure, 115.625) && Near(Convert.ToDouble(compressor.GetPointValue("DischargePressure")), 115.625));
            var definition = compressor.SystemPointCatalog.GetDefinition("DischargePressure"); var encoder = new RegisterBindingRegistry(); encoder.TryConvertPointValueToRegisterRaw(definition, compressor.DischargePressure, out var expectedRaw);
            // The expected raw word comes from a fresh RegisterBindingRegistry. Holding-register
            // addresses count from 40001, so address 40001 maps to index 0 of GetRegisterValues.
            check(family + " protocol publishes the intermediate value", compressor.GetRegisterValues()[definition.ModbusAddress!.Value - 40001] == expectedRaw);
            Invoke(compressor, "OnSimulationTick", null, null);
            // Running a simulation tick by name must leave both the lease and the ramp value
            // untouched.
            check(family + " model cycle cannot steal ramp ownership", compressor.HasInjectionLease && Near(compressor.DischargePressure, 115.625));
            clock = 4; runtime.Poll();
            check(family + " target reached before hold countdown starts", compressor.DischargePressure == 200 && runtime.Phase == AlarmFaultInjectionPhase.Holding && runtime.RemainingSeconds == 2);
            // The fault manager is read from the _faultManager field so a manual fault can be set;
            // the bit name differs between TT and VT.
            var faults = Field<FaultManager>(compressor, "_faultManager");
            var expectedBit = family == "TT" ? "FaultWord1_Bit3" : "VtTFault1_Bit3";
            faults.SetManualFault(expectedBit);
            // Re-seeding the model at 100 just before the hold ends fixes the return endpoint for
            // the next step.
            Invoke(compressor, "RememberAutoPointValue", "DischargePressure", 100d);
            clock = 6; runtime.Poll();
            // During the return the override flag and the activity stay set, because the injection
            // still owns the point.
            check(family + " return starts without clearing the override flag", runtime.Phase == AlarmFaultInjectionPhase.Returning && compressor.DischargePressure == 200 && compressor.IsDischargePressureOverride && activity.IsActive);
            Invoke(compressor, "RememberAutoPointValue", "DischargePressure", 80d);
            clock = 8; runtime.Poll();
            // This is the same reanchoring as in the direct test: 150 at t=8 after the model moves
            // to 80.
            check(family + " live-model return remains continuous", Near(compressor.DischargePressure, 150) && runtime.IsActive);
            clock = 10; runtime.Poll();
            // The model has not changed again by t=10, so the return ends exactly at 80, and
            // ownership, activity and override are all released together.
            check(family + " ownership is released only at the model endpoint", !runtime.IsActive && !activity.IsActive && !compressor.IsDischargePressureOverride && Near(compressor.DischargePressure, 80));
            check(family + " return preserves existing fault latch", faults.IsAlertActive(expectedBit));
            // Second run: start at t=20, poll the entry at t=21, then release mid-entry.
            clock = 20; runtime.StartNow(draft); clock = 21; runtime.Poll();
            var releaseValue = compressor.DischargePressure;
            runtime.Release();
            check(family + " early Release begins return from the applied value", runtime.Phase == AlarmFaultInjectionPhase.Returning && compressor.DischargePressure == releaseValue);
            runtime.Release();
            clock = 25; runtime.Poll();
            // The first Release at t=21 scheduled a 4 s return ending at t=25; completion at t=25
            // shows the second Release did not restart it.
            check(family + " repeated Release does not extend ownership", !runtime.IsActive && Near(compressor.DischargePressure, 80));
            runtime.StartNow(draft); runtime.Release();
            // The next operator write during return must take over immediately.
            compressor.DischargePressure = 123; runtime.Poll();
            check(family + " manual takeover during return preserves the operator value", !runtime.IsActive && compressor.DischargePressure == 123 && compressor.IsDischargePressureOverride);
            // Clearing the override and cancelling the pending auto-return by name resets the
            // point, so the next scenario starts from the model value.
            compressor.IsDischargePressureOverride = false; Invoke(compressor, "CancelAutoReturnTransition", "DischargePressure");
            // With Enabled false the fixture license drops EngineeringTuning, and raising
            // LicenseChanged must make the runtime give up the returning lease without a Poll.
            runtime.StartNow(draft); runtime.Release(); license.Enabled = false; license.NotifyLicenseChanged();
            check(family + " license revocation ends return immediately", !runtime.IsActive && !compressor.HasInjectionLease);
            // The draft carries PlanSignature "active", so a context signed "changed" no longer
            // matches it, and the next Poll must end the return.
            license.Enabled = true; runtime.StartNow(draft); runtime.Release(); context = context with { PlanSignature = "changed" }; runtime.Poll();
            check(family + " invalid system cannot retain a returning lease", !runtime.IsActive && !compressor.HasInjectionLease);
            // Restores the signature; stopping the simulation during entry must then end the ramp
            // on the next Poll.
            context = context with { PlanSignature = "active" }; runtime.StartNow(draft); compressor.IsRunning = false; runtime.Poll();
            check(family + " simulation stop cleans up an entry ramp", !runtime.IsActive && !compressor.HasInjectionLease);
            compressor.IsRunning = true; runtime.StartNow(draft); runtime.Release(); var heldValue = compressor.DischargePressure;
            // A NaN model value leaves no usable return endpoint; the check expects cancellation,
            // with the last published value kept and a finite point value.
            Invoke(compressor, "RememberAutoPointValue", "DischargePressure", double.NaN); runtime.Poll();
            check(family + " unavailable model cancels without publishing NaN", !runtime.IsActive && !compressor.HasInjectionLease && compressor.DischargePressure == heldValue && double.IsFinite(Convert.ToDouble(compressor.GetPointValue("DischargePressure"))));
            check(family + " unavailable model blocks new ramp acquisition", runtime.StartNow(draft).Length > 0 && !runtime.IsActive);
            // Restores a finite model value so the starts that follow are accepted.
            Invoke(compressor, "RememberAutoPointValue", "DischargePressure", 80d);
            // Exercise the same VM commands the window binds, rather than
            // inferring command success only from the final lease state above.
            if (family == "VT")
            {
                compressor.IsRunning = true;
                // The view model gets stub delegates: an empty draft list and fixed answers for
                // the remaining callbacks.
                var viewModel = new AlarmFaultInjectionViewModel(license, () => context, () => Array.Empty<AlarmFaultInjectionDraft>(), _ => "", _ => false, () => true, () => { });
                viewModel.AttachRuntime(runtime);
                viewModel.Open(); viewModel.SelectedTarget = viewModel.Targets.Single(); viewModel.SelectedPoint = viewModel.Points.Single(p => p.Id == point.Id);
                viewModel.TargetValue = "200"; viewModel.ExpectedResponse = draft.ExpectedResponse; viewModel.Step = 2;
                check("New numeric wizard defaults to smooth five-second entry and return", viewModel.EntryShape == AlarmFaultTransitionShape.Smooth && viewModel.ReturnShape == AlarmFaultTransitionShape.Smooth && viewModel.TransitionInSeconds == "5" && viewModel.ReturnSeconds == "5");
                foreach (var language in new[] { "EN", "FR", "DE", "ES", "ZH" })
                {
                    // For each language, the shape labels and availability are refreshed and the
                    // timing step is rendered into directory as one image per language.
                    localization.ApplyLanguage(language);
                    foreach (var option in viewModel.TransitionShapes) option.RefreshLanguage();
                    viewModel.RefreshAvailability();
                    Render(viewModel, directory, "smooth-timing-" + language.ToLowerInvariant(), 1000, 720);
                }
                // English is restored before the status check below, which looks for the English
                // word "Effective".
                localization.ApplyLanguage("EN");
                viewModel.Step = 4;
                ((ICommand)viewModel.StartNowCommand).Execute(null);
                check("Preview starts a ramp and exposes phase and engineering values", runtime.Phase == AlarmFaultInjectionPhase.Entering && viewModel.ManualStatus.Contains("Effective"));
                ((ICommand)viewModel.CloseCommand).Execute(null); clock += 1; runtime.Poll();
                // Render the live entry state as a window, then release through the UI command.
                viewModel.Open(); new ThemeService().ApplyTheme(true);
                // The panel is reopened one clock second after the command-started ramp, while it
                // is still entering, and rendered in the dark theme.
                Render(viewModel, directory, "smooth-entry-dark", 1180, 800);
                ((ICommand)viewModel.ReleaseNowCommand).Execute(null);
                // Releasing through the command keeps the lease for the return phase, just as the
                // runtime Release did earlier.
                check("Release command retains the active lease through return", runtime.Phase == AlarmFaultInjectionPhase.Returning && viewModel.IsInjectionActive);
                new ThemeService().ApplyTheme(false); Render(viewModel, directory, "smooth-return-small", 860, 600);
                clock += 5; runtime.Poll();
                check("Panel closure does not prevent smooth return completion", !runtime.IsActive);
            }
            // Disposing the compressor during a return must end the injection on the next Poll;
            // the runtime itself is disposed at the end of each loop iteration through using.
            runtime.StartNow(draft); runtime.Release(); compressor.Dispose(); runtime.Poll();
            check(family + " disposing a compressor releases its returning lease", !runtime.IsActive && !compressor.HasInjectionLease);
        }
    }

    /// <summary>
    /// Returns true only when Expand throws ArgumentException for the single draft over the given
    /// duration; a successful expansion returns false, and any other exception propagates.
    /// </summary>
    internal static bool ScheduleRejects(AlarmFaultInjectionDraft draft, double duration)
    {
        try { PlantInjectionSchedule.Expand(new[] { draft }, duration); return false; }
        catch (ArgumentException) { return true; }
    }

    /// <summary>Runs one engine pass with the publication callbacks disabled.</summary>
    internal static ReusableGraphRuntimeSnapshot ExecuteFixtureCycle(ReusableGraphExecutionEngine engine, IReadOnlyDictionary<string, double>? factors = null)
    {
        // A fixed UnixEpoch timestamp makes the cycle repeatable. The three throwing callbacks
        // make any call to them fail the cycle with InvalidOperationException, the two others
        // answer null, and factors is passed through unchanged.
        return engine.Execute(
            DateTime.UnixEpoch,
            _ => throw new InvalidOperationException(),
            _ => throw new InvalidOperationException(),
            _ => throw new InvalidOperationException(),
            (_, _) => null,
            (_, _) => null,
            factors);
    }

    /// <summary>
    /// Builds a repeatable history: one "BeforeStart" sample, then samples every interval from 0 to
    /// end inclusive. With the defaults that is 41 timed samples (0, 0.1 … 4.0) plus the leading
    /// one, faulted from 0.5 through 1.9 and released at 2.
    /// </summary>
    internal static InjectionHistorySample[] SyntheticHistory(double arrival = 0, double detection = .5, double release = 2, double end = 4, double interval = .1)
    {
        var samples = new List<InjectionHistorySample> { new(0, AlarmFaultInjectionPhase.Entering, 100, 100, false, false, "IDLE", false, "BeforeStart", Array.Empty<string>(), Array.Empty<string>()) };
        for (int i = 0; i <= (int)Math.Round(end / interval); i++)
        {
            // Rounding to 8 decimals keeps i·interval exact enough for the == comparisons with 0,
            // release and end below; faulted covers the range [detection, release).
            double time = Math.Round(i * interval, 8); bool faulted = time >= detection && time < release;
            // Phase is Completed from release on, Entering before arrival and Holding in between.
            // The applied value is 200 only in [arrival, release), against a constant 100. For the
            // event label, time 0 takes precedence over release if the two coincide.
            samples.Add(new(time, time >= release ? AlarmFaultInjectionPhase.Completed : time < arrival ? AlarmFaultInjectionPhase.Entering : AlarmFaultInjectionPhase.Holding,
                time >= arrival && time < release ? 200 : 100, 100, faulted, false, faulted ? "FAULT" : "IDLE", time < release, time == 0 ? "Started" : time == release ? "Released:Injection_Released" : time == end ? "ObservationEnded:Injection_Released" : "",
                faulted ? new[] { "compressor-1/points/CCAlarms/bits/0" } : Array.Empty<string>(), Array.Empty<string>()));
        }
        return samples.ToArray();
    }

    /// <summary>
    /// In-memory RTU port: Send queues bytes that Read and ReadAsync hand out as if they had been
    /// received, and each Write is captured as one reply array in Replies.
    /// </summary>
    private sealed class DuplexSerialFixture : IModbusRtuSerialPort
    {
        /// <summary>
        /// The channel is unbounded, so TryWrite in Send succeeds until Close completes the writer;
        /// after that, bytes are dropped.
        /// </summary>
        private readonly Channel<byte> _input = Channel.CreateUnbounded<byte>();
        public BlockingCollection<byte[]> Replies { get; } = new();
        public string PortName => "Isolated in-memory RTU wire";
        public bool IsOpen { get; private set; }
        public void Open() => IsOpen = true;
        public void Close() { IsOpen = false; _input.Writer.TryComplete(); }
        public void Send(byte[] bytes) { foreach (var b in bytes) _input.Writer.TryWrite(b); }
        /// <summary>
        /// Blocks the caller until the async read returns.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            // Waits for at least one byte, then copies only bytes already queued, up to count, so
            // a call can return less than a full frame; once the channel is completed and empty,
            // the await throws ChannelClosedException.
            buffer[offset] = await _input.Reader.ReadAsync(token); int read = 1;
            while (read < count && _input.Reader.TryRead(out var value)) buffer[offset + read++] = value;
            return read;
        }
        /// <summary>
        /// Copies the requested slice, so later reuse of buffer does not alter the recorded
        /// replies.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count) => Replies.Add(buffer.Skip(offset).Take(count).ToArray());
        public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) { Write(buffer, offset, count); return Task.CompletedTask; }
    }

    private sealed class LoopbackClients : ITcpClientProvider, IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port, which Port reads back after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public LoopbackClients() => _listener.Start();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public Task<TcpClient> AcceptTcpClientAsync() => _listener.AcceptTcpClientAsync();
        public void Dispose() => _listener.Stop();
    }

    private sealed class FixtureNavigation : INavigationService
    {
        /// <summary>
        /// Navigation stub: the events ignore subscribers, and every navigation call does nothing.
        /// </summary>
        public event EventHandler<Type>? NavigationRequested { add { } remove { } }
        public event EventHandler? CanGoBackChanged { add { } remove { } }
        public bool CanGoBack => false;
        public void NavigateTo<T>() where T : class { }
        public void NavigateTo(Type pageType) { }
        public void GoBack() { }
    }

    private sealed class FixtureLicense : ILicenseService
    {
        /// <summary>
        /// Enabled switches both the full-license flag and the EngineeringTuning feature, while
        /// SystemIntegration and a valid license are always reported.
        /// </summary>
        public bool Enabled { get; set; }
        public bool HasValidLicense => true;
        public bool IsTrial => false;
        public int DaysRemaining => 99;
        public string CustomerName => "Offline validation fixture";
        public string LicenseType => "Fixture";
        public bool IsFullLicense => Enabled;
        public event EventHandler? LicenseChanged;
        public bool HasFeature(string name) => name == "SystemIntegration" || (Enabled && name == "EngineeringTuning");
        public List<string> GetLicensedFeatures() => Enabled ? new List<string> { "SystemIntegration", "EngineeringTuning" } : new List<string> { "SystemIntegration" };
        public List<string> GetUnlicensedFeatures() => new List<string>();
        public bool IsFeatureLocked(string name) => !HasFeature(name);
        public string GetLicenseStatusMessage() => "Fixture";
        public bool DetectTimeManipulation() => false;
        public bool DetectDebugging() => false;
        /// <summary>
        /// Raises LicenseChanged so listeners re-read Enabled; the license revocation check in
        /// ValidateTransitions depends on this.
        /// </summary>
        public void NotifyLicenseChanged() => LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed partial class ProcessWorkspaceFixture
    {
        /// <summary>
        /// Fixed layout values: the second stage (index 1), 37.5 percent progress and one recent
        /// sample in engineering units.
        /// </summary>
        public ProcessWorkspaceFixture(PlantTestProcessViewModel process, PlantTestSample sample)
        {
            Process = process;
            SelectedStageIndex = 1;
            PlanName = "Process layout fixture";
            ProgressPercent = 37.5;
            RecentSamples = new[] { new PlantTestLiveSampleItem(sample, SystemPointDisplayUnitSystem.Engineering, 120) };
        }

        public PlantTestProcessViewModel Process { get; }
        public int SelectedStageIndex { get; set; }
        public string RunStateDisplay => "Running";
        public string RunStateBrush => "#00A8B5";
    }
}
