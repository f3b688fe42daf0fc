/*
 * Copies data from newly selected items into the workspace's editable properties and starts the
 * matching refresh, with each handler being a partial hook called when its property changes.
 * Several handlers return early while _refreshing, _refreshingRoutes or _refreshingManual is set,
 * so selections changed during a refresh do not start another one. The scenario and endpoint
 * handlers read the current draft through Session.CaptureDraft. The behavior handler rebuilds its
 * status text and value rows from the selected compressor's snapshot.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    partial void OnSelectedScenarioPointChanged(ScopedIoPointSource? value)
    {
        if (value is not null)
        {
            // A point with no stimulus in the draft shows 0.
            double current = Session.CaptureDraft().Program.LocalIoStimuli
                .FirstOrDefault(stimulus => stimulus.Point == value.Reference)?.Value ?? 0;
            ScenarioValue = current.ToString(CultureInfo.CurrentCulture);
        }
    }

    partial void OnSelectedScenarioRowChanged(ModularLocalStimulusRow? value)
    {
        if (value is null)
        {
            return;
        }

        // Changing the point here can run the point handler, which sets ScenarioValue from the
        // draft; the next assignment runs after it, so the row's own value is what remains.
        SelectedScenarioPoint = LocalScenarioChoices
            .FirstOrDefault(point => point.Reference == value.Point);
        ScenarioValue = value.Value.ToString(CultureInfo.CurrentCulture);
    }

    partial void OnSelectedBehaviorCompressorChanged(ModularBehaviorRunChoice? value)
    {
        // These computed properties depend on the selected compressor, so bindings are told to
        // read them again.
        OnPropertyChanged(nameof(CanEditBehaviorDemand));
        OnPropertyChanged(nameof(CanEditBehaviorInterlock));
        OnPropertyChanged(nameof(BehaviorCommandSources));
        OnPropertyChanged(nameof(CanApplyBehaviorTestInput));
        // Cleared before the null check so a cleared selection leaves no rows from the previous
        // compressor.
        BehaviorValues.Clear();
        if (value is null)
        {
            BehaviorState = "No behavior test active. Attach a table and activate the draft.";
            BehaviorOutputSummary = "No sampled RPM or electrical power.";
            return;
        }
        var snapshot = value.Snapshot;
        BehaviorDemand = snapshot.Command.DemandPercent;
        BehaviorInterlock = snapshot.Command.InterlockClosed;
        BehaviorPowerAvailable = snapshot.Command.OperatingPowerAvailable;
        BehaviorFault = snapshot.Command.FaultActive;
        BehaviorSupplyVoltage = snapshot.Command.SupplyVoltage.ToString(CultureInfo.CurrentCulture);
        // The sample time is shown as whole seconds since the Unix epoch, so a timestamp 90 s
        // after the epoch reads "sampled at 90 s"; a null timestamp leaves that spot empty.
        BehaviorState = snapshot.State is null
            ? "Ready · no cycle evaluated"
            : $"{snapshot.State} · {snapshot.TimeInStateSeconds:0.0} s in state · sampled at {
                snapshot.TimestampUtc?.Subtract(DateTime.UnixEpoch).TotalSeconds:0} s · origin: {snapshot.Origin}";
        BehaviorState = $"Quality: {snapshot.Quality} · {BehaviorState}";
        // The paused note is added only when a sample exists to have been retained.
        if (snapshot.Quality != SystemPointQuality.Good && snapshot.TimestampUtc.HasValue)
        {
            BehaviorState += " · last sample retained; behavior timing paused";
        }
        // A lifted comparison with a null operand is false, so the second clause covers a command
        // that exists before any sample does.
        if (snapshot.CommandTimestampUtc > snapshot.TimestampUtc
            || (snapshot.TimestampUtc is null && snapshot.CommandTimestampUtc is not null))
        {
            BehaviorState += " · test input pending next cycle";
        }
        // Both keys must be present; if either is missing the fallback text is shown.
        BehaviorOutputSummary = snapshot.Values.TryGetValue("ActualSpeedRPM", out var speed)
            && snapshot.Values.TryGetValue("ActualPowerKW", out var power)
                ? $"Speed: {speed.Value:0} RPM · Electrical power: {power.Value:0.0} kW"
                : "No sampled RPM or electrical power.";
        // Rows are sorted by key, and each value shows up to three decimals, so 12.34567 becomes
        // "12.346".
        foreach (var pair in snapshot.Values.OrderBy(pair => pair.Key))
        {
            BehaviorValues.Add(new ModularBehaviorValueRow(
                pair.Key, pair.Value.Value.ToString("0.###", CultureInfo.CurrentCulture),
                pair.Value.Source, pair.Value.Detail));
        }
    }
    partial void OnSelectedCompressorCommandChanged(ModularCompressorPoint? value)
        => RefreshCompressorSignalChoices();
    partial void OnSelectedCompressorFeedbackChanged(ModularCompressorPoint? value)
        => RefreshCompressorSignalChoices();
    partial void OnSelectedCoolingTowerChanged(ModularCoolingTowerDefinition? value) => RefreshTowerSelection();
    partial void OnSelectedTowerInputChanged(string? value) => RefreshTowerInput();

    partial void OnSelectedModuleChanged(ProjectPlantModuleDefinition? value)
    {
        // Skipped during a refresh so that setting the selection there does not start a nested
        // refresh.
        if (!_refreshing) RefreshModule();
    }

    partial void OnSelectedIoChanged(ProjectIoInstanceDefinition? value)
    {
        if (!_refreshing) RefreshPoints();
    }

    partial void OnSelectedInputChanged(ModularPortChoice? value)
    {
        if (!_refreshing) RefreshChoices();
    }

    partial void OnSelectedOutputChanged(ModularPortChoice? value)
    {
        if (!_refreshing) RefreshChoices();
    }

    partial void OnSelectedPointChanged(ModularPointRow? value)
    {
        // A null selection resets the editor to empty text and the ExternalObservation role.
        PointUnit = value?.Unit ?? string.Empty;
        PointRole = value?.Role ?? ProjectIoPointRole.ExternalObservation;
        PointWriter = value?.Writer ?? string.Empty;
        PointMaxAge = value?.MaxAgeSeconds?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        OnPropertyChanged(nameof(HasSelectedPoint));
    }

    partial void OnSelectedTestInputChanged(ScopedIoPointSource? value) => SelectTestChannel();
    partial void OnPointRoleChanged(ProjectIoPointRole value) => OnPropertyChanged(nameof(IsObservedPoint));

    partial void OnProjectNameChanged(string value)
    {
        // Renames made while refreshing come from loaded data, not the user, so they are neither
        // sent to the session nor marked as edits.
        if (_refreshing) return;
        Session.Rename(value);
        _hasUserEdits = true;
        RefreshStatus();
    }

    partial void OnShowAllChannelAssignmentsChanged(bool value)
    {
        RefreshEquipmentDraft();
        RefreshNativeDraft();
    }
    partial void OnSelectedModuleEquipmentChanged(ModularEquipmentChoice? value)
        => RefreshBehaviorDraft();
    partial void OnSelectedModuleChannelChanged(ModularChannelChoice? value)
    {
        if (value is null) return;
        ModuleChannelName = value.Name;
        ModuleChannelProtocol = value.Protocol;
        ModuleChannelMode = value.Mode;
    }

    partial void OnSelectedModuleEndpointChanged(ModularEndpointChoice? value)
    {
        var endpoint = Session.CaptureDraft().Program.Communication.Assignments
            .FirstOrDefault(item => item.Id == value?.Id);
        // With no matching assignment the endpoint fields are left as they were.
        if (endpoint is null) return;
        SelectedEndpointTarget = EndpointTargets.FirstOrDefault(item =>
            item.Kind == endpoint.TargetKind && item.Id == endpoint.TargetId);
        SelectedModuleChannel = ModuleChannels.FirstOrDefault(item => item.Id == endpoint.ChannelId);
        ModuleEndpointUnit = endpoint.UnitId.ToString(CultureInfo.CurrentCulture);
    }

    partial void OnSelectedRouteSourceChanged(ScopedIoPointSource? value)
    {
        if (!_refreshingRoutes) RefreshRouteTargets();
    }

    partial void OnSelectedManualOutputChanged(ScopedIoPointSource? value)
    {
        if (_refreshingManual) return;
        object? effective = SelectedControl?.Effective.Value;
        // The digital value is true only when the effective value is the boolean true.
        ManualDigitalValue = effective is bool digital && digital;
        object? analog = SelectedControl?.Effective.Value;
        // Null or boolean values show "0"; other values are converted with the invariant culture
        // and then shown in the current culture, so 1.5 reads "1,5" under a culture that uses a
        // decimal comma.
        ManualAnalogValue = analog is null or bool
            ? "0" : Convert.ToDouble(analog, CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture);
        RefreshManualDetails();
    }
}
