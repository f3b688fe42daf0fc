/*
 * Keeps the compressor signal lists and the cooling tower lists in step with the draft held by
 * Session, and turns the user's selections into draft edits. Each refresh method rebuilds its
 * observable collections from Session, then restores the previous selection by reference, falling
 * back to the first item or null. Commands return early when a needed selection is null; otherwise
 * they pass a Session mutation and a status message to Edit. Tower state refreshes in the order
 * RefreshTowerDraft, RefreshTowerSelection, RefreshTowerInput. RefreshTowerRuntime is separate and
 * only fills rows when a generation is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels
{
    public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
    {
        private void RefreshCompressorSignals()
        {
            // The selected references are saved before the collections are cleared, so the same
            // points can be reselected after the rebuild.
            var command = SelectedCompressorCommand?.Reference;
            var feedback = SelectedCompressorFeedback?.Reference;
            CompressorCommands.Clear();
            CompressorFeedback.Clear();
            CompressorConnections.Clear();
            // Points with IntegrationOutput access become commands, and points with any other
            // access go to feedback, so each point lands in exactly one list.
            foreach (var point in Session.CompressorPoints())
                (point.Point.Access == TelteRex.Models.SystemPointAccess.IntegrationOutput ? CompressorCommands : CompressorFeedback).Add(point);
            // If the earlier reference is still present it stays selected; otherwise the first
            // command is chosen, or null when the list is empty.
            SelectedCompressorCommand = CompressorCommands.FirstOrDefault(item => item.Reference == command) ?? CompressorCommands.FirstOrDefault();
            SelectedCompressorFeedback = CompressorFeedback.FirstOrDefault(item => item.Reference == feedback) ?? CompressorFeedback.FirstOrDefault();
            foreach (var connection in Session.CompressorConnections())
                CompressorConnections.Add(connection);
            // The connection selection is not preserved and always moves to the first connection.
            SelectedCompressorConnection = CompressorConnections.FirstOrDefault();
            // This runs last so the choice lists are built against the selections just restored.
            RefreshCompressorSignalChoices();
        }

        [RelayCommand]
        private void ConnectCompressorCommand()
        {
            if (SelectedCompressorCommand is null || SelectedCompressorCommandSource is null)
                return;
            Edit(() => Session.BindIoToCompressor(SelectedCompressorCommandSource.Reference, SelectedCompressorCommand.Reference), "Compressor command connected in the draft. Activate to apply the signal ownership.");
        }

        [RelayCommand]
        private void ConnectCompressorFeedback()
        {
            if (SelectedCompressorFeedback is null || SelectedCompressorFeedbackTarget is null)
                return;
            Edit(() => Session.BindCompressorToIo(SelectedCompressorFeedback.Reference, SelectedCompressorFeedbackTarget.Reference), "Compressor feedback connected in the draft. It exposes the previous completed sample, with its quality.");
        }

        [RelayCommand]
        private void DisconnectCompressorSignal()
        {
            if (SelectedCompressorConnection is null)
                return;
            // The connection is identified only by its writer node id.
            Edit(() => Session.DisconnectCompressorConnection(SelectedCompressorConnection.WriterNodeId), "Compressor connection removed from the draft. Activate to apply; unused ModelFeedback I/O still needs a writer or role change.");
        }

        /// <summary>
        /// These names drive both the input picker and the per-input lines of the connection status
        /// text.
        /// </summary>
        public IReadOnlyList<string> TowerInputs => ModularSignalWorkspaceService.CoolingTowerInputs;

        [RelayCommand]
        private void AddCoolingTower()
        {
            var source = SelectedTowerReturn;
            if (source is null)
                return;
            // id stays null unless the lambda assigns it, and then the selection step below is
            // skipped.
            string id = null;
            Edit(() => id = Session.AddCoolingTower(source.Reference, ParsePump(TowerConductance), ParsePump(TowerMaximumRejection), ParsePump(TowerApproach), ParsePump(TowerNewWetBulb)), "Added a cooling tower on the selected condenser return. Test inputs start disabled, fan=0%, bypass=0%, with your wet bulb. The cooled outlet does not automatically recirculate to the supply.");
            // Single expects CoolingTowers to already hold exactly one tower with the new module
            // id by this point.
            if (id is not null)
                SelectedCoolingTower = CoolingTowers.Single(tower => tower.ModuleId == id);
        }

        [RelayCommand]
        private void ApplyCoolingTowerSettings()
        {
            var tower = SelectedCoolingTower;
            if (tower is null)
                return;
            // Unlike adding a tower, this applies only conductance, maximum rejection and
            // approach; wet bulb is not changed here.
            Edit(() => Session.ConfigureCoolingTower(tower.NodeId, ParsePump(TowerConductance), ParsePump(TowerMaximumRejection), ParsePump(TowerApproach)), "Tower settings updated in the draft. Activate to apply.");
        }

        [RelayCommand]
        private void ConnectCoolingTowerInput()
        {
            var tower = SelectedCoolingTower;
            var source = SelectedTowerSource;
            if (tower is null || source is null)
                return;
            Edit(() => Session.BindCoolingTowerInput(tower.NodeId, SelectedTowerInput, source.Reference), "Tower input connected. Declare the observation writer on I/O points and submit live values on Signal test or Manual I/O.");
        }

        [RelayCommand]
        private void UseCoolingTowerTestInput()
        {
            var tower = SelectedCoolingTower;
            if (tower is null)
                return;
            // Because && binds tighter than ?:, a boolean is used only for the Enabled input when
            // the text parses. For example, "True" on Enabled sends 1. "1" on Enabled fails
            // bool.TryParse and goes to ParsePump, as every other input's text does.
            Edit(() => Session.SetCoolingTowerTestInput(tower.NodeId, SelectedTowerInput, SelectedTowerInput == "Enabled" && bool.TryParse(TowerTestInputValue, out var enabled) ? enabled ? 1 : 0 : ParsePump(TowerTestInputValue)), "Selected tower input now uses an explicit test constant. Activate the draft to apply; other inputs keep their providers.");
        }

        private void RefreshTowerDraft()
        {
            var tower = SelectedCoolingTower?.NodeId;
            var source = SelectedTowerReturn?.Reference;
            // One draft snapshot is used for listing tower returns and for describing their paths.
            var program = Session.CaptureDraft().Program;
            CoolingTowers.Clear();
            foreach (var definition in Session.CoolingTowerDefinitions())
                CoolingTowers.Add(definition);
            TowerReturns.Clear();
            // A tower return candidate is any condenser-side output water port on any module.
            foreach (var module in program.Modules)
                foreach (var port in module.WaterPorts.Where(port => port.Direction == "Output" && port.Side == ModuleWaterSide.Condenser))
                {
                    var reference = new ModuleWaterPortReference(module.InstanceId, port.Name);
                    // Ports that already feed a water connection, or that serve as a
                    // recirculation's cooled return, are skipped as already in use.
                    if (program.WaterConnections.Any(link => link.Source == reference) || program.WaterRecirculations.Any(loop => loop.CooledReturn == reference))
                        continue;
                    TowerReturns.Add(new ModularWaterChoice(reference, port.Side, port.FluidId, WaterPath(program, reference)));
                }
            SelectedTowerReturn = TowerReturns.FirstOrDefault(item => item.Reference == source) ?? TowerReturns.FirstOrDefault();
            SelectedCoolingTower = CoolingTowers.FirstOrDefault(item => item.NodeId == tower) ?? CoolingTowers.FirstOrDefault();
            RefreshTowerSelection();
        }

        private void RefreshTowerSelection()
        {
            var tower = SelectedCoolingTower;
            if (tower is not null)
            {
                // These fields are only overwritten when a tower is selected; with no tower the
                // previous text remains.
                TowerConductance = tower.Conductance.ToString(CultureInfo.CurrentCulture);
                TowerMaximumRejection = tower.MaximumRejection.ToString(CultureInfo.CurrentCulture);
                TowerApproach = tower.Approach.ToString(CultureInfo.CurrentCulture);
            }
            RefreshTowerInput();
        }

        private void RefreshTowerInput()
        {
            // The input name sets the unit dimension: Enabled maps to Boolean, WetBulb to
            // Temperature, and any other input to Ratio.
            var dimension = SelectedTowerInput == "Enabled" ? "Boolean" : SelectedTowerInput == "WetBulb" ? "Temperature" : "Ratio";
            TowerSources.Clear();
            // Sources must also match the data type. Enabled takes only Boolean points, and the
            // other inputs take only non-Boolean points.
            foreach (var source in Session.Sources().Where(source => source.Point.EngineeringUnit?.Dimension == dimension && (SelectedTowerInput == "Enabled" ? source.Point.DataType == SystemPointDataType.Boolean : source.Point.DataType != SystemPointDataType.Boolean)))
                TowerSources.Add(source);
            // Both are cleared here so the status builder below can refill them from the wiring of
            // the selected input.
            SelectedTowerSource = null;
            TowerTestInputValue = "";
            var tower = SelectedCoolingTower;
            if (tower is null)
            {
                TowerConnectionStatus = "Add or select a cooling tower.";
                return;
            }
            var program = Session.CaptureDraft().Program;
            var module = program.Modules.Single(item => item.InstanceId == tower.ModuleId);
            var allSources = Session.Sources();
            // Select is lazy, so this lambda and its writes to SelectedTowerSource and
            // TowerTestInputValue run only when string.Join enumerates it below. Each input is
            // resolved in order: an I/O point through the module's own graph, then local logic,
            // then a module-level connection, then unconnected.
            var sourceLines = TowerInputs.Select(input =>
            {
                // Single expects the tower module to declare exactly one input port with each name
                // in TowerInputs.
                var moduleInput = module.Ports.Single(port => port.Name == input && port.Direction == "Input");
                var incoming = module.Graph.Links.FirstOrDefault(link => link.TargetNodeId == moduleInput.NodeId && link.TargetPort == moduleInput.NodePort);
                var sourceNode = module.Graph.Nodes.FirstOrDefault(node => node.Id == incoming?.SourceNodeId);
                var source = allSources.FirstOrDefault(item => item.Reference == sourceNode?.IoPoint);
                if (source is not null)
                {
                    if (input == SelectedTowerInput)
                        SelectedTowerSource = TowerSources.FirstOrDefault(item => item.Reference == source.Reference);
                    return input + ": " + source.DisplayPath;
                }
                // A link whose source is not an I/O point is shown by that node's display name, or
                // by its raw id when the node is not found.
                if (incoming is not null)
                    return input + ": local logic / " + (sourceNode?.DisplayName ?? incoming.SourceNodeId);
                var connection = program.Connections.FirstOrDefault(item => item.TargetModuleId == tower.ModuleId && item.TargetPort == input);
                if (connection is null)
                    return input + ": unconnected";
                var sourceModule = program.Modules.Single(item => item.InstanceId == connection.SourceModuleId);
                var sourcePort = sourceModule.Ports.Single(item => item.Name == connection.SourcePort && item.Direction == "Output");
                // A value is shown only when the source output port is backed by a Constant node,
                // and it is copied into the test value box only for the selected input.
                var sourceConstant = sourceModule.Graph.Nodes.FirstOrDefault(node => node.Id == sourcePort.NodeId && node.Kind == VisualGraphNodeKind.Constant);
                if (input == SelectedTowerInput && sourceConstant is not null)
                    TowerTestInputValue = sourceConstant.Value?.ToString(CultureInfo.CurrentCulture) ?? "";
                // For example, a constant-fed WetBulb input reads "WetBulb: <module> / <constant>
                // = <value> <unit>", while a non-constant output shows just the port name.
                return input + ": " + sourceModule.DisplayName + " / " + (sourceConstant?.DisplayName ?? sourcePort.Name) + (sourceConstant is null ? "" : " = " + sourceConstant.Value + " " + sourceConstant.UnitId);
            });
            // The condenser return is found through the water connection whose target is the tower
            // module's ReturnInlet port.
            var returnLink = program.WaterConnections.FirstOrDefault(link => link.Target == new ModuleWaterPortReference(tower.ModuleId, "ReturnInlet"));
            TowerConnectionStatus = "Condenser return: " + (returnLink is null ? "unconnected" : WaterPath(program, returnLink.Source)) + "\n" + string.Join("\n", sourceLines);
        }

        private void RefreshTowerRuntime()
        {
            // The rows are cleared first, so without an active generation the table ends up empty.
            CoolingTowerRows.Clear();
            if (Session.ActiveGeneration is not { } active)
                return;
            // Each quality falls back to "Unobserved" when that quantity is null.
            foreach (var observation in Session.CoolingTowerObservations(active))
                CoolingTowerRows.Add(new ModularCoolingTowerRow(observation.Definition.DisplayPath, FormatQuantity(observation.EnteringTemperature, " °C"), FormatQuantity(observation.LeavingTemperature, " °C"), FormatQuantity(observation.Flow, " kg/s"), FormatQuantity(observation.RejectedHeat, " kW"), $"Cooled outlet: {observation.LeavingTemperature?.Quality.ToString() ?? "Unobserved"} · Rejection: {observation.RejectedHeat?.Quality.ToString() ?? "Unobserved"} · Flow: {observation.Flow?.Quality.ToString() ?? "Unobserved"}"));
        }

        public TelteRex.Services.ModularSignalWorkspaceService Session { get; }
    }
}
