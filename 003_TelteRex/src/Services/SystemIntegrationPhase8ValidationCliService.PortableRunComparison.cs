/*
 * Checks that plant test recordings can be compared, packaged, moved and reopened, by running a
 * short stable test twice and judging each step. ValidatePortableRunComparison connects the
 * package service to the compressors and runner, swaps in its own plan, and runs two tests. It
 * then tests comparisons, saved and reloaded packages, edited copies and reference replacement,
 * and passes each verdict to Add with the checks and failures lists. RewriteResultTrace re-encodes
 * edited samples, and ValidateLongResultTrace covers an eight-hour trace and channel availability.
 * The plan provider and the runner event subscription are restored in a finally block.
 */
using TelteRex.Models;
using TelteRex.ViewModels;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase8ValidationCliService
{
 /// <summary>
 /// Writes indented JSON, matches property names regardless of case, and writes enums as strings;
 /// used when the registry snapshot is serialized as the runtime's initial state.
 /// </summary>
 private static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true,PropertyNameCaseInsensitive=true,Converters={new JsonStringEnumConverter()}};
 /// <summary>
 /// The original plan is copied and left unchanged, work receives every saved file, and now is the
 /// simulated start time of the first run; results only accumulate in checks and failures.
 /// </summary>
 private static void ValidatePortableRunComparison(Phase8Environment env,CompressorsViewModel compressors,PlantTestRunnerService runner,PlantTestPlan originalPlan,string work,List<Phase8ValidationCheck>checks,List<string>failures,DateTime now)
 {
  // The preparation check returns the first non-null message from any compressor, or null when all
  // pass; the initial state is the current registry snapshot as a JSON node.
  var packages=env.Packages;packages.RuntimePreparationCheck=equipment=>compressors.Compressors.Select(c=>c.CheckReferencePreparation(equipment)).FirstOrDefault(s=>s!=null);packages.RuntimeInitialStateProvider=()=>JsonSerializer.SerializeToNode(env.Registry.CreateSnapshot(),JsonOptions)!;
  // The runner takes its preparation and execution signature from the package service, and each
  // recorded test flows back into it through the event, which is where ExecuteTest reads
  // LatestReferenceTest.
  runner.ReferencePreparationProvider=packages.CaptureReferencePreparation;runner.ReferenceExecutionSignatureProvider=packages.ReferenceExecutionSignature;
  runner.ReferenceTestRecorded+=packages.RecordReferenceTest;
  // A single 5 s phase at 0 % load with no enable request keeps the process steady, so two runs
  // should produce the same samples.
  var plan=ProjectSystemDesignService.Copy(originalPlan);plan.Phases=[new(){Id="comparison",Name="Repeated reference test",DurationSeconds=5,LoadStartPercent=0,LoadEndPercent=0,EnableRequest=false}];
  plan.InjectionDrafts=[];plan.AcceptanceCriteria=[new(){Id="runtime",Name="No runtime failures",Kind=PlantTestCriterionKind.NoRuntimeFailures}];
  // At 0.1 s intervals a 5 s phase gives about 50 samples; the previous provider is kept so the
  // finally block can put it back.
  plan.Evidence.SampleIntervalSeconds=0.1;var previousPlan=packages.PlantTestPlanProvider;packages.PlantTestPlanProvider=()=>plan;
  // One cycle at the start gives the preflight current values; 55 cycles of 100 ms then carry the
  // run past the 5 s phase. The result is the reference the package service recorded, or null
  // when the run did not start.
  ProjectReferenceTest? ExecuteTest(CompressorsViewModel compressors,PlantTestRunnerService runner,SystemIntegrationProjectPackageService packages,PlantTestPlan plan,DateTime start)
  {
   env.Runtime.ExecuteCycle(start);
   // A refused start records a failing check with the runner's message and yields null instead of
   // running cycles.
   if(!runner.Start(plan,false,out var message)){Add(checks,failures,"Repeated reference test starts",false,message);return null;}
   // Ticks go from start+100 ms to start+5500 ms, which is 500 ms past the phase end so the runner
   // can finish and record.
   for(int tick=1;tick<=55;tick++)env.Runtime.ExecuteCycle(start.AddMilliseconds(tick*100.0));
   return packages.LatestReferenceTest;
  }
  try{
   var first=ExecuteTest(compressors,runner,packages,plan,now);
   // Passes only when the run completed, the compressed trace is not empty, and the trace sample
   // count equals the test's own count.
   Add(checks,failures,"Completed test captures all measured result samples",
    first?.Completed==true&&first.ResultTrace?.GzipBase64?.Length>0&&first.ResultTrace.Samples==first.SampleCount,
    first?.ResultTrace?.UnavailableReason??first?.Limitation??"No reference captured");
   // Without a trace there is nothing to compare, so the method returns here; the finally block
   // still restores the provider and the handler.
   if(!(first?.ResultTrace?.GzipBase64?.Length>0))return;
   // The first run's integrity hash is kept so the next check can show the comparison reference
   // was not replaced by the second run.
   string firstHash=first.IntegritySha256;var referenceProject=Path.Combine(work,"SenderReference.quavodor");
   Add(checks,failures,"Sender can save the first tested reference",packages.SaveTestedProject(referenceProject).Succeeded,referenceProject);
   // The second run starts 6 s later, after the first run's 5.5 s of simulated time.
   var second=ExecuteTest(compressors,runner,packages,plan,now.AddSeconds(6));
   Add(checks,failures,"A second real Plant Test keeps the first comparison reference",second.RunId!=first.RunId&&packages.ComparisonReference?.IntegritySha256==firstHash,$"reference={first.RunId}; latest={second.RunId}");
   var comparison=ProjectRunComparisonService.Compare(first,second);
   ProjectRunComparisonReport.Save(Path.Combine(work,"ActualRepeatedRun"),comparison);
   // A match alone is not enough: the sample count must equal the first run's and there must be
   // one signal per recorded channel.
   Add(checks,failures,"Two separately executed stable tests match all measured channels and acceptance outcomes",
    comparison.Matched&&comparison.Samples==first.SampleCount&&comparison.Signals.Count==first.ResultTrace.ChannelIds.Length,comparison.Status+": "+comparison.Detail);
   var comparedProject=Path.Combine(work,"ComparedTestedSystem.quavodor");var packageSave=packages.SaveTestedProject(comparedProject);
   var loadedPackage=packages.Load(comparedProject,false);
   // Each nested tested project must lack the other recording, otherwise every save would embed
   // the previous history; the reloaded pair must still match.
   Add(checks,failures,"Tested-project export carries both independent recordings without recursive snapshots",
    packageSave.Succeeded&&loadedPackage.Succeeded&&loadedPackage.Package.ComparisonReference?.RunId==first.RunId&&loadedPackage.Package.ReferenceTest?.RunId==second.RunId&&
    loadedPackage.Package.ReferenceTest.TestedProject?.ComparisonReference is null&&loadedPackage.Package.ComparisonReference.TestedProject?.ReferenceTest is null&&
    ProjectRunComparisonService.Compare(loadedPackage.Package.ComparisonReference,loadedPackage.Package.ReferenceTest).Matched,Describe(packageSave));
   // The copy into a separate Receiver folder stands in for handing the file to another machine;
   // overwrite lets repeated validations reuse the folder.
   var receiverProject=Path.Combine(work,"Receiver","ComparedTestedSystem.quavodor");Directory.CreateDirectory(Path.GetDirectoryName(receiverProject)!);
   File.Copy(comparedProject,receiverProject,true);var reopened=packages.OpenAsCompiledDraft(receiverProject);
   Add(checks,failures,"Opening the transferred project restores baseline and latest-run identities",reopened.Succeeded&&packages.ComparisonReference?.IntegritySha256==first.IntegritySha256&&packages.LatestReferenceTest?.IntegritySha256==second.IntegritySha256,Describe(reopened));
   // The designer view model shares the package service, so its summary and CanCompareRuns reflect
   // the references held there.
   var integration=new VisualIntegrationDesignerViewModel(env.Graph,env.Library,packages,env.Topology,new PlantIntegrationGraphComposer(),env.Registry);
   RenderConfigurationWorkspaceScreenshot(new TelteRex.ViewModels.SystemIntegrationViewModel(env.Registry,new ValidationLicense(),new ValidationNavigation(),env.Water,integration){IsWorkspaceHeaderExpanded=true},Path.Combine(work,"ComparisonReview.png"),8,true,1100,900);
   // The summary must contain the first eight characters of the first run id; the range throws if
   // that id is shorter.
   Add(checks,failures,"Project tools recognize the retained reference and offer comparison",integration.CanCompareRuns&&integration.ComparisonReferenceSummary.Contains(first.RunId[..8]),integration.ComparisonReferenceSummary);
   var selfComparison=ProjectRunComparisonService.Compare(first,first);
   // Comparing a recording with itself must report Unavailable rather than a match.
   Add(checks,failures,"Comparing a recording with itself cannot claim a repeated test",!selfComparison.Matched&&selfComparison.Status=="Unavailable",selfComparison.Detail);
   // The token is cancelled before Compare is called, so the result must be Cancelled and not a
   // match.
   using var cancellation=new CancellationTokenSource();cancellation.Cancel();
   var cancelled=ProjectRunComparisonService.Compare(first,second,cancellation.Token);
   Add(checks,failures,"Comparison can be cancelled without reporting a match",cancelled.Status=="Cancelled"&&!cancelled.Matched,cancelled.Detail);

   // Each entry edits a fresh copy of the second run and compares it with the first. The expected
   // status stays Unavailable unless the case sets Different or Incompatible.
   string[] variations={"power","temperature","alarm","equal-averages","criteria","missing-criterion","changed-preparation","interrupted","changed-during-run","engine","count","truncated","short-duration","hash","missing-trace","time-grid","phase","missing-channel","changed-scope"};
   for(int index=0;index<variations.Length;index++)
   {
    // Column returns -1 for an unknown channel, and indexing Values with it would throw.
    var id=variations[index];var changed=ProjectSystemDesignService.Copy(second);var trace=changed.ResultTrace;int Column(string channel)=>Array.IndexOf(trace.ChannelIds,channel);
    var records=ProjectResultTraceRecorder.Read(trace,CancellationToken.None).ToList();
    string expected="Unavailable";
    switch(id)
    {
     case"power":records[0].Values[Column("compressorElectricalPower")]+=5;expected="Different";break;
     case"temperature":records[1].Values[Column("evaporatorLeaving")]+=1;expected="Different";break;
     case"alarm":records[0].Values[Column("activeAlarms")]+=1;expected="Different";break;
     // The two edits cancel out in the mean over these two samples, yet Different is still
     // expected, so the comparison must look at each sample and not only at averages.
     case"equal-averages":records[0].Values[Column("plantElectricalPower")]+=5;records[1].Values[Column("plantElectricalPower")]-=5;expected="Different";break;
     case"criteria":changed.Outcome=PlantTestOutcome.Fail;changed.Criteria[0].Outcome=PlantTestOutcome.Fail;expected="Different";break;
     case"missing-criterion":changed.Criteria.Clear();break;
     // The snapshot and preparation hash are rebuilt after the limit changes, so the copy
     // describes a consistent but different preparation rather than a broken hash.
     case"changed-preparation":changed.TestedProject.EquipmentEnvironment.RuntimeLimits[0].Value+=1;changed.TestedProject.PreparedSnapshot=ProjectPreparedSnapshotService.Create(changed.TestedProject);changed.PreparationSha256=ProjectReferenceTestService.PreparationHash(changed.TestedProject);expected="Incompatible";break;
     case"interrupted":changed.Completed=false;break;
     case"changed-during-run":changed.PreparationUnchanged=false;break;
     case"engine":changed.ResultTrace.EngineBuildSha256="another-engine";expected="Incompatible";break;
     case"count":changed.ResultTrace.Samples++;break;
     case"truncated":records.RemoveAt(records.Count-1);break;
     case"short-duration":changed.DurationSeconds=1;break;
     case"hash":changed.ResultTrace.ContentSha256="invalid";break;
     case"missing-trace":changed.ResultTrace=null;break;
     case"time-grid":records[0]=records[0] with{Seconds=records[0].Seconds+.01};expected="Incompatible";break;
     case"phase":records[0]=records[0] with{Phase="different"};expected="Incompatible";break;
     case"missing-channel":records[0]=records[0] with{Values=records[0].Values[..^1]};break;
     case"changed-scope":changed.ResultTrace.ChannelIds=changed.ResultTrace.ChannelIds[..^1];break;
    }
    // Only the cases that edited decoded records need the trace re-encoded; the other cases change
    // test or trace fields directly.
    if(id is"power" or"alarm" or"phase" or"temperature" or"equal-averages" or"truncated" or"time-grid" or"missing-channel")RewriteResultTrace(changed.ResultTrace,records);
    // The integrity hash is recomputed after every edit, so detection must come from the edited
    // content and not from a stale integrity hash.
    changed.IntegritySha256=ProjectReferenceTestService.IntegrityHash(changed);
    var result=ProjectRunComparisonService.Compare(first,changed);
    Add(checks,failures,$"Repeated-test comparison detects {id}",!result.Matched&&result.Status==expected,result.Status+": "+result.Detail);
    if(id=="power")ProjectRunComparisonReport.Save(Path.Combine(work,"ChangedPower"),result);
   }
   var failedA=ProjectSystemDesignService.Copy(first);var failedB=ProjectSystemDesignService.Copy(second);
   // Both copies fail the same way and get fresh hashes; matching failed runs must still match and
   // report Fail on both sides.
   foreach(var failed in new[]{failedA,failedB}){failed.Outcome=PlantTestOutcome.Fail;failed.Criteria[0].Outcome=PlantTestOutcome.Fail;failed.IntegritySha256=ProjectReferenceTestService.IntegrityHash(failed);}
   var failedComparison=ProjectRunComparisonService.Compare(failedA,failedB);
   Add(checks,failures,"Matching failed outcomes remain failed",failedComparison.Matched&&failedComparison.LatestOutcome==PlantTestOutcome.Fail&&failedComparison.BaselineOutcome==PlantTestOutcome.Fail,failedComparison.Status);
   var disabledA=ProjectSystemDesignService.Copy(first);var disabledB=ProjectSystemDesignService.Copy(second);
   foreach(var disabled in new[]{disabledA,disabledB})
   {
    // The plan is restored, given a disabled criterion, and captured back; the snapshot, then the
    // preparation hash, then the integrity hash are rebuilt in that order because each depends on
    // the one before.
    var draft=ProjectSystemDesignService.RestoreTest(disabled.TestedProject);
    draft.AcceptanceCriteria.Add(new(){Id="disabled-criterion",Enabled=false});
    ProjectSystemDesignService.CaptureTest(disabled.TestedProject,draft,false);
    disabled.TestedProject.PreparedSnapshot=ProjectPreparedSnapshotService.Create(disabled.TestedProject);disabled.PreparationSha256=ProjectReferenceTestService.PreparationHash(disabled.TestedProject);disabled.IntegritySha256=ProjectReferenceTestService.IntegrityHash(disabled);
   }
   var disabledComparison=ProjectRunComparisonService.Compare(disabledA,disabledB);
   Add(checks,failures,"Disabled acceptance criteria do not block complete matching tests",disabledComparison.Matched,disabledComparison.Detail);
   // The runtime point hash and prepared revision are taken before comparing, so any change made
   // by Compare would show afterwards.
   string runtimeBefore=ProjectSystemDesignService.Hash(env.Registry.CreateSnapshot().Points);long revisionBefore=PreparedSystemRevision.Current;
   ProjectRunComparisonService.Compare(first,second);
   Add(checks,failures,"Result comparison leaves runtime points and preparation unchanged",runtimeBefore==ProjectSystemDesignService.Hash(env.Registry.CreateSnapshot().Points)&&revisionBefore==PreparedSystemRevision.Current,"Read-only comparison.");
   // Raising one stored metric mean without rehashing must make validation fail, because both
   // references carry integrity hashes.
   var tamperedPackage=Clone(loadedPackage.Package);tamperedPackage.ComparisonReference.Metrics["monitoredPowerKw"].Mean+=1;
   Add(checks,failures,"Changed retained reference fails package validation",!packages.Validate(tamperedPackage).Succeeded,"Both references are integrity checked.");
   // A comparison reference nested inside the latest test's tested project must be rejected as
   // recursive history.
   tamperedPackage=Clone(loadedPackage.Package);tamperedPackage.ReferenceTest.TestedProject.ComparisonReference=ProjectSystemDesignService.Copy(first);
   Add(checks,failures,"Recursive comparison references are rejected",!packages.Validate(tamperedPackage).Succeeded,"Tested preparation never nests run history.");
   // After replacement the reference and the latest run are the same run, so the designer must
   // stop offering a comparison.
   packages.UseLatestComparisonReference();
   Add(checks,failures,"Explicit reference replacement selects the latest run and refreshes UI",packages.ComparisonReference?.RunId==second.RunId&&!integration.CanCompareRuns,integration.ComparisonReferenceSummary);
   string newReference=Path.Combine(work,"NewReference.quavodor");packages.SaveTestedProject(newReference);
   var replacement=packages.Load(newReference,false);
   // The saved package must hold only the second run as the latest test, with no baseline.
   Add(checks,failures,"Saving an explicitly replaced reference removes the old baseline",replacement.Package?.ComparisonReference is null&&replacement.Package?.ReferenceTest?.RunId==second.RunId,"No silent baseline replacement on ordinary test completion.");
   // The last runtime sample serves as the template for the synthetic long trace.
   ValidateLongResultTrace(first,runner.Snapshot.RecentSamples.Last(),checks,failures);
   // A new system id and run id, followed by a rebuilt snapshot and hashes, make this look like a
   // consistent test of another system.
   var otherSystem=ProjectSystemDesignService.Copy(second);otherSystem.TestedProject.System.Id="another-prepared-system";otherSystem.RunId="other-system-first-run";otherSystem.TestedProject.PreparedSnapshot=ProjectPreparedSnapshotService.Create(otherSystem.TestedProject);otherSystem.PreparationSha256=ProjectReferenceTestService.PreparationHash(otherSystem.TestedProject);otherSystem.IntegritySha256=ProjectReferenceTestService.IntegrityHash(otherSystem);
   packages.RecordReferenceTest(otherSystem);
   Add(checks,failures,"A different tested system starts its own comparison reference",packages.ComparisonReference?.TestedProject?.System.Id==otherSystem.TestedProject.System.Id,"A pending project cannot supply another system's baseline.");
   // The pending draft's reference hash is kept so the next check can show that replacement leaves
   // it untouched.
   string? pendingReferenceHash=packages.PendingPackage?.ComparisonReference?.IntegritySha256;
   otherSystem.RunId="other-system-second-run";otherSystem.IntegritySha256=ProjectReferenceTestService.IntegrityHash(otherSystem);packages.RecordReferenceTest(otherSystem);
   Add(checks,failures,"Reference replacement cannot alter another system's pending draft",packages.UseLatestComparisonReference().Succeeded&&packages.PendingPackage?.ComparisonReference?.IntegritySha256==pendingReferenceHash,"Only the matching system's draft receives the replacement reference.");
   // Clearing must drop both references so nothing carries over into the next opened project.
   packages.ClearPending();
   Add(checks,failures,"Clearing the project removes both test identities",packages.ComparisonReference is null&&packages.LatestReferenceTest is null,"No retained reference leaks into another project.");
   // The sender's copy is reopened, and both original run ids must return.
   Add(checks,failures,"Reopening after another system restores both original recordings",packages.OpenAsCompiledDraft(comparedProject).Succeeded&&packages.ComparisonReference?.RunId==first.RunId&&packages.LatestReferenceTest?.RunId==second.RunId,comparedProject);
  }finally
  {
   // Runs on every exit path so later validations get the previous plan and no longer feed
   // recorded tests into this package service.
   packages.PlantTestPlanProvider=previousPlan;runner.ReferenceTestRecorded-=packages.RecordReferenceTest;
  }
 }
 /// <summary>
 /// Writes each record as one JSON line ending in a newline into a gzip stream. ExpandedBytes
 /// counts uncompressed bytes including newlines, so a 120-byte record adds 121. The gzip stream
 /// leaves the buffer open and is closed before ToArray, so the compressed output is complete. The
 /// content hash is then computed over the new Base64 text.
 /// </summary>
 private static void RewriteResultTrace(ProjectResultTrace trace,List<ProjectResultSample> records)
 {
  using var buffer=new MemoryStream();trace.ExpandedBytes=0;
  using(var gzip=new System.IO.Compression.GZipStream(buffer,System.IO.Compression.CompressionLevel.Fastest,true))
  {
   foreach(var record in records){var line=JsonSerializer.SerializeToUtf8Bytes(record);gzip.Write(line);gzip.WriteByte((byte)'\n');trace.ExpandedBytes+=line.Length+1;}
  }
  trace.GzipBase64=Convert.ToBase64String(buffer.ToArray());trace.ContentSha256=ProjectPortableEnvironment.Digest(trace.GzipBase64);
 }
 /// <summary>
 /// Runs 28800 one-second samples, which is eight hours, with monitored power following 50 +
 /// 10·sin(0.01·t) kW, then compares the result with a copy that differs only in run id.
 /// </summary>
 private static void ValidateLongResultTrace(ProjectReferenceTest template,PlantTestSample sample,List<Phase8ValidationCheck>checks,List<string>failures)
 {
  var plan=ProjectSystemDesignService.RestoreTest(template.TestedProject);
  plan.Phases[0].DurationSeconds=28800;plan.Evidence.SampleIntervalSeconds=1;
  using var recorder=new ProjectResultTraceRecorder(plan);
  for(int second=1;second<=28800;second++)
   recorder.Observe(sample with{ElapsedSeconds=second,MonitoredPowerKw=50+10*Math.Sin(second*.01)},50,4.186);
  var trace=recorder.Complete();
  var longTest=ProjectSystemDesignService.Copy(template);longTest.ResultTrace=trace;longTest.DurationSeconds=28800;longTest.SampleCount=28800;
  // The restored plan with the longer phase is captured into the tested project, and the snapshot
  // and both hashes are rebuilt so the long test is consistent.
  ProjectSystemDesignService.CaptureTest(longTest.TestedProject,plan,false);longTest.TestedProject.PreparedSnapshot=ProjectPreparedSnapshotService.Create(longTest.TestedProject);
  longTest.PreparationSha256=ProjectReferenceTestService.PreparationHash(longTest.TestedProject);longTest.IntegritySha256=ProjectReferenceTestService.IntegrityHash(longTest);
  var sameLongPreparation=ProjectSystemDesignService.Copy(longTest);sameLongPreparation.RunId="independent-long-fixture";sameLongPreparation.IntegritySha256=ProjectReferenceTestService.IntegrityHash(sameLongPreparation);
  var comparison=ProjectRunComparisonService.Compare(longTest,sameLongPreparation);
  // 4194304 characters is 4 × 1024 × 1024, a bound on the Base64 text of the eight-hour trace.
  Add(checks,failures,"Eight-hour compact trace retains all 28800 samples beyond UI history",comparison.Matched&&comparison.Samples==28800&&trace.GzipBase64.Length<4194304,$"samples={comparison.Samples}; expanded bytes={trace.ExpandedBytes}; base64 chars={trace.GzipBase64.Length}");
  using var unavailable=new ProjectResultTraceRecorder(plan);
  // A NaN second argument must leave the trace empty and give a reason.
  unavailable.Observe(sample,double.NaN,4.186);
  Add(checks,failures,"Unavailable compressor measurements cannot create a valid trace",unavailable.Complete().UnavailableReason.Length>0&&unavailable.Complete().GzipBase64.Length==0,unavailable.Complete().UnavailableReason);
  // With an air-cooled condenser and no level mapping, the three condenser water channels and the
  // level channel are dropped, which is four fewer than the full channel list.
  plan.CondenserType=PlantTestCondenserType.AirCooled;plan.PointMappings.RefrigerantLevelPercent="";
  using var compactAir=new ProjectResultTraceRecorder(plan);
  compactAir.Observe(sample with{RefrigerantLevelPercent=double.NaN,CondenserEnteringCelsius=double.NaN,CondenserLeavingCelsius=double.NaN,CondenserFlowPercent=double.NaN},50,4.186);
  var compactTrace=compactAir.Complete();
  Add(checks,failures,"Air-cooled trace excludes unconfigured water-condenser and optional level measurements",
   compactTrace.GzipBase64.Length>0&&compactTrace.ChannelIds.Length==ProjectResultTraceRecorder.Channels.Length-4,string.Join(", ",compactTrace.ChannelIds));
  // Once the level is mapped, a NaN reading must make the trace unavailable, with a reason that
  // names refrigerantLevel, rather than dropping the channel.
  plan.PointMappings.RefrigerantLevelPercent="mapped-level";
  using var missingLevel=new ProjectResultTraceRecorder(plan);
  missingLevel.Observe(sample with{RefrigerantLevelPercent=double.NaN},50,4.186);
  Add(checks,failures,"Configured refrigerant level cannot silently disappear from comparison",missingLevel.Complete().GzipBase64.Length==0&&missingLevel.Complete().UnavailableReason.Contains("refrigerantLevel"),missingLevel.Complete().UnavailableReason);
 }}
