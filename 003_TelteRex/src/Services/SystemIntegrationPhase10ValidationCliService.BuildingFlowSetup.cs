/*
 * Runs an end-to-end check of building flow setup on a campus fixture and reports each result
 * through add as a name, pass flag and detail text. It checks the fixture's preflight diagnostics,
 * loads the fixture into the workspace view model and runs the flow estimate. It then drives the
 * real WPF inputs in an off-screen window and exercises schedule warnings, a save/load round trip
 * and invalid sizing. The view model and package carry state from step to step, so the order
 * matters: for example, the manual 80 lb/s flow entered in the UI step is what the save/load check
 * expects.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.ViewModels;
using TelteRex.Views.Controls;
using PidLab.Core;
namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase10ValidationCliService
{
    private void ValidateBuildingFlowSetup(PlantTestWorkspaceViewModel vm, string prefix, Action<string,bool,string> add)
    {
        // Absolute tolerance of 1e-8, so displayed values must match the expected literals almost
        // exactly, not just after rounding.
        bool Near(double a,double c)=>Math.Abs(a-c)<.00000001;
        // Passes only with exactly one Error-severity diagnostic, with OtherChillerFlowRequired
        // and OtherChillersScheduledOff both present; the detail text lists every code so a
        // failure shows what actually appeared.
        var plan=CreateCampusFlowFixture(); var preflight=_plans.Validate(plan,null,null,null,true,null,null); add("Campus flow: reproduce screenshot with one actionable flow error and separate idle schedule warning",preflight.Diagnostics.Count(d=>d.Severity==PlantTestDiagnosticSeverity.Error)==1 && preflight.Diagnostics.Any(d=>d.Code=="OtherChillerFlowRequired") && preflight.Diagnostics.Any(d=>d.Code=="OtherChillersScheduledOff"),string.Join(", ",preflight.Diagnostics.Select(d=>d.Code)));
        // The fingerprint taken here is the baseline that later checks compare against to confirm
        // the machine design never changes.
        var package=new SystemIntegrationProjectPackage{SystemDesign=new ProjectSystemDesign()};ProjectSystemDesignService.CaptureTest(package,plan,true);var fingerprint=package.SystemDesign.Fingerprint;
        // Imperial is selected after loading so the displayed values use TR and lb/s, which the
        // later literal comparisons assume.
        vm.LoadProjectPlan(package,string.Empty,true);vm.SelectedUnitSystem=SystemPointDisplayUnitSystem.Imperial;
        add("Campus flow: loading an existing zero-flow scenario preserves values and shows local guidance",vm.BuildingOtherFlowDisplay==0 && !string.IsNullOrWhiteSpace(vm.BuildingFlowSetupReview) && vm.CanEstimateBuildingFlows && !vm.CanEditBuildingMachineFlow && vm.BuildingEnvironment.MachineFlowPercent==50,"No silent load-time repair; estimate action available; unused machine-flow input disabled.");
        // The estimated plan is captured and validated again through the same service to confirm
        // that the earlier preflight error is gone.
        vm.EstimateBuildingFlowsCommand.Execute(null);var estimated=vm.CaptureProjectPlan();var estimatedPreflight=_plans.Validate(estimated,null,null,null,true,null,null);
        // The expected campus flow is twice the other-chiller flow, matching 800 TR against 400
        // TR, and every phase must keep zero other-chiller output.
        add("Campus flow: estimate action resolves preflight for 800 TR campus and 400 TR other chillers",estimatedPreflight.Succeeded && Near(vm.BuildingFlowDisplay,95.833*2) && Near(vm.BuildingOtherFlowDisplay,95.833) && Near(vm.BuildingVolumeDisplay,20670) && Near(vm.BuildingInitialReturnDisplay,88) && vm.Phases.All(p=>p.OtherChillersStartPercent==0 && p.OtherChillersEndPercent==0) && package.SystemDesign.Fingerprint==fingerprint,$"campus={vm.BuildingFlowDisplay:0.###}; others={vm.BuildingOtherFlowDisplay:0.###} lb/s; errors={estimatedPreflight.Diagnostics.Count(d=>d.Severity==PlantTestDiagnosticSeverity.Error)}; water volume, timeline and machine design retained.");
        // Reloading the unchanged package restores the zero-flow state, so the UI step starts with
        // an unset other flow.
        vm.LoadProjectPlan(package,string.Empty,true);
        var ui=new PlantTestWorkspace{DataContext=vm,Width=1280,Height=900};
        // Placed far off-screen, not activated and kept out of the taskbar so the window can be
        // shown for real binding without appearing to the user.
        var window=new Window{Content=ui,Width=1280,Height=900,ShowActivated=false,ShowInTaskbar=false,Left=-32000,Top=-32000};
        // Explicit shutdown keeps closing this window from ending the application; the previous
        // mode is restored in finally.
        var previousShutdown=Application.Current.ShutdownMode;Application.Current.ShutdownMode=ShutdownMode.OnExplicitShutdown;window.Show();
        try
        {
            // An empty call at ApplicationIdle priority waits until pending layout and binding
            // work has run, so the named controls have live bindings.
            window.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);
            var capacity=(TextBox)ui.FindName("BuildingOtherCapacityInput");var flow=(TextBox)ui.FindName("BuildingOtherFlowInput");
            // SetCurrentValue keeps the binding in place, UpdateSource pushes the text into the
            // view model immediately, and UpdateTarget refreshes the flow box from the resulting
            // value.
            capacity.SetCurrentValue(TextBox.TextProperty,"400");capacity.GetBindingExpression(TextBox.TextProperty).UpdateSource();flow.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            add("Campus flow: editing capacity through the real WPF binding fills an unset flow",!Validation.GetHasError(capacity) && Near(vm.BuildingOtherFlowDisplay,95.833) && flow.Text.Contains("95.833"),$"capacity text={capacity.Text}; other flow text={flow.Text} lb/s.");
            // The manual 80 is entered before the capacity change to prove that a positive flow is
            // not overwritten.
            flow.SetCurrentValue(TextBox.TextProperty,"80");flow.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            capacity.SetCurrentValue(TextBox.TextProperty,"600");capacity.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            add("Campus flow: capacity changes preserve a positive manually entered flow",Near(vm.BuildingOtherCapacityDisplay,600) && Near(vm.BuildingOtherFlowDisplay,80),"600 TR capacity retains the user's 80 lb/s branch flow.");
        }
        finally{window.Close();Application.Current.ShutdownMode=previousShutdown;}
        vm.UseVariableEvaporatorFlow=true;var enabled=vm.CanEditBuildingMachineFlow;vm.UseVariableEvaporatorFlow=false;
        add("Campus flow: machine water-flow control toggles without changing its saved percentage",enabled && !vm.CanEditBuildingMachineFlow && vm.BuildingEnvironment.MachineFlowPercent==50,"50% water-flow command is editable only when test-driven variable evaporator flow is selected.");
        // Counts BuildingFlowSetupReview notifications raised by the phase edits below; the
        // handler stays attached for the rest of the method.
        int notifications=0;vm.PropertyChanged+=(_,e)=>{if(e.PropertyName==nameof(vm.BuildingFlowSetupReview))notifications++;};
        // With Step interpolation and an end value of 0, the warning is expected because Step uses
        // the end value.
        var phase=vm.Phases[0];phase.Interpolation=PlantTestInterpolation.Step;phase.OtherChillersStartPercent=100;phase.OtherChillersEndPercent=0;
        var warnsStep=_plans.Validate(vm.CaptureProjectPlan(),null,null,null,true,null,null).Diagnostics.Any(d=>d.Code=="OtherChillersScheduledOff");
        // Ramp with a start of 100 must not warn.
        phase.Interpolation=PlantTestInterpolation.Ramp;var noStepWarning=!_plans.Validate(vm.CaptureProjectPlan(),null,null,null,true,null,null).Diagnostics.Any(d=>d.Code=="OtherChillersScheduledOff");
        // An end value of 100 clears the guidance, so the review text is expected to be empty.
        phase.OtherChillersEndPercent=100;
        add("Campus flow: schedule guidance follows actual Step/Ramp semantics and cell edits",warnsStep && noStepWarning && notifications>0 && string.IsNullOrEmpty(vm.BuildingFlowSetupReview),"Step uses end value; Ramp can start above zero; inline warning refreshes as timeline cells change.");
        var customPath=prefix+"_campus_flow_custom.modbustest";var custom=vm.CaptureProjectPlan();_plans.Save(customPath,custom);
        ProjectSystemDesignService.CaptureTest(package,_plans.Load(customPath),false);vm.LoadProjectPlan(package,string.Empty,true);
        // Switching to Metric and back checks that the display round trip leaves the stored values
        // unchanged.
        vm.SelectedUnitSystem=SystemPointDisplayUnitSystem.Metric;vm.SelectedUnitSystem=SystemPointDisplayUnitSystem.Imperial;
        add("Campus flow: custom flow and other-chiller schedule survive save/load and unit changes",Near(vm.BuildingOtherFlowDisplay,80) && Near(vm.BuildingOtherCapacityDisplay,600) && vm.Phases[0].OtherChillersEndPercent==100 && package.SystemDesign.Fingerprint==fingerprint,"Custom 80 lb/s preserved in canonical SI with the 100% phase output and unchanged machine design.");
        vm.BuildingOtherCapacityDisplay=0;vm.EstimateBuildingFlowsCommand.Execute(null);var zero=_plans.Validate(vm.CaptureProjectPlan(),null,null,null,true,null,null);
        add("Campus flow: zero capacity estimates zero flow and warns about an ineffective schedule",vm.BuildingOtherFlowDisplay==0 && !zero.Diagnostics.Any(d=>d.Code=="OtherChillerFlowRequired") && zero.Diagnostics.Any(d=>d.Code=="OtherChillerCapacityRequired"),"No cooling is invented when installed other-chiller capacity is zero.");
        // Negative capacity disables the estimate command, so the campus flow recorded beforehand
        // must remain; direct TryEstimateFlow calls also cover a NaN capacity and a zero full-load
        // rating.
        vm.BuildingOtherCapacityDisplay=-1;var originalFlow=vm.BuildingFlowDisplay;vm.EstimateBuildingFlowsCommand.Execute(null);
        add("Campus flow: invalid sizing disables the estimate action and retains existing flows",!vm.EstimateBuildingFlowsCommand.CanExecute(null) && vm.BuildingFlowDisplay==originalFlow && !PlantTestBuildingDesignService.TryEstimateFlow(double.NaN,plan.Design,out _) && !PlantTestBuildingDesignService.TryEstimateFlow(100,new PlantTestDesignDefinition{FullLoadCapacityKw=0},out _),"Negative/NaN capacities and missing machine ratings cannot produce a flow estimate.");
    }
}
