/*
 * Checks that plant test validation and the Monitor profile work together, reporting each check
 * through the add callback as a title, a pass flag and a detail text. The checks run in sequence
 * against the shared _plans, _runner, _monitor, _graph, _topology and _runtime services. Each step
 * relies on state left by the one before: a validated plan, runtime samples, user presentation
 * edits, a rejected validation, a JSON round trip and a draft that differs from the activated
 * graph. Two example packages are then checked on fresh service instances, and the Monitor page is
 * rendered off screen to a PNG.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Models;
using TelteRex.Views;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    /// <summary>
    /// Writes its JSON and PNG output to paths that start with prefix. The steps must keep their
    /// order, because several checks compare against values captured earlier. The graph is also
    /// restored and revalidated partway through so that later steps see the activated graph again.
    /// </summary>
    private void ValidateMonitorProfiles(string prefix, Action<string,bool,string> add)
    {
        var plan=_plans.LoadDefaultOrCreate();plan.Name="Validated water-cooled Monitor";plan.CondenserType=PlantTestCondenserType.WaterCooled;
        PlantTestSystemDesign.Apply(plan,_topology.Active,true);
        // Capacity is mass flow times heat capacity times the drop from entering to leaving
        // temperature; for example 10 kg/s × 4.18 kJ/kgK × (12 − 7) K gives 209 kW.
        plan.Design.FullLoadCapacityKw=plan.Design.EvaporatorFlowKgPerSecond*plan.Fluid.HeatCapacityKjPerKgK*(plan.Design.EvaporatorEnteringCelsius-plan.Design.EvaporatorLeavingCelsius);
        // Uses the first Monitor point whose system point id lies under system/circuits/; First
        // throws if there is none. This id serves as the criterion signal and later as the marker
        // for the activated-versus-draft check.
        var keyedId=_monitor.Current.Groups.SelectMany(item=>item.Points).First(item=>item.SystemPointId.StartsWith("system/circuits/",StringComparison.Ordinal)).SystemPointId;
        // The first check expects this band of 27 to 45 to appear as TestMinimum and TestMaximum
        // on the Monitor point with the same system point id, which shows that validation copied
        // it across.
        plan.AcceptanceCriteria.Add(new PlantTestCriterionDefinition{Id="monitor-keyed-band",Name="Canonical circuit signal band",Kind=PlantTestCriterionKind.KeyedSystemSignalWithinBand,SignalId=keyedId,Minimum=27,Maximum=45,SettlingSeconds=60,PhaseIds=["design-load"]});
        var valid=_runner.Validate(plan);var profile=_monitor.Current;var definitions=profile.Groups.SelectMany(item=>item.Points).ToArray();
        // Single throws if test-lwt is missing or duplicated, while a missing keyed point leaves
        // independent null and only fails the check.
        var lwt=definitions.Single(item=>item.Id=="test-lwt");var independent=definitions.FirstOrDefault(item=>item.SystemPointId==keyedId);
        File.WriteAllText(prefix+"_monitor-profile.json",JsonSerializer.Serialize(profile,JsonOptions));
        add("Successful Plant Test validation prepares Monitor targets, bands and phases",valid.Succeeded&&valid.Diagnostics.Any(item=>item.Code=="MonitorPrepared")&&profile.ValidatedTestName==plan.Name&&lwt.TestMinimum!=null&&lwt.TestMaximum!=null&&independent!=null&&independent.TestMinimum==27&&independent.TestMaximum==45&&profile.TestSchedule.Contains("Design-load",StringComparison.OrdinalIgnoreCase),
            $"valid={valid.Succeeded}; test={profile.ValidatedTestName}; groups={profile.Groups.Count}; points={definitions.Length}; schedule={profile.TestSchedule}.");

        // Presentation edits must survive a repeated validation and a run
        // continuously, while remaining excluded from design/test hashes.
        var topologyBefore=JsonSerializer.Serialize(_topology.Active);var testHashBefore=PlantTestPlanService.ComputeHash(plan);
        // originalLwt is kept so that a later check can confirm the chart range edit to 0..25
        // changed only Minimum and Maximum and not the test band.
        var originalLwt=lwt.TestMinimum;_monitor.UpdateRange(lwt.Id,0,25,out _);_monitor.SetWindowSeconds(1800);
        // Disables the first point whose id begins with canonical- or canonical:, so that a later
        // check can confirm repeat validation keeps it hidden.
        var hidden=definitions.First(item=>item.Id.StartsWith("canonical-",StringComparison.Ordinal)||item.Id.StartsWith("canonical:",StringComparison.Ordinal));_monitor.SetPointEnabled(hidden.Id,false);
        // Runs 25 cycles at one-second steps to fill the lanes; the sample count must not change
        // after the revalidation below.
        var start=DateTime.UtcNow;for(int step=0;step<25;step++) _runtime.ExecuteCycle(start.AddSeconds(step));
        var liveSamples=_monitor.Snapshot().Lanes.Single(item=>item.PointId==lwt.Id).Samples.Count;
        _runner.Validate(plan);var persisted=_monitor.Current;var persistedLwt=persisted.Groups.SelectMany(item=>item.Points).Single(item=>item.Id==lwt.Id);
        add("Repeat validation preserves Monitor history, visibility, custom range and window",
            liveSamples>0&&_monitor.Snapshot().Lanes.Single(item=>item.PointId==lwt.Id).Samples.Count==liveSamples&&persisted.WindowSeconds==1800
            &&persistedLwt.Minimum==0&&persistedLwt.Maximum==25
            &&!persisted.Groups.SelectMany(item=>item.Points).Single(item=>item.Id==hidden.Id).Enabled,
            $"samples={liveSamples}; window={persisted.WindowSeconds}; custom range={persistedLwt.Minimum}..{persistedLwt.Maximum}.");
        add("Chart range edits leave acceptance bands, test plan and activated design unchanged",
            persistedLwt.TestMinimum==originalLwt&&JsonSerializer.Serialize(_topology.Active)==topologyBefore&&PlantTestPlanService.ComputeHash(plan)==testHashBefore,
            "Presentation preferences do not modify design or acceptance definitions.");
        // An air-cooled clone of the water-cooled plan must fail validation, and the serialized
        // Monitor must stay byte-for-byte identical.
        var monitorBefore=JsonSerializer.Serialize(_monitor.Current);var changedPlan=_plans.Clone(plan);changedPlan.CondenserType=PlantTestCondenserType.AirCooled;
        var rejectedValidation=_runner.Validate(changedPlan);
        add("Failed Plant Test validation retains the last validated Monitor profile",!rejectedValidation.Succeeded&&monitorBefore==JsonSerializer.Serialize(_monitor.Current),"Condenser-type mismatch does not configure Monitor.");
        // Round-trips through JSON with default options before loading, so any error diagnostic or
        // lost window or band value fails the check.
        var reloaded=JsonSerializer.Deserialize<ProjectControlQualityMonitorDefinition>(JsonSerializer.Serialize(persisted))!;var diagnostics=_monitor.Load(reloaded);var loaded=_monitor.Current;
        add("Monitor references and user preferences survive serialization and load",diagnostics.All(item=>item.Severity!=PlantTopologyDiagnosticSeverity.Error)&&loaded.ValidatedTestHash==persisted.ValidatedTestHash&&loaded.UserWindow&&loaded.WindowSeconds==1800&&loaded.Groups.SelectMany(item=>item.Points).Single(item=>item.Id==lwt.Id).TestMinimum==originalLwt,
            $"test={loaded.ValidatedTestName}; window={loaded.WindowSeconds}; diagnostics={diagnostics.Count}.");

        // Invariant: recommended Monitor points must follow the plant-owned,
        // activated/compiled graph, never an always-available design draft.
        _runner.Validate(plan);
        // Keeps the activated snapshot so it can be restored, then removes the keyed node from the
        // draft only.
        var activeGraph=_graph.GetActiveDocumentSnapshot();var unactivated=_graph.GetDraftSnapshot();
        unactivated.Nodes.RemoveAll(item=>item.SystemPointId==keyedId);
        _graph.LoadPackagedDraft("complete-chiller-plant",unactivated,"Unactivated monitor regression draft");
        // Still seeing the keyed point after reset shows that recommendations came from the
        // activated graph, because the loaded draft no longer contains that point.
        var recommended=_monitor.ResetToRecommended();
        add("Use recommended reads the activated graph rather than the edited draft",recommended.All(item=>item.Severity!=PlantTopologyDiagnosticSeverity.Error)&&_monitor.Current.Groups.SelectMany(item=>item.Points).Any(item=>item.SystemPointId==keyedId),"The draft lacks a canonical circuit node; the activated monitor still includes it.");
        _graph.LoadPackagedDraft("complete-chiller-plant",activeGraph,"Restore validated monitor graph");
        // Throws rather than continue, since every later step assumes the original graph is
        // compiled and active.
        if(!_graph.CompileDraft().Succeeded||!_graph.ActivateCompiled(out _))throw new InvalidOperationException("Could not restore Monitor validation graph.");
        // Revalidation reconfigures the Monitor from the plan after the recommended reset replaced
        // it.
        _topology.MarkCurrentActive();_runner.Validate(plan);

        var projectsDir=Path.Combine(ConfigPaths.Dir,"SystemIntegration","Examples");
        foreach(var(file,water) in new[]{("WaterCooled_3xVTX1600_R134a_FlashTank1A.quavodor",true),("AirCooled_4xTTS350_R515B_2Circuits_4HeatExchangers.quavodor",false)})
        {
            var package=JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(File.ReadAllText(Path.Combine(projectsDir,file)),JsonOptions)!;
            // Each fixture gets its own topology service, so the shared _topology is untouched; a
            // fixture that fails to load throws.
            var topology=new PlantIntegrationTopologyService();var load=topology.Load(package.PlantTopology);if(!load.Succeeded)throw new InvalidOperationException("Invalid monitor fixture "+file);
            var graph=new PlantIntegrationGraphComposer().Compose(topology.Current);var monitor=PlantControlQualityMonitorService.CreateRecommended(topology.Current,graph);
            var points=monitor.Groups.SelectMany(item=>item.Points).ToArray();
            var ok=PlantControlQualityMonitorService.Validate(monitor,graph).All(item=>item.Severity!=PlantTopologyDiagnosticSeverity.Error);
            // The bool from the tuple chooses the assertion set: condenser water and condenser
            // level points for water-cooled, fan-bank and heat-exchanger groups for air-cooled.
            add(water?"Water-cooled recommendations include separate condenser water and vessel signals":"Air-cooled recommendations retain fan and heat-exchanger signals",
                ok&&(water?points.Any(item=>item.SystemPointId.Contains("water-systems/condenser"))&&points.Any(item=>item.SystemPointId.Contains("/condenser/levels/")):monitor.Groups.Any(item=>item.Id.StartsWith("fan-bank-"))&&monitor.Groups.Any(item=>item.Id.Contains("heat-exchanger"))),
                $"fixture={file}; groups={monitor.Groups.Count}; lanes={points.Length}; monitor valid={ok}.");
        }

        // Language and theme are set before the page is resolved so that the rendered page uses
        // them.
        _localization.ApplyLanguage("EN");_services.GetRequiredService<IThemeService>().ApplyTheme(true);
        var page=_services.GetRequiredService<SystemMonitorPage>();var vm=(TelteRex.ViewModels.SystemMonitorViewModel)page.DataContext;
        vm.IsPlantMonitorExpanded=true;vm.PlantMonitorWindowSeconds=300;
        // The cycle timestamps start 60 s after start, so they follow the earlier 0..24 s run
        // instead of overlapping it.
        _monitor.ConfigureForValidatedTest(plan);for(int step=0;step<90;step++)_runtime.ExecuteCycle(start.AddSeconds(60+step));
        _monitor.SetWindowSeconds(300);
        var laneVm=vm.PlantTimingLanes.Single(item=>item.PointId=="test-lwt");
        add("Monitor UI binds an independent plant window and separate test-band overlay",
            _monitor.Current.WindowSeconds==300&&laneVm.TestBandHeight>0&&laneVm.HasTestTarget&&vm.VisiblePlantTimingLanes.Any(item=>item.PointId==laneVm.PointId),
            $"plant window={_monitor.Current.WindowSeconds}; band height={laneVm.TestBandHeight}; target={laneVm.HasTestTarget}.");
        // Keeps the application running when the temporary host window closes.
        Application.Current.ShutdownMode=ShutdownMode.OnExplicitShutdown;
        // The window sits far off screen, is not activated and stays out of the taskbar, yet it
        // still gives the page a live visual tree to render.
        var host=new Window{Content=page,Width=1600,Height=1100,ShowInTaskbar=false,ShowActivated=false,WindowStyle=WindowStyle.None,Left=-32000,Top=-32000};
        // An empty call at ApplicationIdle priority waits until pending dispatcher work, such as
        // layout and bindings, has finished.
        host.Show();host.Dispatcher.Invoke(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Layout size matches the bitmap size below.
        page.Measure(new(1600,1100));page.Arrange(new(0,0,1600,1100));page.UpdateLayout();
        // Keep the ordinary workspace entirely off screen for this plant
        // evidence capture.
        vm.WorkspaceDrawerOpen=false;page.UpdateLayout();
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap covers exactly the
        // arranged page.
        var bitmap=new RenderTargetBitmap(1600,1100,96,96,PixelFormats.Pbgra32);bitmap.Render(page);
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));var path=prefix+"_monitor_validated.png";
        using(var stream=File.Create(path))encoder.Save(stream);host.Close();
        // A PNG larger than 10,000 bytes is taken as evidence that the page rendered real content.
        add("Validated Monitor page renders",new FileInfo(path).Length>10000,path);
    }
}
