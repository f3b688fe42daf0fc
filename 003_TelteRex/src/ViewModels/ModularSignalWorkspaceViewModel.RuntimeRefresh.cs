/*
 * Rebuilds the workspace's runtime lists and status text from the session's active generation, and
 * turns energy, equipment and channel commands into edits of the session's draft. RefreshRuntime
 * clears and refills the test inputs and observations, restores the earlier test-input selection,
 * then calls the other refresh methods in a fixed sequence that ends in RefreshStatus. Each
 * command checks that its selection exists, then passes a session mutation and a status message to
 * Edit or Run. RefreshEnergyDraft and RefreshEnergyRuntime format compressor energy definitions
 * and observations into text and rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using Microsoft.Win32;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    public void RefreshRuntime()
    {
        // The reference is captured before the lists are cleared so the selection can be restored
        // by reference near the end of the method.
        var reference = SelectedTestInput?.Reference;
        TestInputs.Clear();
        Observations.Clear();
        // With no active generation, controls is an empty collection, so RefreshManual still
        // receives a list.
        var controls = Session.ActiveGeneration is { } active ? Session.Controls(active) : [];
        if (Session.ActiveGeneration is { } _)
        {
            var program = Session.CaptureActiveProgram();
            foreach (var control in controls)
            {
                var observation = control.Effective;
                // Single throws unless exactly one IO instance, and exactly one point on it,
                // matches the control's source reference in the captured program.
                var point = program.IoInstances.Single(io => io.Id == observation.Source.Reference.IoInstanceId).Points
                    .Single(point => point.Type == observation.Source.Reference.Type && point.Index == observation.Source.Reference.Index);
                // A point becomes a test input only if it is an external observation with a writer
                // id that lacks the "native-io:" prefix. A writer id such as "native-io:x" is
                // excluded here but is still listed as an observation below, because its writer id
                // is non-empty.
                if (point.Role == ProjectIoPointRole.ExternalObservation && !string.IsNullOrWhiteSpace(point.ObservationWriterId)
                    && !point.ObservationWriterId.StartsWith("native-io:", StringComparison.Ordinal))
                    TestInputs.Add(observation.Source);
                if (point.Role == ProjectIoPointRole.ModelFeedback
                    || !string.IsNullOrWhiteSpace(point.ObservationWriterId))
                {
                    // The source label prefers a manual override. Otherwise it maps the value
                    // source to text, falls back to the enum name, and uses "Unobserved" when the
                    // source is null.
                    Observations.Add(new(observation.Source.DisplayPath,
                        observation.Value?.ToString() ?? "Unobserved", observation.Quality.ToString(),
                        observation.SourceTimestampUtc?.ToString("HH:mm:ss 'UTC'") ?? "—", observation.LastWriter,
                        control.Manual is not null ? "Manual" : observation.ValueSource is SystemPointValueSource.SystemIntegration
                            ? "Model" : observation.ValueSource is SystemPointValueSource.ExternalProtocol
                                ? "External" : observation.ValueSource is SystemPointValueSource.PlantTest
                                    ? "Test input" : observation.ValueSource?.ToString() ?? "Unobserved"));
                }
            }
            // When timestamp is null, elapsed is null too, and .Value is read only in the non-null
            // branch. For example, a timestamp of 90 seconds after the Unix epoch gives "t = 90
            // s".
            var timestamp = Session.Snapshot.SimulationTimestampUtc;
            var elapsed = timestamp - DateTime.UnixEpoch;
            RuntimeStatus = $"{program.Name} · {Session.Snapshot.ExecutedCycles} cycles · t = " +
                $"{(timestamp is null ? "not stepped" : elapsed.Value.TotalSeconds.ToString("0"))} s";
        }
        else
        {
            RuntimeStatus = "No standalone signal test is active.";
        }
        // If the earlier reference is no longer present, the first input is selected; with no
        // inputs the selection becomes null.
        SelectedTestInput = TestInputs.FirstOrDefault(source => source.Reference == reference)
            ?? TestInputs.FirstOrDefault();
        RefreshTestChannels();
        RefreshNativeRuntime();
        RefreshWaterRuntime();
        RefreshBehaviorRuntime();
        // RefreshManual receives the same controls read above, so the manual view and the
        // observations come from one query of the session.
        RefreshManual(controls);
        OnPropertyChanged(nameof(CanStep));
        RefreshStatus();
    }

    void RefreshStatus()
    {
        // An unsaved project with edits and a pending activation reads "Unsaved modular project ·
        // unsaved changes · draft differs from active test".
        ProjectStatus = (string.IsNullOrEmpty(Session.ProjectPath) ? "Unsaved modular project" : Session.ProjectPath) +
            (Session.IsDirty ? " · unsaved changes" : "") +
            (Session.HasUnactivatedChanges ? " · draft differs from active test" : "");
        OnPropertyChanged(nameof(HasUnsavedEdits));
        RefreshLifecycle();
    }

    void RefreshEnergyDraft()
    {
        var energy = Session.CompressorEnergyDefinitions();
        // The rating is matched by the selected equipment's Id. Without a match, the capacity text
        // is empty.
        var rating = energy.FirstOrDefault(item => item.DeviceId == SelectedModuleEquipment?.Id);
        RatedCoolingCapacity = rating?.RatedCoolingCapacityKw.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
        EnergyDraftStatus = $"{energy.Count} configured energy models in this draft. " +
            (rating is null ? "Selected equipment has no energy model." : $"Selected rating: {rating.RatedCoolingCapacityKw:0.###} kW cooling.");
        // Reads the draft rather than the active program, so the summary shows edits that are not
        // yet activated.
        var module = Session.CaptureDraft().Program.Modules.FirstOrDefault(
            candidate => candidate.InstanceId == SelectedModule?.InstanceId);
        if (module is not null)
        {
            // Adds one line for each device whose kind is "Compressor". Ratings are matched here
            // by StableId rather than by the Id used for the selected equipment.
            EnergyDraftStatus += "\n" + string.Join("\n", module.Equipment.Where(device => device.DeviceKind == "Compressor")
                .Select(device => energy.FirstOrDefault(item => item.DeviceId == device.StableId) is { } rated
                    ? $"{device.DisplayName}: {rated.RatedCoolingCapacityKw:0.###} kW cooling"
                    : $"{device.DisplayName}: rating required"));
            EnergyDraftStatus += "\n" + string.Join(" · ", new[] { "Evaporator", "Condenser" }.Select(side =>
            {
                // For each side, finds the input port named, for example, "EvaporatorHeatToWater".
                // The side counts as connected only if a graph link targets that port's node and
                // port, giving text such as "Evaporator: internal heat connection · Condenser: no
                // internal heat connection".
                var target = module.Ports.FirstOrDefault(port => port.Direction == "Input" && port.Name == $"{side}HeatToWater");
                return $"{side}: " + (target is not null && module.Graph.Links.Any(
                    link => link.TargetNodeId == target.NodeId && link.TargetPort == target.NodePort) ? "internal heat connection" : "no internal heat connection");
            }));
        }
    }
    [RelayCommand] void ApplyEnergyRating()
    {
        if (SelectedModuleEquipment is null) return;
        // The capacity is parsed in the current culture, so "12,5" means 12.5 under a
        // comma-decimal culture. Unparsable text throws inside the delegate passed to Edit.
        Edit(() => Session.ConfigureCompressorEnergy(SelectedModuleEquipment.Id,
            double.Parse(RatedCoolingCapacity, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture)),
            "Configured the compressor's ideal rated-capacity energy model. Connect module heat to water and activate the draft to evaluate it.");
    }
    [RelayCommand] void RemoveEnergyRating()
    {
        if (SelectedModuleEquipment is null) return;
        Edit(() => Session.RemoveCompressorEnergy(SelectedModuleEquipment.Id), "Removed the energy model from the draft.");
    }
    [RelayCommand] void ConnectEnergyWater()
    {
        if (SelectedModule is null) return;
        Edit(() => Session.ConnectCompressorEnergyToWater(SelectedModule.InstanceId),
            "Connected this module's evaporator and condenser heat. Replaced only its prescribed heat fixtures; activate to apply.");
    }
    [RelayCommand] void DisconnectEnergyWater()
    {
        if (SelectedModule is null) return;
        Edit(() => Session.DisconnectCompressorEnergyFromWater(SelectedModule.InstanceId),
            "Disconnected module water heat. Its two heat inputs need new providers before activation; reconnect after editing ratings or equipment.");
    }

    void RefreshEnergyRuntime()
    {
        // Formats a timestamp as seconds since the Unix epoch, for example "1.5 s", and null as
        // "—".
        string Time(DateTime? time) => time is null ? "—" : $"{(time.Value - DateTime.UnixEpoch).TotalSeconds:0.###} s";
        EnergyRows.Clear();
        // Without an active generation, the energy rows stay empty.
        if (Session.ActiveGeneration is not { } generation) return;
        foreach (var energy in Session.CompressorEnergyObservations(generation))
            EnergyRows.Add(new(energy.Definition.DisplayPath, energy.Definition.RatedCoolingCapacityKw.ToString(
                    "0.###", System.Globalization.CultureInfo.CurrentCulture), FormatNumber(energy.Cooling),
                FormatNumber(energy.ElectricalPower), FormatNumber(energy.EvaporatorHeat), FormatNumber(energy.CondenserHeat),
                energy.Cooling?.Quality.ToString() ?? "Unobserved",
                $"Cycle: {Time(energy.EvaluationTimestampUtc)} · behavior sample: {Time(energy.BehaviorSampleTimestampUtc)}"));
    }
    [RelayCommand] void NewOneChillerDraft() => NewChillerDraft(1);
    [RelayCommand] void NewTwoChillerDrafts() => NewChillerDraft(2);
    void NewChillerDraft(int count)
    {
        // If the discard is declined, the current draft is left untouched.
        if (!ConfirmDiscard()) return;
        // The edit flag is cleared because the generated example replaces the draft, then draft
        // and runtime views are refreshed before the tab switches.
        Run(() => { Session.CreateChillerEquipmentExample(count, ReverseCondenserOrder); _hasUserEdits = false;
            RefreshDraft(); RefreshRuntime(); SelectedWorkspaceTab = 7; },
            "Created a chiller equipment draft. Review the channel roles and Unit IDs. Heat remains prescribed; native compressor behavior and physical channels are not running.");
    }

    [RelayCommand] void AddVtxEquipment()
    {
        if (SelectedModule is null) return;
        Edit(() => Session.AddVtxCompressor(SelectedModule.InstanceId), "Added module-owned VTX1600 equipment. Assign a channel if the test scenario requires native communication.");
    }
    [RelayCommand] void RemoveEquipment()
    {
        if (SelectedModuleEquipment is null) return;
        Edit(() => Session.RemoveModuleEquipment(SelectedModuleEquipment.Id), "Removed this equipment and its native assignment. Other equipment identities are unchanged.");
    }
    [RelayCommand] void AddModuleChannel()
    {
        // The id is generated before the edit so the new channel can be found and selected
        // afterward. The name counts existing channels, so with two channels and no module
        // selected it becomes "Project · channel 3".
        var id = "channel-" + Guid.NewGuid().ToString("N");
        Edit(() => Session.AddModuleChannel(id,
            $"{SelectedModule?.DisplayName ?? "Project"} · channel {ModuleChannels.Count + 1}",
            ModuleChannelProtocol, ModuleChannelMode), "Added a draft channel. Assign this chiller's devices, then configure its listening endpoint.");
        // The new channel becomes both the module-channel and native-channel selection.
        SelectedModuleChannel = VisibleModuleChannels.FirstOrDefault(c => c.Id == id);
        SelectedNativeChannel = SelectedModuleChannel;
    }
    [RelayCommand] void ApplyModuleChannel()
    {
        if (SelectedModuleChannel is null) return;
        Edit(() => Session.ConfigureModuleChannel(SelectedModuleChannel.Id, ModuleChannelName, ModuleChannelProtocol, ModuleChannelMode),
            "Updated the draft channel's protocol and role.");
    }
    [RelayCommand] void RemoveModuleChannel()
    {
        if (SelectedModuleChannel is null) return;
        Edit(() => Session.RemoveModuleChannel(SelectedModuleChannel.Id), "Removed the unassigned draft channel.");
    }
    [RelayCommand] void AssignModuleEndpoint()
    {
        if (SelectedEndpointTarget is null || SelectedModuleChannel is null) return;
        // The Unit ID is parsed as an integer in the current culture, and text that does not parse
        // throws inside the delegate.
        Edit(() => Session.AssignModuleEndpoint(SelectedEndpointTarget.Kind, SelectedEndpointTarget.Id,
            SelectedModuleChannel.Id, int.Parse(ModuleEndpointUnit, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture)),
            "Assigned the selected device by channel and Unit ID. Duplicate addresses on the same channel are rejected.");
    }
    [RelayCommand] void DisconnectModuleEndpoint()
    {
        if (SelectedModuleEndpoint is null) return;
        Edit(() => Session.DisconnectModuleEndpoint(SelectedModuleEndpoint.Id),
            "Removed this native assignment; direct module signals and water paths are unchanged.");
    }
    [RelayCommand] void ReviewEquipment()
    {
        // Run gets a null message because the status is written inside the delegate from the
        // counts in the equipment plan.
        Run(() => { var plan = Session.DraftEquipment();
            EquipmentPreparationStatus = $"Ownership and route review passed: {plan.Equipment.Count} equipment devices, {plan.Routes.Count} native assignments. Configure and explicitly start supported server transports on Native channels. Full controller interoperability remains subject to qualification."; }, null);
    }
}
