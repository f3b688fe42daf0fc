/*
 * Runs one chiller test case under three controller profiles and scores each run's full-load
 * window. Run builds the legacy, enhanced and retuned-integral profiles, steps a fresh simulation
 * for each to completion and scores it with Measure. CaptureRecording and RestoreRecording turn
 * the runs into a saved recording and back. SaveEvidence writes inputs, per-run CSV and JSON, a
 * summary and a text review, then a manifest hashing the other files. The file also defines a
 * slider that maps a PID divisor onto a logarithmic 0–100 position.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlSharp;
namespace PidLab.Core;
public sealed class KiltechComparison
{
    /// <summary>
    /// Written into comparison.json, the review text and the manifest, so every evidence file
    /// carries the same scope statement.
    /// </summary>
    public const string Scope="Kiltech PID Lab simulation. Actual CPID arithmetic and modeled Hand recovery; generic compressor staging and thermal plant. External-controller before/after validation remains required.";
    /// <summary>
    /// Enums are serialized by name, and the output is indented.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions=new() {WriteIndented=true,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}};
    public IReadOnlyList<KiltechComparisonRun> Runs {get;}
    public ChillerCase Inputs {get;}
    /// <summary>
    /// Private, so instances come only from Run or RestoreRecording, which keeps Runs in step with
    /// Inputs.
    /// </summary>
    KiltechComparison(ChillerCase inputs,IReadOnlyList<KiltechComparisonRun> runs){Inputs=inputs;Runs=runs;}
    /// <summary>
    /// Each run keeps its id, name and metrics; only the live simulation is swapped for a captured
    /// recording.
    /// </summary>
    public ChillerRecordedComparison CaptureRecording()=>new(Inputs,Runs.Select(r=>new ChillerRecordedRun(r.Id,r.Name,ChillerRecording.Capture(r.Simulation),r.Metrics)).ToArray());
    public static KiltechComparison RestoreRecording(ChillerRecordedComparison saved)
    {
        ChillerSimulation.FromCase(saved.Inputs);
        // Exactly three runs are required, matching the three profiles Run builds, and every
        // recording and metrics object must be present before Restore is called.
        if(saved.Runs.Length!=3||saved.Runs.Any(r=>r is null||r.Recording is null||r.Metrics is null))throw new InvalidDataException("Incomplete comparison recordings.");
        return new(saved.Inputs,saved.Runs.Select(r=>new KiltechComparisonRun(r.Id,r.Name,r.Recording!.Restore(),r.Metrics!)).ToArray());
    }
    public static ChillerCase DortedexRecoveryCase()
    {
        // Four equal units; start order runs 1 to 4 and stop order is 5-i, so 4, 3, 2, 1, which
        // means the last unit started is the first stopped.
        var machine=new ChillerMachine {CoolingType=ChillerCoolingType.AirCooled,Compressors=4,DesignCapacityKw=400*3.5168528420667,CampusDesignKw=400*3.5168528420667,CampusSharePercent=100.0,Units=Enumerable.Range(1,4).Select(i=>new ChillerUnit{CapacityKw=100.0*3.5168528420667,StartOrder=i,StopOrder=5-i}).ToArray()};
        var kiltech=KiltechProfiles.Legacy(new KiltechSettings{PBand=7.0/3.6,IntegralGain=4000,DerivativeGain=6000,InputMultiplier=1,DerivativeEnabled=true,MinimumOutput=10,StartPosition=30,StartTime=30,RecoveryTest=new KiltechRecoveryTest{HandRisePerScan=0.055,MachineIdentity="DORTEDEX P3493 · 400 TR · air cooled · 4 × TTS350 / R513A (requested identity)",SourceSha256="6116d13cce1ee5bb0a91d59967b7dbd7726dddf6bf084b2328d4aef053eb197d",SourceNotes="Saved project inspected October 11, 2026: 400 TR, 39 F, four TTS300/R134a. User requested TTS350/R513A for this comparison. Capacity-equivalent Lab model; no OEM compressor maps or fan communication reads. Water inventory uses the project's stored 3213.8 L as a test assumption; campus mode was disabled. Electrical model excludes the 60 kW fan allowance. PID baseline is P band 3.5 F / I 4000 / D 6000 from the offset investigation, not an imported DORTEDEX controller configuration. Revised October 12: all trials start at 54.25 F with two compressors requested initially; stage up 85% / 60 s, stage down 80% of remaining capacity / 120 s. Legacy uses a 60 s LWT regression and a 0.055% per-scan maximum HAND rise (approximate 3.3%/min manual ramp). Lab demand is total installed capacity, whereas the external controller uses per-compressor demand. The 70 min / 90% load / 15-17 min demand-cap stress test is not a replay of the archived 40 min / 80% external tests."}});
        // The `with` copy keeps everything CreateSettings returns and overrides only the listed
        // fields. InitialTemperature converts 54.25 °F to about 12.36 °C.
        var settings=machine.CreateSettings() with { Kiltech=kiltech,InitialCompressors=2,WaterLitres=3213.814604616,InitialTemperature=(54.25-32)/1.8,ElectricalKw=400*0.2505,MinimumTemperature=1.5,TemperatureMargin=0.5,MinimumCommand=10,StartupCommand=30,StartupSeconds=20,RiseRate=5,FallRate=10,StageSeconds=60,StageDownSeconds=120,StageUpCommandPercent=85,StageDownRemainingPercent=80,StageStabilitySeconds=20,MinimumOnSeconds=120,MinimumOffSeconds=120,MaximumPullDown=1.0 };
        // The phase durations are 600, 600, 2700 and 300 s, 4200 s in total. The full-load window
        // that Measure uses runs from 1200 to 3900 s.
        var program=new ChillerLoadProgram{InitialPercent=20,Starting=new(600,20,false),Increasing=new(600,90,true),Running=new(2700,90,false),ShuttingDown=new(300,60,true)};
        return new(5,settings,3.888888888888889,machine.AppliedLoad(20),400.8,false,35.0,machine,program,true);
    }
    public static KiltechComparison Run(ChillerCase inputs,CancellationToken cancellation=default,double candidateIntegral=1000)
    {
        // Only an automatic phased test with a machine and a controller profile can be compared,
        // because Measure relies on the program phases.
        if(inputs.Settings.Kiltech is null||!inputs.ProgramEnabled||inputs.Program is null||inputs.Machine is null||inputs.Manual)throw new ArgumentException("Apply an automatic Kiltech phased test before comparing profiles.");
        // The recovery release must fall before the end of the full-load window. With 600, 600 and
        // 2700 s phases, a ReleaseSeconds of 3900 or more is rejected.
        var kiltech=inputs.Settings.Kiltech;var recovery=kiltech.RecoveryTest;if(recovery is not null&&recovery.Enabled&&recovery.ReleaseSeconds >= inputs.Program.Starting.Seconds+inputs.Program.Increasing.Seconds+inputs.Program.Running.Seconds)throw new ArgumentException("The demand limit must expire before the full-load evaluation ends.");
        // The tuned name uses invariant formatting with up to four decimals, so 1000 gives "I =
        // 1000" and 1234.56789 gives "I = 1234.5679". The tuned profile also forces the integral
        // term on.
        var profiles=new[]{("legacy","Legacy · applied gains",KiltechProfiles.Legacy(kiltech)),("enhanced","Enhanced · same gains",KiltechProfiles.Enhanced(kiltech)),("enhanced-tuned","Enhanced · I = "+candidateIntegral.ToString("0.####",System.Globalization.CultureInfo.InvariantCulture),KiltechProfiles.Enhanced(kiltech) with { IntegralGain=candidateIntegral,IntegralEnabled=true })};
        var runs=new List<KiltechComparisonRun>();
        foreach(var (id,name,profile) in profiles)
        {
            // Only the controller profile differs between trials; the rest of the case is reused.
            // Cancellation is checked before every step, so a long run can stop mid-simulation.
            var sim=ChillerSimulation.FromCase(inputs with { Settings=inputs.Settings with { Kiltech=profile! } });while(!sim.Finished){cancellation.ThrowIfCancellationRequested();sim.Step(true);}
            runs.Add(new(id,name,sim,Measure(sim)));
        }
        return new(inputs,runs);
    }
    public static KiltechComparisonMetrics Measure(ChillerSimulation simulation)
    {
        // The window is half-open, [Starting+Increasing, that plus Running), so startup and
        // shutdown are excluded.
        var program=simulation.Program;double start=program.Starting.Seconds+program.Increasing.Seconds,end=start+program.Running.Seconds;
        var values=simulation.Samples.Where(s=>s.Time>=start&&s.Time<end).ToArray();if(values.Length==0)throw new ArgumentException("Comparison has no full-load evaluation samples.");
        var recovery=simulation.Settings.Kiltech?.RecoveryTest;double hand=0,legacyAfter=0,inside=0,inBand=0,heldAt=-1;double? release=null,target=null;
        // Each sample's duration is the gap to the next sample, so the final sample adds no time.
        // HAND time counts over the whole run; legacy-gate HAND and the first Run state count only
        // from the release time onward. Above-band and in-band time count only inside the window.
        // heldAt marks the start of the current in-band streak and resets on leaving the band.
        // target is the first time a streak reaches 60 s; the 59.99999999 threshold absorbs
        // floating-point gaps in sample times.
        for(int i=0;i<simulation.Samples.Count-1;i++){var s=simulation.Samples[i];double delta=simulation.Samples[i+1].Time-s.Time;if(s.ControllerState=="Hand")hand+=delta;if(recovery?.Enabled==true&&s.Time>=recovery.ReleaseSeconds){if(s.ControllerState=="Hand"&&s.ControllerHoldReason=="Legacy temperature gate")legacyAfter+=delta;if(release is null&&s.ControllerState=="Run")release=s.Time-recovery.ReleaseSeconds;}if(s.Time<start||s.Time>=end)continue;if(s.Temperature-s.Setpoint>0.15)inside+=delta;if(ChillerRecommender.InBand(s)){inBand+=delta;if(heldAt<0)heldAt=s.Time;if(target is null&&s.Time-heldAt>=59.99999999)target=s.Time;}else heldAt=-1;}
        // Undershoot is the largest amount the temperature fell below setpoint, clipped at zero.
        // The final-minute error averages the last min(60, window length) seconds of the window.
        return new(start,end,values.Average(s=>s.Temperature-s.Setpoint),values.Average(s=>Math.Abs(s.Temperature-s.Setpoint)),values.Max(s=>Math.Abs(s.Temperature-s.Setpoint)),values.Max(s=>Math.Max(0,s.Setpoint-s.Temperature)),inside,inBand,hand,legacyAfter,release,target,values.Where(s=>s.Time>=end-Math.Min(60,end-start)).Average(s=>s.Temperature-s.Setpoint),simulation.TotalStarts);
    }
    public void SaveEvidence(string directory)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory,"comparison-inputs.chiller.json"),JsonSerializer.Serialize(Inputs,JsonOptions));
        // Each run gets a CSV export and its own case JSON, both named by the run id.
        foreach(var run in Runs){new ChillerCsvExport(run.Simulation).Save(Path.Combine(directory,run.Id+".csv"));File.WriteAllText(Path.Combine(directory,run.Id+".chiller.json"),run.Simulation.CaseJson());}
        var json=new{Schema=1,Scope,Band=0.15,Hold=60.0,Runs=Runs.Select(r=>new{r.Id,r.Name,Kiltech=r.Simulation.Settings.Kiltech!,r.Metrics})};
        File.WriteAllText(Path.Combine(directory,"comparison.json"),JsonSerializer.Serialize(json,JsonOptions));
        var review=new List<string>{"Kiltech PID before / after - simulation evidence",Scope,"",Inputs.Settings.Kiltech!.RecoveryTest?.MachineIdentity??"Applied Lab machine",Inputs.Settings.Kiltech.RecoveryTest?.SourceNotes??"","","All trials use the same initial state, machine, load phases, setpoint, scan cadence and demand-limit schedule.","Legacy vs Enhanced (same gains) evaluates the profile change. Enhanced same gains vs the candidate I divisor evaluates the tuning change.","Full-load metrics exclude the startup and shutdown phases. Temperature error is modeled water LWT minus setpoint. In-band/hold requires both modeled water and acquired sensor within the band.",$"Band: +/- {0.15} C; hold: {60.0} s. Blank attainment means not achieved.",""};
        foreach(var run in Runs){var m=run.Metrics;var k=run.Simulation.Settings.Kiltech!;review.Add(FormattableString.Invariant($"{run.Name}: PBand={k.PBand:F4}; I={k.IntegralGain}; D={k.DerivativeGain}; input multiplier={k.InputMultiplier}; profile={k.RecoveryMode}"));review.Add(FormattableString.Invariant($"  Full-load mean error={m.MeanErrorCelsius:F4} C; mean absolute={m.MeanAbsoluteErrorCelsius:F4} C; peak absolute={m.PeakAbsoluteErrorCelsius:F4} C; undershoot={m.UndershootCelsius:F4} C."));review.Add(FormattableString.Invariant($"  HAND total={m.HandSeconds:F1} s; extra legacy HAND after limit={m.HandAfterLimitSeconds:F1} s; Auto delay after limit={m.AutoAfterLimitSeconds?.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)??"not observed"} s."));review.Add(FormattableString.Invariant($"  In band={m.SecondsInBand:F1} s / {m.EvaluationEndSeconds-m.EvaluationStartSeconds:F1} s; first 60 s hold at={m.TargetHeldAtSeconds?.ToString("F1",System.Globalization.CultureInfo.InvariantCulture)??"not achieved"}; final-minute error={m.FinalMinuteErrorCelsius:F4} C; starts={m.Starts}."));}
        review.Add("");review.Add("External-controller proof checklist:");review.Add("Record the actual legacy/new controller executable SHA256 and configuration snapshots; verify the same QuavoDor project snapshot, machine identity, applied setpoint, initial state and phase durations.");review.Add("Run baseline and updated controller separately. Export their QuavoDor runs and controller PID mode, demand-limit timer, LWT, SP, demand and starts.");review.Add("Use identical evaluation windows and report offset, time in band, overshoot, recovery delay, limits and starts, including regressions. Missing fan communications are not measured fan energy evidence.");review.Add("Do not label these Lab runs as external-controller or hardware results.");
        File.WriteAllLines(Path.Combine(directory,"review.txt"),review);
        // The hash list covers every file in the directory except manifest.json, including files
        // that were there before this call. The manifest is written last so all other outputs
        // exist when they are hashed.
        var files=Directory.GetFiles(directory).Where(p=>Path.GetFileName(p) is not "manifest.json").Order().Select(p=>new{Name=Path.GetFileName(p),Sha256=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))}).ToArray();
        // Hashes the assembly file that contains the type, recording which simulation and
        // controller builds produced the evidence.
        static string AssemblyHash(Type t)=>Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(t.Assembly.Location)));
        File.WriteAllText(Path.Combine(directory,"manifest.json"),JsonSerializer.Serialize(new{Schema=1,CreatedUtc=DateTimeOffset.UtcNow,Scope,LabHash=AssemblyHash(typeof(ChillerSimulation)),CpidHash=AssemblyHash(typeof(CPID)),Files=files},JsonOptions));
    }
}
/// <summary>
/// Describes a slider range for one PID divisor. Digits sets both the step and the rounding, so
/// PBand moves in 0.1 steps and the integral and derivative gains move in whole numbers.
/// </summary>
public sealed record KiltechGainSlider(double Minimum,double Maximum,int Digits)
{
    /// <summary>Editor step in native PID divisor units.</summary>
    public double Step=>Math.Pow(10,-Digits);
    /// <summary>Returns the inclusive native range for the named PID divisor.</summary>
    public static KiltechGainSlider For(string name)=>name switch
    {
        nameof(KiltechSettings.PBand)=>new(1,100,1),
        nameof(KiltechSettings.IntegralGain) or nameof(KiltechSettings.DerivativeGain)=>new(100,9000,0),
        _=>throw new ArgumentException("Not a Kiltech PID divisor.",nameof(name))
    };
    /// <summary>
    /// NaN and infinities fail, and both ends of the range are inclusive.
    /// </summary>
    public bool Contains(double native)=>double.IsFinite(native)&&native>=Minimum&&native<=Maximum;
    /// <summary>Maps native units to log-spaced percentage. Zero is Maximum; 100 is Minimum.</summary>
    public double Position(double native)
    {
        // Non-positive values are rejected because the logarithm below needs a positive ratio.
        if(!double.IsFinite(native)||native<=0)throw new ArgumentOutOfRangeException(nameof(native));
        // Values outside the range pin to the ends, so a PBand of 0.5 gives position 100.
        if(native>=Maximum)return 0;if(native<=Minimum)return 100;
        // For PBand (1 to 100), a value of 10 gives 100·ln(10)/ln(100) = 50.
        return 100*Math.Log(Maximum/native)/Math.Log(Maximum/Minimum);
    }
    public double Native(double percent)
    {
        if(!double.IsFinite(percent)||percent<0||percent>100)throw new ArgumentOutOfRangeException(nameof(percent));
        if(percent==0)return Maximum;if(percent==100)return Minimum;
        // This is the inverse of Position. For the gains (100 to 9000), 50 % gives
        // 9000·√(100/9000) ≈ 948.68.
        double native=Maximum*Math.Pow(Minimum/Maximum,percent/100);
        // Rounding to Digits turns 948.68 into 949. The clamp stops rounding from pushing a value
        // past either end of the range.
        return Math.Clamp(Math.Round(native,Digits,MidpointRounding.AwayFromZero),Minimum,Maximum);
    }
}
