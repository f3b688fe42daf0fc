/*
 * Rebuilds the workspace's equipment, channel, endpoint and direct I/O route lists from the
 * session draft, restores the user's selections by id after each rebuild, and narrows the lists to
 * the selected module unless ShowAllChannelAssignments is set. It also follows the validate,
 * activate and run lifecycle: ValidatePlant stores a readiness result tied to the draft
 * fingerprint, ActivatePlant records the generation it activated, and RefreshLifecycle derives the
 * stage texts and re-raises the Can* properties and command states from that stored state. Manual
 * I/O commands act on the generation held in _manualGeneration and pass the owner and token, so
 * the session can accept or refuse each override.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Globalization;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    private void RefreshEquipmentDraft()
    {
        // Selection ids are read before the lists are cleared so that each selection can be
        // restored by id after the rebuild, falling back to the first item where a fallback is
        // given.
        var selectedDevice = SelectedModuleEquipment?.Id;
        var selectedChannel = SelectedModuleChannel?.Id;
        var nativeChannel = SelectedNativeChannel?.Id;
        var selectedTarget = SelectedEndpointTarget;
        var selectedEndpoint = SelectedModuleEndpoint?.Id;
        // The draft definition supplies modules, I/O instances and channels, while the equipment
        // plan supplies devices and native routes.
        var definition = Session.CaptureDraft().Program;
        var plan = Session.DraftEquipment();
        ModuleEquipment.Clear();
        EndpointTargets.Clear();
        ModuleChannels.Clear();
        ModuleEndpoints.Clear();

        foreach (var member in plan.Equipment)
        {
            // Only the selected module's devices go into ModuleEquipment, but every device becomes
            // an endpoint target so the all-assignments view can list it.
            if (member.ModuleId == SelectedModule?.InstanceId) ModuleEquipment.Add(new(member.DeviceId, member.DisplayName, $"{member.Model} · {member.ProfileId} r{member.ProfileRevision} · {member.Points.Count} declared points\n{member.DeviceId}"));
            EndpointTargets.Add(new(ModularEndpointTargetKind.Equipment, member.DeviceId, $"{member.ModuleName} [{member.ModuleId}] / {member.DisplayName} [{member.DeviceId}]"));
        }
        foreach (var io in definition.IoInstances)
        {
            // Single throws if an I/O instance's owner module is absent from the draft or appears
            // more than once.
            var owner = definition.Modules.Single(item => item.InstanceId == io.OwnerModuleId);
            EndpointTargets.Add(new(ModularEndpointTargetKind.Io, io.Id, $"{owner.DisplayName} [{owner.InstanceId}] / {io.DisplayName} [{io.Id}] · {io.InterfaceKind}"));
        }
        foreach (var channel in definition.Communication.Channels) ModuleChannels.Add(new(channel.Id, channel.DisplayName, channel.Protocol, channel.Mode));
        foreach (var route in plan.Routes) ModuleEndpoints.Add(new(route.AssignmentId, $"{route.TargetPath}\n{route.ChannelName} [{route.ChannelId}] · {route.Protocol}/{route.Mode} · Unit {route.UnitId}"));

        // Targets are keyed by (kind, id) pairs, so an equipment device and an I/O instance that
        // share an id remain distinct entries.
        var ownTargets = plan.Equipment.Where(d => d.ModuleId == SelectedModule?.InstanceId).Select(d => (ModularEndpointTargetKind.Equipment, d.DeviceId))
            .Concat(definition.IoInstances.Where(io => io.OwnerModuleId == SelectedModule?.InstanceId).Select(io => (ModularEndpointTargetKind.Io, io.Id))).ToHashSet();
        var ownRoutes = plan.Routes.Where(r => ownTargets.Contains((r.TargetKind, r.TargetId))).ToArray();
        var ownChannels = ownRoutes.Select(r => r.ChannelId).ToHashSet();
        VisibleModuleChannels.Clear(); VisibleEndpointTargets.Clear(); VisibleModuleEndpoints.Clear();
        // A channel stays visible when all assignments are shown, when this module routes through
        // it, or when no route uses it at all. For example, a channel routed only to another
        // module's device is hidden, and an unused channel stays selectable.
        foreach (var channel in ModuleChannels.Where(c => ShowAllChannelAssignments || ownChannels.Contains(c.Id) || !plan.Routes.Any(r => r.ChannelId == c.Id))) VisibleModuleChannels.Add(channel);
        foreach (var target in EndpointTargets.Where(t => ShowAllChannelAssignments || ownTargets.Contains((t.Kind, t.Id)))) VisibleEndpointTargets.Add(target);
        foreach (var endpoint in ModuleEndpoints.Where(e => ShowAllChannelAssignments || ownRoutes.Any(r => r.AssignmentId == e.Id))) VisibleModuleEndpoints.Add(endpoint);
        SelectedModuleChannelSummary = ownRoutes.Length == 0
            ? "No communication assignments for this module. Configure them in step 3, Controller channels."
            : string.Join(Environment.NewLine, ownRoutes.Select(r => $"{r.TargetPath} → {r.ChannelName} · Unit {r.UnitId}"));
        // True when a channel used by this module also carries a route to a target outside
        // ownTargets. For example, channel C routed to own device D1 and to another module's
        // device D2 sets it.
        var shared = ownChannels.Any(id => plan.Routes.Any(r => r.ChannelId == id && !ownTargets.Contains((r.TargetKind, r.TargetId))));
        ChannelScopeSummary = ShowAllChannelAssignments
            ? "All project channels and devices are shown. Device coordinates identify their owning chiller."
            : $"{SelectedModule?.DisplayName ?? "No module selected"} · {ownTargets.Count} devices · {ownChannels.Count} assigned channels. Unassigned channels are also available.";
        if (shared) ChannelScopeSummary += " This project still has a channel shared across modules. Use Separate chiller channels below to replace it with a channel pair per machine.";
        // Equipment is restored from the full module list, while the channel, target and native
        // selections are restored from the visible lists only.
        SelectedModuleEquipment = ModuleEquipment.FirstOrDefault(item => item.Id == selectedDevice) ?? ModuleEquipment.FirstOrDefault();
        SelectedModuleChannel = VisibleModuleChannels.FirstOrDefault(item => item.Id == selectedChannel) ?? VisibleModuleChannels.FirstOrDefault();
        SelectedEndpointTarget = VisibleEndpointTargets.FirstOrDefault(item => item.Kind == selectedTarget?.Kind && item.Id == selectedTarget.Id) ?? VisibleEndpointTargets.FirstOrDefault();
        // This selection has no fallback, so it becomes null when the prior assignment is no
        // longer visible.
        SelectedModuleEndpoint = VisibleModuleEndpoints.FirstOrDefault(item => item.Id == selectedEndpoint);
        SelectedNativeChannel = VisibleModuleChannels.FirstOrDefault(item => item.Id == nativeChannel) ?? VisibleModuleChannels.FirstOrDefault();
        EquipmentPreparationStatus = $"Draft: {plan.Equipment.Count} equipment devices · {plan.Routes.Count} native assignments. Start the configured channels in step 6, Validate / Run.";
        // The behavior draft refresh runs last, after all selections here have been reset.
        RefreshBehaviorDraft();
    }

	/// <summary>
	/// Inversion is offered only for boolean sources. RefreshRouteTargets clears InvertIoRoute
	/// whenever this turns false.
	/// </summary>
	public bool CanInvertIoRoute => SelectedRouteSource?.Point.DataType == SystemPointDataType.Boolean;

	[RelayCommand]
	private void ConnectIoRoute()
	{
		if (SelectedModule is null || SelectedRouteSource is null || SelectedRouteTarget is null) return;
		// InvertIoRoute is passed through as set, and the binding is keyed by the selected
		// module's instance id.
		Edit(() => Session.BindIoRoute(SelectedModule.InstanceId, SelectedRouteSource.Reference, SelectedRouteTarget.Reference, InvertIoRoute), "Direct I/O connection added to the draft. Review and activate the test to use it.");
	}

	[RelayCommand]
	private void DisconnectIoRoute()
	{
		if (SelectedIoRoute is null) return;
		Edit(() => Session.DisconnectIoRoute(SelectedIoRoute.Target), "Direct I/O writer disconnected. Assign another writer or change the unused destination's role before activation.");
	}

	private void RefreshIoRouting()
	{
		var source = SelectedRouteSource?.Reference;
		var target = SelectedIoRoute?.Target;
		// The flag stays set only while the lists are rebuilt and is cleared in finally, even if a
		// Session call throws.
		_refreshingRoutes = true;
		try
		{
			RouteSources.Clear();
			foreach (var item in Session.Sources()) RouteSources.Add(item);
			SelectedRouteSource = RouteSources.FirstOrDefault(item => item.Reference == source) ?? RouteSources.FirstOrDefault();
			IoRoutes.Clear();
			foreach (var item in Session.IoRoutes()) IoRoutes.Add(item);
			SelectedIoRoute = IoRoutes.FirstOrDefault(item => item.Target == target) ?? IoRoutes.FirstOrDefault();
		}
		finally { _refreshingRoutes = false; }
		// Targets are rebuilt after the source is reselected because they are filtered against
		// that source.
		RefreshRouteTargets();
	}

	private void RefreshRouteTargets()
	{
		var target = SelectedRouteTarget?.Reference;
		RouteTargets.Clear();
		// A candidate target must differ from the source, be an integration output, and match the
		// source's data type and engineering unit. For example, a boolean source lists only
		// boolean integration outputs with the same unit. With no source selected, the list stays
		// empty.
		if (SelectedRouteSource is { } source) foreach (var item in RouteSources.Where(item => item.Reference != source.Reference && item.Point.Access == SystemPointAccess.IntegrationOutput && item.Point.DataType == source.Point.DataType && item.Point.EngineeringUnit == source.Point.EngineeringUnit)) RouteTargets.Add(item);
		SelectedRouteTarget = RouteTargets.FirstOrDefault(item => item.Reference == target) ?? RouteTargets.FirstOrDefault();
		if (!CanInvertIoRoute) InvertIoRoute = false;
		// CanInvertIoRoute is computed, so its change is raised manually.
		OnPropertyChanged(nameof(CanInvertIoRoute));
	}

	public Action? OpenReadinessView { get; set; }
	public event Action? ReadinessRequested;

	/// <summary>
	/// A stored validation counts as current only while its fingerprint equals the draft's, so any
	/// draft change that alters the fingerprint marks it stale.
	/// </summary>
	public bool HasCurrentValidation => _readiness?.Fingerprint == Session.DraftFingerprint;

	public bool CanActivatePlant => HasCurrentValidation && _readiness!.PlantReady && !Session.IsRunning && !Session.HasRunningNativeChannels;

	/// <summary>
	/// Running also requires that the active generation is the one this view model activated, that
	/// there are no unactivated changes, and that no mode has started yet. As a result, each
	/// activation allows one run mode.
	/// </summary>
	public bool CanRunPlant =>
		HasCurrentValidation && _readiness!.PlantReady && IsApplicationPlant &&
		_applicationGeneration == Session.ActiveGeneration && Session.ActiveGeneration is not null &&
		!Session.HasUnactivatedChanges && !Session.IsRunning && !Session.HasRunningNativeChannels && _startedMode.Length == 0;

	public bool CanRunLocalPlant => CanRunPlant && _readiness!.LocalReady;
	public bool CanRunControllerPlant => CanRunPlant && _readiness!.ControllerReady;
	public bool CanStopPlant => Session.ActiveGeneration is not null;

	[RelayCommand]
	private void ShowReadiness()
	{
		// Lifecycle text is refreshed before ReadinessRequested is raised, so subscribers see the
		// updated stages.
		CompactOperatorView = true;
		SelectedWorkspaceTab = ReadinessTabIndex;
		OpenReadinessView?.Invoke();
		RefreshLifecycle();
		ReadinessRequested?.Invoke();
	}

	[RelayCommand]
	private void ConfigureProject()
	{
		CompactOperatorView = false;
		SelectedWorkspaceTab = 0;
		OpenReadinessView?.Invoke();
	}

	[RelayCommand]
	private void EditReadinessArea(ModularReadinessRow? row)
	{
		if (row is null) return;
		ConfigureProject();
		// ConfigureProject sets tab 0, which this line then overwrites with the row's own tab.
		SelectedWorkspaceTab = row.WorkspaceTab;
	}

	[RelayCommand]
	private void ValidatePlant()
	{
		Run(() =>
		{
			// The review result replaces any earlier validation, and its rows are copied into the
			// bound collection.
			_readiness = Session.ReviewOperation();
			ReadinessRows.Clear();
			foreach (var row in _readiness.Rows) ReadinessRows.Add(row);
			Status = _readiness.PlantReady ? "Validation passed. Review run-mode readiness, then activate the plant." : "Validation found configuration errors. Resolve the blocked items before activation.";
			RefreshLifecycle();
		});
	}

	[RelayCommand(CanExecute = nameof(CanActivatePlant))]
	private void ActivatePlant() => Run(() =>
	{
		// The guard is checked again inside Run because the command can execute while its
		// CanExecute state is stale.
		if (!CanActivatePlant) throw new InvalidOperationException("Validate the current draft and stop running channels before activation.");
		ActivateApplicationPlant();
		// The generation is recorded right after activation and the started mode is cleared, so
		// CanRunPlant can allow a mode choice.
		_applicationGeneration = Session.ActiveGeneration;
		_startedMode = "";
		LocalScenario = false;
		OperationStatus = "Plant activated. The clock and all controller channels are stopped. Select a run mode.";
		Status = OperationStatus;
		RefreshRuntime();
		RefreshOperation();
		ShowReadiness();
	});

	private void RequireReadyToRun(bool controller)
	{
		// A true argument checks controller readiness and false checks local readiness. Both also
		// require CanRunPlant.
		if (!(controller ? CanRunControllerPlant : CanRunLocalPlant))
			throw new InvalidOperationException("Validate and activate the current project before running this mode. Stop and reactivate to change modes.");
	}

	private void RefreshLifecycle()
	{
		ReadinessProject = Session.CaptureDraft().Program.Name;
		var current = HasCurrentValidation;
		ValidationStage = _readiness is null ? "Not validated" : !current ? "Changed · validate again" :
			_readiness.PlantReady ? "Passed for this draft" : "Blocked · configuration errors";
		var activeGeneration = Session.ActiveGeneration;
		// When the session's active generation no longer matches the recorded one, the recorded
		// generation and started mode are dropped, and the stages below report a diagnostic test
		// instead of the current draft.
		if (activeGeneration != _applicationGeneration)
		{
			_applicationGeneration = null;
			_startedMode = "";
		}
		ActivationStage = activeGeneration is null ? "Not activated" :
			Session.HasUnactivatedChanges ? "Previous configuration active" :
			IsApplicationPlant && _applicationGeneration == activeGeneration ? "Current draft activated" : "Diagnostic test active";
		// Example: while running with _startedMode "Local", this reads "Local running". After the
		// clock stops under the same generation, it reads "Local clock stopped".
		RunStage = Session.IsRunning ? _startedMode.Length > 0 ? $"{_startedMode} running" : "Diagnostic clock running" :
			Session.HasRunningNativeChannels ? "Controller channels open" :
			_startedMode.Length > 0 && _applicationGeneration == activeGeneration ? $"{_startedMode} clock stopped" : "Stopped";
		// The conditions are tested in order, so a stale validation takes precedence over a
		// blocked result, and a blocked result takes precedence over running state.
		LifecycleMessage = !current ? "Validate this draft before activation. Existing operation, if any, keeps its current configuration." :
			!_readiness!.PlantReady ? "Resolve the blocked configuration items below and validate again." :
			Session.IsRunning || Session.HasRunningNativeChannels ? "Plant active. Stop before replacing the configuration or changing the run mode." :
			!CanRunPlant ? _applicationGeneration == activeGeneration && _startedMode.Length > 0 ?
				"This run has stopped advancing. Stop and activate again to begin a fresh run." :
				"Validation complete. Activate the plant; activation keeps the clock and communication channels stopped." :
			"Activation complete. Choose local testing or external-controller operation below.";
		// A non-empty run error replaces whatever message was chosen above.
		if (Session.RunError.Length > 0) LifecycleMessage = $"Plant clock error: {Session.RunError}";
		// These properties are computed, so their changes are raised here, and the commands
		// re-query CanExecute.
		foreach (var property in new[] { nameof(HasCurrentValidation), nameof(CanActivatePlant), nameof(CanRunPlant), nameof(CanRunLocalPlant), nameof(CanRunControllerPlant), nameof(CanStopPlant) }) OnPropertyChanged(property);
		ActivatePlantCommand.NotifyCanExecuteChanged();
		RunLocalChillerCommand.NotifyCanExecuteChanged();
		RunControllerChillerCommand.NotifyCanExecuteChanged();
		StopOperatingPlantCommand.NotifyCanExecuteChanged();
	}

	public bool IsManualDigital => SelectedManualOutput?.Point.DataType == SystemPointDataType.Boolean;
	public bool IsManualAnalog => SelectedManualOutput is not null && !IsManualDigital;

	/// <summary>
	/// This finds the control state whose effective source reference matches the selected output,
	/// or null when none matches.
	/// </summary>
	private ScopedIoPointControlState? SelectedControl => _manualStates.FirstOrDefault(state => state.Effective.Source.Reference == SelectedManualOutput?.Reference);

	public bool CanApplyManual
	{
		get
		{
			var selected = SelectedControl;
			// Applying requires the manual generation to match the active generation and the point
			// to allow an override. The point must also be free or already held by this owner.
			return _manualGeneration == Session.ActiveGeneration && selected?.CanOverride == true &&
				(selected.Manual is null || selected.Manual.OwnerId == _manualOwner);
		}
	}

	public bool CanReleaseManual => CanApplyManual && SelectedControl?.Manual?.OwnerId == _manualOwner;

	[RelayCommand]
	private void ApplyManual()
	{
		if (_manualGeneration is not { } generation || SelectedManualOutput is not { } source) return;
		var token = SelectedControl?.Manual?.Token;
		Run(() =>
		{
			// Analog text is parsed with the current culture, so in a comma-decimal culture "1,5"
			// gives 1.5. Unparsable text throws inside Run.
			var value = IsManualDigital ? (object)ManualDigitalValue : double.Parse(ManualAnalogValue, NumberStyles.Float, CultureInfo.CurrentCulture);
			var result = Session.ApplyManual(generation, source.Reference, value, _manualOwner, token);
			// A refused result is turned into an exception that carries the session's message.
			if (!result.Accepted) throw new InvalidOperationException(result.Message);
			RefreshRuntime();
		}, "Logical manual I/O applied. Step the test to propagate it to connected modules.");
	}

	[RelayCommand]
	private void ReleaseManual()
	{
		// Release needs an existing manual hold, and its token is passed back to the session along
		// with this owner's id.
		if (_manualGeneration is not { } generation || SelectedManualOutput is not { } source || SelectedControl?.Manual is not { } manual) return;
		Run(() =>
		{
			var result = Session.ReleaseManual(generation, source.Reference, _manualOwner, manual.Token);
			if (!result.Accepted) throw new InvalidOperationException(result.Message);
			RefreshRuntime();
		}, "Released to the latest source/model value and quality. Step the test to evaluate connected modules.");
	}
}
